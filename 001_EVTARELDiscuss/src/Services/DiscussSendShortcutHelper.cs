/*
 * Maps a stored send-shortcut preference to a mode, decides what Enter does in a message box under
 * that mode, inserts line breaks itself when needed, and supplies the matching button, hint and
 * tooltip strings. Parse reads the saved string and ToSettingValue writes it back. The resulting
 * mode is passed to EvaluateKey on each keypress. When the result is InsertNewLine,
 * TryInsertNewLine edits the TextBox directly. The label methods describe the same key mapping
 * that EvaluateKey applies, so the two must change together.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Discuss message send/newline keyboard behavior. Enter is the default;
/// Ctrl+Enter mode is available for users who opt in.
/// </summary>
public static class DiscussSendShortcutHelper
{
    /// <summary>
    /// These are the canonical stored values that ToSettingValue writes and Parse reads back.
    /// </summary>
    public const string EnterSettingValue = "Enter";
    public const string CtrlEnterSettingValue = "CtrlEnter";

    /// <summary>
    /// Null, blank or unknown input falls back to Enter mode, so a bad setting never blocks
    /// sending. For example, " CTRL+ENTER " is trimmed, matches without regard to case, and gives
    /// CtrlEnter.
    /// </summary>
    public static DiscussSendShortcutMode Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return DiscussSendShortcutMode.Enter;

        var trimmed = raw.Trim();
        if (string.Equals(trimmed, CtrlEnterSettingValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "ctrl+enter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "ctrl_enter", StringComparison.OrdinalIgnoreCase))
            return DiscussSendShortcutMode.CtrlEnter;

        return DiscussSendShortcutMode.Enter;
    }

    /// <summary>
    /// Always writes one of the two canonical spellings, even when the value was read from an
    /// alternate spelling.
    /// </summary>
    public static string ToSettingValue(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter ? CtrlEnterSettingValue : EnterSettingValue;

    /// <summary>
    /// Decides what Return should do in a composer textbox.
    /// IME composition (<see cref="Key.ImeProcessed"/>) is never intercepted.
    /// </summary>
    public static SendKeyAction EvaluateKey(Key key, ModifierKeys modifiers, DiscussSendShortcutMode mode)
    {
        // Every other key, including IME-processed input, returns None so typing is not
        // intercepted.
        if (key != Key.Enter && key != Key.Return)
            return SendKeyAction.None;

        // Only Control, Shift and Alt are kept, so other modifier flags do not affect the
        // decision.
        var mod = modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt);
        // Any combination that includes Alt is left alone in both modes.
        if ((mod & ModifierKeys.Alt) != 0)
            return SendKeyAction.None;

        // Ctrl+Shift+Enter matches no branch and returns None in both modes.
        if (mode == DiscussSendShortcutMode.CtrlEnter)
        {
            if (mod == ModifierKeys.Control)
                return SendKeyAction.Send;
            if (mod == ModifierKeys.None || mod == ModifierKeys.Shift)
                return SendKeyAction.InsertNewLine;
            return SendKeyAction.None;
        }

        if (mod == ModifierKeys.None)
            return SendKeyAction.Send;
        if (mod == ModifierKeys.Shift || mod == ModifierKeys.Control)
            return SendKeyAction.InsertNewLine;
        return SendKeyAction.None;
    }

    /// <summary>
    /// Inserts a newline at the current caret (replacing any selection), honoring MaxLength like WPF.
    /// </summary>
    public static bool TryInsertNewLine(TextBox? textBox)
    {
        // Returns false only when the box cannot take a line break at all; the caller can then let
        // the key through.
        if (textBox == null || textBox.IsReadOnly || !textBox.AcceptsReturn)
            return false;

        var text = textBox.Text ?? string.Empty;
        // Clamping keeps a stale caret or selection inside the current text, so the Substring-like
        // edits below stay in range.
        var start = Math.Clamp(textBox.SelectionStart, 0, text.Length);
        var length = Math.Clamp(textBox.SelectionLength, 0, text.Length - start);
        var insert = Environment.NewLine;

        if (textBox.MaxLength > 0)
        {
            // The room left counts the selection as already freed. For example, with MaxLength 10,
            // 9 characters and no selection, remaining is 1.
            var remaining = textBox.MaxLength - (text.Length - length);
            // A full box returns true without changing the text, so the key still counts as
            // handled.
            if (remaining <= 0)
                return true;
            // When the full line separator does not fit, a single "\n" is used instead. In the
            // example above, remaining is 1, so "\n" is inserted.
            if (remaining < insert.Length)
                insert = "\n";
            if (remaining < insert.Length)
                return true;
        }

        // Grouping the edits makes the selection replacement and caret move a single undo step.
        textBox.BeginChange();
        try
        {
            textBox.SelectionStart = start;
            textBox.SelectionLength = length;
            textBox.SelectedText = insert;
            // The caret is placed just after the inserted break, with no selection.
            textBox.SelectionStart = start + insert.Length;
            textBox.SelectionLength = 0;
        }
        finally
        {
            textBox.EndChange();
        }

        return true;
    }

    public static string GetPrimarySendKeyLabel(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter ? "Ctrl+Enter" : "Enter";

    /// <summary>
    /// The display label reuses the setting constant, so renaming that value also changes this
    /// label.
    /// </summary>
    public static string GetNewLineKeyLabel(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter ? EnterSettingValue : "Shift+Enter";

    /// <summary>
    /// This text must match EvaluateKey: in Enter mode, Ctrl+Enter adds a line, and in CtrlEnter
    /// mode, Shift+Enter does.
    /// </summary>
    public static string GetPreferenceDescription(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Ctrl+Enter sends · Enter or Shift+Enter inserts a new line"
            : "Enter sends · Shift+Enter or Ctrl+Enter inserts a new line";

    public static string GetMainSendButtonToolTip(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Send message (Ctrl+Enter) · Right-click for Silent or Scheduled Send"
            : "Send message (Enter) · Right-click for Silent or Scheduled Send";

    public static string GetFullScreenComposerHint(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Full-screen · Enter newline · Ctrl+Enter send"
            : "Full-screen · Shift+Enter newline · Enter send";

    public static string GetSubThreadSendToolTip(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Send reply to thread (Ctrl+Enter)"
            : "Send reply to thread (Enter)";

    public static string GetQuickReplySendToolTip(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Send reply (Ctrl+Enter)"
            : "Send reply (Enter)";

    public static string GetPopOutSendToolTip(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Send message (Ctrl+Enter)"
            : "Send message (Enter)";

    /// <summary>
    /// Lists the send key first and then the new-line key, in the same order as the other two
    /// labels.
    /// </summary>
    public static string GetShortcutsKeycapLabel(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter ? "Ctrl+Enter / Enter" : "Enter / Shift+Enter";

    public static string GetWorkflowPromptToast(DiscussSendShortcutMode mode) =>
        mode == DiscussSendShortcutMode.CtrlEnter
            ? "Task update prompt ready — press Ctrl+Enter to send"
            : "Task update prompt ready — press Enter to send";
}
