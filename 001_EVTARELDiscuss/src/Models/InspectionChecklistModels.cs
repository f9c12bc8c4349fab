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

public sealed class InspectionChecklistItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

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

    [JsonPropertyName("is_hold_point")]
    public bool IsHoldPoint { get; set; }

    [JsonPropertyName("is_complete")]
    public bool IsComplete { get; set; }

    /// <summary>"pass", "fail", "na" or "pending" (null counts as pending).</summary>
    [JsonPropertyName("result")]
    public string? Result { get; set; }

    [JsonPropertyName("measured_value")]
    public string? MeasuredValue { get; set; }

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }
}

public sealed class InspectionNcrDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("ncr_code")]
    public string NcrCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>"open", "verified_closed", "void", …</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "open";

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

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("caption")]
    public string Caption { get; set; } = string.Empty;

    [JsonPropertyName("category_label")]
    public string CategoryLabel { get; set; } = string.Empty;

    [JsonPropertyName("uploaded_by")]
    public string UploadedBy { get; set; } = string.Empty;

    [JsonPropertyName("captured_at_utc7")]
    public string CapturedAtUtc7 { get; set; } = string.Empty;
}

/// <summary>Server-side dossier completeness summary; the client only carries it from the patch replies onto the checklist and list row.</summary>
public sealed class InspectionDossierSummaryDto
{
}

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

public sealed class InspectionPourPermitDto
{
    /// <summary>"none", "active", "expired", "used" or "revoked".</summary>
    [JsonPropertyName("effective_status")]
    public string? EffectiveStatus { get; set; }

    [JsonPropertyName("permit_number")]
    public string? PermitNumber { get; set; }

    [JsonPropertyName("is_concrete")]
    public bool IsConcrete { get; set; }

    [JsonPropertyName("issued_at_utc7")]
    public string? IssuedAtUtc7 { get; set; }

    [JsonPropertyName("expires_at_utc7")]
    public string? ExpiresAtUtc7 { get; set; }

    [JsonPropertyName("remaining_label")]
    public string? RemainingLabel { get; set; }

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
    [JsonPropertyName("slump_mm")] public double? SlumpMm { get; set; }
    [JsonPropertyName("concrete_temp_c")] public double? ConcreteTempC { get; set; }
    [JsonPropertyName("water_added_l")] public double WaterAddedL { get; set; }
    [JsonPropertyName("cube_set_id")] public string CubeSetId { get; set; } = string.Empty;
    [JsonPropertyName("is_compliant")] public bool IsCompliant { get; set; } = true;
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = string.Empty;
    [JsonPropertyName("compliance_flags")] public List<string> ComplianceFlags { get; set; } = new();
}

public sealed class InspectionConcreteLogSummaryDto
{
    [JsonPropertyName("total_loads")] public int TotalLoads { get; set; }
    [JsonPropertyName("total_volume_m3")] public double TotalVolumeM3 { get; set; }
    [JsonPropertyName("max_temp_c")] public double? MaxTempC { get; set; }
    [JsonPropertyName("flagged_loads")] public int FlaggedLoads { get; set; }
    [JsonPropertyName("cube_set_count")] public int CubeSetCount { get; set; }
}

/// <summary>A row of a task's checklist list.</summary>
public sealed class InspectionChecklistSummaryDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ref_code")]
    public string RefCode { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("stats")]
    public InspectionChecklistStatsDto Stats { get; set; } = new();

    [JsonPropertyName("dossier_summary")]
    public InspectionDossierSummaryDto? DossierSummary { get; set; }
}

/// <summary>One row of a task's checklist list.</summary>
public sealed class InspectionChecklistSummaryDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ref_code")]
    public string RefCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("trade")]
    public string Trade { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("inspection_date")]
    public string InspectionDate { get; set; } = string.Empty;

    [JsonPropertyName("stats")]
    public InspectionChecklistStatsDto? Stats { get; set; }
}

