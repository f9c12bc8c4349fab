/*
 * Init-only result of a pin toggle or pin query: the status, the thread's current pins and cap,
 * any pin displaced at that cap, and an optional system message or error text.
 */
using System.Collections.Generic;

namespace EVTAREL.Discuss.Models;

/// <summary>Result of a Discuss pin toggle or query.</summary>
public sealed class DiscussPinApiResult
{
    public DiscussPinApiStatus Status { get; init; }

    public string ThreadId { get; init; } = string.Empty;

    /// <summary>Pinned message ids, newest first (WhatsApp-style banner primary = first id).</summary>
    public List<long> PinnedMessageIds { get; init; }

    /// <summary>Full pinned message rows, newest first.</summary>
    public List<DiscussMessageItem> PinnedMessages { get; init; }

    /// <summary>Maximum pins allowed per thread.</summary>
    public int MaxPins { get; init; } = 3;

    /// <summary>Oldest pinned message id bumped when the thread was at cap (null if none replaced).</summary>
    public long? ReplacedMessageId { get; init; }

    /// <summary>
    /// Declared nullable, so check it before reading.
    /// </summary>
    public DiscussMessageItem? SystemMessage { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;
}
