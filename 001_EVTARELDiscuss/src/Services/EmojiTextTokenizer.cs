/*
 * Splits message text into plain runs and emoji segments for display, asking ColorEmojiEngine for
 * an image for each grapheme. A cheap character scan turns away text with no candidate characters
 * before any grapheme work. Results for short inputs go into a shared bounded cache, which is
 * wiped whenever the engine raises FontLoaded and is bypassed while the engine reports
 * IsWarmingUp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Media;

namespace EVTAREL.Discuss.Services;

/// <summary>A renderable slice of display text plus optional emoji artwork.</summary>
public readonly record struct EmojiTextSegment(
    string Text,
    bool IsEmoji,
    DrawingImage? EmojiImage);

public static class EmojiTextTokenizer
{
    /// <summary>
    /// When the cache reaches this many entries it is cleared all at once rather than trimmed.
    /// </summary>
    private const int MaxTokenCacheEntries = 512;
    /// <summary>
    /// Longer inputs are tokenized on every call and never stored.
    /// </summary>
    private const int MaxCacheableLength = 512;
    private static readonly ConcurrentDictionary<string, IReadOnlyList<EmojiTextSegment>> TokenCache =
        new(StringComparer.Ordinal);

    private static bool _fontLoadedHooked;

    /// <summary>
    /// Subscribes once, on the first call that gets past the quick checks in Tokenize.
    /// </summary>
    private static void EnsureWarmupCacheInvalidationHook()
    {
        if (_fontLoadedHooked)
            return;

        _fontLoadedHooked = true;
        // Cached segments hold images resolved before the font loaded, so a font load discards
        // them all.
        ColorEmojiEngine.Instance.FontLoaded += (_, _) => TokenCache.Clear();
    }

    /// <summary>Fast scalar check before expensive grapheme enumeration or cache maintenance.</summary>
    public static bool MayContainEmoji(ReadOnlySpan<char> span)
    {
        for (var i = 0; i < span.Length; i++)
        {
            var ch = span[i];
            // Any surrogate, U+FE0F, U+20E3 or character in the two listed ranges counts. A true
            // result only means the full grapheme pass must run, and any surrogate pair passes,
            // emoji or not.
            if (char.IsSurrogate(ch) || ch == '\uFE0F' || ch == '\u20E3'
                || (ch >= '\u2600' && ch <= '\u27BF')
                || (ch >= '\u2B00' && ch <= '\u2BFF'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits display text into plain text runs and emoji rendering hints.
    /// Without rendered color glyphs, returns a single plain segment (fallback for any font).
    /// </summary>
    public static IReadOnlyList<EmojiTextSegment> Tokenize(string? input)
    {
        if (string.IsNullOrEmpty(input))
            return Array.Empty<EmojiTextSegment>();

        // Common chat messages have zero emoji or variation selectors — skip StringInfo + cache.
        if (!MayContainEmoji(input.AsSpan()))
            return new[] { new EmojiTextSegment(input, false, null) };

        var engine = ColorEmojiEngine.Instance;
        var cacheable = !engine.IsWarmingUp && input.Length <= MaxCacheableLength;
        // The cache is keyed by the exact input string with ordinal comparison.
        if (cacheable && TokenCache.TryGetValue(input, out var cached))
            return cached;

        EnsureWarmupCacheInvalidationHook();

        var segments = new List<EmojiTextSegment>();
        var plain = new StringBuilder();

        // Text elements keep multi-code-unit sequences together, so each grapheme is offered to
        // the engine whole.
        var enumerator = StringInfo.GetTextElementEnumerator(input);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (engine.TryGetDrawingImage(element, out var image) && image is not null)
            {
                // Consecutive plain elements build up one run, which is flushed only when an emoji
                // image breaks it. For example, "hi 👍!" gives "hi ", the 👍 image, then "!" when
                // the engine returns an image for 👍.
                if (plain.Length > 0)
                {
                    segments.Add(new EmojiTextSegment(plain.ToString(), false, null));
                    plain.Clear();
                }

                segments.Add(new EmojiTextSegment(element, true, image));
            }
            else
            {
                plain.Append(element);
            }
        }

        if (plain.Length > 0)
            segments.Add(new EmojiTextSegment(plain.ToString(), false, null));

        if (cacheable)
        {
            // Cache holds an array snapshot, not the mutable segment list.
            IReadOnlyList<EmojiTextSegment> snapshot = segments.ToArray();
            if (TokenCache.Count >= MaxTokenCacheEntries)
                TokenCache.Clear();

            TokenCache[input] = snapshot;
            return snapshot;
        }

        return segments;
    }

    /// <summary>True when the string contains at least one colorized emoji glyph.</summary>
    public static bool ContainsRenderableColorEmoji(string? input)
    {
        if (string.IsNullOrEmpty(input) || !MayContainEmoji(input.AsSpan()))
            return false;

        var engine = ColorEmojiEngine.Instance;
        var enumerator = StringInfo.GetTextElementEnumerator(input);
        while (enumerator.MoveNext())
        {
            // Stops at the first element the engine resolves and never touches TokenCache.
            if (engine.TryGetDrawingImage(enumerator.GetTextElement(), out _))
                return true;
        }

        return false;
    }
}
