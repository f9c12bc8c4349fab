/*
 * Converts an emoji string into its vector image from the shared ColorEmojiEngine for one-way
 * bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

/// <summary>Converts a grapheme string to a <see cref="DrawingImage"/> via the shared <see cref="ColorEmojiEngine"/>.</summary>
public sealed class ColorEmojiImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string emoji) return null;
        // Non-string values and failed or null lookups yield null rather than a fallback image.
        return ColorEmojiEngine.Instance.TryGetDrawingImage(emoji, out var img) && img is { } ? img : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
