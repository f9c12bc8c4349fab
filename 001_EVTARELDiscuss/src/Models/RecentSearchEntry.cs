/*
 * Stores one saved search and its filters, and on every read derives two display strings from
 * them: a headline, and a badge listing the sender, project and category filters.
 */
using System.IO;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// A recent search the user ran. One click replays the search by populating the
/// search box with the stored text.
/// </summary>
public sealed class RecentSearchEntry
{
    public long Id { get; init; }
    public string Scope { get; init; } = "global";
    public string QueryText { get; init; } = string.Empty;
    public string SenderFilter { get; init; } = string.Empty;
    public string ProjectFilter { get; init; } = string.Empty;
    public string Category { get; init; } = "all";
    public long UpdatedAt { get; init; }

    /// <summary>
    /// Display string shown as the row's headline. Empty queries render as
    /// "from:name" or the category name.
    /// </summary>
    public string DisplayLabel
    {
        // Precedence is query, then sender, then category: a blank query with sender "ops" shows
        // "from:ops", and with both blank the raw Category is shown, "all" included.
        get
        {
            if (!string.IsNullOrWhiteSpace(QueryText))
                return QueryText;
            if (!string.IsNullOrWhiteSpace(SenderFilter))
                return $"from:{SenderFilter}";
            return Category;
        }
    }

    /// <summary>
    /// Compact metadata badge — sender / project / category, joined with
    /// " · ". Empty when the row has no extra context.
    /// </summary>
    public string FilterBadgeText
    {
        get
        {
            var bits = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(SenderFilter))
                bits.Add($"from:{SenderFilter}");
            // The project filter is treated as a path and shown by bare file name, so
            // "plans/Tower.mpp" becomes "Tower".
            if (!string.IsNullOrWhiteSpace(ProjectFilter))
                bits.Add(Path.GetFileNameWithoutExtension(ProjectFilter));
            // "all" and "chats" are left out in any casing; other categories appear as stored.
            if (!string.IsNullOrWhiteSpace(Category) &&
                !string.Equals(Category, "all", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Category, "chats", StringComparison.OrdinalIgnoreCase))
            {
                bits.Add(Category);
            }

            return string.Join(" · ", bits);
        }
    }

    /// <summary>True when <see cref="FilterBadgeText"/> has visible content.</summary>
    public bool HasFilterBadge => !string.IsNullOrWhiteSpace(FilterBadgeText);
}
