/*
 * Works out where a message's text and its meta block sit inside a bubble: beside the last text
 * line when they fit together, otherwise dropped below the text. Compute first cleans every input,
 * then handles text-only and meta-only content. With both present it tries, in order, a single
 * line with the meta inline, the meta inline within the longest line's width, a bubble widened up
 * to the cap, and finally the dropped layout. All positions are relative to the text's top-left
 * corner, and TextY is always 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls;

public readonly record struct TelegramInlineTextLayoutResult(
    double Width,
    double Height,
    double TextY,
    double MetaX,
    double MetaY,
    bool DroppedMetaToNextLine);

public static class TelegramInlineBubbleLayoutCalculator
{
    public static TelegramInlineTextLayoutResult Compute(
        double minWidth,
        double maxWidth,
        double textWidth,
        double textHeight,
        double metaWidth,
        double metaHeight,
        int lineCount,
        double lastLineWidth,
        double longestLineWidth,
        double horizontalGap = 10,
        double baselineDrop = 2,
        double dropTopSpacing = 3)
    {
        // An infinite or NaN max width falls back to a 560 cap, and negatives become 0. Because
        // the floor is clamped into 0..cap, every width returned stays within the cap.
        var widthCap = double.IsInfinity(maxWidth) || double.IsNaN(maxWidth)
            ? 560
            : Math.Max(0, maxWidth);
        var widthFloor = Math.Clamp(double.IsNaN(minWidth) ? 0 : minWidth, 0, widthCap);
        var resolvedTextWidth = Math.Max(0, textWidth);
        var resolvedTextHeight = Math.Max(0, textHeight);
        var resolvedMetaWidth = Math.Max(0, metaWidth);
        var resolvedMetaHeight = Math.Max(0, metaHeight);
        var resolvedGap = Math.Max(0, horizontalGap);
        var resolvedBaselineDrop = Math.Max(0, baselineDrop);
        var resolvedDropTopSpacing = Math.Max(0, dropTopSpacing);

        // With no text, the bubble is only as wide as the meta (within floor and cap), and the
        // meta is pushed to the right edge.
        if (resolvedTextWidth <= 0
            && resolvedTextHeight <= 0)
        {
            var width = Math.Min(widthCap, Math.Max(widthFloor, resolvedMetaWidth));
            return new TelegramInlineTextLayoutResult(width, resolvedMetaHeight, 0, Math.Max(0, width - resolvedMetaWidth), 0, false);
        }

        // With no meta, MetaX equals the width, so the empty meta sits at the right edge.
        if (resolvedMetaWidth <= 0
            && resolvedMetaHeight <= 0)
        {
            var width = Math.Min(widthCap, Math.Max(widthFloor, resolvedTextWidth));
            return new TelegramInlineTextLayoutResult(width, resolvedTextHeight, 0, width, 0, false);
        }

        var inlineWidth = (lastLineWidth >= 0 ? lastLineWidth : resolvedTextWidth) + resolvedGap + resolvedMetaWidth;
        // Adding the baseline drop lets the meta sit slightly below the text's bottom, unless the
        // meta is taller than that.
        var inlineHeight = Math.Max(resolvedTextHeight + resolvedBaselineDrop, resolvedMetaHeight);
        if (lineCount <= 1
            && inlineWidth <= widthCap)
        {
            var nativeWidth = Math.Min(widthCap, Math.Max(widthFloor, Math.Max(resolvedTextWidth, inlineWidth)));
            return new TelegramInlineTextLayoutResult(nativeWidth, inlineHeight, 0, Math.Max(0, nativeWidth - resolvedMetaWidth), Math.Max(0, inlineHeight - resolvedMetaHeight), false);
        }

        var multilineWidth = Math.Min(widthCap, Math.Max(widthFloor, Math.Max(resolvedTextWidth, Math.Max(0, longestLineWidth))));
        if (inlineWidth <= multilineWidth)
        {
            return new TelegramInlineTextLayoutResult(multilineWidth, inlineHeight, 0, Math.Max(0, multilineWidth - resolvedMetaWidth), Math.Max(0, inlineHeight - resolvedMetaHeight), false);
        }

        // The inline row is wider than the longest line but still fits the cap, so the bubble
        // widens to fit it.
        if (inlineWidth <= widthCap)
        {
            var width = Math.Min(widthCap, Math.Max(multilineWidth, inlineWidth));
            return new TelegramInlineTextLayoutResult(width, inlineHeight, 0, Math.Max(0, width - resolvedMetaWidth), Math.Max(0, inlineHeight - resolvedMetaHeight), false);
        }

        // Dropped layout: the meta goes under the text with the top spacing between them. Example:
        // text height 40 and spacing 3 put MetaY at 43.
        var dropWidth = Math.Min(widthCap, Math.Max(widthFloor, Math.Max(resolvedTextWidth, resolvedMetaWidth)));
        var dropMetaY = resolvedTextHeight + resolvedDropTopSpacing;
        var dropHeight = dropMetaY + resolvedMetaHeight;
        return new TelegramInlineTextLayoutResult(dropWidth, dropHeight, 0, Math.Max(0, dropWidth - resolvedMetaWidth), dropMetaY, true);
    }
}
