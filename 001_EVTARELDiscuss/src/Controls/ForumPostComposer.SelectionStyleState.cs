/*
 * Immutable value snapshot whose generated equality compares every field, so identical selection
 * styles compare equal.
 */
namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Both list flags default to false when a caller omits them.
/// </summary>
public readonly record struct ComposerSelectionStyleState(
    bool HasSelection,
    string SelectedPlainText,
    bool IsBold,
    bool IsItalic,
    bool IsUnderline,
    bool IsStrikethrough,
    bool IsCode,
    bool IsSpoiler,
    bool IsQuote,
    string LinkUrl,
    bool IsNumberedList = false,
    bool IsBulletList = false);
