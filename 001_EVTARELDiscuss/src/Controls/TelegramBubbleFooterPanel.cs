/*
 * Lays out the parts of a chat message bubble: body text, translation, link preview, reactions and
 * a meta element. Each part is picked out of the children by the attached Role property.
 * MeasureOverride measures every visible part and decides whether meta can share a row with the
 * last body line, the translation's micro footer or the last reactions row. It records every size,
 * offset and choice in one reused plan object. ArrangeOverride then places the children from that
 * plan, so it depends on a measure pass having run first, and it only recomputes the inline text
 * layout when handed more width than was measured. Static helpers walk the logical and visual
 * trees to find text elements, the translation micro footer and the reactions WrapPanel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// All layout knobs below are dependency properties registered with AffectsArrange and with
/// AffectsMeasure, or AffectsParentMeasure for the attached child properties. The only other state
/// is the reused plan, the last plan and the internal width floor.
/// </summary>
public sealed class TelegramBubbleFooterPanel : Panel
{
    /// <summary>
    /// Tells the panel which slot a child fills. The default is Body, so an unmarked child is
    /// treated as the body. When several children share a role, the last one in child order wins,
    /// because the measure loop overwrites the slot.
    /// </summary>
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached(
            "Role",
            typeof(TelegramBubbleFooterRole),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                TelegramBubbleFooterRole.Body,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Lower bound for the content width. At measure it is combined with the internal floor by
    /// taking the larger, NaN counts as 0, and the result is clamped into the range 0 to the
    /// available width.
    /// </summary>
    public static readonly DependencyProperty MinContentWidthProperty =
        DependencyProperty.Register(
            nameof(MinContentWidth),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Gap between the end of a row and the meta element. The row can be the last text line, the
    /// last reactions row or the translation footer. It enters both the fit test and the resolved
    /// width, for example row 150 + gap 10 + meta 60 = 220.
    /// </summary>
    public static readonly DependencyProperty HorizontalGapProperty =
        DependencyProperty.Register(
            nameof(HorizontalGap),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                10d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Read only when forwarding it to the inline text calculator; the panel's own stacked and
    /// reactions layouts never use it.
    /// </summary>
    public static readonly DependencyProperty BaselineDropProperty =
        DependencyProperty.Register(
            nameof(BaselineDrop),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                2d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Vertical gap inserted whenever meta cannot dock beside a row and is dropped below the
    /// content instead.
    /// </summary>
    public static readonly DependencyProperty DropSpacingProperty =
        DependencyProperty.Register(
            nameof(DropSpacing),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                3d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Gap above the reactions row. It is applied only when something sits above the reactions, and
    /// a negative value is clamped to 0.
    /// </summary>
    public static readonly DependencyProperty ReactionsTopSpacingProperty =
        DependencyProperty.Register(
            nameof(ReactionsTopSpacing),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                4d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Gap between the body and the translation. It is applied only when the translation does not
    /// start at the top, and a negative value is clamped to 0.
    /// </summary>
    public static readonly DependencyProperty TranslationTopSpacingProperty =
        DependencyProperty.Register(
            nameof(TranslationTopSpacing),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                5d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// When a translation is shown, the content width is raised to at least this value, then capped
    /// by the available width. NaN falls back to 190 and a negative value to 0.
    /// </summary>
    public static readonly DependencyProperty TranslationMinWidthProperty =
        DependencyProperty.Register(
            nameof(TranslationMinWidth),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                190d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>Marks the row as "translation micro footer" so meta may dock into its reserved vertical band (same panel as body + reactions).</summary>
    public static readonly DependencyProperty IsTranslationMicroFooterProperty =
        DependencyProperty.RegisterAttached(
            "IsTranslationMicroFooter",
            typeof(bool),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Gap above the link preview. It follows the same rule as the translation spacing: added only
    /// when something is above, and negative becomes 0.
    /// </summary>
    public static readonly DependencyProperty LinkPreviewTopSpacingProperty =
        DependencyProperty.Register(
            nameof(LinkPreviewTopSpacing),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                6d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// When a link preview is shown, the content width is raised to at least this value. NaN falls
    /// back to 220, negative to 0, and the result is still capped by the available width.
    /// </summary>
    public static readonly DependencyProperty LinkPreviewMinWidthProperty =
        DependencyProperty.Register(
            nameof(LinkPreviewMinWidth),
            typeof(double),
            typeof(TelegramBubbleFooterPanel),
            new FrameworkPropertyMetadata(
                220d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Reused by every measure pass so layout allocates nothing. It is reset at the start of each
    /// pass, so after the first measure this and _lastPlan refer to the same object.
    /// </summary>
    private readonly MeasuredFooterPlan _planScratch = new();
    /// <summary>
    /// Null until the first measure. While it is null, arrange returns the final size without
    /// placing any child.
    /// </summary>
    private MeasuredFooterPlan? _lastPlan;
    /// <summary>
    /// Extra floor for the content width, combined with MinContentWidth by taking the larger. It is
    /// a plain field, so changing it does not invalidate layout; the next measure picks it up.
    /// </summary>
    private double _measureMinWidthFloor;

    public static TelegramBubbleFooterRole GetRole(DependencyObject element)
    {
        return (TelegramBubbleFooterRole)element.GetValue(RoleProperty);
    }

    public static void SetRole(DependencyObject element, TelegramBubbleFooterRole value)
    {
        element.SetValue(RoleProperty, value);
    }

    public static bool GetIsTranslationMicroFooter(DependencyObject element)
    {
        return (bool)element.GetValue(IsTranslationMicroFooterProperty);
    }

    public static void SetIsTranslationMicroFooter(DependencyObject element, bool value)
    {
        element.SetValue(IsTranslationMicroFooterProperty, value);
    }

    public double MinContentWidth
    {
        get => (double)GetValue(MinContentWidthProperty);
        set => SetValue(MinContentWidthProperty, value);
    }

    public double HorizontalGap
    {
        get => (double)GetValue(HorizontalGapProperty);
        set => SetValue(HorizontalGapProperty, value);
    }

    public double BaselineDrop
    {
        get => (double)GetValue(BaselineDropProperty);
        set => SetValue(BaselineDropProperty, value);
    }

    public double DropSpacing
    {
        get => (double)GetValue(DropSpacingProperty);
        set => SetValue(DropSpacingProperty, value);
    }

    public double ReactionsTopSpacing
    {
        get => (double)GetValue(ReactionsTopSpacingProperty);
        set => SetValue(ReactionsTopSpacingProperty, value);
    }

    public double TranslationTopSpacing
    {
        get => (double)GetValue(TranslationTopSpacingProperty);
        set => SetValue(TranslationTopSpacingProperty, value);
    }

    public double TranslationMinWidth
    {
        get => (double)GetValue(TranslationMinWidthProperty);
        set => SetValue(TranslationMinWidthProperty, value);
    }

    public double LinkPreviewTopSpacing
    {
        get => (double)GetValue(LinkPreviewTopSpacingProperty);
        set => SetValue(LinkPreviewTopSpacingProperty, value);
    }

    public double LinkPreviewMinWidth
    {
        get => (double)GetValue(LinkPreviewMinWidthProperty);
        set => SetValue(LinkPreviewMinWidthProperty, value);
    }

    /// <summary>
    /// NaN and negative values become 0, so the floor can never pull the width below
    /// MinContentWidth. For example, -5 is stored as 0 and 120 stays 120.
    /// </summary>
    internal void SetMeasureMinWidthFloor(double value)
    {
        _measureMinWidthFloor = double.IsNaN(value) || value < 0d ? 0d : value;
    }

    /// <summary>
    /// Sorts the children by role, measures the visible ones and picks one of four layouts: stacked
    /// (translation or link preview present), inline text (body only), body with reactions, or meta
    /// alone. The returned size is the plan's resolved width and height. With nothing visible that
    /// is 0 by 0, because Reset zeroes both.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, as inside a StackPanel or horizontal ScrollViewer, falls back to
        // 560. This gives text a wrap width and the docking tests a limit. Finite widths are
        // clamped at 0.
        var maxWidth = double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width)
            ? 560d
            : Math.Max(0d, availableSize.Width);
        // Height stays unbounded when the parent offers no limit, because children are stacked
        // vertically and never need a cap.
        var maxHeight = double.IsInfinity(availableSize.Height) || double.IsNaN(availableSize.Height)
            ? double.PositiveInfinity
            : Math.Max(0d, availableSize.Height);
        UIElement? bodyChild = null;
        UIElement? translationChild = null;
        UIElement? linkPreviewChild = null;
        UIElement? reactionsChild = null;
        UIElement? metaChild = null;

        // Children whose role matches none of these cases are never measured or arranged by this
        // panel.
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            switch (GetRole(child))
            {
                case TelegramBubbleFooterRole.Body:
                    bodyChild = child;
                    break;
                case TelegramBubbleFooterRole.Translation:
                    translationChild = child;
                    break;
                case TelegramBubbleFooterRole.LinkPreview:
                    linkPreviewChild = child;
                    break;
                case TelegramBubbleFooterRole.Reactions:
                    reactionsChild = child;
                    break;
                case TelegramBubbleFooterRole.Meta:
                    metaChild = child;
                    break;
            }
        }
        // The body counts only if it holds text, while the other parts only need to be not
        // Collapsed. A Hidden part therefore still takes space.
        var hasBody = HasVisibleTextContent(bodyChild);
        var hasTranslation = translationChild != null && translationChild.Visibility != Visibility.Collapsed;
        var hasLinkPreview = linkPreviewChild != null && linkPreviewChild.Visibility != Visibility.Collapsed;
        var hasReactions = reactionsChild != null && reactionsChild.Visibility != Visibility.Collapsed;
        var hasMeta = metaChild != null && metaChild.Visibility != Visibility.Collapsed;

        var metaW = 0d;
        var metaH = 0d;
        // Meta is measured first because its width and height feed every docking test that
        // follows.
        if (hasMeta && metaChild != null)
        {
            metaChild.Measure(new Size(maxWidth, maxHeight));
            metaW = metaChild.DesiredSize.Width;
            metaH = metaChild.DesiredSize.Height;
        }

        var bodyW = 0d;
        var bodyH = 0d;
        var lineCount = 0;
        var longestLineW = 0d;
        var lastLineW = 0d;
        if (hasBody && bodyChild != null)
        {
            // The body is measured at the full width and height, so its desired width is its
            // unwrapped or wrapped text width up to the limit.
            bodyChild.Measure(new Size(maxWidth, maxHeight));
            bodyW = bodyChild.DesiredSize.Width;
            bodyH = bodyChild.DesiredSize.Height;
            // Only suppress empty / zero-size bodies.
            if (bodyW <= 0d && bodyH <= 0d)
            {
                // A body that measures 0 by 0 is treated as absent, so no top spacing is added
                // above the translation or reactions.
                hasBody = false;
            }
            else if (hasMeta && !hasTranslation && !hasLinkPreview && !hasReactions)
            {
                // Per-line metrics are gathered only when meta shares the bubble with the body
                // alone, because only the inline calculator uses them.
                var bodyMetrics = ResolveBodyWrappedMetrics(bodyChild, maxWidth);
                if (bodyMetrics.LineCount > 0)
                {
                    lineCount = bodyMetrics.LineCount;
                    longestLineW = bodyMetrics.LongestLineWidth;
                    lastLineW = Math.Min(bodyW, bodyMetrics.LastLineWidth + 2d);
                }
                else
                {
                    // When no wrapped lines are reported, the whole body is passed to the
                    // calculator as one line as wide as its desired width.
                    lineCount = 1;
                    longestLineW = bodyW;
                    lastLineW = bodyW;
                }
            }
        }
        else if (bodyChild != null && bodyChild.Visibility != Visibility.Collapsed)
        {
            // A visible body without text is still measured, at zero size. Arrange skips it
            // because HasBody is false.
            bodyChild.Measure(new Size(0d, 0d));
        }

        var translationW = 0d;
        var translationH = 0d;
        if (hasTranslation && translationChild != null)
        {
            // The translation is measured at full width, and a 0 by 0 result turns it off just
            // like an empty body.
            translationChild.Measure(new Size(maxWidth, maxHeight));
            translationW = translationChild.DesiredSize.Width;
            translationH = translationChild.DesiredSize.Height;
            if (translationW <= 0d && translationH <= 0d)
            {
                hasTranslation = false;
            }
        }

        var linkPreviewW = 0d;
        var linkPreviewH = 0d;
        if (hasLinkPreview && linkPreviewChild != null)
        {
            // The same zero-size rule applies to the link preview.
            linkPreviewChild.Measure(new Size(maxWidth, maxHeight));
            linkPreviewW = linkPreviewChild.DesiredSize.Width;
            linkPreviewH = linkPreviewChild.DesiredSize.Height;
            if (linkPreviewW <= 0d && linkPreviewH <= 0d)
            {
                hasLinkPreview = false;
            }
        }

        var reactionsW = 0d;
        var reactionsH = 0d;
        var lastReactionRowH = 0d;
        var lastReactionRowW = 0d;
        var lastReactionRowTop = 0d;
        if (hasReactions && reactionsChild != null)
        {
            // The same zero-size rule applies to the reactions. A reactions block with size then
            // gets its last-row metrics for meta docking.
            reactionsChild.Measure(new Size(maxWidth, maxHeight));
            reactionsW = reactionsChild.DesiredSize.Width;
            reactionsH = reactionsChild.DesiredSize.Height;
            if (reactionsW <= 0d && reactionsH <= 0d)
            {
                hasReactions = false;
            }
            else
            {
                // Works from the WrapPanel children's desired sizes, which were just set by the
                // reactions measure above; that is why it must run after that call.
                var lastRowMetrics = ComputeLastReactionRowMetrics(reactionsChild, maxWidth, reactionsW, reactionsH);
                lastReactionRowTop = lastRowMetrics.Row0Top;
                lastReactionRowH = lastRowMetrics.Row0Height;
                lastReactionRowW = lastRowMetrics.Row0Width;
            }
        }

        // Takes the larger of MinContentWidth and the internal floor, then clamps. For example,
        // MinContentWidth 300, floor 120 and maxWidth 250 give 250.
        var minContentWidth = Math.Clamp(Math.Max(double.IsNaN(MinContentWidth) ? 0d : MinContentWidth, _measureMinWidthFloor), 0d, maxWidth);
        // Every field is reset before being filled, so values from the previous pass, such as a
        // docking flag, cannot carry over.
        var plan = _planScratch;
        plan.Reset();
        plan.BodyChild = bodyChild;
        plan.TranslationChild = translationChild;
        plan.LinkPreviewChild = linkPreviewChild;
        plan.ReactionsChild = reactionsChild;
        plan.MetaChild = metaChild;
        plan.HasBody = hasBody;
        plan.HasTranslation = hasTranslation;
        plan.HasLinkPreview = hasLinkPreview;
        plan.HasReactions = hasReactions;
        plan.HasMeta = hasMeta;
        plan.BodyW = bodyW;
        plan.BodyH = bodyH;
        plan.TranslationW = translationW;
        plan.TranslationH = translationH;
        plan.LinkPreviewW = linkPreviewW;
        plan.LinkPreviewH = linkPreviewH;
        plan.ReactionsW = reactionsW;
        plan.ReactionsH = reactionsH;
        plan.MetaW = metaW;
        plan.MetaH = metaH;
        plan.LineCount = lineCount;
        plan.LongestLineW = longestLineW;
        plan.LastLineW = lastLineW;

        // Stacked layout: body, translation, link preview and reactions are placed top to bottom.
        // Meta docks beside the last reactions row or the translation micro footer, or drops below
        // everything.
        if (hasTranslation || hasLinkPreview)
        {
            var translationPanelWidth = minContentWidth;
            if (hasTranslation)
            {
                var minTranslationWidth = double.IsNaN(TranslationMinWidth)
                    ? 190d
                    : Math.Max(0d, TranslationMinWidth);
                // For example, with a content width of 0, a translation minimum of 190 and a link
                // preview minimum of 220, the width becomes 220, then is capped by maxWidth.
                translationPanelWidth = Math.Max(
                    translationPanelWidth,
                    minTranslationWidth);
            }

            if (hasLinkPreview)
            {
                var minLinkPreviewWidth = double.IsNaN(LinkPreviewMinWidth)
                    ? 220d
                    : Math.Max(0d, LinkPreviewMinWidth);
                translationPanelWidth = Math.Max(translationPanelWidth, minLinkPreviewWidth);
            }

            var resolvedTranslationWidth = Math.Min(maxWidth, translationPanelWidth);
            // yOffset tracks the bottom edge of the stack built so far and becomes the next part's
            // top.
            var yOffset = hasBody ? bodyH : 0d;
            if (hasTranslation)
            {
                // Spacing is added only when something lies above. A translation without a body
                // starts at 0 with no gap.
                var translationTop = yOffset > 0d
                    ? yOffset + Math.Max(0d, TranslationTopSpacing)
                    : 0d;
                plan.TranslationTop = translationTop;
                yOffset = translationTop + translationH;
            }

            if (hasLinkPreview)
            {
                // The same rule applies to the link preview: it sits flush at the top when neither
                // body nor translation is present.
                var linkPreviewTop = yOffset > 0d
                    ? yOffset + Math.Max(0d, LinkPreviewTopSpacing)
                    : 0d;
                plan.LinkPreviewTop = linkPreviewTop;
                yOffset = linkPreviewTop + linkPreviewH;
            }

            // The bottom of the content before reactions. Arrange uses it to drop meta below when
            // there are no reactions and meta is not docked.
            plan.ContentBottomY = yOffset;

            // The widest of the width minimum and every part's measured width, capped by maxWidth.
            // For example, maxWidth 400, minimum 220, body 180 and translation 260 give 260.
            var totalWidth = Math.Min(
                maxWidth,
                Math.Max(resolvedTranslationWidth, Math.Max(bodyW, Math.Max(translationW, Math.Max(linkPreviewW, reactionsW)))));
            if (hasReactions)
            {
                // Reactions follow the last stacked part after ReactionsTopSpacing, or start at 0
                // when nothing is above them.
                var reactionsTop = yOffset > 0d ? yOffset + Math.Max(0d, ReactionsTopSpacing) : 0d;
                plan.ReactionsTop = reactionsTop;
                plan.LastReactionRowTop = lastReactionRowTop;
                plan.LastReactionRowH = lastReactionRowH;
                plan.LastReactionRowW = lastReactionRowW;
                // Meta docks when the last reactions row has a real size and row + gap + meta fits
                // within maxWidth; the current total width is not the limit. For example, 150 + 10
                // + 60 = 220 ≤ 400 docks. Zero row metrics always fail the test.
                var canDockMetaInlineWithReactions = !hasMeta
                    || (lastReactionRowW > 0d && lastReactionRowH > 0d && (lastReactionRowW + HorizontalGap + metaW <= maxWidth));

                if (!hasMeta)
                {
                    plan.DockMetaInlineWithReactions = false;
                    plan.ResolvedWidth = totalWidth;
                    plan.ResolvedHeight = reactionsTop + reactionsH;
                }
                else if (canDockMetaInlineWithReactions)
                {
                    plan.DockMetaInlineWithReactions = true;
                    // Docking can widen the bubble beyond the content width, up to maxWidth, to
                    // fit the row plus meta.
                    plan.ResolvedWidth =
                        Math.Min(maxWidth, Math.Max(totalWidth, lastReactionRowW + HorizontalGap + metaW));
                    // Meta is vertically centred on the last row. When meta is taller than the
                    // row, it aligns to the row top instead. For example, reactions top 80, row
                    // top 30, row height 28 and meta 18 give a meta top of 115 and a bottom of
                    // 133; the height takes the larger of that and the reactions bottom.
                    var metaStackTop = reactionsTop + lastReactionRowTop
                        + Math.Max(0d, (lastReactionRowH - metaH) * 0.5);
                    plan.ResolvedHeight = Math.Max(reactionsTop + reactionsH, metaStackTop + metaH);
                }
                else
                {
                    plan.DockMetaInlineWithReactions = false;
                    plan.ResolvedWidth = Math.Min(maxWidth, Math.Max(totalWidth, metaW));
                    // Meta is dropped below the reactions with DropSpacing, and the width grows
                    // only if meta alone is wider.
                    plan.ResolvedHeight = reactionsTop + reactionsH + DropSpacing + metaH;
                }
            }
            else if (hasTranslation && !hasLinkPreview && hasMeta)
            {
                // Meta inline with translation micro footer (only Translation in footer). Multi-child
                // footers must not take this path: e.g., Translation + LinkPreview would mis-dock meta.
                var translationMicroFooter = FindVisibleTranslationMicroFooter(translationChild);
                // DesiredSize of a FrameworkElement includes its margin, so this width and the
                // height below come from the translation's measure pass, margins included.
                var translationFooterContentWidth = translationMicroFooter?.DesiredSize.Width ?? 0d;
                // The variable holds the footer's whole Thickness; only Top and Bottom are read.
                var translationFooterHorizontalMargin = translationMicroFooter is FrameworkElement translationFooterElement
                    ? translationFooterElement.Margin
                    : new Thickness();
                var translationFooterMeasuredHeight = translationMicroFooter?.DesiredSize.Height ?? 0d;
                // The visible band of the footer without its vertical margins, never negative. For
                // example, a measured height of 24 with margins 2 and 4 gives 18.
                var translationFooterVisualH = Math.Max(
                    0d,
                    translationFooterMeasuredHeight - translationFooterHorizontalMargin.Top - translationFooterHorizontalMargin.Bottom);

                // Meta docks only if the footer was found with a real width and height and footer
                // + gap + meta fits within maxWidth.
                var canDockMetaInlineWithTranslationFooter = translationMicroFooter != null
                    && translationFooterContentWidth > 0d
                    && translationFooterVisualH > 0d
                    && (translationFooterContentWidth + HorizontalGap + metaW <= maxWidth);

                if (canDockMetaInlineWithTranslationFooter)
                {
                    plan.DockMetaInlineWithTranslationFooter = true;
                    plan.TranslationMicroFooterVisualH = translationFooterVisualH;
                    plan.TranslationMicroFooterMarginBottom = Math.Max(0d, translationFooterHorizontalMargin.Bottom);
                    plan.ResolvedWidth =
                        Math.Min(maxWidth, Math.Max(totalWidth, translationFooterContentWidth + HorizontalGap + metaW));
                    // The top of the footer band is the translation bottom minus the bottom margin
                    // and the band height; meta is then centred in that band. For example,
                    // translation top 40, height 60, margin 4, band 18 and meta 14 give 40 + (60 -
                    // 4 - 18 + 2) = 80.
                    var metaStackTop = plan.TranslationTop
                        + Math.Max(
                            0d,
                            translationH
                                - plan.TranslationMicroFooterMarginBottom
                                - plan.TranslationMicroFooterVisualH
                                + Math.Max(0d, (translationFooterVisualH - metaH) * 0.5));
                    // Height is the larger of the content bottom and the meta bottom. In the
                    // example above, 100 beats 94, so docking adds no height.
                    plan.ResolvedHeight = Math.Max(yOffset, metaStackTop + metaH);
                }
                else
                {
                    plan.DockMetaInlineWithTranslationFooter = false;
                    plan.ResolvedWidth = Math.Min(maxWidth, Math.Max(totalWidth, metaW));
                    // Meta does not fit beside the footer, so it is dropped below the translation
                    // with DropSpacing.
                    plan.ResolvedHeight = yOffset + DropSpacing + metaH;
                }
            }
            else
            {
                // The remaining stacked cases: a link preview is present, or meta is not docked.
                // Meta, if any, drops below ContentBottomY.
                plan.ResolvedWidth = hasMeta ? Math.Min(maxWidth, Math.Max(totalWidth, metaW)) : totalWidth;
                plan.ResolvedHeight = hasMeta ? yOffset + DropSpacing + metaH : yOffset;
            }
        }
        else if (hasBody && !hasReactions)
        {
            // Inline text layout: the calculator receives the measured body and line metrics. A
            // hidden meta is passed as 0 by 0. Its result is kept so arrange can reuse TextY and
            // MetaY.
            var inlinePlan = TelegramInlineBubbleLayoutCalculator.Compute(
                minContentWidth,
                maxWidth,
                bodyW,
                bodyH,
                hasMeta ? metaW : 0d,
                hasMeta ? metaH : 0d,
                lineCount,
                lastLineW,
                longestLineW,
                HorizontalGap,
                BaselineDrop,
                DropSpacing);
            plan.InlineTextResult = inlinePlan;
            plan.ResolvedWidth = inlinePlan.Width;
            plan.ResolvedHeight = inlinePlan.Height;
        }
        else if (hasReactions)
        {
            // Body and reactions without translation or link preview. Spacing is added only when a
            // body sits above the reactions.
            var reactionsTop = hasBody ? bodyH + Math.Max(0d, ReactionsTopSpacing) : 0d;
            plan.ReactionsTop = reactionsTop;
            plan.LastReactionRowTop = lastReactionRowTop;
            plan.LastReactionRowH = lastReactionRowH;
            plan.LastReactionRowW = lastReactionRowW;
            // Here the minimum content width applies directly, without the translation or link
            // preview minimums.
            var totalWidth = Math.Min(maxWidth, Math.Max(minContentWidth, Math.Max(bodyW, reactionsW)));
            var canDockMetaInlineWithReactions = !hasMeta
                || (lastReactionRowW > 0d && lastReactionRowH > 0d && (lastReactionRowW + HorizontalGap + metaW <= maxWidth));

            if (!hasMeta)
            {
                plan.DockMetaInlineWithReactions = false;
                plan.ResolvedWidth = totalWidth;
                plan.ResolvedHeight = reactionsTop + reactionsH;
            }
            else if (canDockMetaInlineWithReactions)
            {
                plan.DockMetaInlineWithReactions = true;
                // Docking beside the last row may widen the bubble up to maxWidth, exactly as in
                // the stacked branch.
                plan.ResolvedWidth = Math.Min(maxWidth, Math.Max(totalWidth, lastReactionRowW + HorizontalGap + metaW));
                var metaStackTop = reactionsTop + lastReactionRowTop
                    + Math.Max(0d, (lastReactionRowH - metaH) * 0.5);
                plan.ResolvedHeight = Math.Max(reactionsTop + reactionsH, metaStackTop + metaH);
            }
            else
            {
                plan.DockMetaInlineWithReactions = false;
                plan.ResolvedWidth = Math.Min(maxWidth, Math.Max(totalWidth, metaW));
                plan.ResolvedHeight = reactionsTop + reactionsH + DropSpacing + metaH;
            }
        }
        else if (hasMeta)
        {
            // Meta alone keeps at least the minimum content width and is arranged top-right.
            plan.ResolvedWidth = Math.Min(maxWidth, Math.Max(minContentWidth, metaW));
            plan.ResolvedHeight = metaH;
        }

        // Arrange reads this plan later, so it reflects only the most recent measure.
        _lastPlan = plan;
        return new Size(plan.ResolvedWidth, plan.ResolvedHeight);
    }

    /// <summary>
    /// Places children from the last measured plan without re-measuring, so heights come from that
    /// pass while horizontal positions use finalSize. Meta is always right-aligned at
    /// finalSize.Width - MetaW, floored at 0. The final size is returned unchanged.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var plan = _lastPlan;
        if (plan == null)
        {
            return finalSize;
        }

        if (plan.HasTranslation || plan.HasLinkPreview)
        {
            if (plan.HasBody && plan.BodyChild != null)
            {
                // The body keeps its measured width instead of stretching, capped by the final
                // width.
                plan.BodyChild.Arrange(new Rect(0, 0, Math.Min(finalSize.Width, plan.BodyW), plan.BodyH));
            }

            if (plan.HasTranslation && plan.TranslationChild != null)
            {
                // The translation and link preview stretch across the full final width, so content
                // aligned to their right edge follows the bubble width.
                plan.TranslationChild.Arrange(new Rect(0, plan.TranslationTop, finalSize.Width, plan.TranslationH));
            }

            if (plan.HasLinkPreview && plan.LinkPreviewChild != null)
            {
                plan.LinkPreviewChild.Arrange(new Rect(0, plan.LinkPreviewTop, finalSize.Width, plan.LinkPreviewH));
            }

            if (plan.HasReactions && plan.ReactionsChild != null)
            {
                // When meta docks on the first reactions row (row top ≤ 0.5), the reactions get
                // only the width left of meta so they do not overlap it. They are never narrower
                // than measured. For example, a final width of 300, meta 60 and gap 10 give 230.
                var reactionsArrangeWidth = plan.DockMetaInlineWithReactions && plan.HasMeta
                                            && plan.LastReactionRowTop <= 0.5
                    ? Math.Max(plan.ReactionsW, finalSize.Width - plan.MetaW - HorizontalGap)
                    : Math.Max(plan.ReactionsW, finalSize.Width);
                plan.ReactionsChild.Arrange(new Rect(
                    0,
                    plan.ReactionsTop,
                    Math.Min(finalSize.Width, Math.Max(0d, reactionsArrangeWidth)),
                    plan.ReactionsH));

                if (plan.HasMeta && plan.MetaChild != null)
                {
                    var metaX = Math.Max(0d, finalSize.Width - plan.MetaW);
                    // Uses the same centring formula as measure, so the meta position matches the
                    // height that was reserved for it.
                    var metaY = plan.DockMetaInlineWithReactions
                        ? plan.ReactionsTop + plan.LastReactionRowTop
                                        + Math.Max(0d, (plan.LastReactionRowH - plan.MetaH) * 0.5)
                        : (plan.ReactionsTop + plan.ReactionsH + DropSpacing);
                    plan.MetaChild.Arrange(new Rect(metaX, metaY, plan.MetaW, plan.MetaH));
                }
            }
            else if (plan.HasMeta && plan.MetaChild != null)
            {
                var metaX = Math.Max(0d, finalSize.Width - plan.MetaW);
                // Docking beside the footer is honoured only for a lone translation, recomputed
                // from the stored band and margin. Otherwise meta goes below ContentBottomY.
                var metaY = plan.DockMetaInlineWithTranslationFooter && plan.HasTranslation && !plan.HasLinkPreview
                    ? plan.TranslationTop
                        + Math.Max(
                            0d,
                            plan.TranslationH
                                - plan.TranslationMicroFooterMarginBottom
                                - plan.TranslationMicroFooterVisualH
                                + Math.Max(0d, (plan.TranslationMicroFooterVisualH - plan.MetaH) * 0.5))
                    : (plan.ContentBottomY + DropSpacing);
                plan.MetaChild.Arrange(new Rect(
                    metaX,
                    metaY,
                    plan.MetaW,
                    plan.MetaH));
            }

            return finalSize;
        }

        // Inline text layout: the body and meta positions come from the calculator result stored
        // during measure.
        if (plan.HasBody && !plan.HasReactions && plan.BodyChild != null)
        {
            var inlinePlan = plan.InlineTextResult;
            // When arrange grants more than half a pixel beyond the measured width, the layout is
            // recomputed with both minimum and maximum equal to the final width. Meta then docks
            // against the real right edge.
            if (finalSize.Width > inlinePlan.Width + 0.5)
            {
                inlinePlan = TelegramInlineBubbleLayoutCalculator.Compute(
                    finalSize.Width,
                    Math.Max(finalSize.Width, inlinePlan.Width),
                    plan.BodyW,
                    plan.BodyH,
                    plan.HasMeta ? plan.MetaW : 0d,
                    plan.HasMeta ? plan.MetaH : 0d,
                    plan.LineCount,
                    plan.LastLineW,
                    plan.LongestLineW,
                    HorizontalGap,
                    BaselineDrop,
                    DropSpacing);
            }

            // The body is placed at the calculator's TextY rather than at 0, at its measured
            // width.
            plan.BodyChild.Arrange(new Rect(
                0,
                inlinePlan.TextY,
                Math.Min(finalSize.Width, plan.BodyW),
                plan.BodyH));

            if (plan.HasMeta && plan.MetaChild != null)
            {
                var metaX = Math.Max(0d, finalSize.Width - plan.MetaW);
                plan.MetaChild.Arrange(new Rect(
                    metaX,
                    inlinePlan.MetaY,
                    plan.MetaW,
                    plan.MetaH));
            }
        }
        else if (plan.HasReactions && plan.ReactionsChild != null)
        {
            // The body sits at the top, and ReactionsTop already includes the body height plus
            // spacing.
            if (plan.HasBody && plan.BodyChild != null)
            {
                plan.BodyChild.Arrange(new Rect(0, 0, Math.Min(finalSize.Width, plan.BodyW), plan.BodyH));
            }

            // Same width rule as the stacked branch: a first-row dock shrinks the reactions to
            // leave room for meta.
            var reactionsArrangeWidth = plan.DockMetaInlineWithReactions && plan.HasMeta
                                        && plan.LastReactionRowTop <= 0.5
                ? Math.Max(plan.ReactionsW, finalSize.Width - plan.MetaW - HorizontalGap)
                : Math.Max(plan.ReactionsW, finalSize.Width);
            plan.ReactionsChild.Arrange(new Rect(
                0,
                plan.ReactionsTop,
                Math.Min(finalSize.Width, Math.Max(0d, reactionsArrangeWidth)),
                plan.ReactionsH));

            if (plan.HasMeta && plan.MetaChild != null)
            {
                var metaX = Math.Max(0d, finalSize.Width - plan.MetaW);
                var metaY = plan.DockMetaInlineWithReactions
                    ? plan.ReactionsTop + plan.LastReactionRowTop
                                        + Math.Max(0d, (plan.LastReactionRowH - plan.MetaH) * 0.5)
                    : (plan.ReactionsTop + plan.ReactionsH + DropSpacing);
                plan.MetaChild.Arrange(new Rect(metaX, metaY, plan.MetaW, plan.MetaH));
            }
        }
        else if (plan.HasMeta && plan.MetaChild != null)
        {
            var metaX = Math.Max(0d, finalSize.Width - plan.MetaW);
            // Meta alone sits at the top-right corner.
            plan.MetaChild.Arrange(new Rect(metaX, 0d, plan.MetaW, plan.MetaH));
        }

        return finalSize;
    }

    /// <summary>Finds the visible translation footer control inside the Translation row host (footer itself, or a child marked with <see cref="IsTranslationMicroFooterProperty"/>).</summary>
    private static UIElement? FindVisibleTranslationMicroFooter(UIElement? root)
    {
        // Depth-first search that returns the first match in child order. Collapsed branches are
        // pruned, but Hidden ones are still searched.
        if (root == null || root.Visibility == Visibility.Collapsed)
        {
            return null;
        }

        if (GetIsTranslationMicroFooter(root))
        {
            return root;
        }

        // Panels are searched through their Children only; when none matches, the visual tree is
        // not consulted.
        if (root is Panel panel)
        {
            for (var i = 0; i < panel.Children.Count; i++)
            {
                var found = FindVisibleTranslationMicroFooter(panel.Children[i]);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Content that is not a UIElement, such as a string, falls through to the visual-tree
        // search below.
        if (root is ContentControl contentControl && contentControl.Content is UIElement content)
        {
            return FindVisibleTranslationMicroFooter(content);
        }

        if (root is Decorator decorator && decorator.Child != null)
        {
            return FindVisibleTranslationMicroFooter(decorator.Child);
        }

        // Fallback for templated or other controls, walking their visual children.
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            if (VisualTreeHelper.GetChild(root, i) is UIElement child)
            {
                var found = FindVisibleTranslationMicroFooter(child);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether the body counts. Text elements count only with non-empty text, and a panel
    /// counts only if a descendant does. Any other element counts when a visual child has text, and
    /// also by the final return when none does, so only empty text and text-free panels make the
    /// body absent.
    /// </summary>
    private static bool HasVisibleTextContent(UIElement? element)
    {
        if (element == null || element.Visibility == Visibility.Collapsed)
        {
            return false;
        }

        // Selectable text is checked before TextBlock and judged only by its TextContent.
        if (element is ISelectableMessageText selectableText)
        {
            return !string.IsNullOrEmpty(selectableText.TextContent);
        }

        if (element is TextBlock textBlock)
        {
            return !string.IsNullOrEmpty(textBlock.Text);
        }

        if (element is Panel panel)
        {
            for (var i = 0; i < panel.Children.Count; i++)
            {
                if (HasVisibleTextContent(panel.Children[i]))
                {
                    return true;
                }
            }

            return false;
        }

        // Non-panel, non-text elements are searched through their visual children.
        var childCount = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < childCount; i++)
        {
            if (VisualTreeHelper.GetChild(element, i) is UIElement child && HasVisibleTextContent(child))
            {
                return true;
            }
        }

        // Custom non-selectable text-like primitives can still contribute width/height.
        return true;
    }

    private static ColorEmojiSelectableText.WrappedLineMetrics ResolveBodyWrappedMetrics(UIElement bodyRoot, double maxWidth)
    {
        // Uses the first visible element with text. A body holding several text elements is
        // measured by that first one only.
        var textElement = FindVisibleTextElement(bodyRoot);
        if (textElement is ISelectableMessageText selectableText)
        {
            // Selectable text reports its own wrapped-line metrics for the given width.
            return selectableText.MeasureWrappedLineMetrics(maxWidth);
        }

        if (textElement is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
        {
            // Pixels per DIP stays 1 if GetDpi throws or reports a non-positive value.
            var pixelsPerDip = 1d;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(textBlock);
                if (dpi.PixelsPerDip > 0d)
                {
                    pixelsPerDip = dpi.PixelsPerDip;
                }
            }
            catch
            {
                // Keep deterministic fallback for test/detached scenarios.
            }

            // Builds a typeface from the TextBlock's font family, style, weight and stretch, so
            // the measured lines match its rendering.
            var typeface = new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch);
            // Line endings are normalised by replacing "\r\n" before lone "\r". The other order
            // would turn each "\r\n" into two breaks. A non-positive font size falls back to 14.5.
            return ColorEmojiSelectableText.MeasureWrappedTextMetrics(
                textBlock.Text.Replace("\r\n", "\n").Replace('\r', '\n'),
                typeface,
                textBlock.FontSize > 0d ? textBlock.FontSize : 14.5,
                textBlock.FlowDirection,
                pixelsPerDip,
                maxWidth,
                false);
        }

        // A result with zero lines tells measure to treat the body as a single line.
        return new ColorEmojiSelectableText.WrappedLineMetrics(0, 0, 0);
    }

    /// <summary>
    /// Same search order as HasVisibleTextContent, but returns the element found. Selectable text
    /// that is not a FrameworkElement yields null and is passed over.
    /// </summary>
    private static FrameworkElement? FindVisibleTextElement(DependencyObject? root)
    {
        if (root == null)
        {
            return null;
        }

        // A Collapsed element prunes its whole branch; Hidden ones are still searched.
        if (root is UIElement element && element.Visibility == Visibility.Collapsed)
        {
            return null;
        }

        if (root is ISelectableMessageText selectableText && !string.IsNullOrEmpty(selectableText.TextContent))
        {
            return root as FrameworkElement;
        }

        if (root is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
        {
            return textBlock;
        }

        if (root is Panel panel)
        {
            for (var i = 0; i < panel.Children.Count; i++)
            {
                var found = FindVisibleTextElement(panel.Children[i]);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Non-panel elements are searched through the visual tree, which is empty until a template
        // is applied.
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var found = FindVisibleTextElement(VisualTreeHelper.GetChild(root, i));
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Top, height and width of the last wrapped row inside the reactions WrapPanel (multi-row vote rows), not the full
    /// reactions block. Used to vertically center meta when it docks inline with that row.
    /// </summary>
    private static (double Row0Top, double Row0Height, double Row0Width) ComputeLastReactionRowMetrics(
        UIElement reactionsRoot,
        double maxWidth,
        double reactionsWidth,
        double reactionsHeight)
    {
        // Replays a left-to-right wrap over the WrapPanel children's desired sizes against
        // maxWidth. For example, with maxWidth 200 and widths 80, 80, 80 of heights 28, 30, 28:
        // the first row reaches 160, and the third item wraps because 240 > 200.5. The result is
        // top 30, height 28, width 80.
        var wrap = FindVisualChild<WrapPanel>(reactionsRoot);
        if (wrap != null && wrap.Children.Count > 0)
        {
            var top = 0d;
            var rowWidth = 0d;
            var rowHeight = 0d;
            var rowStarted = false;

            for (var i = 0; i < wrap.Children.Count; i++)
            {
                var child = wrap.Children[i];
                // Collapsed items take no space in a WrapPanel, so they are skipped here as well.
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                var size = child.DesiredSize;
                var childWidth = size.Width;
                var childHeight = size.Height;
                // The first visible item always opens a row, even if it is wider than maxWidth.
                if (!rowStarted)
                {
                    rowStarted = true;
                    rowWidth = childWidth;
                    rowHeight = childHeight;
                    continue;
                }

                // Half a pixel of tolerance keeps items whose rounded widths exactly fill the row
                // on the same row.
                if (rowWidth + childWidth > maxWidth + 0.5)
                {
                    top += rowHeight;
                    rowWidth = childWidth;
                    rowHeight = childHeight;
                }
                else
                {
                    rowWidth += childWidth;
                    if (childHeight > rowHeight)
                    {
                        rowHeight = childHeight;
                    }
                }
            }

            if (rowStarted)
            {
                return (top, rowHeight, rowWidth);
            }
        }

        // Short reactions: single-row layout — last row = whole reactions footprint.
        if (reactionsHeight <= 34d)
        {
            return (0d, reactionsHeight, reactionsWidth);
        }

        // Taller blocks with no WrapPanel to replay return zeros. These fail the docking test, so
        // meta is dropped below.
        return (0d, 0d, 0d);
    }

    /// <summary>
    /// Pre-order search of the visual tree only: each child is tested before its own descendants.
    /// It returns null when the root has no visual children yet.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null)
        {
            return null;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Hand-off from measure to arrange. It holds the children found, the visibility decisions,
    /// measured sizes, offsets, docking choices and the resolved size.
    /// </summary>
    private sealed class MeasuredFooterPlan
    {
        public UIElement? BodyChild;
        public UIElement? TranslationChild;
        public UIElement? LinkPreviewChild;
        public UIElement? ReactionsChild;
        public UIElement? MetaChild;
        public bool HasBody;
        public bool HasTranslation;
        public bool HasLinkPreview;
        public bool HasReactions;
        public bool HasMeta;
        public double BodyW;
        public double BodyH;
        public double TranslationTop;
        public double TranslationW;
        public double TranslationH;
        public double LinkPreviewTop;
        public double LinkPreviewW;
        public double LinkPreviewH;
        public double ReactionsW;
        public double ReactionsH;
        public double MetaW;
        public double MetaH;
        public double ContentBottomY;
        public int LineCount;
        public double LongestLineW;
        public double LastLineW;
        /// <summary>
        /// Set only on the inline text path and left at default elsewhere; arrange reads it only on
        /// that path.
        /// </summary>
        public TelegramInlineTextLayoutResult InlineTextResult;
        public double ReactionsTop;
        /// <summary>Y of the last visible reactions wrap row (inside reactions block). Zero when only one row.</summary>
        public double LastReactionRowTop;
        /// <summary>Height of the last reactions wrap row for meta docking.</summary>
        public double LastReactionRowH;
        /// <summary>Width of the last reactions wrap row for narrow-layout checks.</summary>
        public double LastReactionRowW;
        /// <summary>
        /// Set only when meta fits beside the last reactions row; arrange then centres meta on that
        /// row instead of dropping it.
        /// </summary>
        public bool DockMetaInlineWithReactions;
        /// <summary>Meta sits to the right of the translation micro footer (same vertical band), not below the content.</summary>
        public bool DockMetaInlineWithTranslationFooter;
        /// <summary>
        /// Height of the footer's visible band without vertical margins, used to centre meta beside
        /// it.
        /// </summary>
        public double TranslationMicroFooterVisualH;
        /// <summary>
        /// Bottom margin of the footer, never negative, used to find the bottom of the band inside
        /// the translation block.
        /// </summary>
        public double TranslationMicroFooterMarginBottom;
        /// <summary>
        /// Resolved width and height are returned as the panel's desired size.
        /// </summary>
        public double ResolvedWidth;
        public double ResolvedHeight;

        /// <summary>
        /// Must clear every field. A field left out here would carry a value from the previous pass
        /// into arrange, for example a docking flag staying true after its condition no longer
        /// holds.
        /// </summary>
        public void Reset()
        {
            BodyChild = null;
            TranslationChild = null;
            LinkPreviewChild = null;
            ReactionsChild = null;
            MetaChild = null;
            HasBody = false;
            HasTranslation = false;
            HasLinkPreview = false;
            HasReactions = false;
            HasMeta = false;
            BodyW = 0d;
            BodyH = 0d;
            TranslationTop = 0d;
            TranslationW = 0d;
            TranslationH = 0d;
            LinkPreviewTop = 0d;
            LinkPreviewW = 0d;
            LinkPreviewH = 0d;
            ReactionsW = 0d;
            ReactionsH = 0d;
            MetaW = 0d;
            MetaH = 0d;
            ContentBottomY = 0d;
            LineCount = 0;
            LongestLineW = 0d;
            LastLineW = 0d;
            InlineTextResult = default;
            ReactionsTop = 0d;
            LastReactionRowTop = 0d;
            LastReactionRowH = 0d;
            LastReactionRowW = 0d;
            DockMetaInlineWithReactions = false;
            DockMetaInlineWithTranslationFooter = false;
            TranslationMicroFooterVisualH = 0d;
            TranslationMicroFooterMarginBottom = 0d;
            ResolvedWidth = 0d;
            ResolvedHeight = 0d;
        }
    }
}
