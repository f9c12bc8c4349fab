/*
 * Turns style records into flow-document formatting and turns a selected range of that document
 * back into markdown. The Apply methods set fonts, decorations and theme brushes, and they also
 * write the RichTextElementProps flags, because the paragraph and run flags are what extraction
 * later reads, not the visual properties. ExtractFormattedMarkdown walks the selection one context
 * position at a time. It rebuilds a style record for each text run or tagged embed with
 * ReadStyleFromContext, groups the records by paragraph, and passes each group to the formatter's
 * serializer. The quote, list and code block helpers share padding rules, so a quote that is also
 * a list item keeps both insets.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Styling of rich text inline runs and paragraphs, and markdown extraction from them.
/// </summary>
internal static class RichTextFlowDocumentHelper
{
    public const double BlockquoteHorizontalInset = 20;
    public const double CodeBlockHorizontalInset = 22;
    /// <summary>
    /// Left padding for list items. A quoted list item adds the quote's 9 on top of it, giving 12 +
    /// 9 = 21.
    /// </summary>
    public const double ListHorizontalInset = 12;

    /// <summary>
    /// WPF reads this as a fallback list and uses Courier New when Consolas is missing.
    /// ReadStyleFromContext finds code by looking for "Consolas" in the font source, so renaming
    /// this font breaks that check for runs that do not carry the IsCode flag.
    /// </summary>
    public static readonly FontFamily MonospaceFont = new ("Consolas, Courier New");

    /// <summary>
    /// When an Application is running, a resource reference lets the brush follow theme changes.
    /// Without one, a fixed brush is created from the palette and does not update later.
    /// </summary>
    public static void ApplyThemeBrush(TextElement element, DependencyProperty prop, string themeKey)
    {
        if (global::System.Windows.Application.Current != null)
            element.SetResourceReference(prop, themeKey);
        else
            element.SetValue(prop, Themes.ThemePalette.CreateBrush(themeKey));
    }

    /// <summary>
    /// A separate overload is needed because TextElement and FrameworkElement each declare their
    /// own SetResourceReference.
    /// </summary>
    public static void ApplyThemeBrush(FrameworkElement element, DependencyProperty prop, string themeKey)
    {
        if (global::System.Windows.Application.Current != null)
            element.SetResourceReference(prop, themeKey);
        else
            element.SetValue(prop, Themes.ThemePalette.CreateBrush(themeKey));
    }

    /// <summary>
    /// Returns true if any decoration in the collection sits at the given location. A null or empty
    /// collection returns false.
    /// </summary>
    public static bool HasTextDecoration(TextDecorationCollection? decorations, TextDecorationLocation location)
    {
        if (decorations == null || decorations.Count == 0)
            return false;
        foreach (TextDecoration decoration in decorations)
        {
            if (decoration.Location == location)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when neither flag is set, so callers leave TextDecorations as it is. Otherwise
    /// it combines the first entry of each stock collection and freezes the result, which makes it
    /// read-only and shareable.
    /// </summary>
    public static TextDecorationCollection? BuildMergedTextDecorations(bool underline, bool strikethrough)
    {
        if (!underline && !strikethrough)
            return null;

        var merged = new TextDecorationCollection();
        if (underline)
            merged.Add(TextDecorations.Underline[0]);
        if (strikethrough)
            merged.Add(TextDecorations.Strikethrough[0]);

        merged.Freeze();
        return merged;
    }

    /// <summary>
    /// Adds a 3-wide left border and a tinted background, and keeps the list inset inside the
    /// padding. It sets IsQuote, which extraction uses to add "&gt; " prefixes and which
    /// ApplyParagraphListIndentation checks so it keeps the quote padding.
    /// </summary>
    public static void ApplyBlockquoteParagraphStyle(Paragraph paragraph)
    {
        paragraph.Margin = new Thickness(0, 2, 0, 2);
        paragraph.Padding = RichTextElementProps.GetIsListItem(paragraph)
            ? new Thickness(ListHorizontalInset + 9, 3, 8, 3)
            : new Thickness(9, 3, 8, 3);
        paragraph.BorderThickness = new Thickness(3,0,0,0);
        RichTextElementProps.SetIsQuote(paragraph, true);
        ApplyThemeBrush(paragraph, Block.BorderBrushProperty, "Evtarel.Accent.Blue");
        ApplyThemeBrush(paragraph, TextElement.BackgroundProperty, "Evtarel.Surface.QuoteTint");
    }

    /// <summary>
    /// Undoes ApplyBlockquoteParagraphStyle but keeps the list inset when the paragraph is a list
    /// item. ClearValue also removes the theme resource references.
    /// </summary>
    public static void ClearBlockquoteParagraphStyle(Paragraph paragraph)
    {
        paragraph.Margin = new Thickness(0);
        paragraph.Padding = RichTextElementProps.GetIsListItem(paragraph)
            ? new Thickness(ListHorizontalInset, 0, 0, 0)
            : new Thickness(0);
        paragraph.BorderThickness = new Thickness(0);
        RichTextElementProps.SetIsQuote(paragraph, false);
        paragraph.ClearValue(Block.BorderBrushProperty);
        paragraph.ClearValue(TextElement.BackgroundProperty);
    }

    /// <summary>
    /// Code block paragraphs return early, so their padding and IsListItem flag never change. Quote
    /// paragraphs keep their 3/8/3 padding and shift only the left side.
    /// </summary>
    public static void ApplyParagraphListIndentation(Paragraph paragraph, bool isListItem)
    {
        if (RichTextElementProps.GetIsCodeBlock(paragraph))
            return;

        RichTextElementProps.SetIsListItem(paragraph, isListItem);
        if (RichTextElementProps.GetIsQuote(paragraph))
        {
            paragraph.Padding = isListItem
                ? new Thickness(ListHorizontalInset + 9, 3, 8, 3)
                : new Thickness(9, 3, 8, 3);
            return;
        }

        paragraph.Padding = isListItem
            ? new Thickness(ListHorizontalInset, 0, 0, 0)
            : new Thickness(0);
    }

    /// <summary>
    /// Font size is 0.9 times the base, with 14.5 used when the base is 0 or less, and never below
    /// 11. For example, base 14 gives 12.6, base 0 gives 13.05, and base 10 gives 9, which is
    /// raised to 11. The language is stored here so the extraction fence can show it.
    /// </summary>
    public static void ApplyCodeBlockParagraphStyle(Paragraph paragraph, double baseFontSize, string? language)
    {
        paragraph.Margin = new Thickness(0, 3, 0, 3);
        paragraph.Padding = new Thickness(10, 6, 10, 6);
        paragraph.BorderThickness = new Thickness(1);
        paragraph.FontFamily = MonospaceFont;
        paragraph.FontSize = Math.Max(11, (baseFontSize > 0 ? baseFontSize : 14.5) * 0.9);
        RichTextElementProps.SetIsCodeBlock(paragraph, true);
        RichTextElementProps.SetCodeLanguage(paragraph, language);
        ApplyThemeBrush(paragraph, Block.BorderBrushProperty, "Evtarel.Border.Subtle");
        ApplyThemeBrush(paragraph, TextElement.BackgroundProperty, "Evtarel.Surface.Subtle");
    }

    /// <summary>
    /// The text goes into the run before styling because ApplyStyleToRun reads run.Text for the
    /// composer's self-matching link check.
    /// </summary>
    public static Run CreateStyledRun(string text, TelegramStyledRun style, double baseFontSize, bool spoilerRevealed, bool forComposer)
    {
        var run = new Run(text);
        ApplyStyleToRun(run, style, baseFontSize, spoilerRevealed, forComposer);
        return run;
    }

    /// <summary>
    /// Only flags that are true change the run, so calling this on a run that already has
    /// formatting adds to it and never clears bold, italic or brushes. Tooltips are assigned in
    /// order (code, link, hidden spoiler), so the last one that applies wins.
    /// </summary>
    public static void ApplyStyleToRun(Run run, TelegramStyledRun style, double baseFontSize, bool spoilerRevealed, bool forComposer)
    {
        double fs = baseFontSize > 0 ? baseFontSize : 14.5;
        if (style.IsBold) run.FontWeight = FontWeights.Bold;
        if (style.IsItalic) run.FontStyle = FontStyles.Italic;
        // In the composer, a link whose text matches its own URL, as judged by
        // IsSelfMatchingAutoLink, is shown as plain text. In the message view, any non-empty URL
        // is shown as a link. A shown link adds an underline.
        bool displayAutolink = !string.IsNullOrEmpty(style.LinkUrl)
            && (!forComposer || !TelegramMessageFormatter.IsSelfMatchingAutoLink(run.Text, style.LinkUrl));
        var decorations = BuildMergedTextDecorations(style.IsUnderline || displayAutolink, style.IsStrikethrough);
        if (decorations != null) run.TextDecorations = decorations;
        if (style.IsCode)
        {
            RichTextElementProps.SetIsCode(run, true);
            run.FontFamily = MonospaceFont;
            // For example, base 14.5 gives 13.34, and base 12 gives 11.04, which is raised to
            // 11.5.
            run.FontSize = Math.Max(11.5, fs * 0.92);
            ApplyThemeBrush(run, TextElement.BackgroundProperty, "Evtarel.Surface.Muted");

            if (!forComposer)
                run.ToolTip = "Click to copy code";
        }
        if (displayAutolink)
        {
            RichTextElementProps.SetLinkUrl(run, style.LinkUrl!);
            ApplyThemeBrush(run, TextElement.ForegroundProperty, "Evtarel.Accent.Blue");
            string pretty = TelegramMessageFormatter.FormatLinkTooltip(style.LinkUrl!);
            // Falls back to the raw URL when FormatLinkTooltip returns an empty string.
            run.ToolTip = string.IsNullOrEmpty(pretty) ? style.LinkUrl : pretty;
        }
        if (style.IsSpoiler)
        {
            RichTextElementProps.SetIsSpoiler(run, true);
            RichTextElementProps.SetSpoilerGroupId(run, style.SpoilerGroupId);
            // The composer always shows spoiler text with a soft highlight. The view hides it
            // until spoilerRevealed is true.
            if (forComposer)
            {
                ApplyThemeBrush(run, TextElement.BackgroundProperty, "Evtarel.Surface.SelectedSoft");
            }
            else if (!spoilerRevealed)
            {
                // The local Transparent value replaces the link's accent-colour resource reference
                // set above. The text keeps its layout width but cannot be seen.
                run.Foreground = Brushes.Transparent;
                ApplyThemeBrush(run, TextElement.BackgroundProperty, "Evtarel.Border.Strong");
                run.ToolTip = "Click to reveal spoiler";
            }
            else
            {
                ApplyThemeBrush(run, TextElement.BackgroundProperty, "Evtarel.Surface.SelectedSoft");
            }
        }
    }

    /// <summary>
    /// Embedded inline content gets the same font flags, decorations and tags as a run, but no
    /// brushes or tooltips. Unlike runs, any non-empty URL always counts as a link here, even in
    /// the composer.
    /// </summary>
    public static void ApplyStyleToInlineContainer(InlineUIContainer container, TelegramStyledRun style)
    {
        if (style.IsBold) container.FontWeight = FontWeights.Bold;
        if (style.IsItalic) container.FontStyle = FontStyles.Italic;
        bool isLink = !string.IsNullOrEmpty(style.LinkUrl);
        var decorations = BuildMergedTextDecorations(style.IsUnderline || isLink, style.IsStrikethrough);
        if (decorations != null) container.TextDecorations = decorations;
        if (style.IsCode)
        {
            RichTextElementProps.SetIsCode(container, true);
        }
        if (isLink)
        {
            RichTextElementProps.SetLinkUrl(container, style.LinkUrl!);
        }
        if (style.IsSpoiler)
        {
            RichTextElementProps.SetIsSpoiler(container, true);
            RichTextElementProps.SetSpoilerGroupId(container, style.SpoilerGroupId);
        }
    }

    /// <summary>
    /// Returns an empty string when either pointer is null or start is not before end. When a
    /// paragraph end is seen it is only recorded, and the paragraph is flushed once the next
    /// paragraph or more content appears. This keeps a selection that stops just after a paragraph
    /// end from adding a paragraph that was never entered. Paragraphs are joined with a single
    /// newline.
    /// </summary>
    public static string ExtractFormattedMarkdown(TextPointer? start, TextPointer? end)
    {
        if (start == null || end == null || start.CompareTo(end) >= 0)
            return string.Empty;

        var serializedParagraphs = new List<string>();
        var currentParaRuns = new List<TelegramStyledRun>();
        // A selection that starts in the middle of a paragraph never passes that paragraph's
        // ElementStart, so its flags are read from the enclosing paragraph here.
        Paragraph? activePara = FindEnclosingParagraph(start);
        bool isQuotePara = activePara != null && RichTextElementProps.GetIsQuote(activePara);
        bool isCodeBlockPara = activePara != null && RichTextElementProps.GetIsCodeBlock(activePara);
        string? codeBlockLang = activePara != null ? RichTextElementProps.GetCodeLanguage(activePara) : null;
        bool hasEndedParagraph = false;

        // A code block outputs its raw run text inside a fence and ignores inline styles. For
        // example, language "cs" gives "```cs\n...\n```". A quote prefixes every line, and empty
        // lines become a bare ">", so "a\n\nb" becomes "> a\n>\n> b".
        void FlushParagraph()
        {
            if (isCodeBlockPara)
            {
                string rawCodeText = string.Concat(currentParaRuns.ConvertAll(static r => r.Text));
                string fence = string.IsNullOrWhiteSpace(codeBlockLang) ? "```" : "```" + codeBlockLang;
                serializedParagraphs.Add(fence + "\n" + rawCodeText + "\n```");
            }
            else
            {
                string body = TelegramMessageFormatter.SerializeStyledRunsToMarkdown(currentParaRuns);
                if (isQuotePara)
                {
                    var qLines = body.Split('\n');
                    var qPrefixed = new string[qLines.Length];
                    for (int i = 0; i < qLines.Length; i++)
                        qPrefixed[i] = string.IsNullOrEmpty(qLines[i]) ? ">" : "> " + qLines[i];
                    serializedParagraphs.Add(string.Join("\n", qPrefixed));
                }
                else
                {
                    serializedParagraphs.Add(body);
                }
            }
            currentParaRuns.Clear();
        }

        // Used when content follows a paragraph end and no Paragraph start has been seen in
        // between. It flushes the finished paragraph and reads the flags again from the paragraph
        // around the new content.
        void EnsureParagraphAdvancedIfEnded(TextPointer ptr)
        {
            if (!hasEndedParagraph)
                return;
            FlushParagraph();
            hasEndedParagraph = false;
            activePara = FindEnclosingParagraph(ptr);
            isQuotePara = activePara != null && RichTextElementProps.GetIsQuote(activePara);
            isCodeBlockPara = activePara != null && RichTextElementProps.GetIsCodeBlock(activePara);
            codeBlockLang = activePara != null ? RichTextElementProps.GetCodeLanguage(activePara) : null;
        }

        TextPointer? p = start;
        while (p != null && p.CompareTo(end) < 0)
        {
            var ctx = p.GetPointerContext(LogicalDirection.Forward);

            if (ctx == TextPointerContext.ElementStart)
            {
                var adj = p.GetAdjacentElement(LogicalDirection.Forward);
                // Starts of other elements, such as spans, only move the pointer forward. Their
                // formatting is picked up later through the text's parent.
                if (adj is Paragraph para)
                {
                    if (hasEndedParagraph)
                    {
                        FlushParagraph();
                        hasEndedParagraph = false;
                    }
                    activePara = para;
                    isQuotePara = RichTextElementProps.GetIsQuote(para);
                    isCodeBlockPara = RichTextElementProps.GetIsCodeBlock(para);
                    codeBlockLang = RichTextElementProps.GetCodeLanguage(para);
                }
                else if (adj is LineBreak)
                {
                    EnsureParagraphAdvancedIfEnded(p);
                    // A line break stays inside the current paragraph as an unstyled "\n" run with
                    // every flag off and no link, while a paragraph end starts a new entry.
                    currentParaRuns.Add(new TelegramStyledRun("\n", false, false, false, false, false, false, 0, null));
                }
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
            else if (ctx == TextPointerContext.ElementEnd)
            {
                var adj = p.GetAdjacentElement(LogicalDirection.Forward);
                if (adj is Paragraph)
                    hasEndedParagraph = true;
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
            else if (ctx == TextPointerContext.EmbeddedElement)
            {
                EnsureParagraphAdvancedIfEnded(p);
                // An embedded element is copied as its string tag. Elements with no tag, an empty
                // tag or SkipCopy are left out.
                string? tag = ExtractEmojiTagFromEmbeddedPointer(p);
                if (!string.IsNullOrEmpty(tag))
                {
                    var container = p.Parent as InlineUIContainer;
                    // Style is read from the enclosing InlineUIContainer first, then from the
                    // adjacent element, then from the pointer's parent.
                    DependencyObject styleProbe = container ?? p.GetAdjacentElement(LogicalDirection.Forward) ?? p.Parent!;
                    TelegramStyledRun baseRunStyle = ReadStyleFromContext(styleProbe);
                    currentParaRuns.Add(baseRunStyle with { Text = tag! });
                }
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
            else if (ctx == TextPointerContext.Text)
            {
                EnsureParagraphAdvancedIfEnded(p);
                DependencyObject? parent = p.Parent;
                if (parent != null && RichTextElementProps.GetSkipCopy(parent))
                {
                    TextPointer? skipNext = p.GetNextContextPosition(LogicalDirection.Forward);
                    // The skip is capped at end, so a skipped run that goes past the selection
                    // still stops the loop.
                    p = skipNext != null && skipNext.CompareTo(end) <= 0 ? skipNext : end;
                    continue;
                }

                string textInRun = p.GetTextInRun(LogicalDirection.Forward);
                TextPointer? nextCtxPos = p.GetNextContextPosition(LogicalDirection.Forward);
                string contentToTake;
                // A run that ends inside the selection is taken whole. Otherwise only the part
                // before end is taken. For example, with "hello world" and end 5 symbols in, the
                // offset is 5 and the text is "hello". The clamp keeps the substring length
                // between 0 and the run length.
                if (nextCtxPos != null && nextCtxPos.CompareTo(end) <= 0)
                {
                    contentToTake = textInRun;
                    p = nextCtxPos;
                }
                else
                {
                    int offsetToEnd = p.GetOffsetToPosition(end);
                    int take = Math.Clamp(offsetToEnd, 0, textInRun.Length);
                    contentToTake = take > 0 ? textInRun.Substring(0, take) : string.Empty;
                    p = end;
                }

                if (!string.IsNullOrEmpty(contentToTake) && parent != null)
                {
                    // Formatting comes from the text's parent element, and inherited flags mean a
                    // run inside a link span still gets its URL.
                    TelegramStyledRun baseRunStyle = ReadStyleFromContext(parent);
                    currentParaRuns.Add(baseRunStyle with { Text = contentToTake });
                }
            }
            else
            {
                // Other contexts only move forward. GetNextContextPosition returns null at the
                // document end, which ends the loop.
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
        }

        // Pending runs are always flushed. An ended paragraph with no runs adds one more entry
        // only when earlier paragraphs exist, so a selection with no text and no tagged embeds
        // returns an empty string.
        if (currentParaRuns.Count > 0 || serializedParagraphs.Count == 0 || hasEndedParagraph)
        {
            if (currentParaRuns.Count > 0 || (hasEndedParagraph && serializedParagraphs.Count > 0))
                FlushParagraph();
        }

        return string.Join("\n", serializedParagraphs);
    }

    /// <summary>
    /// Checks run in order: an adjacent FrameworkElement with SkipCopy returns null, then that
    /// element's Tag, then the enclosing container's Tag, then an adjacent container's Tag.
    /// Containers marked SkipCopy and empty tags are skipped.
    /// </summary>
    internal static string? ExtractEmojiTagFromEmbeddedPointer(TextPointer ptr)
    {
        var adj = ptr.GetAdjacentElement(LogicalDirection.Forward);
        if (adj is FrameworkElement fe && RichTextElementProps.GetSkipCopy(fe))
            return null;

        if (adj is FrameworkElement fe2 && fe2.Tag is string tagTxt && !string.IsNullOrEmpty(tagTxt))
            return tagTxt;

        if (ptr.Parent is InlineUIContainer container
            && container.Tag is string containerTag
            && !RichTextElementProps.GetSkipCopy(container)
            && !string.IsNullOrEmpty(containerTag))
        {
            return containerTag;
        }

        if (adj is InlineUIContainer adj2
            && !RichTextElementProps.GetSkipCopy(adj2)
            && adj2.Tag is string tagStr
            && !string.IsNullOrEmpty(tagStr))
        {
            return tagStr;
        }

        return null;
    }

    /// <summary>
    /// Walks the logical tree up from the pointer's parent. It returns null for a null pointer or
    /// when no Paragraph encloses it.
    /// </summary>
    private static Paragraph? FindEnclosingParagraph(TextPointer? ptr)
    {
        DependencyObject? parent = ptr?.Parent;
        while (parent != null)
        {
            if (parent is Paragraph p)
                return p;
            parent = LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Reads effective values, including inherited ones, so a run inside a styled span gets the
    /// span's flags. SemiBold or heavier counts as bold. Code is detected by the IsCode flag or by
    /// a font name containing Consolas. A null input returns default.
    /// </summary>
    internal static TelegramStyledRun ReadStyleFromContext(DependencyObject obj)
    {
        if (obj == null)
            return default;
        bool isBold = obj.GetValue(TextElement.FontWeightProperty) is FontWeight fw && fw >= FontWeights.SemiBold;
        bool isItalic = obj.GetValue(TextElement.FontStyleProperty) is FontStyle fsStyle && fsStyle == FontStyles.Italic;
        var decos = obj.GetValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool underline = HasTextDecoration(decos, TextDecorationLocation.Underline);
        bool strike = HasTextDecoration(decos, TextDecorationLocation.Strikethrough);
        bool isCode = RichTextElementProps.GetIsCode(obj)
                      || (obj.GetValue(TextElement.FontFamilyProperty) is FontFamily ff
                          && ff.Source.Contains("Consolas", StringComparison.OrdinalIgnoreCase));
        bool isSpoiler = RichTextElementProps.GetIsSpoiler(obj);
        int groupId = RichTextElementProps.GetSpoilerGroupId(obj);
        string? linkUrl = RichTextElementProps.GetLinkUrl(obj);

        // A link's underline comes from the link itself, not from separate formatting.
        if (!string.IsNullOrEmpty(linkUrl))
            underline = false;

        // Text is empty here because callers supply it with a "with" expression.
        return new TelegramStyledRun(string.Empty, isBold, isItalic, underline, strike, isCode, isSpoiler, groupId, linkUrl);
    }
}
