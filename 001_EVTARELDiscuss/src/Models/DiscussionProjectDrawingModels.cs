/*
 * Defines the shapes passed between the drawing picker, the photo-pinning call and the daily site
 * brief screens. Each result type pairs a Success flag and an ErrorMessage with its payload, and
 * its lists and byte arrays start empty rather than null. The pin request is the only mutable type
 * and the only one with attribute-fixed JSON field names. The computed label properties build
 * display text from the stored fields without changing them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

public sealed class DiscussionProjectDrawingItem
{
    public int Id { get; init; }
    public int? ProjectId { get; init; }
    public string ProjectFile { get; init; } = string.Empty;
    public string Filename { get; init; } = string.Empty;
    public string FileType { get; init; } = "application/pdf";
    public string DrawingCode { get; init; } = string.Empty;
    public string DrawingTitle { get; init; } = string.Empty;
    public string Revision { get; init; } = "Rev 0";
    public string Discipline { get; init; } = "GENERAL";
    public int PageNumber { get; init; } = 1;
    public int PageCount { get; init; } = 1;
    public int PhotoPinCount { get; init; }
    public int SmartPinCount { get; init; }

    /// <summary>
    /// Builds the picker text. A blank or whitespace-only DrawingTitle falls back to Filename, and
    /// the code prefix with its dash is dropped when DrawingCode is blank. For example, code A-101,
    /// an empty title, Filename plan.pdf and Revision Rev 0 give A-101 — plan.pdf (Rev 0); without
    /// the code the result is plan.pdf (Rev 0). The code is not trimmed here.
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            var code = string.IsNullOrWhiteSpace(DrawingCode) ? string.Empty : DrawingCode;
            var title = string.IsNullOrWhiteSpace(DrawingTitle) ? Filename : DrawingTitle;
            if (string.IsNullOrWhiteSpace(code))
                return $"{title} ({Revision})";
            return $"{code} — {title} ({Revision})";
        }
    }
}

public sealed class DiscussionProjectDrawingsResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public int? ProjectId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public List<DiscussionProjectDrawingItem> Drawings { get; init; } = new();
}

public sealed class PinPhotoToDrawingRequest
{
    /// <summary>
    /// The snake_case names set the JSON keys, so renaming a property leaves the payload unchanged.
    /// Fields absent from incoming JSON keep their initializers, such as page 1 and the default
    /// colour.
    /// </summary>
    [JsonPropertyName("drawing_id")]
    public int DrawingId { get; set; }

    [JsonPropertyName("page_number")]
    public int PageNumber { get; set; } = 1;

    [JsonPropertyName("pos_x")]
    public double PosX { get; set; }

    [JsonPropertyName("pos_y")]
    public double PosY { get; set; }

    [JsonPropertyName("zone_label")]
    public string? ZoneLabel { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; } = "#0284C7";
}

public sealed class PinPhotoToDrawingResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public string ProjectFile { get; init; } = string.Empty;
    public int LinkedDrawingId { get; init; }
    public string LinkedDrawingCode { get; init; } = string.Empty;
    public string LinkedDrawingTitle { get; init; } = string.Empty;
    public string LinkedDrawingRevision { get; init; } = string.Empty;
    public string LinkedDrawingDiscipline { get; init; } = string.Empty;
    public int PinnedDrawingPinId { get; init; }
    public int PinnedDrawingPage { get; init; } = 1;
    public string PinnedDrawingZone { get; init; } = string.Empty;
}

public sealed class DailySiteBriefPdfResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a failed result carries zero bytes rather than null.
    /// </summary>
    public byte[] PdfBytes { get; init; } = Array.Empty<byte>();
    public string SuggestedFileName { get; init; } = "Daily_Site_Brief.pdf";
}

public sealed class DailySiteBriefPreviewCard
{
    public string Wbs { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public double PreviousPercent { get; init; }
    public double ProposedPercent { get; init; }
    public string StatusLabel { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Puts the WBS code in brackets when present and uses TaskId whenever TaskName is blank. For
    /// example, Wbs 1.2, an empty name and TaskId T-7 give [1.2] T-7.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Wbs))
                return $"[{Wbs}] {(string.IsNullOrWhiteSpace(TaskName) ? TaskId : TaskName)}";
            return string.IsNullOrWhiteSpace(TaskName) ? TaskId : TaskName;
        }
    }

    /// <summary>
    /// The 0.# format keeps at most one decimal and drops a trailing zero, using the current
    /// culture. For example, 12.34 and 50 with StatusLabel Done give 12.3% -&gt; 50% (Done); a
    /// blank label leaves off the bracket.
    /// </summary>
    public string ProgressSummaryText =>
        $"{PreviousPercent:0.#}% -> {ProposedPercent:0.#}%{(string.IsNullOrWhiteSpace(StatusLabel) ? string.Empty : " (" + StatusLabel + ")")}";
}

public sealed class DailySiteBriefPreviewResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string ScopeLabel { get; init; } = string.Empty;
    public string Headline { get; init; } = string.Empty;
    public int ApprovedCount { get; init; }
    public int PendingCount { get; init; }
    public int PhotoCount { get; init; }
    public int DrawingPinCount { get; init; }
    public List<DailySiteBriefPreviewCard> ApprovedCards { get; init; } = new();
}
