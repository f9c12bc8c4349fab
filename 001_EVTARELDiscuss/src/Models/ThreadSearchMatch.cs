/*
 * Page results for thread search and global search. HasMore with the NextBeforeMs and NextBeforeId
 * pair forms the cursor for requesting the next page, and TotalEstimate is carried alongside
 * rather than counted from the list.
 */
namespace EVTAREL.Discuss.Models;

public sealed class ThreadSearchPageResult
{
    public List<ThreadSearchMatch> Matches { get; init; } = new List<ThreadSearchMatch>();
    public bool HasMore { get; init; }
    public long? NextBeforeMs { get; init; }
    public long? NextBeforeId { get; init; }
    public int TotalEstimate { get; init; }
}

public sealed class GlobalSearchPageResult
{
    /// <summary>
    /// Display-ready result rows.
    /// </summary>
    public List<GlobalSearchResultItem> Items { get; init; } = new List<GlobalSearchResultItem>();

    /// <summary>
    /// Raw search hits.
    /// </summary>
    public List<Services.DiscussSearchMessageHit> RawMessageHits { get; init; } = new List<Services.DiscussSearchMessageHit>();

    public bool HasMore { get; init; }
    public long? NextBeforeMs { get; init; }
    public long? NextBeforeId { get; init; }
    public int TotalEstimate { get; init; }
}
