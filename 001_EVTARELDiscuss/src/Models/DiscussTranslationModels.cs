/*
 * Defines the message translation data: a language option for the picker, one translated item per
 * message, the translate response with plan and rate-limit flags, and a smaller action result for
 * the UI. Each entry in Translations is one DiscussTranslatedItem, matched to its message by Id.
 */
namespace EVTAREL.Discuss.Models;

/// <summary>
/// Minimal language option carried by the language picker.
/// </summary>
public sealed record ChatTranslateLanguageOption(
    string Code,
    string ShortCode,
    string EnglishName,
    string NativeName,
    string PillLabel);

public sealed class DiscussTranslatedItem
{
    public string Id { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public string? DetectedLang { get; set; }
    public bool Cached { get; set; }
}

public sealed class DiscussTranslateResponse
{
    public bool Success { get; set; }
    public string TargetLang { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a response built without translations gives zero items instead
    /// of null.
    /// </summary>
    public List<DiscussTranslatedItem> Translations { get; set; } = [];
    public string PlanTier { get; set; } = string.Empty;
    public bool IsPaidPlanRequired { get; set; }
    public bool IsRateLimited { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Normalized translation action result so the UI can distinguish
/// entitlement, cache, and success cases.
/// </summary>
public sealed class DiscussTranslateActionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// FromCache sits beside Success so the UI can tell a cache hit from a fresh reply.
    /// </summary>
    public bool FromCache { get; set; }
    public bool IsPaidPlanRequired { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
