/*
 * Defines inspection checklist data that is read and written with System.Text.Json, with each
 * property mapped to a snake_case JSON key. A template carries its checklist items and its own
 * summary fields. A stats object carries live counts of passed, failed and hold-point items.
 */
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

/// <summary>One checklist step in an inspection template.</summary>
public sealed class InspectionTemplateItemDto
{
    /// <summary>
    /// When the JSON has no such key, the initializer value stays, so an item with no section falls
    /// under "General Checks".
    /// </summary>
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

    /// <summary>
    /// Defaults to "W" when the data leaves it out. IsHoldPoint is a separate flag and is not
    /// derived from this value.
    /// </summary>
    [JsonPropertyName("verification_point")]
    public string VerificationPoint { get; set; } = "W";

    [JsonPropertyName("is_hold_point")]
    public bool IsHoldPoint { get; set; }

    [JsonPropertyName("activity_type")]
    public string ActivityType { get; set; } = string.Empty;

    [JsonPropertyName("frequency")]
    public string Frequency { get; set; } = string.Empty;

    [JsonPropertyName("verifying_document")]
    public string VerifyingDocument { get; set; } = string.Empty;

    [JsonPropertyName("itp_clause")]
    public string ItpClause { get; set; } = string.Empty;
}

/// <summary>Full inspection template, library listing card, or editor payload.</summary>
public sealed class InspectionTemplateDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Trade and ScopeType keep "Structural" and "system" when the JSON leaves them out.
    /// </summary>
    [JsonPropertyName("trade")]
    public string Trade { get; set; } = "Structural";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("scope_type")]
    public string ScopeType { get; set; } = "system";

    [JsonPropertyName("items")]
    public List<InspectionTemplateItemDto> Items { get; set; } = new();

    /// <summary>
    /// ItemCount and HoldPointCount are stored as received and are never computed from Items. They
    /// can therefore differ from Items.Count and from the number of items flagged IsHoldPoint.
    /// </summary>
    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }

    [JsonPropertyName("hold_point_count")]
    public int HoldPointCount { get; set; }

    [JsonPropertyName("is_system")]
    public bool IsSystem { get; set; }

    [JsonPropertyName("match_score")]
    public double MatchScore { get; set; }

    [JsonPropertyName("recommended")]
    public bool Recommended { get; set; }
}

/// <summary>Live checklist summary counts.</summary>
public sealed class InspectionChecklistStatsDto
{
    /// <summary>
    /// These counts are taken as received, and nothing here checks that Passed, Failed, Na and
    /// Pending add up to Total.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("passed")]
    public int Passed { get; set; }

    [JsonPropertyName("failed")]
    public int Failed { get; set; }

    [JsonPropertyName("na")]
    public int Na { get; set; }

    [JsonPropertyName("pending")]
    public int Pending { get; set; }

    [JsonPropertyName("hold_points_total")]
    public int HoldPointsTotal { get; set; }

    [JsonPropertyName("hold_points_passed")]
    public int HoldPointsPassed { get; set; }

    [JsonPropertyName("hold_points_failed")]
    public int HoldPointsFailed { get; set; }

    /// <summary>
    /// Stored as received, not computed from the counts above.
    /// </summary>
    [JsonPropertyName("completion_pct")]
    public double CompletionPct { get; set; }
}
