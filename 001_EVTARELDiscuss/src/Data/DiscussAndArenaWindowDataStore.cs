/*
 * Defines two data carriers set only at creation: a positional record for message-change notices
 * and an init-only class for local search hits.
 */
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// IsDeleted defaults to false, so callers reporting edits or additions can omit it.
    /// </summary>
    public sealed record ThreadMessageUpdatedEventArgs(string ThreadId, DiscussMessageItem Message, bool IsDeleted = false);

    /// <summary>
    /// One message hit from local translation FTS.
    /// </summary>
    public sealed class LocalFtsMessageHit
    {
        public string ThreadId { get; init; } = string.Empty;
        public DiscussMessageItem Message { get; init; } = new();
        /// <summary>Translated text that matched the search.</summary>
        public string MatchedTranslatedText { get; init; } = string.Empty;
    }
}
