/*
 * Models a thread catch-up brief. The request sets scope, style, an optional start time, a message
 * limit and a target language. The response groups summary items into decisions, actions, blockers
 * and site progress. Each item turns its severity string into badge text and into theme colours
 * from ThemePalette, which are looked up again every time a binding reads them.
 */
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Catch-up request for a thread.
/// </summary>
public sealed class DiscussCatchUpRequest
{
    public string ThreadId { get; set; } = string.Empty;
    public string Scope { get; set; } = "recent";
    public string BriefStyle { get; set; } = "catchup";
    public long? SinceTimestampMs { get; set; }
    /// <summary>
    /// Defaults to 50; nothing in this class bounds the value.
    /// </summary>
    public int Limit { get; set; } = 50;
    public string? TargetLang { get; set; }
    public bool ForceRefresh { get; set; }
}

/// <summary>
/// Normalized catch-up item.
/// </summary>
public sealed class DiscussCatchUpItem
{
    public string Text { get; set; } = string.Empty;
    public long? MessageId { get; set; }

    /// <summary>
    /// Null, zero and negative ids all count as missing, so HasMessageId and JumpLabel always
    /// agree.
    /// </summary>
    public bool HasMessageId => MessageId is > 0;

    /// <summary>
    /// For MessageId 42 this gives "Jump #42"; with no positive id it is an empty string.
    /// </summary>
    public string JumpLabel =>
        MessageId is > 0 ? $"Jump #{MessageId}" : string.Empty;

    public string Owner { get; set; } = string.Empty;

    /// <summary>
    /// An owner made only of spaces counts as no owner.
    /// </summary>
    public bool HasOwner => !string.IsNullOrWhiteSpace(Owner);

    public string Severity { get; set; } = "medium";

    /// <summary>
    /// A null severity falls back to "medium". The value is trimmed and lower-cased, so " High "
    /// gives HIGH, and any other word, such as "critical", gives MED. The two colour properties
    /// below use the same mapping.
    /// </summary>
    public string SeverityBadgeText =>
        (Severity ?? "medium").Trim().ToLowerInvariant() switch
        {
            "high" => "HIGH",
            "low" => "LOW",
            _ => "MED"
        };

    /// <summary>Theme-slot-sourced badge background hex.</summary>
    public string SeverityBadgeBgHex =>
        (Severity ?? "medium").Trim().ToLowerInvariant() switch
        {
            "high" => ThemePalette.GetHex("Evtarel.Soft.RedBg"),
            "low" => ThemePalette.GetHex("Evtarel.Soft.BlueBg"),
            _ => ThemePalette.GetHex("Evtarel.Soft.AmberBg")
        };

    /// <summary>Theme-slot-sourced badge foreground hex. Companion to
    /// SeverityBadgeBgHex.</summary>
    public string SeverityBadgeFgHex =>
        (Severity ?? "medium").Trim().ToLowerInvariant() switch
        {
            "high" => ThemePalette.GetHex("Evtarel.Soft.RedFg"),
            "low" => ThemePalette.GetHex("Evtarel.Soft.BlueFg"),
            _ => ThemePalette.GetHex("Evtarel.Soft.AmberFg")
        };
}

/// <summary>
/// Normalized catch-up response.
/// </summary>
public sealed class DiscussCatchUpResponse
{
    public bool Success { get; set; }
    public string ThreadId { get; set; } = string.Empty;
    public string Scope { get; set; } = "recent";
    public string BriefStyle { get; set; } = "catchup";
    public string Headline { get; set; } = string.Empty;
    /// <summary>
    /// Each group starts empty, so a group with no entries binds to an empty list rather than null.
    /// </summary>
    public List<DiscussCatchUpItem> KeyDecisions { get; set; } = [];
    public List<DiscussCatchUpItem> ActionItems { get; set; } = [];
    public List<DiscussCatchUpItem> Blockers { get; set; } = [];
    public List<DiscussCatchUpItem> SiteProgress { get; set; } = [];
    public string ShareableBrief { get; set; } = string.Empty;
    public int MessageCount { get; set; }
    public int ParticipantCount { get; set; }
    public long TimeRangeStartMs { get; set; }
    public long TimeRangeEndMs { get; set; }
    public string? DetectedLang { get; set; }
    public string? TargetLang { get; set; }
    public bool Empty { get; set; }
    public string Model { get; set; } = string.Empty;
    public bool Cached { get; set; }
    public bool IsPaidPlanRequired { get; set; }
    public bool IsRateLimited { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
