/*
 * Maps a user or task thread to one of a fixed set of two-colour gradients, so the same identity
 * always gets the same colours. ResolveSeed turns a positive id, or else a hash of the normalized
 * name, into a seed. The palette-index methods scramble that seed and reduce it modulo the palette
 * length. The hex and brush getters then index either into the palette tuples or into brush arrays
 * built once at type initialization. The brushes are frozen and shared between callers, and
 * critical task threads skip the hash and always get red.
 */
using System.Windows.Media;

namespace EVTAREL.Discuss.Services;

public static class AvatarPaletteHelper
{
    public static readonly (string Start, string End)[] Palettes =
    [
        ("#FF516A", "#FF885E"), ("#FFA85C", "#F77E38"), ("#A667F3", "#8B5CF6"),
        ("#54CB68", "#34D399"), ("#28C9B7", "#06B6D4"), ("#2AABEE", "#2563EB"), ("#FF70A6", "#EC4899")
    ];

    /// <summary>
    /// This is built after Palettes because static field initializers run in textual order. If it
    /// were moved above Palettes, BuildGradientCache would find Palettes null.
    /// </summary>
    private static readonly Brush[] CachedGradientBrushes = BuildGradientCache();

    public static long ResolveSeed(long userId, string name)
    {
        // Positive ids are used directly as the seed, and zero or negative ids fall through to the
        // name.
        if (userId > 0) return userId;
        // Trimming, dropping a leading '@' and lowercasing make "@Alice " and "alice" produce the
        // same seed.
        var normalized = (name ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            unchecked
            {
                long hash = 0;
                // This is a polynomial rolling hash that wraps silently on overflow. For example,
                // "ab" gives 0*31+97 = 97, then 97*31+98 = 3105.
                foreach (var ch in normalized)
                    hash = hash * 31 + ch;
                // Masking keeps only the low 32 bits, so the value lies in 0..4294967295 and is
                // never negative.
                hash &= 0xFFFFFFFFL;
                if (hash != 0) return Math.Abs(hash);
            }
        }
        // An empty name or a zero hash falls back to seed 1, so all such inputs share a palette.
        return 1;
    }

    public static int ResolvePaletteIndex(long userId, string name)
    {
        var seed = ResolveSeed(userId, name);
        // The seed is multiplied with wraparound, kept to its low 32 bits so it stays
        // non-negative, and then reduced modulo 7. For example, seed 1 gives 2654435761 % 7 = 5,
        // which selects the blue pair.
        return (int)((unchecked(seed * 2654435761L) & 0xFFFFFFFFL) % Palettes.Length);
    }

    public static string GetPrimaryHex(long userId, string name)
    {
        var index = ResolvePaletteIndex(userId, name);
        // The primary colour is the End colour of the pair.
        return Palettes[index].End;
    }

    public static Brush GetGradientBrush(long userId, string name)
    {
        var index = ResolvePaletteIndex(userId, name);
        return CachedGradientBrushes[index];
    }

    private static readonly Brush CriticalBrush = CreateFrozenGradient("#EF4444", "#DC2626");
    private static readonly Brush GeneralProjectBrush = CreateFrozenGradient("#0EA5E9", "#0284C7");
    private static readonly Brush SavedMessagesBrush = CreateFrozenGradient("#38BDF8", "#0284C7");

    public static Brush GetCriticalBrush() => CriticalBrush;
    public static Brush GetGeneralProjectBrush() => GeneralProjectBrush;
    public static Brush GetSavedMessagesBrush() => SavedMessagesBrush;
    /// <summary>
    /// The brand blue shares the saved-messages brush instance.
    /// </summary>
    public static Brush GetBrandBlueGradientBrush() => SavedMessagesBrush;

    public static readonly (string Start, string End)[] TaskPalettes =
    [
        ("#0EA5E9", "#0284C7"), ("#10B981", "#059669"), ("#14B8A6", "#0D9488"),
        ("#3B82F6", "#2563EB"), ("#64748B", "#475569")
    ];

    private static readonly Brush[] CachedTaskGradientBrushes = BuildTaskGradientCache();

    public static int ResolveTaskPaletteIndex(long seedId, string key)
    {
        var seed = ResolveSeed(seedId, key);
        // This uses the same scrambling as the user palette but modulo 5. For example, seed 1
        // gives 2654435761 % 5 = 1, which selects the green pair.
        return (int)((unchecked(seed * 2654435761L) & 0xFFFFFFFFL) % TaskPalettes.Length);
    }

    public static string GetTaskPrimaryHex(long seedId, string key, bool isCritical = false)
    {
        // This hex is the End colour of CriticalBrush, so the hex and brush getters stay
        // consistent for critical threads.
        if (isCritical) return "#DC2626";
        var index = ResolveTaskPaletteIndex(seedId, key);
        return TaskPalettes[index].End;
    }

    public static Brush GetTaskThreadBrush(long seedId, string key, bool isCritical = false)
    {
        if (isCritical) return CriticalBrush;
        var index = ResolveTaskPaletteIndex(seedId, key);
        return CachedTaskGradientBrushes[index];
    }

    private static Brush[] BuildGradientCache()
    {
        var cache = new Brush[Palettes.Length];
        for (var i = 0; i < Palettes.Length; i++)
            cache[i] = CreateFrozenGradient(Palettes[i].Start, Palettes[i].End);
        return cache;
    }

    private static Brush[] BuildTaskGradientCache()
    {
        var cache = new Brush[TaskPalettes.Length];
        for (var i = 0; i < TaskPalettes.Length; i++)
            cache[i] = CreateFrozenGradient(TaskPalettes[i].Start, TaskPalettes[i].End);
        return cache;
    }

    /// <summary>
    /// ConvertFromString throws on a malformed hex string. The gradient runs diagonally from
    /// top-left to bottom-right in relative coordinates, and Freeze makes the brush read-only and
    /// shareable across threads.
    /// </summary>
    private static Brush CreateFrozenGradient(string startHex, string endHex)
    {
        var colorStart = (Color)ColorConverter.ConvertFromString(startHex);
        var colorEnd = (Color)ColorConverter.ConvertFromString(endHex);
        var brush = new LinearGradientBrush(colorStart, colorEnd,
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        brush.Freeze();
        return brush;
    }
}
