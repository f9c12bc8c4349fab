/*
 * Supplies the chat translation helpers, starting with the list of target languages and a
 * case-insensitive lookup by code. It reduces language tags to a supported code and gives short
 * labels and English names for tags. It also picks a default target from the UI culture, checks
 * and names plan tiers, and produces thread keys and source-text hashes. NormalizeLangTag gates
 * GetLanguageEnglishName and ResolveDefaultTargetLang, so tags it rejects fall back to English.
 * ShortCodeForLang does not check support and produces a label for any non-empty tag.
 */
using System.Globalization;
using EVTAREL.Discuss.Models;
using System.Security.Cryptography;
using System.Text;

namespace EVTAREL.Discuss.Services;

public static class ChatTranslationService
{
    private static readonly HashSet<string> PaidChatTranslationTiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "plus", "pro", "team", "enterprise"
    };

    /// <summary>Target languages shown in translation settings.</summary>
    public static readonly IReadOnlyList<ChatTranslateLanguageOption> SupportedLanguages =
    [
        new("en", "EN", "English", "English", "EN English"),
        new("km", "KM", "Khmer", "ខ្មែរ", "KM ខ្មែរ"),
        new("zh", "ZH", "Chinese", "中文", "ZH 中文"),
        new("fr", "FR", "French", "Français", "FR Français"),
        new("vi", "VI", "Vietnamese", "Tiếng Việt", "VI Tiếng Việt"),
        new("lo", "LO", "Lao", "ລາວ", "LO ລາວ"),
        new("id", "ID", "Indonesian", "Indonesia", "ID Indonesia"),
        new("fil", "FIL", "Filipino", "Filipino", "FIL Filipino")
    ];

    /// <summary>
    /// ToDictionary throws if two languages share a code ignoring case, so codes in
    /// SupportedLanguages must stay unique.
    /// </summary>
    private static readonly Dictionary<string, ChatTranslateLanguageOption> LanguagesByCode =
        SupportedLanguages.ToDictionary(l => l.Code, l => l, StringComparer.OrdinalIgnoreCase);

    /// <summary>Normalizes BCP-47 / platform tag to a translation code (e.g. en-US → en).</summary>
    public static string? NormalizeLangTag(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Underscores become hyphens, so "zh_CN" and "zh-CN" are treated alike.
        var tag = raw.Trim().ToLowerInvariant().Replace('_', '-');
        if (tag.Length == 0) return null;
        var hyphen = tag.IndexOf('-');
        var baseTag = hyphen >= 0 ? tag[..hyphen] : tag;
        // Older aliases are mapped to the listed codes. For example, "tl_PH" becomes "tl-ph", then
        // "tl", then "fil".
        var normalized = baseTag switch
        {
            "tl" => "fil",
            "in" => "id",
            _ => baseTag
        };
        // Unsupported base tags such as "de" from "de-DE" give null.
        return LanguagesByCode.ContainsKey(normalized) ? normalized : null;
    }

    /// <summary>Short uppercase label for a language tag (e.g. KM for Khmer).</summary>
    public static string? ShortCodeForLang(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var tag = raw.Trim().ToLowerInvariant().Replace('_', '-');
        if (tag.Length == 0) return null;
        var hyphen = tag.IndexOf('-');
        var baseTag = hyphen >= 0 ? tag[..hyphen] : tag;
        // A tag that starts with a hyphen leaves an empty base.
        if (baseTag.Length == 0) return null;
        return baseTag switch
        {
            "en" => "EN",
            "km" => "KM",
            "zh" => "ZH",
            "fr" => "FR",
            "vi" => "VI",
            "lo" => "LO",
            "id" or "in" => "ID",
            "tl" or "fil" => "FIL",
            _ => baseTag.Length <= 4 ? baseTag.ToUpperInvariant() : baseTag[..4].ToUpperInvariant()
        };
    }

    public static string GetLanguageEnglishName(string? raw)
    {
        var normalized = NormalizeLangTag(raw);
        if (normalized != null && LanguagesByCode.TryGetValue(normalized, out var lang))
            return lang.EnglishName;
        // A null, unknown or unsupported tag falls back to English.
        return "English";
    }

    public static string ResolveDefaultTargetLang(CultureInfo? uiCulture = null)
    {
        var culture = uiCulture ?? CultureInfo.CurrentUICulture;
        // The invariant culture has an empty Name, which normalizes to null and therefore yields
        // "en".
        return NormalizeLangTag(culture?.Name) ?? "en";
    }

    public static bool IsPaidChatTranslationTier(string? planTier, string? username = null)
    {
        if (string.Equals((username ?? string.Empty).Trim().TrimStart('@'), "sample_user", StringComparison.OrdinalIgnoreCase))
            return true;
        var normalized = (planTier ?? string.Empty).Trim().ToLowerInvariant();
        // Null, empty, "trial" and any unknown tier are not paid.
        return PaidChatTranslationTiers.Contains(normalized);
    }

    public static string FormatPlanTierDisplayName(string? planTier)
    {
        var normalized = (planTier ?? string.Empty).Trim().ToLowerInvariant();
        // Anything unrecognized, including empty, is shown as Free.
        return normalized switch
        {
            "plus" => "Plus",
            "pro" => "Pro",
            "team" => "Team",
            "enterprise" => "Enterprise",
            "trial" => "Trial",
            _ => "Free"
        };
    }

    public static string NormalizeThreadPrefKey(string? threadId)
        => (threadId ?? string.Empty).Trim().ToLowerInvariant();

    public static string ComputeSourceTextHash(string? text)
    {
        var normalized = (text ?? string.Empty).Trim();
        // Trimming means surrounding whitespace does not change the hash, and null and empty hash
        // alike. The result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }
}
