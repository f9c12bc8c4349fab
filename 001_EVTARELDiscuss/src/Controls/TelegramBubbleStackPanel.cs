/*
 * A panel that stacks its visible children top to bottom, each stretched to the panel's full
 * width, and uses the attached Role property to pick out a footer. Measuring runs in two steps.
 * Non-footer children are measured first to find the content width. The footer is measured
 * afterwards, and if it is a TelegramBubbleFooterPanel it first gets that width, minus its own
 * margins, as a minimum so it is never narrower than the content. Arranging ignores roles and
 * follows child order, using the heights from the measure pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls;

public sealed class TelegramBubbleStackPanel : Panel
{
    /// <summary>
    /// Role is registered to affect the parent's measure and arrange, so changing a child's role
    /// reflows the panel.
    /// </summary>
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached(
            "Role",
            typeof(TelegramBubbleChildRole),
            typeof(TelegramBubbleStackPanel),
            new FrameworkPropertyMetadata(
                TelegramBubbleChildRole.Normal,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static TelegramBubbleChildRole GetRole(DependencyObject element)
    {
        return (TelegramBubbleChildRole)element.GetValue(RoleProperty);
    }

    public static void SetRole(DependencyObject element, TelegramBubbleChildRole value)
    {
        element.SetValue(RoleProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite or NaN sizes become unbounded, and negative sizes become 0, before children are
        // measured.
        var childAvailableSize = new Size(
            double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(0, availableSize.Width),
            double.IsInfinity(availableSize.Height) || double.IsNaN(availableSize.Height)
                ? double.PositiveInfinity
                : Math.Max(0, availableSize.Height));
        double width = 0;
        double height = 0;
        // Holds the footer so it can be measured after the loop. If several children have the
        // Footer role, the last one is kept.
        UIElement? footer = null;

        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            var role = GetRole(child);
            if (role == TelegramBubbleChildRole.Footer)
            {
                footer = child;
                continue;
            }

            // Only visible non-footer children add to the width (largest) and the height (sum).
            child.Measure(childAvailableSize);
            if (child.DesiredSize.Width > width)
            {
                width = child.DesiredSize.Width;
            }

            height += child.DesiredSize.Height;
        }

        var stackWidth = width;
        if (footer is not null)
        {
            // Example: content width 240 and footer margins 8 + 8 give a floor of 224, so the
            // footer plus its margins spans at least 240.
            if (footer is TelegramBubbleFooterPanel footerPanel)
            {
                var horizontalMargin = footerPanel.Margin.Left + footerPanel.Margin.Right;
                var availableWidthFloor = Math.Max(0, width - horizontalMargin);
                footerPanel.SetMeasureMinWidthFloor(availableWidthFloor);
            }

            footer.Measure(childAvailableSize);
            if (footer.DesiredSize.Width > stackWidth)
            {
                stackWidth = footer.DesiredSize.Width;
            }

            height += footer.DesiredSize.Height;
        }

        // When the available width is finite, the reported width is clamped to it; when unbounded,
        // the stack width is reported as is.
        return new Size(
            double.IsPositiveInfinity(childAvailableSize.Width)
                ? stackWidth
                : Math.Min(childAvailableSize.Width, stackWidth),
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            // Each child gets its measured height, and every child, including the footer, gets the
            // final width.
            var childHeight = child.DesiredSize.Height;
            child.Arrange(new Rect(0, y, finalSize.Width, childHeight));
            y += childHeight;
        }

        return finalSize;
    }
}