/// <summary>A checklist with its items, NCRs, photos, pour permit and concrete logs.</summary>
public sealed class InspectionChecklistDetailDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ref_code")]
    public string RefCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("trade")]
    public string Trade { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("project_file")]
    public string ProjectFile { get; set; } = string.Empty;

    [JsonPropertyName("task_id")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("task_wbs")]
    public string TaskWbs { get; set; } = string.Empty;

    [JsonPropertyName("task_name")]
    public string TaskName { get; set; } = string.Empty;

    [JsonPropertyName("location_zone")]
    public string LocationZone { get; set; } = string.Empty;

    [JsonPropertyName("drawing_ref")]
    public string DrawingRef { get; set; } = string.Empty;

    [JsonPropertyName("wms_ref")]
    public string WmsRef { get; set; } = string.Empty;

    [JsonPropertyName("inspection_date")]
    public string InspectionDate { get; set; } = string.Empty;

    [JsonPropertyName("items")]
    public List<InspectionChecklistItemDto>? Items { get; set; }

    [JsonPropertyName("ncrs")]
    public List<InspectionNcrDto>? Ncrs { get; set; }

    [JsonPropertyName("photos")]
    public List<InspectionPhotoDto>? Photos { get; set; }

    [JsonPropertyName("stats")]
    public InspectionChecklistStatsDto? Stats { get; set; }

    [JsonPropertyName("pour_permit")]
    public InspectionPourPermitDto? PourPermit { get; set; }

    [JsonPropertyName("dossier_summary")]
    public InspectionDossierSummaryDto? DossierSummary { get; set; }

    [JsonPropertyName("concrete_logs")]
    public List<InspectionConcreteLogDto>? ConcreteLogs { get; set; }

    [JsonPropertyName("concrete_log_summary")]
    public InspectionConcreteLogSummaryDto? ConcreteLogSummary { get; set; }
}

/// <summary>One check of a checklist; Result is pass, fail, na or pending (blank counts as pending).</summary>
public sealed class InspectionChecklistItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("section")]
    public string Section { get; set; } = "General Checks";

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("criteria")]
    public string Criteria { get; set; } = string.Empty;

    [JsonPropertyName("tolerance")]
    public string Tolerance { get; set; } = string.Empty;

    [JsonPropertyName("standard_ref")]
    public string StandardRef { get; set; } = string.Empty;

    [JsonPropertyName("verification_point")]
    public string VerificationPoint { get; set; } = "W";

    [JsonPropertyName("is_hold_point")]
    public bool IsHoldPoint { get; set; }

    [JsonPropertyName("result")]
    public string? Result { get; set; }

    [JsonPropertyName("measured_value")]
    public string? MeasuredValue { get; set; }

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("is_complete")]
    public bool IsComplete { get; set; }
}

/// <summary>A non-conformance report, linked to the item it was raised on when ItemId is set.</summary>
public sealed class InspectionNcrDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("ncr_code")]
    public string NcrCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "minor";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "open";

    [JsonPropertyName("root_cause")]
    public string RootCause { get; set; } = string.Empty;

    [JsonPropertyName("corrective_action")]
    public string CorrectiveAction { get; set; } = string.Empty;
}

/// <summary>A photo of the checklist, of one item or of an NCR.</summary>
public sealed class InspectionPhotoDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("ncr_id")]
    public int? NcrId { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("category_label")]
    public string CategoryLabel { get; set; } = string.Empty;

    [JsonPropertyName("caption")]
    public string Caption { get; set; } = string.Empty;

    [JsonPropertyName("location_tag")]
    public string LocationTag { get; set; } = string.Empty;

    [JsonPropertyName("uploaded_by")]
    public string UploadedBy { get; set; } = string.Empty;

    [JsonPropertyName("captured_at_utc7")]
    public string CapturedAtUtc7 { get; set; } = string.Empty;
}

/// <summary>What the dossier export holds so far, kept as the server sends it.</summary>
public sealed class InspectionDossierSummaryDto
{
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Fields { get; set; }
}

/// <summary>The labels of the permit kind (concrete pour or work release).</summary>
public sealed class InspectionPermitProfileDto
{
    [JsonPropertyName("permit_title")]
    public string? PermitTitle { get; set; }

    [JsonPropertyName("short_tab_label")]
    public string? ShortTabLabel { get; set; }

    [JsonPropertyName("completed_label")]
    public string? CompletedLabel { get; set; }
}

