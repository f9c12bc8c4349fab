/*
 * Turns text into inline content. The tokenizer splits the text into segments. Emoji segments that
 * have an image become ColorEmojiVectorGlyph elements inside InlineUIContainers, and other text
 * becomes Runs. Glyph size is derived from the font size through ScaleFactor.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Shared builder for inline colour-emoji glyphs: emoji segments become <see cref="ColorEmojiVectorGlyph"/> elements
/// sized from the font size, other text stays as plain runs.
/// </summary>
internal static class ColorEmojiSpriteHelper
{
    /// <summary>Glyph height relative to the font size.</summary>
    public const double ScaleFactor = 1.18;

    /// <summary>
    /// Space in pixels added on each side of every glyph.
    /// </summary>
    public const double HorizontalMargin = 0.5;

    public static (double displayWidth, double displayHeight) ComputeSpriteSize(DrawingImage image, double fontSize)
    {
        // Height is ceil(fontSize × 1.18), using 12 for a non-positive font size. Width follows
        // the image's aspect ratio: font 14 gives a height of 17, and a 2:1 image becomes 34 wide.
        // Missing image dimensions count as square.
        double em = Math.Ceiling((fontSize > 0 ? fontSize : 12) * ScaleFactor);
        double aspect = image.Height > 0 && image.Width > 0 ? image.Width / image.Height : 1;
        return (Math.Ceiling(em * aspect), em);
    }

    public static FrameworkElement CreateInlineImage(string emoji, DrawingImage image, double fontSize)
    {
        (double w, double h) = ComputeSpriteSize(image, fontSize);
        // Tag keeps the source emoji text on the element.
        return new ColorEmojiVectorGlyph
        {
            SourceImage = image,
            Width = w,
            Height = h,
            Margin = new Thickness(HorizontalMargin, 0, HorizontalMargin, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = emoji
        };
    }

    /// <summary>
    /// Adds emoji segments that have an image as inline glyphs and all other non-empty segments as text runs.
    /// </summary>
    public static void PopulateInlineCollection(InlineCollection inlines, string text, double fontSize)
    {
        foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(text))
        {
            if (segment.IsEmoji && segment.EmojiImage is not null)
            {
                // Centred on the text baseline; the container's Tag also holds the emoji text.
                var container = new InlineUIContainer(CreateInlineImage(segment.Text, segment.EmojiImage, fontSize))
                {
                    BaselineAlignment = BaselineAlignment.Center,
                    Tag = segment.Text
                };
                inlines.Add(container);
            }
            else if (!string.IsNullOrEmpty(segment.Text))
            {
                // Emoji segments without an image end up here as plain text; empty segments add
                // nothing.
                inlines.Add(new Run(segment.Text));
            }
        }
    }
}
