/*
 * Immutable record carrying a foreign-message count, a dominant foreign language and a banner
 * flag.
 */
namespace EVTAREL.Discuss.Models;

public sealed record ThreadForeignLanguageSummary(
    int ForeignMessageCount,
    string DominantForeignLang,
    bool ShouldSuggestBanner);
