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

/// <summary>One coloured arc of the checklist donut ("pass", "fail" or "na"), in degrees from twelve o'clock.</summary>
public readonly record struct InspectionDonutArc(string Kind, double StartAngleDeg, double SweepAngleDeg);

public static class InspectionChecklistLogic
{
    private static readonly HashSet<string> ExportFormats =
        new(StringComparer.Ordinal) { "pdf", "docx", "itp_pdf", "itp_docx", "dossier_pdf", "dossier_docx" };

    /// <summary>
    /// Lower-case, with '-', '.' and spaces as '_' and "word" as docx; anything that is not one of
    /// the six export formats becomes "pdf".
    /// </summary>
    public static string NormalizeExportFormat(string? format)
    {
        var f = (format ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant().Replace('-', '_').Replace(' ', '_').Replace('.', '_');
        f = f.Replace("word", "docx");
        return ExportFormats.Contains(f) ? f : "pdf";
    }

    /// <summary>Counts the items by result (blank or unknown counts as pending) and the hold points.</summary>
    public static InspectionChecklistStatsDto ComputeStats(IEnumerable<InspectionChecklistItemDto>? items)
    {
        var s = new InspectionChecklistStatsDto();
        foreach (var it in items ?? Enumerable.Empty<InspectionChecklistItemDto>())
        {
            s.Total++;
            var r = (it.Result ?? string.Empty).Trim().ToLowerInvariant();
            if (r == "pass") s.Passed++;
            else if (r == "fail") s.Failed++;
            else if (r is "na" or "n/a") s.Na++;
            else s.Pending++;
            if (!it.IsHoldPoint) continue;
            s.HoldPointsTotal++;
            if (r == "pass") s.HoldPointsPassed++;
            else if (r == "fail") s.HoldPointsFailed++;
        }
        s.CompletionPct = s.Total == 0 ? 0 : Math.Round((s.Total - s.Pending) * 100.0 / s.Total, 1);
        return s;
    }

    /// <summary>
    /// A signed-off checklist stays signed off; otherwise any failure gives "failed", nothing
    /// pending (with at least one item) "passed", else "in_progress".
    /// </summary>
    public static string ComputeStatus(InspectionChecklistStatsDto? stats, string? currentStatus)
    {
        if (string.Equals(currentStatus, "signed_off", StringComparison.OrdinalIgnoreCase))
            return currentStatus!;
        if (stats == null || stats.Total == 0) return string.IsNullOrWhiteSpace(currentStatus) ? "in_progress" : currentStatus!;
        if (stats.Failed > 0) return "failed";
        return stats.Pending == 0 ? "passed" : "in_progress";
    }

    /// <summary>Whole percent of passed items among all items (0 with none).</summary>
    public static int ComputeDonutPercent(InspectionChecklistStatsDto? stats)
        => stats == null || stats.Total <= 0 ? 0 : (int)Math.Round(Math.Min(stats.Passed, stats.Total) * 100.0 / stats.Total);

    /// <summary>Pass, fail and N/A arcs one after another; pending is the uncovered ring. Empty arcs are left out.</summary>
    public static List<InspectionDonutArc> ComputeDonutArcs(InspectionChecklistStatsDto? stats)
    {
        var arcs = new List<InspectionDonutArc>(3);
        if (stats == null || stats.Total <= 0) return arcs;
        double start = 0;
        foreach (var (kind, count) in new[] { ("pass", stats.Passed), ("fail", stats.Failed), ("na", stats.Na) })
        {
            if (count <= 0) continue;
            double sweep = Math.Min(360.0 - start, count * 360.0 / stats.Total);
            if (sweep <= 0) break;
            arcs.Add(new InspectionDonutArc(kind, start, sweep));
            start += sweep;
        }
        return arcs;
    }

    /// <summary>
    /// The task button's text: the number of checklists while no check exists, else "passed/total",
    /// with a tick when every list is passed or signed off, and the failures.
    /// </summary>
    public static string FormatBadgeText(int checklistCount, int passed, int total, int failed, bool allSatisfied)
    {
        if (total <= 0)
            return checklistCount == 1 ? "1 Checklist" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} Checklists", checklistCount);
        var text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}/{2}", allSatisfied && failed == 0 ? "✓ " : string.Empty, passed, total);
        return failed > 0 ? text + string.Format(System.Globalization.CultureInfo.InvariantCulture, " · {0} Fail", failed) : text;
    }

    /// <summary>The chat message of a published checklist: title line, scope, status, counts and the failed checks.</summary>
    public static string BuildChatSummaryMarkdown(InspectionChecklistDetailDto? chk)
    {
        if (chk == null) return string.Empty;
        var stats = chk.Stats ?? ComputeStats(chk.Items);
        var sb = new StringBuilder();
        sb.Append("**").Append(string.IsNullOrWhiteSpace(chk.RefCode) ? "Checklist" : chk.RefCode.Trim());
        if (!string.IsNullOrWhiteSpace(chk.Title)) sb.Append(" · ").Append(chk.Title.Trim());
        sb.Append("**\n");
        var scope = new[] { chk.Trade, chk.LocationZone, chk.DrawingRef, chk.InspectionDate }
            .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).ToList();
        if (scope.Count > 0) sb.Append(string.Join(" · ", scope)).Append('\n');
        sb.Append("Status: ").Append(ComputeStatus(stats, chk.Status).Replace('_', ' ').ToUpperInvariant()).Append('\n');
        sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Pass {0}/{1} · Fail {2} · N/A {3} · Pending {4}",
            stats.Passed, stats.Total, stats.Failed, stats.Na, stats.Pending));
        foreach (var it in (chk.Items ?? new()).Where(i => string.Equals(i.Result?.Trim(), "fail", StringComparison.OrdinalIgnoreCase)))
        {
            sb.Append("\n- ✗ ").Append(it.Title.Trim());
            if (!string.IsNullOrWhiteSpace(it.Remarks)) sb.Append(" — ").Append(it.Remarks.Trim());
        }
        return sb.ToString();
    }
}
