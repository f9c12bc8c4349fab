/*
 * Inspection checklists as the /api/v1/checklists endpoints send and take them (System.Text.Json,
 * snake_case keys like InspectionTemplateModels): the checklist with its items, NCRs, photos,
 * pour permit and concrete logs, the list rows, and the request bodies.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

public sealed class InspectionChecklistDetailDto { }
public sealed class InspectionChecklistSummaryDto { }
public sealed class InspectionChecklistItemDto { }
public sealed class InspectionNcrDto { }
public sealed class InspectionPhotoDto { }
public sealed class InspectionDossierSummaryDto { }
public sealed class InspectionPourPermitDto { }
public sealed class InspectionPourPermitMetaDto { }
public sealed class InspectionConcreteLogDto { }
public sealed class InspectionConcreteLogSummaryDto { }
public sealed class WmsSourceItemDto { }
public sealed class ChecklistBootstrapDto { }
public sealed class InspectionCheckpointDefinition { }
public sealed class BatchGradeInspectionItemsResponse { }
public sealed class PublishChecklistToChatResponse { }
public sealed class CreateInspectionChecklistRequest { }
public sealed class UpdateInspectionChecklistRequest { }
public sealed class CreateChecklistFromWmsRequest { }
public sealed class AddInspectionItemRequest { }
public sealed class PatchInspectionItemRequest { }
public sealed class BatchGradeInspectionItemsRequest { }
public sealed class SaveChecklistAsTemplateRequest { }
public sealed class PublishChecklistToChatRequest { }
public sealed class IssuePourPermitRequest { }
public sealed class RevalidatePourPermitRequest { }
public sealed class UpdatePourPermitStatusRequest { }
public sealed class CreateConcreteLogRequest { }
public sealed class CreateNcrRequest { }
public sealed class UpdateNcrRequest { }
public static class InspectionChecklistLogic { }
