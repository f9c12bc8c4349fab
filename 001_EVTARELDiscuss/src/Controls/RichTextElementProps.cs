/*
 * Registers the attached properties that mark flow-document elements with their message
 * formatting, so the styling code can tag runs, containers and paragraphs and the markdown
 * extraction can read those tags back. IsCode, IsSpoiler, LinkUrl and SpoilerGroupId are
 * inherited, so a child element reads the value set on an ancestor span. The paragraph-level flags
 * are not inherited and apply only to the element they are set on.
 */
using System.Windows;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Attached properties that tag rich text elements with their message formatting.
/// </summary>
public static class RichTextElementProps
{
    /// <summary>
    /// Inherited, so text inside a span marked as code reads true through GetValue without being
    /// marked itself.
    /// </summary>
    public static readonly DependencyProperty IsCodeProperty = DependencyProperty.RegisterAttached(
        "IsCode", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty IsSpoilerProperty = DependencyProperty.RegisterAttached(
        "IsSpoiler", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Not inherited: only the paragraph the flag is set on counts as a quote, and its runs read
    /// false.
    /// </summary>
    public static readonly DependencyProperty IsQuoteProperty = DependencyProperty.RegisterAttached(
        "IsQuote", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Set on code block paragraphs, where it blocks later list indentation and makes extraction
    /// emit a fenced block.
    /// </summary>
    public static readonly DependencyProperty IsCodeBlockProperty = DependencyProperty.RegisterAttached(
        "IsCodeBlock", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Inherited, so every run inside a linked span reports the same URL; null means no link.
    /// </summary>
    public static readonly DependencyProperty LinkUrlProperty = DependencyProperty.RegisterAttached(
        "LinkUrl", typeof(string), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Inherited with default 0, so runs inside a spoiler span share that span's group id.
    /// </summary>
    public static readonly DependencyProperty SpoilerGroupIdProperty = DependencyProperty.RegisterAttached(
        "SpoilerGroupId", typeof(int), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// When true, extraction drops the element's text or embedded tag from the copied markdown.
    /// </summary>
    public static readonly DependencyProperty SkipCopyProperty = DependencyProperty.RegisterAttached(
        "SkipCopy", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Recorded so the quote styling methods can keep the list inset when they reset padding.
    /// </summary>
    public static readonly DependencyProperty IsListItemProperty = DependencyProperty.RegisterAttached(
        "IsListItem", typeof(bool), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Default null and not inherited; read only from the code block paragraph itself when writing
    /// the opening fence.
    /// </summary>
    public static readonly DependencyProperty CodeLanguageProperty = DependencyProperty.RegisterAttached(
        "CodeLanguage", typeof(string), typeof(RichTextElementProps),
        new FrameworkPropertyMetadata(propertyChangedCallback: null));

    public static bool GetIsCode(DependencyObject element) => (bool)element.GetValue(IsCodeProperty);

    public static void SetIsCode(DependencyObject element, bool value) => element.SetValue(IsCodeProperty, value);

    public static bool GetIsSpoiler(DependencyObject element) => (bool)element.GetValue(IsSpoilerProperty);

    public static void SetIsSpoiler(DependencyObject element, bool value) => element.SetValue(IsSpoilerProperty, value);

    public static bool GetIsQuote(DependencyObject element) => (bool)element.GetValue(IsQuoteProperty);

    public static void SetIsQuote(DependencyObject element, bool value) => element.SetValue(IsQuoteProperty, value);

    public static bool GetIsCodeBlock(DependencyObject element) => (bool)element.GetValue(IsCodeBlockProperty);

    public static void SetIsCodeBlock(DependencyObject element, bool value) => element.SetValue(IsCodeBlockProperty, value);

    public static string? GetLinkUrl(DependencyObject element) => (string?)element.GetValue(LinkUrlProperty);

    public static void SetLinkUrl(DependencyObject element, string value) => element.SetValue(LinkUrlProperty, value);

    public static int GetSpoilerGroupId(DependencyObject element) => (int)element.GetValue(SpoilerGroupIdProperty);

    public static void SetSpoilerGroupId(DependencyObject element, int value) => element.SetValue(SpoilerGroupIdProperty, value);

    public static bool GetSkipCopy(DependencyObject element) => (bool)element.GetValue(SkipCopyProperty);

    public static void SetSkipCopy(DependencyObject element, bool value) => element.SetValue(SkipCopyProperty, value);

    public static bool GetIsListItem(DependencyObject element) => (bool)element.GetValue(IsListItemProperty);

    public static void SetIsListItem(DependencyObject element, bool value) => element.SetValue(IsListItemProperty, value);

    public static string? GetCodeLanguage(DependencyObject element) => (string?)element.GetValue(CodeLanguageProperty);

    public static void SetCodeLanguage(DependencyObject element, string? value) => element.SetValue(CodeLanguageProperty, value);
}