/// <summary>The pour (work release) permit of a checklist.</summary>
public sealed class InspectionPourPermitDto
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("effective_status")]
    public string? EffectiveStatus { get; set; }

    [JsonPropertyName("permit_number")]
    public string PermitNumber { get; set; } = string.Empty;

    [JsonPropertyName("issued_at_utc7")]
    public string IssuedAtUtc7 { get; set; } = string.Empty;

    [JsonPropertyName("expires_at_utc7")]
    public string ExpiresAtUtc7 { get; set; } = string.Empty;

    [JsonPropertyName("remaining_label")]
    public string RemainingLabel { get; set; } = string.Empty;

    [JsonPropertyName("meta")]
    public InspectionPourPermitMetaDto? Meta { get; set; }

    [JsonPropertyName("permit_profile")]
    public InspectionPermitProfileDto? PermitProfile { get; set; }
}

/// <summary>The permit's references, specs and clearances.</summary>
public sealed class InspectionPourPermitMetaDto
{
    [JsonPropertyName("mlmupc_permit_ref")]
    public string? MlmupcPermitRef { get; set; }

    [JsonPropertyName("tio_license_ref")]
    public string? TioLicenseRef { get; set; }

    [JsonPropertyName("wir_rfi_ref")]
    public string? WirRfiRef { get; set; }

    [JsonPropertyName("concrete_grade")]
    public string? ConcreteGrade { get; set; }

    [JsonPropertyName("design_slump_mm")]
    public string? DesignSlumpMm { get; set; }

    [JsonPropertyName("planned_volume_m3")]
    public double? PlannedVolumeM3 { get; set; }

    [JsonPropertyName("discipline_spec")]
    public string? DisciplineSpec { get; set; }

    [JsonPropertyName("instrument_calib_ref")]
    public string? InstrumentCalibRef { get; set; }

    [JsonPropertyName("building_use_type")]
    public string? BuildingUseType { get; set; }

    [JsonPropertyName("pour_method")]
    public string? PourMethod { get; set; }

    [JsonPropertyName("survey_clearance_by")]
    public string? SurveyClearanceBy { get; set; }

    [JsonPropertyName("mep_clearance_by")]
    public string? MepClearanceBy { get; set; }

    [JsonPropertyName("secondary_clearance_by")]
    public string? SecondaryClearanceBy { get; set; }

    [JsonPropertyName("weather_contingency")]
    public string? WeatherContingency { get; set; }
}

/// <summary>One ready-mix truck load of a pour.</summary>
public sealed class InspectionConcreteLogDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("load_no")]
    public int LoadNo { get; set; }

    [JsonPropertyName("ticket_no")]
    public string TicketNo { get; set; } = string.Empty;

    [JsonPropertyName("truck_plate")]
    public string TruckPlate { get; set; } = string.Empty;

    [JsonPropertyName("concrete_grade")]
    public string ConcreteGrade { get; set; } = string.Empty;

    [JsonPropertyName("volume_m3")]
    public double? VolumeM3 { get; set; }

    [JsonPropertyName("batch_time")]
    public string BatchTime { get; set; } = string.Empty;

    [JsonPropertyName("pour_start_time")]
    public string PourStartTime { get; set; } = string.Empty;

    [JsonPropertyName("pour_end_time")]
    public string PourEndTime { get; set; } = string.Empty;

    [JsonPropertyName("slump_mm")]
    public double? SlumpMm { get; set; }

    [JsonPropertyName("concrete_temp_c")]
    public double? ConcreteTempC { get; set; }

    [JsonPropertyName("water_added_l")]
    public double WaterAddedL { get; set; }

    [JsonPropertyName("cube_set_id")]
    public string CubeSetId { get; set; } = string.Empty;

    [JsonPropertyName("verdict")]
    public string Verdict { get; set; } = "pending";

    [JsonPropertyName("is_compliant")]
    public bool IsCompliant { get; set; }

    [JsonPropertyName("compliance_flags")]
    public List<string> ComplianceFlags { get; set; } = new();
}

/// <summary>Totals of the logged loads.</summary>
public sealed class InspectionConcreteLogSummaryDto
{
    [JsonPropertyName("total_loads")]
    public int TotalLoads { get; set; }

    [JsonPropertyName("total_volume_m3")]
    public double TotalVolumeM3 { get; set; }

    [JsonPropertyName("max_temp_c")]
    public double? MaxTempC { get; set; }

    [JsonPropertyName("cube_set_count")]
    public int CubeSetCount { get; set; }

    [JsonPropertyName("flagged_loads")]
    public int FlaggedLoads { get; set; }
}

