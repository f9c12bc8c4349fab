/*
 * Declares the disposable storage engine's partial shell and a record for one history page.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine : IDisposable
{
}

/// <summary>
/// Record equality compares Messages by list reference, not contents.
/// </summary>
public sealed record LocalHistoryPageResult(
    List<DiscussMessageItem> Messages,
    int? EarliestSortOrder,
    bool HasMoreOlder);
