/*
 * Decides what a chat editor should do with list prefixes, working only on plain strings and
 * returning plain results. EvaluateNewlineOnLine inspects the text before the caret when Enter is
 * pressed and answers continue, exit or nothing. The toggle methods rewrite every whole line
 * touched by a selection and hand back new text plus a selection range. All pattern checks use
 * shared precompiled regexes with a timeout, and a timeout is always treated as no match rather
 * than passed to the caller. Numbers are parsed with the invariant culture, so digits mean the
 * same under every locale.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Helper for Discuss auto-numbering and bulleting of list lines.
/// </summary>
public static class DiscussSmartListHelper
{
    /// <summary>
    /// Caps each regex evaluation at 250 ms; every caller catches RegexMatchTimeoutException and
    /// falls back to the no-list answer.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Matches a number prefix with nothing after it, such as "  3. ", which the Enter handler
    /// reads as a request to leave the list.
    /// </summary>
    private static readonly Regex EmptyNumberedRegex = new(
        @"^(\s*)(\d+)\.\s+$",
        RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Requires at least one character after the separator whitespace, so "3. milk" matches but "3.
    /// " does not.
    /// </summary>
    private static readonly Regex NonEmptyNumberedRegex = new(
        @"^(\s*)(\d+)\.\s+(.+)$",
        RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Bullet markers accepted on input are '-', '•' and '*', while the toggle always writes '•'.
    /// </summary>
    private static readonly Regex EmptyBulletRegex = new(
        @"^(\s*)([-•*])\s+$",
        RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex NonEmptyBulletRegex = new(
        @"^(\s*)([-•*])\s+(.+)$",
        RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Accepts empty or filled content; group 3 is used to work out how long the prefix is.
    /// </summary>
    private static readonly Regex AnyNumberedLineRegex = new(
        @"^(\s*)(\d+)\.\s+(.*)$",
        RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex AnyBulletLineRegex = new(
        @"^(\s*)([-•*])\s+(.*)$",
        RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Checks if a line starts with a numbered list pattern (e.g., "1. item").
    /// </summary>
    public static bool IsNumberedListLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;

        // Quick check if it starts with a digit or whitespace followed by a digit
        int i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        
        // Rejects lines whose first non-whitespace character is not a digit before running the
        // regex, so most plain text never reaches it.
        if (i >= line.Length || !char.IsDigit(line[i])) return false;

        try
        {
            return AnyNumberedLineRegex.IsMatch(line);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a line starts with a bulleted list pattern (e.g., "• item" or "- item").
    /// </summary>
    public static bool IsBulletListLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;

        int i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
        
        if (i >= line.Length) return false;
        
        char firstChar = line[i];
        // Same cheap pre-check as the numbered case: only the three accepted markers go on to the
        // regex.
        if (firstChar != '-' && firstChar != '•' && firstChar != '*') return false;

        try
        {
            return AnyBulletLineRegex.IsMatch(line);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a line is a numbered or bulleted list line.
    /// </summary>
    public static bool IsListLine(string line)
    {
        return IsNumberedListLine(line) || IsBulletListLine(line);
    }

    /// <summary>
    /// Tries to parse the list prefix from a line.
    /// </summary>
    public static bool TryParseListPrefix(string line, out string indent, out int prefixLengthAfterIndent, out bool isNumbered, out int numberValue, out string bulletSymbol)
    {
        // Outs are reset first, so callers get empty values whenever false is returned.
        indent = string.Empty;
        prefixLengthAfterIndent = 0;
        isNumbered = false;
        numberValue = 0;
        bulletSymbol = string.Empty;

        if (string.IsNullOrEmpty(line)) return false;

        try
        {
            // The numbered form is tried first; both patterns cannot match the same line, since
            // one needs a digit and the other a marker after the indent.
            var numberedMatch = AnyNumberedLineRegex.Match(line);
            if (numberedMatch.Success)
            {
                indent = numberedMatch.Groups[1].Value;
                var content = numberedMatch.Groups[3].Value;
                // The prefix length is everything between indent and content, separator whitespace
                // included: for "  12. item" it is 10 - 2 - 4 = 4, covering "12. ".
                prefixLengthAfterIndent = line.Length - indent.Length - content.Length;
                isNumbered = true;
                // If the digits overflow an int, parsing fails, numberValue stays 0 and the method
                // still returns true.
                int.TryParse(numberedMatch.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out numberValue);
                return true;
            }

            var bulletMatch = AnyBulletLineRegex.Match(line);
            if (bulletMatch.Success)
            {
                indent = bulletMatch.Groups[1].Value;
                var content = bulletMatch.Groups[3].Value;
                prefixLengthAfterIndent = line.Length - indent.Length - content.Length;
                isNumbered = false;
                bulletSymbol = bulletMatch.Groups[2].Value;
                return true;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // Ignore
        }

        return false;
    }

    /// <summary>
    /// Detects the preceding number in a sequence by checking the previous line.
    /// </summary>
    public static int? DetectPrecedingNumber(string previousLine)
    {
        if (string.IsNullOrEmpty(previousLine)) return null;

        try
        {
            var match = AnyNumberedLineRegex.Match(previousLine);
            // Returns null both for non-numbered lines and for numbers too large for an int.
            if (match.Success && int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
            {
                return num;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // Ignore
        }

        return null;
    }

    /// <summary>
    /// Evaluates whether pressing Enter on a line should make the smart list helper insert a prefix.
    /// </summary>
    public static SmartListLineAction EvaluateNewlineOnLine(string lineBeforeCaret)
    {
        if (string.IsNullOrEmpty(lineBeforeCaret))
        {
            return new SmartListLineAction(SmartListActionKind.None, string.Empty, 0, string.Empty);
        }

        try
        {
            // 1. Check for empty numbered item (exit list)
            if (EmptyNumberedRegex.IsMatch(lineBeforeCaret))
            {
                return new SmartListLineAction(SmartListActionKind.ExitList, string.Empty, 0, string.Empty);
            }

            // 2. Check for non-empty numbered item (continue list)
            var numberedMatch = NonEmptyNumberedRegex.Match(lineBeforeCaret);
            if (numberedMatch.Success)
            {
                var indent = numberedMatch.Groups[1].Value;
                var numStr = numberedMatch.Groups[2].Value;
                var content = numberedMatch.Groups[3].Value;

                // For "  3. milk" this yields ContinueNumbered with indent "  " and number 4. A
                // number of 0 or above 9998 falls through, and because the line starts with a
                // digit the bullet checks fail too, so the result is None.
                if (int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
                {
                    // Only continue if number is in range 1..9998 and content is not whitespace-only
                    if (!string.IsNullOrWhiteSpace(content) && num >= 1 && num <= 9998)
                    {
                        return new SmartListLineAction(SmartListActionKind.ContinueNumbered, indent, num + 1, string.Empty);
                    }
                }
            }

            // 3. Check for empty bullet item (exit list)
            if (EmptyBulletRegex.IsMatch(lineBeforeCaret))
            {
                return new SmartListLineAction(SmartListActionKind.ExitList, string.Empty, 0, string.Empty);
            }

            // 4. Check for non-empty bullet item (continue list)
            var bulletMatch = NonEmptyBulletRegex.Match(lineBeforeCaret);
            if (bulletMatch.Success)
            {
                var indent = bulletMatch.Groups[1].Value;
                var bullet = bulletMatch.Groups[2].Value;
                var content = bulletMatch.Groups[3].Value;

                if (!string.IsNullOrWhiteSpace(content))
                {
                    // Carries the user's own marker and indent, so "  * eggs" yields
                    // ContinueBullet with "  " and "*".
                    return new SmartListLineAction(SmartListActionKind.ContinueBullet, indent, 0, bullet);
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // Ignore
        }

        // Also reached after a regex timeout and for lines that are not list lines at all.
        return new SmartListLineAction(SmartListActionKind.None, string.Empty, 0, string.Empty);
    }

    /// <summary>
    /// Applies numbered list to the selected text.
    /// </summary>
    public static SmartListTextResult ToggleNumberedList(string text, int selectionStart, int selectionEnd)
    {
        // A null text is treated as empty, which converts to a single line holding "1. ".
        return ToggleList(text ?? string.Empty, selectionStart, selectionEnd, true);
    }

    /// <summary>
    /// Applies bulleted list to the selected text.
    /// </summary>
    public static SmartListTextResult ToggleBulletList(string text, int selectionStart, int selectionEnd)
    {
        return ToggleList(text ?? string.Empty, selectionStart, selectionEnd, false);
    }

    /// <summary>
    /// Expands the selection to whole lines. If every one of those lines already has the requested
    /// kind of prefix, it strips all of them. Otherwise it rewrites each line with the requested
    /// prefix, replacing any prefix of the other kind.
    /// </summary>
    private static SmartListTextResult ToggleList(string text, int selectionStart, int selectionEnd, bool isNumbered)
    {
        // Clamping and ordering mean out-of-range or reversed selections never throw.
        var start = Math.Clamp(selectionStart, 0, text.Length);
        var end = Math.Clamp(selectionEnd, 0, text.Length);
        
        // Normalize selection so start <= end
        var s = Math.Min(start, end);
        var e = Math.Max(start, end);

        // Find line start of the first line
        var lineStart = s > 0 ? text.LastIndexOf('\n', s - 1) + 1 : 0;
        
        // Find the end of the last selected line (selection end may point to the character after '\n' on a new line, shift back if so)
        var selectionEndPos = e > s && e > 0 && text[e - 1] == '\n' ? e - 1 : e;
        
        // Example: in "a\nb\nc", selecting "a\n" (0..2) gives selectionEndPos 1 and lineEnd 1, so
        // only "a" is converted, not the line the selection end sits on.
        var lineEnd = selectionEndPos < text.Length ? text.IndexOf('\n', selectionEndPos) : -1;
        if (lineEnd < 0) lineEnd = text.Length;

        var blockText = text.Substring(lineStart, lineEnd - lineStart);
        var lines = blockText.Split('\n');

        // Determine if we should remove the list
        bool shouldRemove = true;
        // Any non-list line, including an empty one, switches to adding, so an empty selection on
        // a blank line always adds a prefix.
        foreach (var line in lines)
        {
            if (isNumbered)
            {
                if (!IsNumberedListLine(line))
                {
                    shouldRemove = false;
                    break;
                }
            }
            else
            {
                if (!IsBulletListLine(line))
                {
                    shouldRemove = false;
                    break;
                }
            }
        }

        int startNumber = 1;
        // Only when adding numbers below the first line of text does numbering continue from the
        // line above: a previous line "4. x" makes the block start at 5, clamped to 1..9999.
        if (!shouldRemove && isNumbered && lineStart > 0)
        {
            // Detect preceding number
            int prevLineEnd = lineStart - 1;
            // Finds the line just before the block by searching back from the newline that ends
            // it; a blank previous line yields no number.
            int prevLineStart = prevLineEnd > 0 ? text.LastIndexOf('\n', prevLineEnd - 1) + 1 : 0;
            var prevLine = prevLineEnd > prevLineStart ? text.Substring(prevLineStart, prevLineEnd - prevLineStart) : string.Empty;
            
            var preceding = DetectPrecedingNumber(prevLine);
            if (preceding.HasValue)
            {
                startNumber = Math.Clamp(preceding.Value + 1, 1, 9999);
            }
        }

        var convertedLines = new string[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Existing prefixes of either kind are cut off here, so toggling bullets on "2. a"
            // gives "• a", and toggling numbers on "- a" gives "1. a".
            if (TryParseListPrefix(line, out var indent, out var prefixLength, out var _, out var _, out var _))
            {
                var content = line.Substring(indent.Length + prefixLength);

                if (shouldRemove)
                {
                    convertedLines[i] = indent + content;
                }
                else
                {
                    if (isNumbered)
                    {
                        // The number comes from the line's position in the block, so blank lines
                        // inside a selection also receive a number.
                        convertedLines[i] = $"{indent}{startNumber + i}. {content}";
                    }
                    else
                    {
                        convertedLines[i] = indent + "• " + content;
                    }
                }
            }
            else
            {
                // Line does not have an existing prefix, extract leading whitespace
                int indentLen = 0;
                // Only spaces and tabs count as indent here, unlike the \s used by the regexes.
                while (indentLen < line.Length && (line[indentLen] == ' ' || line[indentLen] == '\t'))
                {
                    indentLen++;
                }
                indent = line.Substring(0, indentLen);
                var content = line.Substring(indentLen);

                if (shouldRemove)
                {
                    convertedLines[i] = line;
                }
                else
                {
                    if (isNumbered)
                    {
                        convertedLines[i] = $"{indent}{startNumber + i}. {content}";
                    }
                    else
                    {
                        convertedLines[i] = indent + "• " + content;
                    }
                }
            }
        }

        var convertedBlock = string.Join("\n", convertedLines);
        // Splices the rewritten block between the untouched text before the first line and after
        // the last line.
        var replaced = string.Concat(text.AsSpan(0, lineStart), convertedBlock, text.AsSpan(lineEnd));
        // The block's length usually changes, so the caret offset is taken from the new block, not
        // the old selection.
        var caretOffset = lineStart + convertedBlock.Length;

        // If single line, put caret at end of line
        if (lines.Length <= 1)
        {
            // For a single line the caret lands at the end of that line with nothing selected.
            return new SmartListTextResult(replaced, caretOffset, caretOffset);
        }
        
        // For several lines the returned range selects the whole rewritten block.
        return new SmartListTextResult(replaced, lineStart, caretOffset);
    }
}
