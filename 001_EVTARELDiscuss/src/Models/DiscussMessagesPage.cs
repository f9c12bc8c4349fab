/*
 * Init-only data holders for chat history: one page of messages with paging flags and pin data,
 * and one month of per-day calendar summaries keyed by a day string. Values are set once through
 * object initializers and then only read. The two computed properties on the day summary are
 * derived from the stored count and preview fields rather than stored.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Discuss.Models;

/// <summary>Paginated initial history payload (dashboard/API).</summary>
public sealed class DiscussMessagesPageResult
{
    /// <summary>
    /// Starts as an empty list, so a page built without messages is empty rather than null; the two
    /// pinned lists below have no initializer and stay null unless set.
    /// </summary>
    public List<DiscussMessageItem> Messages { get; init; } = new();

    /// <summary>Wall-clock floor (Unix ms); messages at or before this are omitted (for example after chat Clear).</summary>
    public long ClearedAtMs { get; init; }

    public long ServerSyncMs { get; init; }

    public bool HasMoreOlder { get; init; }

    public bool HasMoreNewer { get; init; }

    /// <summary>Newest pinned message ids (at most <see cref="MaxPins"/>).</summary>
    public List<long> PinnedMessageIds { get; init; }

    /// <summary>Full pinned message rows for banner display.</summary>
    public List<DiscussMessageItem> PinnedMessages { get; init; }

    /// <summary>Maximum pins allowed per thread.</summary>
    public int MaxPins { get; init; } = 3;
}

/// <summary>Per-day calendar summary for one DM thread month.</summary>
public sealed class DiscussCalendarDaySummary
{
    public string DateKey { get; init; } = string.Empty;

    public DateTime Date { get; init; }

    public int MessageCount { get; init; }

    public int MediaCount { get; init; }

    public string PreviewMediaUrl { get; init; } = string.Empty;

    public string PreviewMediaType { get; init; } = string.Empty;

    public string PreviewLocalPath { get; init; } = string.Empty;

    public long FirstMessageId { get; init; }

    public long FirstCreatedAtMs { get; init; }

    public long LastMessageId { get; init; }

    public long LastCreatedAtMs { get; init; }

    /// <summary>
    /// Any positive count is true; zero or a negative value both read as a day without messages.
    /// </summary>
    public bool HasMessages => MessageCount > 0;

    /// <summary>
    /// Either a preview URL or a local preview path is enough; MediaCount is not consulted, so a
    /// day with MediaCount 3 and both fields blank reports false.
    /// </summary>
    public bool HasVisualMedia =>
        !string.IsNullOrWhiteSpace(PreviewMediaUrl) ||
        !string.IsNullOrWhiteSpace(PreviewLocalPath);
}

/// <summary>Month-scoped calendar metadata for jump UI (no full transcript load).</summary>
public sealed class DiscussCalendarMonthResult
{
    public string ThreadId { get; init; } = string.Empty;

    public int Year { get; init; }

    public int Month { get; init; }

    public int TimezoneOffsetMinutes { get; init; }

    /// <summary>
    /// Ordinal comparison matches keys character for character, case included, so keys must always
    /// be built in one format.
    /// </summary>
    public HashSet<string> ActiveMonths { get; init; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, DiscussCalendarDaySummary> Days { get; init; } =
        new(StringComparer.Ordinal);

    /// <summary>True when the database has any stored rows for this thread (not only this month).</summary>
    public bool HasServerCoverage { get; init; }

    public long MinCreatedAtMs { get; init; }

    public long MaxCreatedAtMs { get; init; }
}
