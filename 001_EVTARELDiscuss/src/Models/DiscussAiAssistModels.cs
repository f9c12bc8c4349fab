/*
 * Defines a composer writing-assist call. The request names a mode and can add a tone, target
 * language, thread, custom instruction and reply context. The response returns the rewritten text,
 * quick-reply chips, model and cache details, and plan and rate-limit flags.
 */
namespace EVTAREL.Discuss.Models;

/// <summary>
/// Composer AI assist request.
/// </summary>
public sealed class DiscussAiAssistRequest
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Mode is "proofread" unless the caller sets another value.
    /// </summary>
    public string Mode { get; set; } = "proofread";
    public string? ThreadId { get; set; }
    public string? Tone { get; set; }
    public string? TargetLang { get; set; }
    public string? CustomInstruction { get; set; }
    public string? ReplyContext { get; set; }
    /// <summary>
    /// ForceRefresh is sent as a flag alongside the text; this class does nothing with it.
    /// </summary>
    public bool ForceRefresh { get; set; }
}

/// <summary>
/// One suggested reply chip returned from AI assist.
/// </summary>
public sealed class DiscussAiQuickReply
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Normalized AI assist response.
/// </summary>
public sealed class DiscussAiAssistResponse
{
    public bool Success { get; set; }
    public string RewrittenText { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string? DetectedLang { get; set; }
    public string? Tone { get; set; }
    public string? TargetLang { get; set; }
    public string Model { get; set; } = string.Empty;
    public bool Cached { get; set; }
    public bool IsPaidPlanRequired { get; set; }
    public bool IsRateLimited { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default, so a reply with no suggestions still gives a list that can be enumerated.
    /// </summary>
    public List<DiscussAiQuickReply> QuickReplies { get; set; } = [];
}