/// <summary>A work method statement (or other source document) a checklist can be generated from.</summary>
public sealed class WmsSourceItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("source_type")]
    public string SourceType { get; set; } = string.Empty;

    [JsonPropertyName("discipline")]
    public string Discipline { get; set; } = string.Empty;

    [JsonPropertyName("display_code")]
    public string DisplayCode { get; set; } = string.Empty;

    [JsonPropertyName("display_title")]
    public string DisplayTitle { get; set; } = string.Empty;
}

/// <summary>Answer of a batch grade: how many items changed and the checklist after it.</summary>
public sealed class BatchGradeInspectionItemsResponse
{
    [JsonPropertyName("updated_count")]
    public int UpdatedCount { get; set; }

    [JsonPropertyName("checklist")]
    public InspectionChecklistDetailDto? Checklist { get; set; }
}

/// <summary>Answer of publish-to-chat: the file posted and its message.</summary>
public sealed class PublishChecklistToChatResponse
{
    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }

    [JsonPropertyName("message_id")]
    public long MessageId { get; set; }

    [JsonPropertyName("thread_id")]
    public string? ThreadId { get; set; }
}

/// <summary>Body of a new checklist from templates.</summary>
public sealed class CreateInspectionChecklistRequest
{
    [JsonPropertyName("template_ids")]
    public List<int> TemplateIds { get; set; } = new();

    [JsonPropertyName("project_id")]
    public int? ProjectId { get; set; }

    [JsonPropertyName("project_file")]
    public string? ProjectFile { get; set; }

    [JsonPropertyName("project_name")]
    public string? ProjectName { get; set; }

    [JsonPropertyName("task_id")]
    public string? TaskId { get; set; }

    [JsonPropertyName("task_wbs")]
    public string? TaskWbs { get; set; }

    [JsonPropertyName("task_name")]
    public string? TaskName { get; set; }

    [JsonPropertyName("thread_id")]
    public string? ThreadId { get; set; }

    [JsonPropertyName("location_zone")]
    public string? LocationZone { get; set; }

    [JsonPropertyName("drawing_ref")]
    public string? DrawingRef { get; set; }

    [JsonPropertyName("wms_ref")]
    public string? WmsRef { get; set; }
}

