/*
 * Holds the result and request records passed between the chat services and the UI, plus the
 * search-panel logic built on them. DiscussSearchSnippetBuilder does the text work: it flattens
 * message text to one line, cuts a preview window around the first query hit, splits text into
 * match and non-match runs for highlighting, formats timestamps and picks each message's type
 * label, filter kind and fallback snippet. ThreadSearchMatch calls these once in its constructor
 * to fix a row's values. Only its badge colors are looked up again on each read, which lets a
 * theme change refresh them.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Carries both a single ThreadId and a ThreadIds list, along with the ForEveryone and DeleteChat
/// flags, so the caller can read which threads and which mode the clear applied to.
/// </summary>
public sealed class DiscussClearHistoryResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new List<string>();
    public bool ForEveryone { get; init; }
    public bool DeleteChat { get; init; }
    public long ClearedAtMs { get; init; }
}

public sealed class DiscussReactionToggleResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    /// <summary>
    /// Keys use ordinal comparison, so two emoji strings count as the same key only when their code
    /// units are identical; an emoji with and without a variation selector becomes two separate
    /// keys.
    /// </summary>
    public Dictionary<string, List<string>> Reactions { get; init; }
        = new Dictionary<string, List<string>>(StringComparer.Ordinal);
}

/// <summary>
/// Fields the producer leaves unset keep "Rev 0", "GEN" and "medium" rather than empty strings.
/// </summary>
public sealed class DrawingTitleBlockScanResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string SheetCode { get; init; } = string.Empty;
    public string SheetTitle { get; init; } = string.Empty;
    public string Revision { get; init; } = "Rev 0";
    public string Discipline { get; init; } = "GEN";
    public string Notes { get; init; } = string.Empty;
    public string Confidence { get; init; } = "medium";
}

/// <summary>
/// The task can be named by TaskWbs, TaskUid or both, all nullable here; Revision and PageNumber
/// fall back to "Rev 0" and page 1 when the sender omits them.
/// </summary>
public sealed class LinkDrawingRequestPayload
{
    public string? TaskWbs { get; init; }
    public int? TaskUid { get; init; }
    public string? TaskName { get; init; }
    public string? DrawingCode { get; init; }
    public string? DrawingTitle { get; init; }
    public string Revision { get; init; } = "Rev 0";
    public int PageNumber { get; init; } = 1;
    public string? Discipline { get; init; }
    public string? Notes { get; init; }
}

public sealed class LinkDrawingResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public bool Deduplicated { get; init; }
    public string ThreadId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int? TaskUid { get; init; }
    public string TaskWbs { get; init; } = string.Empty;
    public int TaskAttachmentCount { get; init; }
    public int LinkedDrawingId { get; init; }
    public string LinkedDrawingCode { get; init; } = string.Empty;
    public string LinkedDrawingTitle { get; init; } = string.Empty;
    public string LinkedDrawingRevision { get; init; } = string.Empty;
    public string LinkedDrawingDiscipline { get; init; } = string.Empty;
}

public sealed class DrawingLinkedTaskSummary
{
    public string Wbs { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public bool IsPrimary { get; init; }
}

/// <summary>
/// Pre-check before deleting or unlinking a drawing: the counts describe what refers to it, and
/// CanDelete and CanUnlink each pair with their own deny-reason string.
/// </summary>
public sealed class DrawingDeleteImpactResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public int DrawingId { get; init; }
    public string DrawingCode { get; init; } = string.Empty;
    public string DrawingTitle { get; init; } = string.Empty;
    public string Revision { get; init; } = "Rev 0";
    public string FileName { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public int LinkedTasksCount { get; init; }
    public List<DrawingLinkedTaskSummary> LinkedTasks { get; init; } = new List<DrawingLinkedTaskSummary>();
    public int LinkedMessagesCount { get; init; }
    public int AnnotationsCount { get; init; }
    public int OtherUsersAnnotationsCount { get; init; }
    public int OtherTasksCount { get; init; }
    public int OtherMessagesCount { get; init; }
    public bool IsSingleSourceOrphan { get; init; }
    public bool CanDelete { get; init; }
    public bool CanUnlink { get; init; }
    public string DeleteDenyReason { get; init; } = string.Empty;
    public string UnlinkDenyReason { get; init; } = string.Empty;
}

public sealed class UnlinkedDrawingMessageRef
{
    public long MessageId { get; init; }
    public string ThreadId { get; init; } = string.Empty;
}

/// <summary>
/// DrawingDeleted and FreedBytes report what happened to the drawing itself, while UnlinkedMessages
/// lists each detached message together with its own thread.
/// </summary>
public sealed class UnlinkDrawingResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int DrawingId { get; init; }
    public bool DrawingDeleted { get; init; }
    public long FreedBytes { get; init; }
    public int TaskAttachmentCount { get; init; }
    public List<UnlinkedDrawingMessageRef> UnlinkedMessages { get; init; } = new List<UnlinkedDrawingMessageRef>();
    public string KeptReason { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
}

/// <summary>
/// Total is stored on its own rather than derived from Replies.Count.
/// </summary>
public sealed class DiscussSubThreadResult
{
    public DiscussMessageItem? Root { get; init; }
    public List<DiscussMessageItem> Replies { get; init; } = new List<DiscussMessageItem>();
    public int Total { get; init; }
}

/// <summary>Builds centered snippets and detects URLs for thread search UI.</summary>
public static class DiscussSearchSnippetBuilder
{
    /// <summary>
    /// Matches http or https followed by a run of characters other than whitespace, angle brackets,
    /// quotes, braces, pipe, backslash, caret and backtick. The 250 ms timeout bounds the work on
    /// very long input, and both callers catch it.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        @"https?://[^\s<>""'{}|\\^`]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Tries the regex first and uses the formatter's TryExtractFirstHttpUrl only when the regex
    /// finds nothing. A regex timeout returns null with no fallback, and null or whitespace input
    /// returns null.
    /// </summary>
    public static string? ExtractFirstUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            var match = UrlRegex.Match(text);
            if (match.Success)
                return match.Value.TrimEnd('.', ',', ')', ']', ';', '!');
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }

        return TelegramMessageFormatter.TryExtractFirstHttpUrl(text, out var fromEntity) ? fromEntity : null;
    }

    public static bool ContainsUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (text.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("https://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (UrlRegex.IsMatch(text))
                    return true;
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        return TelegramMessageFormatter.TryExtractFirstHttpUrl(text, out _);
    }

    /// <summary>
    /// Builds a compact preview snippet. When <paramref name="query"/> appears in the text,
    /// the window is centered on that match (like browser find / Google results).
    /// </summary>
    public static string BuildCenteredSnippet(string? rawText, string? query, int maxChars = 96)
    {
        // Both matching and cutting work on the collapsed single-line text, so indexes never point
        // into removed whitespace.
        var text = NormalizeSingleLine(rawText);
        // A maxChars of 4 or less returns the whole normalized text without cutting.
        if (text.Length == 0 || maxChars <= 4)
            return text;

        if (text.Length <= maxChars)
            return text;

        var searchTerm = (query ?? string.Empty).Trim();
        var matchIndex = searchTerm.Length > 0
            ? text.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase)
            : -1;

        // With no query or no hit, the head is kept: maxChars-1 characters, trailing spaces
        // trimmed, plus one ellipsis, so the result fits within maxChars.
        if (matchIndex < 0)
            return string.Concat(text.AsSpan(0, maxChars - 1).TrimEnd(), "…");

        var queryLength = searchTerm.Length;
        // A hit that already ends inside the head window needs no centering and gets the same head
        // cut.
        if (matchIndex + queryLength <= maxChars - 1)
            return string.Concat(text.AsSpan(0, maxChars - 1).TrimEnd(), "…");

        // Trace with maxChars 96, a 200-char text and a 4-char query at index 150: context is
        // max(14, 46) = 46, start is 104, end is min(200, 199) = 199, both ellipses apply, end
        // drops to 198, and the result is "…" + 94 chars + "…" = 96. Context never falls below 14,
        // even for long queries.
        var context = Math.Max(14, (maxChars - queryLength) / 2);
        var start = Math.Max(0, matchIndex - context);
        // One slot is held back for the leading ellipsis whenever the window doesn't start at 0.
        var end = Math.Min(text.Length, start + maxChars - (start > 0 ? 1 : 0));
        var prefix = start > 0 ? "…" : string.Empty;
        var suffix = end < text.Length ? "…" : string.Empty;
        // Dropping one character makes room for the trailing ellipsis.
        if (suffix.Length > 0 && end - start > 1)
            end--;

        // Trim can shorten the inner part further when a window edge lands on a space.
        var inner = text.Substring(start, end - start).Trim();
        return prefix + inner + suffix;
    }

    /// <summary>
    /// Returns runs in source order. Matches are found case-insensitively but keep the source's own
    /// casing, and they never overlap because scanning resumes after each hit. For example, "Beam
    /// and beam" with "beam" gives ("Beam", true), (" and ", false), ("beam", true). Empty text
    /// gives no runs, and a blank query gives the whole text as one non-match run.
    /// </summary>
    public static IReadOnlyList<(string Text, bool IsMatch)> SplitHighlightSegments(string? text, string? query)
    {
        var source = text ?? string.Empty;
        if (source.Length == 0)
            return System.Array.Empty<(string, bool)>();

        var searchTerm = (query ?? string.Empty).Trim();
        if (searchTerm.Length == 0)
            return new[] { (source, false) };

        var segments = new List<(string Text, bool IsMatch)>();
        var searchStart = 0;
        while (searchStart < source.Length)
        {
            var matchIndex = source.IndexOf(searchTerm, searchStart, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0)
            {
                segments.Add((source.Substring(searchStart), false));
                break;
            }

            if (matchIndex > searchStart)
                segments.Add((source.Substring(searchStart, matchIndex - searchStart), false));

            // Math.Min keeps Substring from reading past the end of the source.
            var length = Math.Min(searchTerm.Length, source.Length - matchIndex);
            segments.Add((source.Substring(matchIndex, length), true));
            searchStart = matchIndex + length;
        }

        return segments;
    }

    /// <summary>
    /// Buckets by local calendar day: today shows only the time, as in "3:05 PM"; yesterday shows
    /// "Yesterday 3:05 PM"; the same year shows day, short month and time; older years show day,
    /// month and year without a time. Invariant culture keeps English month names and AM/PM
    /// whatever the user's locale, and nowLocalOverride replaces DateTime.Now as the reference day.
    /// </summary>
    public static string FormatSearchDateTime(long createdAtMs, DateTime? nowLocalOverride = null)
    {
        // Non-positive timestamps return an empty string.
        if (createdAtMs <= 0)
            return string.Empty;

        try
        {
            var when = DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs).LocalDateTime;
            var now = nowLocalOverride ?? DateTime.Now;
            if (when.Date == now.Date)
                return when.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

            if (when.Date == now.Date.AddDays(-1))
                return when.ToString("'Yesterday' h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

            if (when.Year == now.Year)
                return when.ToString("dd MMM, h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

            return when.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks run in a fixed order (video, image, audio, file), and the first media flag that is
    /// set wins; only a message with none of them can become Link or Text. Each media branch uses
    /// the trimmed caption as plain text and falls back to a fixed word.
    /// </summary>
    public static (string Label, ThreadMessageFilterKind BadgeKind, string DefaultSnippet) ResolveMessageDescriptor(
        DiscussMessageItem message,
        bool preferLinkBadge = false)
    {
        if (message.IsVideoMedia)
        {
            // The caption is used unless DiscussDialogItem.IsSyntheticOrFileNameMediaPreview
            // rejects it, in which case the snippet is just "Video"; the image branch below does
            // the same with "Photo".
            var videoSnippet = !string.IsNullOrWhiteSpace(message.Content)
                && !DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(
                    message.Content,
                    message.FileName,
                    isVideo: true)
                    ? TelegramMessageFormatter.ToPlainText(message.Content.Trim())
                    : "Video";
            return ("Video", ThreadMessageFilterKind.Media, videoSnippet);
        }

        if (message.IsImageMedia)
        {
            var imageSnippet = !string.IsNullOrWhiteSpace(message.Content)
                && !DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(
                    message.Content,
                    message.FileName,
                    isVideo: false)
                    ? TelegramMessageFormatter.ToPlainText(message.Content.Trim())
                    : "Photo";
            return ("Photo", ThreadMessageFilterKind.Media, imageSnippet);
        }

        if (message.IsAudioMedia)
        {
            // A blank or automatic voice caption becomes "Voice message", with " · " and the
            // duration text appended when the duration is positive.
            var voiceSnippet = !string.IsNullOrWhiteSpace(message.Content)
                && !DiscussMessageItem.IsAutoVoiceCaption(message.Content)
                    ? TelegramMessageFormatter.ToPlainText(message.Content.Trim())
                    : message.AudioDurationSeconds > 0
                        ? "Voice message · " + message.AudioDurationText
                        : "Voice message";
            return ("Voice", ThreadMessageFilterKind.Voice, voiceSnippet);
        }

        if (message.IsFileMedia)
        {
            var fileName = !string.IsNullOrWhiteSpace(message.FileName)
                ? message.FileName!
                : "Attachment";
            var fileSnippet = !string.IsNullOrWhiteSpace(message.FileSizeText)
                ? $"{fileName} ({message.FileSizeText})"
                : fileName;
            // A caption equal to the file name (ignoring case and outer spaces) adds nothing, so
            // the name-plus-size form stays. Any other caption replaces it with "name — caption",
            // which drops the size.
            if (!string.IsNullOrWhiteSpace(message.Content)
                && !string.Equals(message.Content.Trim(), fileName, StringComparison.OrdinalIgnoreCase))
            {
                fileSnippet = fileName + " — " + TelegramMessageFormatter.ToPlainText(message.Content.Trim());
            }

            return ("File", ThreadMessageFilterKind.Files, fileSnippet);
        }

        var normalSnippet = DiscussMessageItem.BuildReplyPreviewSnippet(message);
        // preferLinkBadge forces the Link kind even when no URL is found. The snippet stays the
        // normal reply preview and falls back to the first URL, then to "Link", only when that
        // preview is blank.
        if (preferLinkBadge || ContainsUrl(message.Content))
        {
            var label = ExtractFirstUrl(message.Content);
            var linkSnippet = string.IsNullOrWhiteSpace(normalSnippet)
                ? label ?? "Link"
                : normalSnippet;
            return ("Link", ThreadMessageFilterKind.Links, linkSnippet);
        }

        return ("Text", ThreadMessageFilterKind.Text, normalSnippet);
    }

    /// <summary>
    /// Collapses every whitespace run, line breaks included, into one space. Starting lastWasSpace
    /// as true drops leading whitespace, and Trim removes the single space left by a trailing run,
    /// so "  a\n\n b " becomes "a b".
    /// </summary>
    private static string NormalizeSingleLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var buffer = new System.Text.StringBuilder(text.Length);
        var lastWasSpace = true;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    buffer.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                buffer.Append(ch);
                lastWasSpace = false;
            }
        }

        return buffer.ToString().Trim();
    }
}

/// <summary>
/// One row in the in-thread search panel. Every visual decision
/// (type label, accent strip, badge color) lives here so the XAML can stay declarative.
/// </summary>
public sealed class ThreadSearchMatch : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Set once from the descriptor; the badge color properties switch on it every time they are
    /// read.
    /// </summary>
    private readonly ThreadMessageFilterKind _badgeKind;

    public ThreadSearchMatch(
        DiscussMessageItem message,
        string? query = null,
        bool preferLinkBadge = false,
        string? extraTranslatedText = null)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        // Blank senders show as "Message", so the initials and avatar color never work from an
        // empty name.
        Sender = string.IsNullOrWhiteSpace(message.Sender) ? "Message" : message.Sender;
        HighlightQuery = (query ?? string.Empty).Trim();
        TimeText = message.DisplayTimeText;
        // FormatSearchDateTime returns empty for a non-positive CreatedAt, so the display time is
        // used instead.
        DateTimeText = message.CreatedAt > 0
            ? DiscussSearchSnippetBuilder.FormatSearchDateTime(message.CreatedAt)
            : message.DisplayTimeText;
        AvatarInitials = BuildSenderInitials(Sender);
        // The palette index comes from the sender string's hash, masked to non-negative, so the
        // same sender gets the same gradient throughout one process run; .NET string hashes differ
        // between processes.
        AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(
            Sender.GetHashCode() & int.MaxValue,
            Sender);

        var descriptor = DiscussSearchSnippetBuilder.ResolveMessageDescriptor(message, preferLinkBadge);
        TypeLabel = descriptor.Label;
        _badgeKind = descriptor.BadgeKind;

        // The message's own translation wins; extraTranslatedText is used only when that is blank.
        var translated = string.IsNullOrWhiteSpace(message.TranslatedText)
            ? extraTranslatedText ?? string.Empty
            : message.TranslatedText!;
        var snippetSource = descriptor.DefaultSnippet;
        // The preview switches to the translation only when there is a query, the default snippet
        // lacks it and the translation contains it, so the highlighted hit stays visible in the
        // row.
        if (!string.IsNullOrEmpty(HighlightQuery)
            && !descriptor.DefaultSnippet.Contains(HighlightQuery, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(translated)
            && translated.Contains(HighlightQuery, StringComparison.OrdinalIgnoreCase))
        {
            snippetSource = translated;
        }

        // Rows use a 112-character window, wider than the builder's default of 96.
        PreviewText = DiscussSearchSnippetBuilder.BuildCenteredSnippet(snippetSource, HighlightQuery, maxChars: 112);

        var visualInfo = message.ResolveVisualPreviewInfo();
        // The first available image wins: the cached visual preview bitmap, then the link preview
        // thumbnail, then the message thumbnail.
        ThumbnailSource = visualInfo.CachedBitmap
            ?? message.LinkPreviewThumbnail
            ?? message.ThumbnailSource;
    }

    public DiscussMessageItem Message { get; }
    public string TypeLabel { get; }
    public string Sender { get; }
    public string PreviewText { get; }
    public string HighlightQuery { get; }
    public string TimeText { get; }
    public string DateTimeText { get; }
    public BitmapSource? ThumbnailSource { get; }
    public bool HasThumbnail => ThumbnailSource is not null;
    public bool ShowAvatarInitials => !HasThumbnail;
    public bool IsMediaVisual => Message.IsImageMedia || Message.IsVideoMedia;
    public bool IsVideo => Message.IsVideoMedia;
    public string DurationText => Message.AudioDurationText;
    public string FileSizeText => Message.FileSizeText;
    public bool IsDrawing => Message.HasLinkedDrawing;
    public string AvatarInitials { get; }
    public Brush AvatarBackgroundBrush { get; }

    /// <summary>
    /// Pill background — drives the type chip's local <c>Background</c>. Voice reads green.
    /// </summary>
    public string BadgeBgHex => _badgeKind switch
    {
        ThreadMessageFilterKind.Voice => ThemePalette.GetHex("Evtarel.Soft.GreenBg"),
        ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links or ThreadMessageFilterKind.Drawings
            => ThemePalette.GetHex("Evtarel.Soft.BlueBg"),
        _ => ThemePalette.GetHex("Evtarel.Surface.Muted"),
    };

    /// <summary>
    /// Files get the primary text color, so file chips read darker than Text chips, which use the
    /// secondary color on the same muted background.
    /// </summary>
    public string BadgeFgHex => _badgeKind switch
    {
        ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links or ThreadMessageFilterKind.Drawings
            => ThemePalette.GetHex("Evtarel.Accent.Blue"),
        ThreadMessageFilterKind.Voice => ThemePalette.GetHex("Evtarel.Soft.GreenFg"),
        ThreadMessageFilterKind.Files => ThemePalette.GetHex("Evtarel.Text.Primary"),
        _ => ThemePalette.GetHex("Evtarel.Text.Secondary"),
    };

    /// <summary>
    /// With two or more parts after splitting on space, underscore, dot and hyphen, the first
    /// letters of the first two parts are used, so "site_office" gives "SO". A single part gives
    /// its first two characters upper-cased, so the "Message" fallback gives "ME", and a single
    /// character stays alone.
    /// </summary>
    private static string BuildSenderInitials(string name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0)
            return "?";

        var parts = text.Split(new[] { ' ', '_', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";

        var word = parts.Length > 0 ? parts[0] : text;
        return word.Length >= 2
            ? word[..2].ToUpperInvariant()
            : word.ToUpperInvariant();
    }

    /// <summary>
    /// Raised only by NotifyThemeChanged, since every other value is fixed at construction.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Notifies bindings that depend on theme-derived hex strings — the type-pill
    /// background and foreground.
    /// </summary>
    public void NotifyThemeChanged()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BadgeBgHex)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BadgeFgHex)));
    }
}
