/*
 * Holds the fixed emoji picker data and the queries over it: a category list, a flat entry list in
 * display order, an ordinal lookup by emoji string, and a process-wide most-recent list. Callers
 * record picks with RecordRecent and read them back through GetRecentEntries, which resolves each
 * stored string against the lookup. Filter and GetExtendedReactionEntries work on the entry list
 * and build a new list on every call, and tooltip labels come from the same lookup. The recent
 * list is the only mutable state, and one lock guards it.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVTAREL.Discuss.Services;

/// <summary>Single source of truth for built-in emoji picks.</summary>
public sealed record EmojiCatalogEntry(
    string Emoji,
    string Label,
    string Keywords,
    string CategoryKey);

/// <summary>
/// Key matches EmojiCatalogEntry.CategoryKey for the three picker categories; CategoryRecent has no
/// row here.
/// </summary>
public sealed record EmojiCatalogCategory(
    string Key,
    string Title,
    string IconEmoji);

public static class EmojiCatalog
{
    /// <summary>
    /// Only the placeholder entries built in GetRecentEntries use this key. No entry in All uses
    /// it, so Filter with this key returns an empty list.
    /// </summary>
    public const string CategoryRecent = "recent";
    public const string CategoryReactions = "reactions";
    public const string CategoryGestures = "gestures";
    public const string CategoryWork = "work";

    public static readonly IReadOnlyList<EmojiCatalogCategory> Categories =
    [
        new(CategoryReactions, "Faces & Mood", "😊"),
        new(CategoryGestures, "Gestures", "👏"),
        new(CategoryWork, "Site & Work", "🚧"),
    ];

    /// <summary>
    /// Filter and GetExtendedReactionEntries return results in this order. Keywords is one
    /// space-separated string that is searched by substring, so a term also matches inside longer
    /// words.
    /// </summary>
    public static readonly IReadOnlyList<EmojiCatalogEntry> All =
    [
        new("❤️", "Red Heart", "heart love favorite react like", CategoryReactions),
        new("😆", "Grinning Squinting", "laugh haha lol funny happy", CategoryReactions),
        new("🥰", "Smiling With Hearts", "love adore cute warm thank", CategoryReactions),
        new("😂", "Face With Tears of Joy", "laugh lol haha cry joy funny", CategoryReactions),
        new("😊", "Smiling Face", "smile happy blush warm nice", CategoryReactions),
        new("😄", "Grinning Smile", "smile happy joy glad", CategoryReactions),
        new("😁", "Beaming Smile", "grin happy excited cheese", CategoryReactions),
        new("😍", "Heart Eyes", "love great awesome wow", CategoryReactions),
        new("🤩", "Star-Struck", "amazing wow awesome star", CategoryReactions),
        new("🥳", "Partying Face", "party celebrate congrats milestone", CategoryReactions),
        new("😎", "Smiling With Sunglasses", "cool awesome nice chill", CategoryReactions),
        new("😅", "Grinning Sweat", "phew relief oops haha", CategoryReactions),
        new("😇", "Smiling With Halo", "good clean innocent angel", CategoryReactions),
        new("🤔", "Thinking Face", "think question review check hmm", CategoryReactions),
        new("😮", "Face With Open Mouth", "wow surprised oh shock", CategoryReactions),
        new("😢", "Crying Face", "sad sorry cry tear", CategoryReactions),
        new("😭", "Loudly Crying", "sob cry sad help", CategoryReactions),

        new("👍", "Thumbs Up", "thumbs up ok yes approve agree good", CategoryGestures),
        new("👎", "Thumbs Down", "thumbs down no reject disagree bad", CategoryGestures),
        new("👏", "Clapping Hands", "clap bravo congrats applause well done", CategoryGestures),
        new("🙏", "Folded Hands", "pray thanks thank you please appreciate", CategoryGestures),
        new("🙌", "Raising Hands", "hooray celebrate cheers hands up", CategoryGestures),
        new("✍️", "Writing Hand", "write note sign edit spec draw", CategoryGestures),
        new("👌", "OK Hand", "ok okay perfect fine noted", CategoryGestures),
        new("🤝", "Handshake", "deal agree partner welcome confirm", CategoryGestures),
        new("💪", "Flexed Biceps", "strong team power push let's go", CategoryGestures),
        new("👋", "Waving Hand", "hi hello bye wave morning", CategoryGestures),
        new("✌️", "Victory Hand", "peace two done ok", CategoryGestures),
        new("👀", "Eyes", "look check see watch review inspect", CategoryGestures),

        new("✅", "Check Mark", "done complete approved check yes verify", CategoryWork),
        new("⚠️", "Warning", "warning caution alert danger issue safety", CategoryWork),
        new("🚧", "Construction", "construction work site barrier wip progress", CategoryWork),
        new("🔥", "Fire", "fire lit hot urgent great fast", CategoryWork),
        new("🎉", "Party Popper", "celebrate congrats launch milestone done", CategoryWork),
        new("💯", "Hundred Points", "100 perfect exact full agree", CategoryWork),
        new("❌", "Cross Mark", "no cancel error failed stop reject", CategoryWork),
        new("💡", "Light Bulb", "idea tip solution smart note", CategoryWork),
        new("⚡", "High Voltage", "fast urgent priority power electric", CategoryWork),
        new("⭐", "Star", "star important highlight pin favorite", CategoryWork),
        new("🏗️", "Building Construction", "crane building site structure tower", CategoryWork),
        new("👷", "Construction Worker", "worker engineer helmet safety team", CategoryWork),
        new("📐", "Triangular Ruler", "design cad drawing dimension geometry", CategoryWork),
        new("📏", "Straight Ruler", "measure length size spec", CategoryWork),
        new("📋", "Clipboard", "checklist schedule task log report", CategoryWork),
        new("📌", "Pushpin", "pin important remember attach", CategoryWork),
        new("📅", "Calendar", "date deadline schedule milestone lookahead", CategoryWork),
        new("🔧", "Wrench", "fix repair tool maintenance setting", CategoryWork),
        new("🔨", "Hammer", "build construct fix work", CategoryWork),
        new("📸", "Camera With Flash", "photo snapshot site picture proof", CategoryWork),
        new("📂", "Open File Folder", "file folder document dwg pdf", CategoryWork),
        new("💬", "Speech Balloon", "chat comment discuss note", CategoryWork),
        new("🚀", "Rocket", "launch ship deploy fast go", CategoryWork),
        new("☕", "Hot Beverage", "coffee break morning relax", CategoryWork),
    ];

    private static readonly object RecentGate = new();
    /// <summary>
    /// Newest first, distinct by ordinal comparison, and at most MaxRecentEmojis items. It is only
    /// read or written while RecentGate is held.
    /// </summary>
    private static readonly List<string> RecentEmojisInternal = new();
    private const int MaxRecentEmojis = 14;

    /// <summary>
    /// Maps each emoji string to its entry with ordinal comparison. TryAdd keeps the first entry if
    /// the same emoji appears twice in All.
    /// </summary>
    private static Dictionary<string, EmojiCatalogEntry> BuildIndex()
    {
        var map = new Dictionary<string, EmojiCatalogEntry>(System.StringComparer.Ordinal);
        foreach (var e in All)
            map.TryAdd(e.Emoji, e);
        return map;
    }

    public static void RecordRecent(string emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji))
            return;

        // Trimming before storing means " 👍" and "👍" share one slot.
        var clean = emoji.Trim();
        lock (RecentGate)
        {
            // Move-to-front: any earlier copy is removed before the insert at index 0, so
            // recording an emoji that is fifth in the list makes it first without a duplicate.
            RecentEmojisInternal.RemoveAll(e => string.Equals(e, clean, System.StringComparison.Ordinal));
            RecentEmojisInternal.Insert(0, clean);
            // Caps the list: with 14 items already stored, recording a fifteenth distinct emoji
            // drops the oldest one at the end.
            if (RecentEmojisInternal.Count > MaxRecentEmojis)
                RecentEmojisInternal.RemoveRange(MaxRecentEmojis, RecentEmojisInternal.Count - MaxRecentEmojis);
        }
    }

    public static IReadOnlyList<EmojiCatalogEntry> GetRecentEntries()
    {
        List<string> recent;
        // Copies under the lock so the lookups below run without holding it and cannot see the
        // list change mid-loop.
        lock (RecentGate)
            recent = [.. RecentEmojisInternal];

        var list = new List<EmojiCatalogEntry>(recent.Count);
        foreach (var e in recent)
        {
            // A recorded emoji that is not in the catalog still appears, as a placeholder whose
            // label and keywords are the emoji itself.
            if (ByEmoji.TryGetValue(e, out var entry))
                list.Add(entry);
            else
                list.Add(new EmojiCatalogEntry(e, e, e, CategoryRecent));
        }

        return list;
    }

    public static string GetTooltipLabel(string emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji))
            return string.Empty;

        // Falls back to the trimmed input itself when the emoji is not in the catalog.
        return ByEmoji.TryGetValue(emoji.Trim(), out var e)
            ? e.Label
            : emoji.Trim();
    }

    /// <param name="categoryKey">"all" or a category key; empty means all.</param>
    public static IReadOnlyList<EmojiCatalogEntry> Filter(string query, string? categoryKey = null)
    {
        var q = (query ?? string.Empty).Trim();
        var cat = (categoryKey ?? string.Empty).Trim();

        IEnumerable<EmojiCatalogEntry> pool = All;
        // Null, empty or "all" (any case) keeps every entry. Any other value must equal a
        // CategoryKey ignoring case, so an unknown key yields an empty list.
        if (!string.IsNullOrEmpty(cat) && !string.Equals(cat, "all", System.StringComparison.OrdinalIgnoreCase))
            pool = pool.Where(e => string.Equals(e.CategoryKey, cat, System.StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(q))
        {
            // Substring match, against the emoji ordinally and against label and keywords ignoring
            // case. For example, "ok" matches Thumbs Up, OK Hand and Victory Hand, and also Eyes
            // through "look".
            pool = pool.Where(e =>
                e.Emoji.Contains(q, System.StringComparison.Ordinal)
                || e.Label.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                || e.Keywords.Contains(q, System.StringComparison.OrdinalIgnoreCase));
        }

        // Runs the deferred Where chain into a new list.
        return pool.ToList();
    }

    /// <summary>Emoji rows shown after the quick reaction chips.</summary>
    public static IReadOnlyList<EmojiCatalogEntry> GetExtendedReactionEntries(
        IEnumerable<string> excludeQuickReactions)
    {
        // A null sequence excludes nothing. Matching is ordinal on the exact string, so an entry
        // is excluded only when its code units are identical.
        var excluded = new HashSet<string>(excludeQuickReactions ?? [], System.StringComparer.Ordinal);
        return All.Where(e => !excluded.Contains(e.Emoji)).ToList();
    }

    /// <summary>
    /// Must stay declared after All: static initializers run in textual order, and BuildIndex would
    /// otherwise iterate All while it is still null and throw.
    /// </summary>
    private static readonly Dictionary<string, EmojiCatalogEntry> ByEmoji = BuildIndex();
}