/// <summary>Body of a checklist update (null fields are left as they are).</summary>
public sealed class UpdateInspectionChecklistRequest
{
    [JsonPropertyName("sign_off"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SignOff { get; set; }

    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; set; }

    [JsonPropertyName("status"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; set; }
}

/// <summary>Body of a checklist generated from a WMS source.</summary>
public sealed class CreateChecklistFromWmsRequest
{
    [JsonPropertyName("source_id")]
    public int SourceId { get; set; }

    [JsonPropertyName("source_type")]
    public string? SourceType { get; set; }

    [JsonPropertyName("project_id")]
    public int? ProjectId { get; set; }

    [JsonPropertyName("project_file")]
    public string? ProjectFile { get; set; }

    [JsonPropertyName("project_name")]
    public string? ProjectName { get; set; }

    [JsonPropertyName("task_id")]
    public string? TaskId { get; set; }

    [JsonPropertyName("task_wbs")]
    public string? TaskWbs { get; set; }

    [JsonPropertyName("task_name")]
    public string? TaskName { get; set; }

    [JsonPropertyName("thread_id")]
    public string? ThreadId { get; set; }

    [JsonPropertyName("location_zone")]
    public string? LocationZone { get; set; }

    [JsonPropertyName("drawing_ref")]
    public string? DrawingRef { get; set; }

    [JsonPropertyName("wms_ref")]
    public string? WmsRef { get; set; }
}

/// <summary>Body of a new check.</summary>
public sealed class AddInspectionItemRequest
{
    [JsonPropertyName("section")]
    public string Section { get; set; } = "General Checks";

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("tolerance")]
    public string? Tolerance { get; set; }

    [JsonPropertyName("verification_point")]
    public string VerificationPoint { get; set; } = "W";

    [JsonPropertyName("is_hold_point")]
    public bool IsHoldPoint { get; set; }
}

/// <summary>Body of an item change (null fields are left as they are).</summary>
public sealed class PatchInspectionItemRequest
{
    [JsonPropertyName("result"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Result { get; set; }

    [JsonPropertyName("measured_value"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MeasuredValue { get; set; }

    [JsonPropertyName("remarks"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Remarks { get; set; }
}

/// <summary>Body of grading a whole section at once.</summary>
public sealed class BatchGradeInspectionItemsRequest
{
    [JsonPropertyName("section")]
    public string Section { get; set; } = string.Empty;

    [JsonPropertyName("result")]
    public string Result { get; set; } = "pass";

    [JsonPropertyName("only_pending")]
    public bool OnlyPending { get; set; }
}

/// <summary>Body of saving a checklist as a template.</summary>
public sealed class SaveChecklistAsTemplateRequest
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("trade")]
    public string? Trade { get; set; }

    [JsonPropertyName("scope_type")]
    public string ScopeType { get; set; } = "company";
}

/// <summary>Body of publishing an export into a chat thread.</summary>
public sealed class PublishChecklistToChatRequest
{
    [JsonPropertyName("format")]
    public string Format { get; set; } = "pdf";

    [JsonPropertyName("include_itp")]
    public bool IncludeItp { get; set; }

    [JsonPropertyName("include_dossier")]
    public bool IncludeDossier { get; set; }

    [JsonPropertyName("thread_id")]
    public string? ThreadId { get; set; }

    [JsonPropertyName("caption")]
    public string? Caption { get; set; }
}

/// <summary>Body of issuing a permit or saving its dossier fields.</summary>
public sealed class IssuePourPermitRequest
{
    [JsonPropertyName("validity_hours")]
    public int ValidityHours { get; set; }

    [JsonPropertyName("mlmupc_permit_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MlmupcPermitRef { get; set; }

    [JsonPropertyName("tio_license_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TioLicenseRef { get; set; }

    [JsonPropertyName("wir_rfi_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WirRfiRef { get; set; }

    [JsonPropertyName("concrete_grade"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConcreteGrade { get; set; }

    [JsonPropertyName("design_slump_mm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DesignSlumpMm { get; set; }

    [JsonPropertyName("planned_volume_m3"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PlannedVolumeM3 { get; set; }

    [JsonPropertyName("discipline_spec"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisciplineSpec { get; set; }

    [JsonPropertyName("instrument_calib_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstrumentCalibRef { get; set; }

    [JsonPropertyName("building_use_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BuildingUseType { get; set; }

    [JsonPropertyName("pour_method"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PourMethod { get; set; }

    [JsonPropertyName("survey_clearance_by"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SurveyClearanceBy { get; set; }

    [JsonPropertyName("mep_clearance_by"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MepClearanceBy { get; set; }

    [JsonPropertyName("secondary_clearance_by"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SecondaryClearanceBy { get; set; }

    [JsonPropertyName("weather_contingency"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WeatherContingency { get; set; }
}

/// <summary>Body of renewing a permit.</summary>
public sealed class RevalidatePourPermitRequest
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("validity_hours")]
    public int ValidityHours { get; set; }
}

/// <summary>Body of a permit status change (used, revoked).</summary>
public sealed class UpdatePourPermitStatusRequest
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }
}

/// <summary>Body of logging one truck load.</summary>
public sealed class CreateConcreteLogRequest
{
    [JsonPropertyName("ticket_no")]
    public string TicketNo { get; set; } = string.Empty;

    [JsonPropertyName("truck_plate")]
    public string? TruckPlate { get; set; }

    [JsonPropertyName("concrete_grade")]
    public string? ConcreteGrade { get; set; }

    [JsonPropertyName("volume_m3")]
    public double? VolumeM3 { get; set; }

    [JsonPropertyName("batch_time")]
    public string? BatchTime { get; set; }

    [JsonPropertyName("pour_end_time")]
    public string? PourEndTime { get; set; }

    [JsonPropertyName("slump_mm")]
    public double? SlumpMm { get; set; }

    [JsonPropertyName("concrete_temp_c")]
    public double? ConcreteTempC { get; set; }

    [JsonPropertyName("water_added_l")]
    public double WaterAddedL { get; set; }

    [JsonPropertyName("cube_set_id")]
    public string? CubeSetId { get; set; }
}

/// <summary>Body of raising an NCR.</summary>
public sealed class CreateNcrRequest
{
    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "minor";

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("root_cause")]
    public string? RootCause { get; set; }

    [JsonPropertyName("corrective_action")]
    public string? CorrectiveAction { get; set; }
}

/// <summary>Body of an NCR status change.</summary>
public sealed class UpdateNcrRequest
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}

