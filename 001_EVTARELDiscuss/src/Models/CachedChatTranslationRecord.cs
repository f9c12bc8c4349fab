/*
 * Stores one cached translation of a chat message into one target language, with the detected
 * source language and a millisecond update time.
 */
namespace EVTAREL.Discuss.Models;

public sealed class CachedChatTranslationRecord
{
    public long MessageId { get; set; }
    public string TargetLang { get; set; } = string.Empty;
    public string SourceTextHash { get; set; } = string.Empty;
    public string DetectedLang { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public long UpdatedAtMs { get; set; }
}
