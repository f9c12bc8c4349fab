/*
 * Value types for smart list editing: the action to take on a list line, and the updated text with
 * its new selection.
 */
using System.Runtime.CompilerServices;

namespace EVTAREL.Discuss.Services;

public readonly record struct SmartListLineAction(
    SmartListActionKind Kind,
    string Indent,
    int NextNumber,
    string BulletSymbol);

public readonly record struct SmartListTextResult(
    string UpdatedText,
    int NewSelectionStart,
    int NewSelectionEnd);
