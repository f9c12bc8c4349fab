/*
 * Arranges a chat row with up to three children. The first child is the message bubble, placed at
 * the left, or at the right for own messages. The second is an action rail set beside the bubble
 * on its open side, separated by Gap. The third is a strip covering the gap between them.
 * MeasureOverride sizes the bubble against the available width minus an optional reserve, and
 * reports the bubble's height with the full finite width, so arrangement can push own bubbles to
 * the right edge. ArrangeOverride places the rail, keeps a rail taller than the row inside the
 * enclosing ListBox's visible area, and derives the strip from the final positions; further
 * children are neither measured nor arranged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Lays out up to three children: the 1st is the bubble (<see cref="IsOwnMessage"/> aligns it to the right),
/// the 2nd is the hover rail placed beside the bubble, and the 3rd is a hit strip bridging bubble and rail.
/// </summary>
public sealed class BubbleHoverRowPanel : Panel
{
    /// <summary>
    /// IsOwnMessage and Gap only move children, so they invalidate arrange but not measure.
    /// </summary>
    public static readonly DependencyProperty IsOwnMessageProperty =
        DependencyProperty.Register(
            nameof(IsOwnMessage),
            typeof(bool),
            typeof(BubbleHoverRowPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(
            nameof(Gap),
            typeof(double),
            typeof(BubbleHoverRowPanel),
            new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Pixels subtracted from a finite available width (at least 280) before measuring the bubble; the bubble
    /// is never measured narrower than 220 because of it.
    /// </summary>
    public static readonly DependencyProperty ReserveSideGutterProperty =
        DependencyProperty.Register(
            nameof(ReserveSideGutter),
            typeof(double),
            typeof(BubbleHoverRowPanel),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public bool IsOwnMessage
    {
        get => (bool)GetValue(IsOwnMessageProperty);
        set => SetValue(IsOwnMessageProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public double ReserveSideGutter
    {
        get => (double)GetValue(ReserveSideGutterProperty);
        set => SetValue(ReserveSideGutterProperty, value);
    }

    /// <summary>
    /// When the rail is taller than the row, align its bottom with the row's bottom so it overflows upward
    /// instead of being centered.
    /// </summary>
    public static readonly DependencyProperty PreferUpwardOverflowProperty =
        DependencyProperty.Register(
            nameof(PreferUpwardOverflow),
            typeof(bool),
            typeof(BubbleHoverRowPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

    public bool PreferUpwardOverflow
    {
        get => (bool)GetValue(PreferUpwardOverflowProperty);
        set => SetValue(PreferUpwardOverflowProperty, value);
    }

    /// <summary>
    /// Inherits, so a value set on an ancestor is visible on every descendant.
    /// </summary>
    public static readonly DependencyProperty IsScrollHoverSuppressedProperty =
        DependencyProperty.RegisterAttached(
            "IsScrollHoverSuppressed",
            typeof(bool),
            typeof(BubbleHoverRowPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsScrollHoverSuppressed(DependencyObject element)
        => (bool)element.GetValue(IsScrollHoverSuppressedProperty);

    public static void SetIsScrollHoverSuppressed(DependencyObject element, bool value)
        => element.SetValue(IsScrollHoverSuppressedProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count == 0) return new Size(0, 0);

        UIElement bubbleChild = InternalChildren[0];

        // Example: available 400 with reserve 250 gives 150, which is raised to 220; below 280, or
        // with infinite width, the reserve is ignored.
        var measureAvail = availableSize;
        double rGuttierReserve = ReserveSideGutter;
        if (rGuttierReserve > 0 && !double.IsInfinity(availableSize.Width) && availableSize.Width >= 280)
            measureAvail = new Size(Math.Max(220, availableSize.Width - rGuttierReserve), availableSize.Height);
        bubbleChild.Measure(measureAvail);
        Size s1 = bubbleChild.DesiredSize;

        if (InternalChildren.Count > 1)
        {
            UIElement actionRail = InternalChildren[1];
            // The rail gets unbounded height so it reports its full height, which may exceed the
            // row's; ArrangeOverride handles that case.
            if (actionRail.Visibility != Visibility.Collapsed)
                actionRail.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }

        if (InternalChildren.Count > 2)
        {
            UIElement glow = InternalChildren[2];
            // The strip is measured at zero, because its rectangle comes entirely from
            // ArrangeOverride.
            if (glow.Visibility != Visibility.Collapsed)
                glow.Measure(new Size(0, 0));
        }

        // Height comes only from the bubble, so the rail never makes the row taller.
        double width = double.IsInfinity(availableSize.Width) ? s1.Width : Math.Max(s1.Width, availableSize.Width);
        return new Size(width, s1.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;

        UIElement child1 = InternalChildren[0];
        // The bubble is cut to the panel width if it is wider, and always gets the full row
        // height.
        double s1w = Math.Min(child1.DesiredSize.Width, finalSize.Width);
        // Own bubbles stick to the right. "cx" = the bubble's left edge.
        double cx = IsOwnMessage ? Math.Max(0, finalSize.Width - s1w) : 0;

        child1.Arrange(new Rect(cx, 0, s1w, finalSize.Height));

        Rect hitStripRect = Rect.Empty;
        if (InternalChildren.Count > 1)
        {
            UIElement child2 = InternalChildren[1];
            if (child2.Visibility != Visibility.Collapsed)
            {
                double childWidth = child2.DesiredSize.Width;
                double childH = child2.DesiredSize.Height;
                double gap = Gap;

                // Example: width 600, bubble 300, rail 40, gap 8. For an own message, cx = 300 and
                // cHover = 252. Otherwise cx = 0 and cHover = 308, which fits because 348 ≤ 600.
                double cHover = IsOwnMessage
                    ? cx - gap - childWidth
                    : cx + s1w + gap;

                // The rail fits when it does not cross the panel edge on its side; otherwise pillX
                // clamps it inside the panel, where it overlaps the bubble.
                bool fit = IsOwnMessage ? cHover >= 0 : (cHover + childWidth) <= finalSize.Width;

                double pillXMax = Math.Max(0, finalSize.Width - childWidth);
                double pillX = Math.Max(0, Math.Min(pillXMax, cHover));

                double pillY;
                if (!fit)
                {
                    // A rail that does not fit sits 4 px below the row top and gets no hit strip.
                    pillY = 4;
                }
                else if (finalSize.Height >= childH)
                {
                    pillY = (finalSize.Height - childH) / 2;
                }
                else
                {
                    // When the rail is taller than the row, it is bottom-aligned or centred,
                    // giving a negative pillY. For example, row 100 and rail 120 give −20 or −10,
                    // which is then kept within the list's visible area.
                    pillY = PreferUpwardOverflow ? finalSize.Height - childH : (finalSize.Height - childH) / 2;
                    pillY = ClampVerticalOverflowToViewport(pillY, childH);
                }

                child2.Arrange(new Rect(pillX, pillY, childWidth, childH));

                // Hit strip = the sliver between bubble and rail, stretched vertically to cover both the row and
                // the rail so the cursor can move between the two without leaving the hover area.
                if (fit && childWidth > 0 && childH > 0)
                {
                    // The strip runs from 2 px inside the rail's inner edge to 2 px inside the
                    // bubble's edge; in the own-message example above it spans 290 to 302.
                    double hitL = IsOwnMessage
                        ? Math.Max(0, pillX + childWidth - 2)
                        : Math.Max(0, cx + s1w - 2);

                    double hitR = IsOwnMessage
                        ? Math.Min(finalSize.Width, cx + 2)
                        : Math.Min(finalSize.Width, pillX + 2);

                    // Vertically it covers the union of row and rail, so it extends above the row
                    // when the rail overflows upward.
                    double hitT = Math.Min(0, pillY);
                    double hitB = Math.Max(finalSize.Height, pillY + childH);

                    if (hitR > hitL && hitB > hitT)
                        hitStripRect = new Rect(hitL, hitT, hitR - hitL, hitB - hitT);
                }
            }
        }

        if (InternalChildren.Count > 2)
        {
            UIElement glow = InternalChildren[2];
            // A collapsed strip, or one with no rectangle, is still arranged, but at zero size,
            // which leaves it no area to receive the mouse.
            if (glow.Visibility != Visibility.Collapsed && !hitStripRect.IsEmpty)
                glow.Arrange(hitStripRect);
            else
                glow.Arrange(new Rect(0, 0, 0, 0));
        }

        return finalSize;
    }

    /// <summary>
    /// Keeps a rail that is taller than its row inside the visible area of the enclosing <see cref="ListBox"/>:
    /// pulls it up if it would pass the bottom limit, then pushes it down if it would pass the top limit.
    /// </summary>
    private double ClampVerticalOverflowToViewport(double pillY, double pillH)
    {
        ListBox? lb = FindAncestorListBox();
        // With no ListBox, or one not at least 100 px taller than the rail, the position stays
        // unclamped.
        if (lb is null || lb.ActualHeight <= pillH + 100) return pillY;
        // If the transform to the list cannot be computed, the InvalidOperationException is
        // swallowed and the unclamped position is returned.
        try
        {
            // rowTop is the row's top in list coordinates. Example: a list 500 high with no top
            // padding gives minScroll 8 and maxY 418. With rowTop 400, pillY −20 and pillH 120,
            // the rail ends at 500 > 418, so pillY becomes −102.
            GeneralTransform gt = TransformToAncestor(lb);
            double rowTop = gt.Transform(new Point(0, 0)).Y;
            // Top limit follows the list's top padding, but never less than 8.
            double minScroll = lb.Padding.Top > 0 ? Math.Max(8, lb.Padding.Top - 8) : 8;
            double maxY = Math.Max(minScroll + pillH, lb.ActualHeight - 82);
            if (rowTop + pillY + pillH > maxY) pillY = maxY - rowTop - pillH;
            // The top check runs last, so when both limits are crossed the top limit wins.
            if (rowTop + pillY < minScroll) pillY = minScroll - rowTop;
        }
        catch (InvalidOperationException)
        {
        }

        return pillY;
    }

    private ListBox? FindAncestorListBox()
    {
        // Walks up the visual parents and returns the nearest ListBox.
        for (DependencyObject? cur = VisualTreeHelper.GetParent(this); cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is ListBox lb) return lb;
        return null;
    }
}
