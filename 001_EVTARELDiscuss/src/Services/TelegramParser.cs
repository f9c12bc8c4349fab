/*
 * Entity and paragraph kinds the Telegram text parser uses to describe formatting.
 */
namespace EVTAREL.Discuss.Services;

/// <summary>
/// Formatting entity types from Telegram's Bot API.
/// </summary>
public enum TelegramTextEntityType
{
    Bold,
    Italic,
    Underline,
    Strikethrough,
    Code,
    Pre,
    Spoiler,
    Blockquote,
    TextUrl,
    Url,
    Email
}

/// <summary>
/// Normal is 0, so a paragraph with no kind set reads as plain text.
/// </summary>
public enum TelegramParagraphKind
{
    Normal,
    Blockquote,
    CodeBlock
}
