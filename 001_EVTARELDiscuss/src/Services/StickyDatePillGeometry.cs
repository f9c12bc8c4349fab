/*
 * Decides whether a floating date pill is shown over a scrolling message list, which date it
 * displays, and how far it moves. Compute is pure. It takes a snapshot of the visible items and
 * returns the label, the horizontal offset from the host centre, an upward push where the next
 * inline date pill collides, and the item whose inline pill duplicates the sticky one.
 */
namespace EVTAREL.Discuss.Services;

/// <summary>
/// Compute expects these in top-to-bottom order, with tops measured in the same space as
/// stickyRestTop.
/// </summary>
internal readonly record struct StickyDateViewportItem(
    int Index,
    DateTime LocalDate,
    string DateLabel,
    double ContainerTop,
    double ContainerBottom,
    bool HasInlineDatePill,
    double InlinePillTop,
    double InlinePillBottom,
    double? InlineCenterX);

internal readonly record struct StickyDateLayoutResult(
    bool ShouldShow,
    string DateLabel,
    DateTime? LocalDate,
    double OffsetX,
    double OffsetY,
    int SuppressedInlineItemIndex);

internal static class StickyDatePillLayoutCalculator
{
    public static StickyDateLayoutResult Compute(
        IReadOnlyList<StickyDateViewportItem> visibleItems,
        double hostWidth,
        double? viewportCenterX,
        double stickyRestTop,
        double stickyPillHeight,
        double pushGap = 4)
    {
        // The centre comes from viewportCenterX if positive, else the first item with a positive
        // InlineCenterX, else half the host width. For example, with hostWidth 400 and
        // viewportCenterX 210, OffsetX is 10.
        var fallbackCenterX = hostWidth > 0 ? hostWidth * 0.5 : 0;
        double? observedCenterX = null;
        if (visibleItems.Count > 0)
        {
            for (var i = 0; i < visibleItems.Count; i++)
            {
                if (visibleItems[i].InlineCenterX is { } itemCenterX && itemCenterX > 0)
                {
                    observedCenterX = itemCenterX;
                    break;
                }
            }
        }

        var resolvedCenterX = viewportCenterX is > 0
            ? viewportCenterX.Value
            : observedCenterX ?? fallbackCenterX;
        var offsetX = hostWidth > 0 ? Math.Round(resolvedCenterX - fallbackCenterX) : 0;
        if (visibleItems.Count == 0)
        {
            return new StickyDateLayoutResult(
                ShouldShow: false,
                DateLabel: string.Empty,
                LocalDate: null,
                OffsetX: offsetX,
                OffsetY: 0,
                SuppressedInlineItemIndex: -1);
        }

        // The sticky item is the last one whose marker (its inline pill top, or else its container
        // top) is at or above the rest line. The scan stops at the first item below the line once
        // one has been found.
        var currentStickyIndex = -1;
        for (var i = 0; i < visibleItems.Count; i++)
        {
            var item = visibleItems[i];
            var markerTop = item.HasInlineDatePill ? item.InlinePillTop : item.ContainerTop;
            if (markerTop <= stickyRestTop)
                currentStickyIndex = i;
            else if (currentStickyIndex >= 0)
                break;
        }

        if (currentStickyIndex < 0)
        {
            return new StickyDateLayoutResult(
                ShouldShow: false,
                DateLabel: string.Empty,
                LocalDate: null,
                OffsetX: offsetX,
                OffsetY: 0,
                SuppressedInlineItemIndex: -1);
        }

        var sticky = visibleItems[currentStickyIndex];
        if (string.IsNullOrWhiteSpace(sticky.DateLabel))
        {
            return new StickyDateLayoutResult(
                ShouldShow: false,
                DateLabel: string.Empty,
                LocalDate: null,
                OffsetX: offsetX,
                OffsetY: 0,
                SuppressedInlineItemIndex: -1);
        }

        // Heights below 16 fall back to 24.
        var pillHeight = stickyPillHeight >= 16 ? stickyPillHeight : 24;
        var pillBottom = stickyRestTop + pillHeight;
        double offsetY = 0;
        for (var i = currentStickyIndex + 1; i < visibleItems.Count; i++)
        {
            var next = visibleItems[i];
            if (!next.HasInlineDatePill)
                continue;

            // Only the first inline pill after the sticky item is checked. With rest top 8 and
            // height 24, pillBottom is 32. A pill at 30 is below 32+4, so OffsetY becomes
            // round(30-4-32) = -6, which pushes the sticky pill up.
            if (!(next.InlinePillTop < pillBottom + pushGap))
                break;

            offsetY = Math.Round(next.InlinePillTop - pushGap - pillBottom);
            break;
        }

        // The index is only reported when the sticky item has a positioned inline pill, signalled
        // by a bottom edge above 0.
        var suppressedIndex = sticky.HasInlineDatePill && sticky.InlinePillBottom > 0
            ? sticky.Index
            : -1;

        return new StickyDateLayoutResult(
            ShouldShow: true,
            DateLabel: sticky.DateLabel,
            LocalDate: sticky.LocalDate,
            OffsetX: offsetX,
            OffsetY: offsetY,
            SuppressedInlineItemIndex: suppressedIndex);
    }
}
