/*
 * Converts chat message text with lightweight markup into a plain string plus styled spans and
 * paragraph runs, and converts between that model, markup and clipboard HTML. Parse normalizes
 * line breaks, checks a small LRU cache, and then either builds a plain document or runs the block
 * parser. The block parser hands each line or quote block to the recursive inline parser, which
 * appends plain text, entity offsets and runs into shared builders, so the order of its calls
 * decides every offset. URLs from links, auto-detected addresses and pasted HTML all pass through
 * TryValidateSafeExternalUrl before they are stored. The HTML paths render parsed paragraphs into
 * a clipboard HTML document and read clipboard HTML back, through a stack of open tags, into
 * paragraphs serialized as markup; the toolbar helpers edit the raw markup string and return the
 * new selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EVTAREL.Discuss.Services;

public static class TelegramMessageFormatter
{
    /// <summary>
    /// Nesting depth after which ParseInlineRange stops opening links and styled spans; code spans
    /// and auto-detected addresses still match, so deeper markers come out as literal text and the
    /// recursion stays bounded.
    /// </summary>
    private const int MaxInlineRecursionDepth = 12;
    /// <summary>
    /// Bit flags for the per-range exhausted mask in ParseInlineRange; each is a distinct power of
    /// two, so the families can be OR'ed together and tested one at a time.
    /// </summary>
    private const int ExhaustedSingleBacktick = 1;
    private const int ExhaustedTripleBacktick = 2;
    private const int ExhaustedBold = 4;
    private const int ExhaustedItalic = 8;
    private const int ExhaustedUnderline = 16;
    private const int ExhaustedStrike = 32;
    private const int ExhaustedSpoiler = 64;
    private const int ExhaustedSingleUnderscoreItalic = 128;
    private const int ExhaustedSingleAsteriskItalic = 256;
    /// <summary>
    /// Maximum number of parsed documents kept; when it is reached, the least recently used entry
    /// is evicted first.
    /// </summary>
    private const int ParseCacheCapacity = 512;
    /// <summary>
    /// Normalized texts longer than this are parsed on every call and never stored, so the cache
    /// holds at most 512 keys of up to 4096 characters each.
    /// </summary>
    private const int MaxCacheableParseLength = 4096;

    #region Hot-path pre-scan (all renderers)

    /// <summary>Returns false when the string cannot possibly contain markup or URLs — skips full parse + conversions.</summary>
    public static bool MayContainFormattingOrUrl(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return false;
        // Any character that could start a construct the parser recognizes must make this return
        // true, because a false answer sends Parse and ToPlainText down the plain path; a new
        // syntax added to the parser needs a trigger here too. A false positive only costs a full
        // parse.
        for (int i = 0; i < raw.Length; i++)
        {
            switch (raw[i])
            {
                // Each of these characters can open a code span, link, underline tag, emphasis,
                // strike or spoiler, so one occurrence is enough.
                case '*': case '<': case '[': case '_': case '`': case '|': case '~':
                    return true;
                // A '>' only matters as a quote marker, so it counts only when nothing but spaces
                // or tabs precede it on its line.
                case '>':
                    if (IsStartOfLineIgnoringWhitespace(raw, i))
                        return true;
                    break;
                case 'H': case 'h':
                    if (raw.Length - i >= 7 &&
                        (raw.AsSpan(i).StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         raw.AsSpan(i).StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        return true;
                    break;
                case '@':
                    // Quick precheck for bare e-mail detection.
                    if (i > 0 && i + 3 < raw.Length && IsEmailLocalChar(raw[i - 1]))
                    {
                        int remaining = Math.Min(254, raw.Length - (i + 1));
                        if (raw.IndexOf('.', i + 1, remaining) > i + 1) return true;
                    }
                    break;
                // For "a.com" the dot at index 1 has 'a' before it and "co" after it, so the text
                // goes to the full parser.
                case '.':
                    // Quick precheck for bare domain detection: alnum . alpha{2,}
                    if (i > 0 && i + 2 < raw.Length &&
                        IsAsciiAlphaNum(raw[i - 1]) &&
                        IsAsciiAlpha(raw[i + 1]) && IsAsciiAlpha(raw[i + 2]))
                        return true;
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks back over spaces and tabs from index - 1 and returns true when it reaches the start of
    /// the string or a '\n'; for "  &gt;" at index 2 it returns true.
    /// </summary>
    private static bool IsStartOfLineIgnoringWhitespace(string text, int index)
    {
        int p = index - 1;
        while (p >= 0 && (text[p] == ' ' || text[p] == '\t'))
            p--;
        return p < 0 || text[p] == '\n';
    }

    #endregion

    #region Unified format parser (internal Markdown intermediate model only; not for persistence or XAML)

    /// <summary>
    /// Single parsing entry point for every conversion that needs structure; repeated text returns
    /// the same document instance for as long as that text stays cached.
    /// </summary>
    public static TelegramParsedDocument Parse(string rawContent)
    {
        if (string.IsNullOrEmpty(rawContent))
            return TelegramParsedDocument.Empty;

        // CRLF pairs become one '\n' first and lone CRs become '\n' after that, so "a\r\nb\rc"
        // normalizes to "a\nb\nc"; the IndexOf check avoids allocating when no CR exists. The
        // normalized text is also the cache key, so "a\r\nb" and "a\nb" share one entry.
        string normalized = rawContent.IndexOf('\r') >= 0
            ? rawContent.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            : rawContent;
        bool cacheable = normalized.Length <= MaxCacheableParseLength;
        if (cacheable)
        {
            // A hit moves the node to the list head; eviction takes from the tail, so it always
            // removes the least recently used text.
            lock (ParseCacheLock)
            {
                if (ParseCacheMap.TryGetValue(normalized, out LinkedListNode<(string Key, TelegramParsedDocument Value)>? cachedNode))
                {
                    if (!ReferenceEquals(cachedNode, ParseCacheLru.First))
                    {
                        ParseCacheLru.Remove(cachedNode);
                        ParseCacheLru.AddFirst(cachedNode);
                    }
                    return cachedNode.Value.Value;
                }
            }
        }

        // Parsing runs outside the lock so other threads are not held up by a long parse, which
        // means two threads may parse the same text at the same time.
        TelegramParsedDocument result = MayContainFormattingOrUrl(normalized)
            ? ParseFormattedCore(normalized)
            : BuildFastPlainDocument(normalized);

        if (cacheable)
        {
            lock (ParseCacheLock)
            {
                // Checked again under the lock because another thread may have stored the same key
                // while this one was parsing; the first stored document is kept, and this call
                // still returns its own result.
                if (!ParseCacheMap.ContainsKey(normalized))
                {
                    // Evicts from the tail until there is room for one more entry; map and list
                    // always hold the same entries, so Last is null only when both are empty.
                    while (ParseCacheMap.Count >= ParseCacheCapacity)
                    {
                        LinkedListNode<(string Key, TelegramParsedDocument Value)>? last = ParseCacheLru.Last;
                        if (last is null)
                            break;
                        ParseCacheLru.RemoveLast();
                        ParseCacheMap.Remove(last.Value.Key);
                    }

                    LinkedListNode<(string Key, TelegramParsedDocument Value)> node = new((normalized, result));
                    ParseCacheLru.AddFirst(node);
                    ParseCacheMap[normalized] = node;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Block-level pass: each loop iteration emits exactly one paragraph, either a fenced code
    /// block, a run of consecutive quote lines or a single line. All of them write into one plain
    /// builder, so entity offsets are positions in the final plain text.
    /// </summary>
    private static TelegramParsedDocument ParseFormattedCore(string normalized)
    {
        var plain = new StringBuilder(normalized.Length);
        var entities = new List<TelegramTextEntity>();
        var paragraphs = new List<TelegramParsedParagraph>();
        // Spoiler group ids start at 1 and are shared across all paragraphs, because
        // ParseInlineRange treats 0 as not being inside a spoiler.
        int nextSpoilerGroupId = 1;

        string[] lines = normalized.Split('\n');
        int i = 0;
        while (i < lines.Length)
        {
            // Paragraphs are joined by one '\n' in the plain text: "a\n\nb" yields the paragraphs
            // "a", empty and "b", and the plain text "a\n\nb" again.
            if (paragraphs.Count > 0)
                plain.Append('\n');

            // Fenced blocks are tried first so their contents are never parsed for markup; the Pre
            // entity and the paragraph carry the language only when it is not blank.
            if (TryReadFencedCodeBlock(lines, i, out string? language, out string codeBody, out int nextLine))
            {
                int codeStart = plain.Length;
                plain.Append(codeBody);
                int codeLength = plain.Length - codeStart;
                entities.Add(new TelegramTextEntity(
                    TelegramTextEntityType.Pre,
                    codeStart,
                    codeLength,
                    null,
                    string.IsNullOrWhiteSpace(language) ? null : language));
                paragraphs.Add(new TelegramParsedParagraph(
                    TelegramParagraphKind.CodeBlock,
                    string.IsNullOrWhiteSpace(language) ? null : language,
                    new[] { new TelegramStyledRun(codeBody, false, false, false, false, true) }));
                i = nextLine;
                continue;
            }

            // Consecutive quote lines are merged into one paragraph, with their prefixes stripped,
            // and parsed as a single range; the embedded '\n' characters still stop every
            // closing-delimiter search, so no inline span crosses a quoted line.
            if (IsBlockquoteLine(lines[i]))
            {
                var quotedLines = new List<string>();
                while (i < lines.Length && IsBlockquoteLine(lines[i]))
                {
                    quotedLines.Add(StripBlockquotePrefix(lines[i]));
                    i++;
                }

                string quotedText = string.Join("\n", quotedLines);
                int quoteStart = plain.Length;
                var inlineRuns = new List<TelegramStyledRun>();
                ParseInlineRange(quotedText, 0, quotedText.Length, false, false, false, false, 0, null, plain, entities, inlineRuns, ref nextSpoilerGroupId);
                int quoteLength = plain.Length - quoteStart;
                // The Blockquote entity is added after the entities nested inside it and spans all
                // quoted lines, including the newlines between them.
                entities.Add(new TelegramTextEntity(
                    TelegramTextEntityType.Blockquote,
                    quoteStart,
                    quoteLength));
                paragraphs.Add(new TelegramParsedParagraph(
                    TelegramParagraphKind.Blockquote,
                    null,
                    CoalesceRuns(inlineRuns)));
                continue;
            }

            string line = lines[i++];
            // An empty line still produces an empty Normal paragraph, which keeps the blank line
            // both in the plain text and in the paragraph list.
            if (line.Length == 0)
            {
                paragraphs.Add(new TelegramParsedParagraph(TelegramParagraphKind.Normal, null, []));
                continue;
            }

            var paragraphRuns = new List<TelegramStyledRun>();
            ParseInlineRange(line, 0, line.Length, false, false, false, false, 0, null, plain, entities, paragraphRuns, ref nextSpoilerGroupId);
            paragraphs.Add(new TelegramParsedParagraph(TelegramParagraphKind.Normal, null, CoalesceRuns(paragraphRuns)));
        }

        string plainText = plain.ToString();
        return new TelegramParsedDocument(normalized, plainText, entities.AsReadOnly(), paragraphs.AsReadOnly());
    }

    public static TelegramTextWithEntities ToTextWithEntities(string rawContent)
    {
        return Parse(rawContent).ToTextWithEntities();
    }

    public static string ToPlainText(string rawContent)
    {
        if (string.IsNullOrEmpty(rawContent))
            return string.Empty;

        // When the pre-scan finds nothing, the input is returned unchanged with any carriage
        // returns still in it; only the parse path normalizes line breaks.
        if (!MayContainFormattingOrUrl(rawContent))
            return rawContent;

        return Parse(rawContent).PlainText;
    }

    public static bool TryExtractFirstHttpUrl(string rawContent, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(rawContent))
            return false;

        if (!MayContainFormattingOrUrl(rawContent))
            return false;

        // Entities are in the order the parser added them, and a TextUrl entity comes after the
        // entities nested in its label, so "first" means first in that list; Email entities are
        // never considered.
        foreach (TelegramTextEntity entity in Parse(rawContent).Entities)
        {
            if (entity.Type is not TelegramTextEntityType.TextUrl and not TelegramTextEntityType.Url ||
                string.IsNullOrWhiteSpace(entity.Url))
            {
                continue;
            }

            // Only absolute http and https targets qualify, and each is validated again, without
            // implicit https, before it is returned.
            if (!entity.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !entity.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryValidateSafeExternalUrl(entity.Url, out string secureUrl, allowImplicitHttps: false))
            {
                url = secureUrl;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts absolute http and https URLs that have a host and no user info, and mailto: URLs
    /// that name a single address. The normalized result is the Uri's AbsoluteUri, with the root
    /// slash removed when the input did not have one.
    /// </summary>
    public static bool TryValidateSafeExternalUrl(string? rawUrl, out string normalizedUrl, bool allowImplicitHttps = false)
    {
        normalizedUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(rawUrl))
            return false;

        string candidate = rawUrl.Trim();
        // Rejects control characters, DEL and the listed bidirectional formatting characters
        // anywhere in the text, since these can change how the address is displayed.
        if (candidate.Any(static ch =>
            ch < ' ' || ch == '\u007F' ||
            ch is '\u200E' or '\u200F' or '\u061C' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069'))
        {
            return false;
        }

        // These scheme prefixes are refused outright, before implicit https is tried and before
        // the scheme whitelist below.
        if (candidate.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (allowImplicitHttps &&
            !candidate.Contains("://", StringComparison.Ordinal) &&
            !candidate.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (SafeDomainLikeRegex.IsMatch(candidate))
                    candidate = "https://" + candidate;
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout counts as a rejection instead of letting the unprefixed text
                // continue.
                return false;
            }
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri))
            return false;

        string scheme = uri.Scheme.ToLowerInvariant();
        if (scheme is not "http" and not "https" and not "mailto")
            return false;

        if (scheme is "http" or "https")
        {
            // An http URL with user info, as in "user@host", is refused, so the host shown in the
            // text is always the host that is used.
            if (!string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.Host))
                return false;
        }
        else if (scheme == "mailto")
        {
            // A mailto: target must be exactly one address. The Uri must report user info and a
            // host and nothing else, and the raw text may not contain separators, whitespace,
            // quotes or angle brackets that could add recipients or parameters.
            if (string.IsNullOrWhiteSpace(uri.UserInfo) ||
                string.IsNullOrWhiteSpace(uri.Host) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) ||
                !string.IsNullOrEmpty(uri.AbsolutePath) ||
                !uri.IsDefaultPort ||
                uri.UserInfo.IndexOfAny([':', ',', ';']) >= 0 ||
                candidate.IndexOfAny(['?', '&', '#', ';', ',', ' ', '\t', '\r', '\n', '<', '>', '\\', '"']) >= 0)
            {
                return false;
            }
        }

        string safeUrl = uri.AbsoluteUri;
        if (!candidate.EndsWith("/", StringComparison.Ordinal) &&
            uri.PathAndQuery == "/" &&
            string.IsNullOrEmpty(uri.Fragment) &&
            safeUrl.EndsWith("/", StringComparison.Ordinal))
        {
            safeUrl = safeUrl[..^1];
        }

        normalizedUrl = safeUrl;
        return true;
    }

    #endregion

    #region WebView / display helpers for hyperlink UI

    /// <summary>
    /// Tooltip text for a hyperlink URL.
    /// </summary>
    public static string FormatLinkTooltip(string? linkUrl)
    {
        if (string.IsNullOrWhiteSpace(linkUrl))
            return string.Empty;
        string u = linkUrl.Trim();
        if (u.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            string addr = u[7..];
            return !string.IsNullOrWhiteSpace(addr) ? $"Send email to {addr}" : "Send email";
        }

        return u;
    }

    /// <summary>
    /// Tries to extract the trusted e-mail address from a <c>mailto:</c> link URL.
    /// </summary>
    /// <param name="linkUrl">Link URL from the message entity.</param>
    /// <param name="emailAddress">Recovered email address when parsing succeeds.</param>
    /// <returns>True when the URL is a trusted mailto: URL with an email address.</returns>
    public static bool TryExtractEmailAddressFromMailto(string? linkUrl, out string emailAddress)
    {
        emailAddress = string.Empty;
        // The link is validated again rather than taken as given, so only a URL that passes the
        // mailto rules yields an address; the 7 characters of "mailto:" are then cut off.
        if (!TryValidateSafeExternalUrl(linkUrl, out string secureUrl) ||
            !secureUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string target = secureUrl[7..].Trim();
        if (string.IsNullOrEmpty(target))
            return false;

        emailAddress = target;
        return true;
    }

    /// <summary>
    /// Detects self-matching automatic links (e.g. <c>example.com</c> -&gt; <c>https://example.com</c>).
    /// </summary>
    /// <param name="text">Visible link text.</param>
    /// <param name="linkUrl">Link target URL.</param>
    public static bool IsSelfMatchingAutoLink(string? text, string? linkUrl)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(linkUrl))
            return false;

        string t = text.Trim();
        string url = linkUrl.Trim();

        if (string.Equals(t, url, StringComparison.OrdinalIgnoreCase))
            return true;

        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            string rest = url[8..];
            if (string.Equals(t, rest, StringComparison.OrdinalIgnoreCase))
                return true;
            if (rest.EndsWith("/", StringComparison.Ordinal) &&
                !t.EndsWith("/", StringComparison.Ordinal) &&
                string.Equals(t, rest[..^1], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(t, url[7..].Trim(), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Windows clipboard HTML output

    /// <summary>
    /// Renders each parsed paragraph between the fragment markers and separates paragraphs with a
    /// br tag. Code blocks become pre and code elements, quote paragraphs are wrapped in a
    /// blockquote element, and newlines inside runs also become br tags.
    /// </summary>
    public static string ToWindowsClipboardHtml(string rawContent)
    {
        var parsed = Parse(rawContent);
        var fragment = new StringBuilder();
        fragment.Append("<!--StartFragment-->");
        for (int p = 0; p < parsed.Paragraphs.Count; p++)
        {
            if (p > 0)
                fragment.Append("<br>");

            var para = parsed.Paragraphs[p];
            if (para.Kind == TelegramParagraphKind.CodeBlock)
            {
                fragment.Append("<pre><code>");
                foreach (TelegramStyledRun run in para.Runs)
                    fragment.Append(EncodeHtmlPreservingNewlines(run.Text));
                fragment.Append("</code></pre>");
                continue;
            }

            if (para.Kind == TelegramParagraphKind.Blockquote)
                fragment.Append("<blockquote>");

            foreach (TelegramStyledRun run in para.Runs)
                AppendHtmlRun(fragment, run);

            if (para.Kind == TelegramParagraphKind.Blockquote)
                fragment.Append("</blockquote>");
        }

        fragment.Append("<!--EndFragment-->");

        // Builds the clipboard HTML header, whose offsets are UTF-8 byte positions. Every field is
        // printed with ten digits, so the all-zero header used for measuring has exactly the
        // length of the real one, and the offsets computed from it stay valid.
        static string BuildCfHtmlDocument(string html)
        {
            const string headerTemplate =
                "Version:0.9\r\n" +
                "StartHTML:{0:D10}\r\n" +
                "EndHTML:{1:D10}\r\n" +
                "StartFragment:{2:D10}\r\n" +
                "EndFragment:{3:D10}\r\n";

            string dummyHeader = string.Format(System.Globalization.CultureInfo.InvariantCulture, headerTemplate, 0, 0, 0, 0);
            const string htmlStart = "<html><body>";
            const string htmlEnd = "</body></html>";

            const string startFragMarker = "<!--StartFragment-->";
            const string endFragMarker = "<!--EndFragment-->";
            int startFragIdx = html.IndexOf(startFragMarker, StringComparison.Ordinal);
            int endFragIdx = html.LastIndexOf(endFragMarker, StringComparison.Ordinal);

            string prefix = htmlStart + html[..(startFragIdx + startFragMarker.Length)];
            string fragmentBody = html[(startFragIdx + startFragMarker.Length)..endFragIdx];
            string suffix = html[endFragIdx..] + htmlEnd;

            // The header is always 105 bytes: 13 for the version line, then 22, 20, 26 and 24 for
            // the four offset lines. StartHTML is therefore 105, and StartFragment is 105 + 12 +
            // 20 = 137, after the html and body opening tags and the start marker.
            int startHtml = Encoding.UTF8.GetByteCount(dummyHeader);
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            // Byte counts are needed because a non-ASCII character takes several UTF-8 bytes;
            // counting characters would misplace every later offset.
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragmentBody);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);

            string realHeader = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                headerTemplate,
                startHtml,
                endHtml,
                startFragment,
                endFragment);

            // prefix, fragmentBody and suffix together equal htmlStart + html + htmlEnd, so this
            // concatenation matches the offsets measured above.
            return realHeader + htmlStart + html + htmlEnd;
        }

        return BuildCfHtmlDocument(fragment.ToString());
    }

    /// <summary>
    /// Reads clipboard HTML back into markup. The fragment is tokenized into tags and text, a stack
    /// of open tags decides the style of each text run, block tags and br split paragraphs, and the
    /// paragraphs are serialized as markup lines joined by '\n'. For example, a bold "Hi" followed
    /// by " there" in one paragraph and "x" in a second gives "**Hi** there\nx".
    /// </summary>
    public static string FromWindowsClipboardHtml(string cfHtml)
    {
        if (string.IsNullOrWhiteSpace(cfHtml))
            return string.Empty;

        string html = ExtractHtmlFragment(cfHtml);
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        MatchCollection tokens;
        try
        {
            // Head, style and script blocks and comments are removed before tokenizing, so their
            // contents never become text runs.
            html = HtmlNonContentBlockRegex.Replace(html, string.Empty);
            html = HtmlCommentRegex.Replace(html, string.Empty);

            tokens = HtmlTagOrTextRegex.Matches(html);
            _ = tokens.Count; // force evaluation within timeout guard
        }
        catch (RegexMatchTimeoutException)
        {
            // On a timeout the fragment is only entity-decoded and trimmed, with no tag handling
            // at all.
            return DecodeHtmlText(html).Trim();
        }

        var paragraphs = new List<HtmlParagraphBuffer>(16);
        var current = new HtmlParagraphBuffer(TelegramParagraphKind.Normal);
        var styleStack = new Stack<HtmlTagFrame>(16);
        // Set right after a paragraph boundary is emitted, so an opening block tag that follows
        // does not split again; any text run clears it.
        bool paragraphStarted = false;

        foreach (Match m in tokens)
        {
            if (m.Groups["text"].Success)
            {
                string text = DecodeHtmlText(m.Groups["text"].Value);
                if (text.Length == 0)
                    continue;

                // Inside pre, line breaks are kept, with CRLF and CR normalized to '\n'; elsewhere
                // HTML whitespace rules apply, so CRs are dropped and each '\n' becomes a space.
                bool inPre = styleStack.Any(f => f.TagName == "pre");
                if (!inPre)
                {
                    text = text.Replace("\r", string.Empty, StringComparison.Ordinal)
                               .Replace("\n", " ", StringComparison.Ordinal);
                    // Whitespace-only text at the start of a paragraph, such as indentation
                    // between tags, is dropped unless a styled or linked tag encloses it.
                    if (text.Trim().Length == 0 && current.Runs.Count == 0 && !styleStack.Any(f => f.HasInlineStyle))
                        continue;
                }
                else
                {
                    text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
                }

                // Styles come from every open tag. The code flag is cleared inside pre because the
                // paragraph itself becomes a fenced block, and every spoiler run gets group 1.
                HtmlStyleSnapshot style = ResolveStackStyle(styleStack);
                current.AddRun(new TelegramStyledRun(
                    text,
                    style.IsBold,
                    style.IsItalic,
                    style.IsUnderline,
                    style.IsStrikethrough,
                    style.IsCode && !inPre,
                    style.IsSpoiler,
                    style.IsSpoiler ? 1 : 0,
                    style.LinkUrl));
                paragraphStarted = false;
                continue;
            }

            string tagName = m.Groups["name"].Value.ToLowerInvariant();
            bool isClosing = m.Groups["close"].Success;
            bool isSelfClosing = m.Groups["self"].Success || tagName is "br" or "hr" or "img";
            string attrs = m.Groups["attrs"].Value;

            // A br adds a newline run inside a code block; elsewhere it closes the current
            // paragraph and starts a new one, which stays a quote while a blockquote is still
            // open.
            if (tagName == "br")
            {
                if (current.Kind == TelegramParagraphKind.CodeBlock)
                    current.AddRun(new TelegramStyledRun("\n", false, false, false, false, false));
                else
                {
                    paragraphs.Add(current);
                    current = new HtmlParagraphBuffer(styleStack.Any(f => f.TagName == "blockquote")
                        ? TelegramParagraphKind.Blockquote
                        : TelegramParagraphKind.Normal);
                }
                paragraphStarted = true;
                continue;
            }

            if (isClosing)
            {
                // The closing tag is popped first, so the kind of the next paragraph comes from
                // the tags still open. A paragraph with runs, or any closing pre, is emitted;
                // otherwise the empty buffer is reused with its kind reset.
                bool isBlockTag = tagName is "p" or "div" or "pre" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "blockquote";
                PopMatchingTag(styleStack, tagName);

                if (isBlockTag)
                {
                    if (current.Runs.Count > 0 || tagName == "pre")
                    {
                        paragraphs.Add(current);
                        current = new HtmlParagraphBuffer(
                            styleStack.Any(f => f.TagName == "pre")
                                ? TelegramParagraphKind.CodeBlock
                                : styleStack.Any(f => f.TagName == "blockquote")
                                    ? TelegramParagraphKind.Blockquote
                                    : TelegramParagraphKind.Normal);
                    }
                    else
                    {
                        current.Kind = styleStack.Any(f => f.TagName == "blockquote")
                            ? TelegramParagraphKind.Blockquote
                            : TelegramParagraphKind.Normal;
                    }

                    paragraphStarted = true;
                }

                continue;
            }

            bool isBlock = tagName is "p" or "div" or "pre" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "blockquote";
            if (isBlock)
            {
                // An opening block tag cuts off any text already collected, unless a boundary was
                // just emitted; an li starts with a "- " bullet when the buffer is empty.
                if (!paragraphStarted && current.Runs.Count > 0)
                {
                    paragraphs.Add(current);
                    current = new HtmlParagraphBuffer(TelegramParagraphKind.Normal);
                }

                if (tagName == "li" && current.Runs.Count == 0)
                    current.AddRun(new TelegramStyledRun("- ", false, false, false, false, false));

                // The new kind is a code block for pre, a quote for blockquote or for anything
                // inside one, and normal otherwise.
                current.Kind = tagName == "pre"
                    ? TelegramParagraphKind.CodeBlock
                    : tagName == "blockquote" || styleStack.Any(f => f.TagName == "blockquote")
                        ? TelegramParagraphKind.Blockquote
                        : TelegramParagraphKind.Normal;
                paragraphStarted = false;
            }

            // Every tag that is not self-closing is pushed, unknown ones such as span included, so
            // their class and style attributes still count and their closing tags find a frame to
            // pop.
            if (!isSelfClosing)
                styleStack.Push(ParseHtmlTagFrame(tagName, attrs));
        }

        // The last buffer is kept only when it holds text.
        if (current.Runs.Count > 0)
            paragraphs.Add(current);

        // Trailing empty paragraphs, for example from a final closing pre, are dropped before
        // serialization.
        while (paragraphs.Count > 0 && paragraphs[^1].Runs.Count == 0)
            paragraphs.RemoveAt(paragraphs.Count - 1);

        var markdownLines = new List<string>(paragraphs.Count);
        foreach (HtmlParagraphBuffer p in paragraphs)
        {
            // A code paragraph becomes a fenced block whose body has leading and trailing newlines
            // removed. Quote paragraphs get "> " on each line, or a bare ">" on an empty line,
            // which is the form IsBlockquoteLine accepts.
            if (p.Kind == TelegramParagraphKind.CodeBlock)
            {
                string body = string.Concat(p.Runs.Select(r => r.Text)).Trim('\n');
                markdownLines.Add("```\n" + body + "\n```");
                continue;
            }

            string serialized = SerializeStyledRunsToMarkdown(p.Runs);
            if (p.Kind == TelegramParagraphKind.Blockquote)
            {
                string[] lines = serialized.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    markdownLines.Add(string.IsNullOrEmpty(lines[i]) ? ">" : "> " + lines[i]);
            }
            else
                markdownLines.Add(serialized);
        }

        // Paragraphs are joined with single newlines and the outer newlines are trimmed, so empty
        // paragraphs in between survive as blank lines.
        return string.Join("\n", markdownLines).Trim('\n');
    }

    /// <summary>
    /// Runs with identical styling are merged first, so a styled span is written with one pair of
    /// markers instead of one per fragment: bold "a" followed by bold "b" becomes "**ab**", not
    /// "**a****b**".
    /// </summary>
    public static string SerializeStyledRunsToMarkdown(IReadOnlyList<TelegramStyledRun>? rawRuns)
    {
        if (rawRuns is null || rawRuns.Count == 0)
            return string.Empty;

        List<TelegramStyledRun> coalesced = CoalesceRuns(rawRuns);
        var sb = new StringBuilder();
        foreach (TelegramStyledRun run in coalesced)
            sb.Append(FormatSingleRunWithWhitespaceHoist(run));

        return sb.ToString();
    }

    #endregion

    #region ToolBar formatting transforms

    /// <summary>
    /// Toggles a toolbar style on the raw markup. The selection is clamped to the text, then
    /// markers around or inside the selection are removed or new ones are added; the tuple returns
    /// the new text and the selection to show.
    /// </summary>
    public static (string Content, int SelectionStart, int SelectionLength) ApplyMarkdownWrapToSelection(
        string? text,
        int selectionStart,
        int selectionLength,
        TelegramTextEntityType style,
        string? url = null)
    {
        string source = text ?? string.Empty;
        int start = Math.Clamp(selectionStart, 0, source.Length);
        int len = Math.Clamp(selectionLength, 0, source.Length - start);
        // Quotes work on whole lines and are handled separately.
        if (style == TelegramTextEntityType.Blockquote)
            return ToggleBlockquotePrefixInPlainText(source, start, len);
        if (style == TelegramTextEntityType.TextUrl)
        {
            // A link needs a URL that passes validation with implicit https; otherwise the text
            // comes back unchanged. The label is the selection or, when nothing is selected, the
            // link itself, and the whole "[label](url)" becomes the new selection.
            if (!TryValidateSafeExternalUrl(url, out string link, allowImplicitHttps: true))
                return (source, start, len);

            string label = len > 0 ? source.Substring(start, len) : link;
            string markdown = $"[{label}]({link})";
            return (source[..start] + markdown + source[(start + len)..], start, markdown.Length);
        }

        (string open, string close) = style switch
        {
            TelegramTextEntityType.Bold => ("**", "**"),
            TelegramTextEntityType.Italic => ("__", "__"),
            TelegramTextEntityType.Underline => ("<u>", "</u>"),
            TelegramTextEntityType.Strikethrough => ("~~", "~~"),
            TelegramTextEntityType.Code => ("`", "`"),
            TelegramTextEntityType.Spoiler => ("||", "||"),
            _ => (string.Empty, string.Empty)
        };
        // Italic is written as "__" and underline as a u tag pair, the same forms ParseInlineRange
        // and FormatSingleRunWithWhitespaceHoist use; a style with no markers leaves the text
        // unchanged.
        if (open.Length == 0)
            return (source, start, len);

        // With nothing selected, an empty marker pair is inserted and the caret is placed between
        // them: "ab" at position 1 with Bold gives "a****b" with the caret at 3.
        if (len == 0)
        {
            string insert = open + close;
            return (source[..start] + insert + source[start..], start + open.Length, 0);
        }

        string selected = source.Substring(start, len);
        // Markers just outside the selection are removed: in "a**b**c" with "b" selected (start 3,
        // length 1), the result is "abc" with "b" selected at start 1.
        if (start >= open.Length &&
            source.Length - (start + len) >= close.Length &&
            source.AsSpan(start - open.Length, open.Length).SequenceEqual(open) &&
            source.AsSpan(start + len, close.Length).SequenceEqual(close))
        {
            return (source[..(start - open.Length)] + selected + source[(start + len + close.Length)..], start - open.Length, len);
        }

        // A selection that includes its own markers is unwrapped only if something lies between
        // them, so "****" on its own is wrapped again instead.
        if (selected.StartsWith(open, StringComparison.Ordinal) &&
            selected.EndsWith(close, StringComparison.Ordinal) &&
            selected.Length > open.Length + close.Length)
        {
            string unwrapped = selected[open.Length..^close.Length];
            return (source[..start] + unwrapped + source[(start + len)..], start, unwrapped.Length);
        }

        // Otherwise the markers are added and the selection moves inside them: "abc" with "b"
        // selected becomes "a**b**c", with selection start 3 and length 1.
        string wrapped = open + selected + close;
        return (source[..start] + wrapped + source[(start + len)..], start + open.Length, selected.Length);
    }

    /// <summary>
    /// Removes bold, italic, underline, strike, code and spoiler markers from the selection (plain result).
    /// </summary>
    public static (string Content, int SelectionStart, int SelectionLength) ClearMarkdownSelection(
        string? text,
        int selectionStart,
        int selectionLength)
    {
        string source = text ?? string.Empty;
        int start = Math.Clamp(selectionStart, 0, source.Length);
        int len = Math.Clamp(selectionLength, 0, source.Length - start);
        if (len == 0)
            return (source, start, 0);

        string sel = source.Substring(start, len);
        // Only the selected text is parsed, so markers partly outside the selection stay in place;
        // everything the parser recognizes inside it, including link syntax and quote prefixes, is
        // reduced to its plain text.
        string plain = ToPlainText(sel);
        return (source[..start] + plain + source[(start + len)..], start, plain.Length);
    }

    private static (string Content, int SelectionStart, int SelectionLength) ToggleBlockquotePrefixInPlainText(
        string source,
        int start,
        int len)
    {
        // Widens the selection to whole lines. The search for the previous '\n' starts one
        // character before start, so a caret right after a newline stays on its own line; the end
        // stops at the next '\n' after the selection.
        int lineStart = source.LastIndexOf('\n', Math.Max(0, start - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;
        int selectionEnd = start + len;
        int lineEnd = selectionEnd < source.Length ? source.IndexOf('\n', selectionEnd) : -1;
        if (lineEnd < 0)
            lineEnd = source.Length;

        string block = source.Substring(lineStart, lineEnd - lineStart);
        string[] lines = block.Split('\n');
        // Lines are unquoted only when every one of them is already quoted; a mixed block gets a
        // prefix on every line, so "a\n> b" becomes "> a\n> > b".
        bool allQuoted = lines.All(IsBlockquoteLine);
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = allQuoted
                ? StripBlockquotePrefix(lines[i])
                : string.IsNullOrEmpty(lines[i]) ? ">" : "> " + lines[i];
        }

        string replacement = string.Join("\n", lines);
        // The returned selection covers all of the rewritten lines.
        return (source[..lineStart] + replacement + source[lineEnd..], lineStart, replacement.Length);
    }

    #endregion

    #region Formatting parser / serializer

    /// <summary>
    /// Used when the pre-scan rules out markup: one Normal paragraph per line with a single
    /// unstyled run (none for an empty line), no entities, and plain text identical to the
    /// normalized input.
    /// </summary>
    private static TelegramParsedDocument BuildFastPlainDocument(string normalized)
    {
        var lines = normalized.Split('\n');
        var paragraphs = new TelegramParsedParagraph[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            paragraphs[i] = new TelegramParsedParagraph(
                TelegramParagraphKind.Normal,
                null,
                line.Length == 0
                    ? []
                    : new[] { new TelegramStyledRun(line, false, false, false, false, false) });
        }

        return new TelegramParsedDocument(
            normalized,
            normalized,
            Array.Empty<TelegramTextEntity>(),
            paragraphs);
    }

    /// <summary>
    /// Recognizes a fence at startLine after leading whitespace. A fence, text and fence on one
    /// line form a block with that text as body and no language. Otherwise the rest of the opening
    /// line must be empty or a single word, which becomes the language, and the body runs to the
    /// first line that is exactly three backticks once trimmed: for a fence with "cs", then "x",
    /// then a fence, the language is "cs", the body "x" and nextLine 3. Without a closing line it
    /// returns false, and the line is parsed as ordinary text.
    /// </summary>
    private static bool TryReadFencedCodeBlock(
        string[] lines,
        int startLine,
        out string? language,
        out string body,
        out int nextLine)
    {
        language = null;
        body = string.Empty;
        nextLine = startLine;
        string trimmed = lines[startLine].TrimStart();
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
            return false;

        string info = trimmed[3..].Trim();
        if (info.Length > 3 && info.EndsWith("```", StringComparison.Ordinal))
        {
            string inner = info[..^3];
            if (!inner.Contains("```", StringComparison.Ordinal))
            {
                body = inner.Trim();
                if (body.Length > 0)
                {
                    nextLine = startLine + 1;
                    return true;
                }
            }
        }

        // Text after the fence that contains whitespace or a backtick is not a language, so such a
        // line is not an opening fence.
        if (info.Length > 0 && !info.Any(char.IsWhiteSpace) && !info.Contains('`', StringComparison.Ordinal))
            language = info;
        else if (info.Length > 0)
            return false;

        for (int i = startLine + 1; i < lines.Length; i++)
        {
            if (lines[i].Trim().Equals("```", StringComparison.Ordinal))
            {
                body = string.Join("\n", lines.Skip(startLine + 1).Take(i - startLine - 1));
                nextLine = i + 1;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A quote line is either a lone '&gt;' or starts with "&gt; "; "&gt;text" without the space is
    /// not a quote.
    /// </summary>
    private static bool IsBlockquoteLine(string line)
    {
        return line.Length == 1
            ? line[0] == '>'
            : line.Length > 1 && line[0] == '>' && line[1] == ' ';
    }

    /// <summary>
    /// Removes the '&gt;' and at most one following space, so "&gt;  x" keeps one leading space.
    /// </summary>
    private static string StripBlockquotePrefix(string line)
    {
        if (line.Length <= 1)
            return string.Empty;
        return line[1] == ' ' ? line[2..] : line[1..];
    }

    /// <summary>
    /// Parses source from start up to end into plainBuilder, entities and runs, inheriting the
    /// style flags, spoiler group and link of the enclosing span. At each position the constructs
    /// are tried in a fixed order: triple and single backtick code, a link, "**" bold, "__", "_"
    /// and "*" italic, the underline tag, "~~" strike, "||" spoiler, an http(s) URL, a mailto:
    /// address, a bare e-mail and a bare domain; otherwise the character is copied as text. Styled
    /// spans recurse on their inner range and add their own entity afterwards, so nested entities
    /// come first and an empty span adds none.
    /// </summary>
    private static void ParseInlineRange(
        string source,
        int start,
        int end,
        bool isBold,
        bool isItalic,
        bool isUnderline,
        bool isStrikethrough,
        int spoilerGroupId,
        string? linkUrl,
        StringBuilder plainBuilder,
        List<TelegramTextEntity> entities,
        List<TelegramStyledRun> runs,
        ref int nextSpoilerGroupId,
        int recursionDepth = 0)
    {
        int i = start;
        var plainBuf = new StringBuilder();
        // Literal characters are buffered and written as one run with the current styles. Every
        // branch flushes before writing its own text, so plain text, runs and entity offsets stay
        // in source order.
        void FlushPlainChunk()
        {
            if (plainBuf.Length == 0)
                return;
            string rt = plainBuf.ToString();
            plainBuf.Clear();
            plainBuilder.Append(rt);
            runs.Add(new TelegramStyledRun(rt, isBold, isItalic, isUnderline, isStrikethrough, false, spoilerGroupId > 0, spoilerGroupId, linkUrl));
        }
        // Per-range memoization: once a delimiter search fails at this range, the close scan
        // can never succeed at a shorter-or-equal range (searchStart only moves forward), so
        // remember which delimiter families were exhausted and skip re-scanning them.
        int exhausted = 0;
        // Past the depth limit only code spans and auto-detected addresses are still matched.
        bool allowRecursiveInlineStyles = recursionDepth < MaxInlineRecursionDepth;
        while (i < end)
        {
            char current = source[i];
            // A triple-backtick span needs at least one character between its fences (i + 5 <
            // end). Its text is code with no other styling, but it keeps the surrounding spoiler
            // group and link.
            if (allowRecursiveInlineStyles && current == '`' && (exhausted & ExhaustedTripleBacktick) == 0 && i + 5 < end &&
                source[i + 1] == '`' && source[i + 2] == '`')
            {
                int closeFence = FindClosingDelimiter(source, i + 3, end, "```", false);
                if (closeFence > i + 3)
                {
                    FlushPlainChunk();
                    string inner = source.Substring(i + 3, closeFence - (i + 3));
                    int innerStart = plainBuilder.Length;
                    plainBuilder.Append(inner);
                    entities.Add(new TelegramTextEntity(TelegramTextEntityType.Code, innerStart, inner.Length));
                    runs.Add(new TelegramStyledRun(inner, false, false, false, false, true, spoilerGroupId > 0, spoilerGroupId, linkUrl));
                    i = closeFence + 3;
                    continue;
                }

                // Only a -1 result on the range's last line, meaning no closer before the range
                // ends, marks the family exhausted; a later quoted line, or a closer found too
                // early, leaves later positions free to try again.
                if (closeFence == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedTripleBacktick;
            }

            // Single backticks are matched at any depth; two adjacent backticks with nothing
            // between them stay literal text.
            if (current == '`' && (exhausted & ExhaustedSingleBacktick) == 0)
            {
                int close = FindClosingSingleBacktick(source, i + 1, end);
                if (close > i + 1)
                {
                    FlushPlainChunk();
                    string inner = source.Substring(i + 1, close - (i + 1));
                    int innerStart = plainBuilder.Length;
                    plainBuilder.Append(inner);
                    entities.Add(new TelegramTextEntity(TelegramTextEntityType.Code, innerStart, inner.Length));
                    runs.Add(new TelegramStyledRun(inner, false, false, false, false, true, spoilerGroupId > 0, spoilerGroupId, linkUrl));
                    i = close + 1;
                    continue;
                }

                if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedSingleBacktick;
            }

            // A link is opened only outside another link. Its label is parsed recursively with the
            // validated URL as linkUrl, which also stops nested links and auto-detection inside
            // the label, and parsing resumes after the closing ')'.
            if (allowRecursiveInlineStyles && current == '[' && linkUrl is null && TryFindMarkdownLink(
                source,
                i,
                end,
                out int closeBracket,
                out int closeParen,
                out string validatedUrl))
            {
                FlushPlainChunk();
                int labelStart = plainBuilder.Length;
                ParseInlineRange(
                    source,
                    i + 1,
                    closeBracket,
                    isBold,
                    isItalic,
                    isUnderline,
                    isStrikethrough,
                    spoilerGroupId,
                    validatedUrl,
                    plainBuilder,
                    entities,
                    runs,
                    ref nextSpoilerGroupId,
                    recursionDepth + 1);
                int innerLength = plainBuilder.Length - labelStart;
                if (innerLength > 0)
                    entities.Add(new TelegramTextEntity(TelegramTextEntityType.TextUrl, labelStart, innerLength, validatedUrl));
                i = closeParen + 1;
                continue;
            }

            // Bold needs "**", a non-space character next and room for at least "**x**" (i + 4 <
            // end); it is never reopened inside bold, so inner "**" pairs stay literal there.
            if (allowRecursiveInlineStyles && current == '*' && !isBold && (exhausted & ExhaustedBold) == 0 && i + 4 < end && source[i + 1] == '*' && !char.IsWhiteSpace(source[i + 2]))
            {
                int close = FindClosingDelimiter(source, i + 2, end, "**", true);
                if (close > i + 2)
                {
                    FlushPlainChunk();
                    int innerStart = plainBuilder.Length;
                    ParseInlineRange(source, i + 2, close, true, isItalic, isUnderline, isStrikethrough, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                    int innerLength = plainBuilder.Length - innerStart;
                    if (innerLength > 0)
                        entities.Add(new TelegramTextEntity(TelegramTextEntityType.Bold, innerStart, innerLength));
                    i = close + 2;
                    continue;
                }

                if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedBold;
            }

            // Double-underscore italic must not follow a letter or digit, so "snake__case__x"
            // stays literal.
            if (allowRecursiveInlineStyles && current == '_' && !isItalic && (exhausted & ExhaustedItalic) == 0 && i + 4 < end && source[i + 1] == '_' && !char.IsWhiteSpace(source[i + 2]))
            {
                if (i == start || !char.IsLetterOrDigit(source[i - 1]))
                {
                    int close = FindClosingDoubleUnderscore(source, i + 2, end);
                    if (close > i + 2)
                    {
                        FlushPlainChunk();
                        int innerStart = plainBuilder.Length;
                        ParseInlineRange(source, i + 2, close, isBold, true, isUnderline, isStrikethrough, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                        int innerLength = plainBuilder.Length - innerStart;
                        if (innerLength > 0)
                            entities.Add(new TelegramTextEntity(TelegramTextEntityType.Italic, innerStart, innerLength));
                        i = close + 2;
                        continue;
                    }

                    if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                        exhausted |= ExhaustedItalic;
                }
            }

            // Single-underscore italic needs a non-space character next and must not follow a
            // letter, digit or '_', so "snake_case_name" is never italic.
            if (allowRecursiveInlineStyles && current == '_' && !isItalic && (exhausted & ExhaustedSingleUnderscoreItalic) == 0
                && i + 2 < end && source[i + 1] != '_' && !char.IsWhiteSpace(source[i + 1]))
            {
                if (i == start || (!char.IsLetterOrDigit(source[i - 1]) && source[i - 1] != '_'))
                {
                    int close = FindClosingSingleUnderscore(source, i + 1, end);
                    if (close > i + 1)
                    {
                        FlushPlainChunk();
                        int innerStart = plainBuilder.Length;
                        ParseInlineRange(source, i + 1, close, isBold, true, isUnderline, isStrikethrough, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                        int innerLength = plainBuilder.Length - innerStart;
                        if (innerLength > 0)
                            entities.Add(new TelegramTextEntity(TelegramTextEntityType.Italic, innerStart, innerLength));
                        i = close + 1;
                        continue;
                    }

                    if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                        exhausted |= ExhaustedSingleUnderscoreItalic;
                }
            }

            // Single-asterisk italic follows the same boundary rules, and a '*' next to another
            // '*' never opens it.
            if (allowRecursiveInlineStyles && current == '*' && !isItalic && (exhausted & ExhaustedSingleAsteriskItalic) == 0
                && i + 2 < end && source[i + 1] != '*' && !char.IsWhiteSpace(source[i + 1]))
            {
                if (i == start || (!char.IsLetterOrDigit(source[i - 1]) && source[i - 1] != '*'))
                {
                    int close = FindClosingSingleAsterisk(source, i + 1, end);
                    if (close > i + 1)
                    {
                        FlushPlainChunk();
                        int innerStart = plainBuilder.Length;
                        ParseInlineRange(source, i + 1, close, isBold, true, isUnderline, isStrikethrough, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                        int innerLength = plainBuilder.Length - innerStart;
                        if (innerLength > 0)
                            entities.Add(new TelegramTextEntity(TelegramTextEntityType.Italic, innerStart, innerLength));
                        i = close + 1;
                        continue;
                    }

                    if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                        exhausted |= ExhaustedSingleAsteriskItalic;
                }
            }

            // Underline opens on a case-insensitive "<u" tag and closes on the first matching
            // closing tag on the same line. Seven characters is the shortest possible tag pair,
            // and an empty pair fails the close > i + 3 test.
            if (allowRecursiveInlineStyles && current == '<' && !isUnderline && (exhausted & ExhaustedUnderline) == 0 &&
                i + 7 <= end && source.AsSpan(i, 3).Equals("<u>", StringComparison.OrdinalIgnoreCase))
            {
                int close = IndexOfClosingUnderlineTag(source, i + 3, end);
                if (close > i + 3)
                {
                    FlushPlainChunk();
                    int innerStart = plainBuilder.Length;
                    ParseInlineRange(source, i + 3, close, isBold, isItalic, true, isStrikethrough, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                    int innerLength = plainBuilder.Length - innerStart;
                    if (innerLength > 0)
                        entities.Add(new TelegramTextEntity(TelegramTextEntityType.Underline, innerStart, innerLength));
                    i = close + 4;
                    continue;
                }

                if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedUnderline;
            }

            // Strike uses "~~" with the same non-space and length rules as bold.
            if (allowRecursiveInlineStyles && current == '~' && !isStrikethrough && (exhausted & ExhaustedStrike) == 0 &&
                i + 4 < end && source[i + 1] == '~' && !char.IsWhiteSpace(source[i + 2]))
            {
                int close = FindClosingDelimiter(source, i + 2, end, "~~", true);
                if (close > i + 2)
                {
                    FlushPlainChunk();
                    int innerStart = plainBuilder.Length;
                    ParseInlineRange(source, i + 2, close, isBold, isItalic, isUnderline, true, spoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                    int innerLength = plainBuilder.Length - innerStart;
                    if (innerLength > 0)
                        entities.Add(new TelegramTextEntity(TelegramTextEntityType.Strikethrough, innerStart, innerLength));
                    i = close + 2;
                    continue;
                }

                if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedStrike;
            }

            // Spoilers do not nest: inside one, spoilerGroupId is non-zero and "||" stays literal.
            // Each new spoiler takes the next id from the shared counter, and every run inside it
            // carries that id.
            if (allowRecursiveInlineStyles && current == '|' && spoilerGroupId == 0 && (exhausted & ExhaustedSpoiler) == 0 && i + 4 < end &&
                source[i + 1] == '|' && !char.IsWhiteSpace(source[i + 2]))
            {
                int close = FindClosingDelimiter(source, i + 2, end, "||", true);
                if (close > i + 2)
                {
                    FlushPlainChunk();
                    int currentSpoilerGroupId = nextSpoilerGroupId++;
                    int innerStart = plainBuilder.Length;
                    ParseInlineRange(source, i + 2, close, isBold, isItalic, isUnderline, isStrikethrough, currentSpoilerGroupId, linkUrl, plainBuilder, entities, runs, ref nextSpoilerGroupId, recursionDepth + 1);
                    int innerLength = plainBuilder.Length - innerStart;
                    if (innerLength > 0)
                        entities.Add(new TelegramTextEntity(TelegramTextEntityType.Spoiler, innerStart, innerLength));
                    i = close + 2;
                    continue;
                }

                if (close == -1 && source.IndexOf('\n', i, end - i) < 0)
                    exhausted |= ExhaustedSpoiler;
            }

            if ((current == 'h' || current == 'H') && linkUrl is null &&
                (i == start || !char.IsLetterOrDigit(source[i - 1])) &&
                i + 7 < end &&
                (source.AsSpan(i, end - i).StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 source.AsSpan(i, end - i).StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                // The regex runs on a copy of the rest of the range so that its ^ anchor sits at
                // the current position.
                string remainder = source.Substring(i, end - i);
                Match urlMatch;
                try { urlMatch = UrlRegex.Match(remainder); }
                catch (RegexMatchTimeoutException) { urlMatch = Match.Empty; }
                // A failed match, timeout or validation falls through to the address checks and
                // finally to copying the 'h' as text.
                if (urlMatch.Success)
                {
                    string rawUrl = TrimAutoUrlTrailingPunctuation(urlMatch.Value);
                    if (TryValidateSafeExternalUrl(rawUrl, out string safeUrl, allowImplicitHttps: false))
                    {
                        FlushPlainChunk();
                        int urlStart = plainBuilder.Length;
                        plainBuilder.Append(rawUrl);
                        entities.Add(new TelegramTextEntity(TelegramTextEntityType.Url, urlStart, rawUrl.Length, safeUrl));
                        runs.Add(new TelegramStyledRun(rawUrl, isBold, isItalic, isUnderline, isStrikethrough, false, spoilerGroupId > 0, spoilerGroupId, safeUrl));
                        i += rawUrl.Length;
                        continue;
                    }
                }
            }

            // A "mailto:" prefix followed by a bare address becomes one Email entity whose visible
            // text keeps the prefix; the character before the prefix must not be a letter, digit
            // or one of the listed URL punctuation marks.
            if (linkUrl == null &&
                i + 7 < end &&
                (i == start || (!char.IsLetterOrDigit(source[i - 1]) &&
                                source[i - 1] is not ('%' or '&' or '+' or '-' or '.' or '/' or ':' or '=' or '?' or '@' or '_'))) &&
                string.Compare(source, i, "mailto:", 0, 7, StringComparison.OrdinalIgnoreCase) == 0 &&
                TryMatchBareEmail(source, i + 7, i + 7, end, out int mailtoLen, out string mailtoRaw) &&
                TryValidateSafeExternalUrl("mailto:" + mailtoRaw, out string mailtoSafe, allowImplicitHttps: false))
            {
                string display = source.Substring(i, 7 + mailtoLen);
                FlushPlainChunk();
                int mailtoStart = plainBuilder.Length;
                plainBuilder.Append(display);
                entities.Add(new TelegramTextEntity(TelegramTextEntityType.Email, mailtoStart, display.Length, mailtoSafe));
                runs.Add(new TelegramStyledRun(display, isBold, isItalic, isUnderline, isStrikethrough, false, spoilerGroupId > 0, spoilerGroupId, mailtoSafe));
                i += display.Length;
            }
            else if (linkUrl == null &&
                     TryMatchBareEmail(source, start, i, end, out int atLen, out string atRaw) &&
                     TryValidateSafeExternalUrl("mailto:" + atRaw, out string atMailtoDisplay, allowImplicitHttps: false))
            {
                // A bare address becomes an Email entity whose URL is the validated mailto: form,
                // while the plain text keeps the address as written.
                FlushPlainChunk();
                int emailStart = plainBuilder.Length;
                plainBuilder.Append(atRaw);
                entities.Add(new TelegramTextEntity(TelegramTextEntityType.Email, emailStart, atRaw.Length, atMailtoDisplay));
                runs.Add(new TelegramStyledRun(atRaw, isBold, isItalic, isUnderline, isStrikethrough, false, spoilerGroupId > 0, spoilerGroupId, atMailtoDisplay));
                i += atLen;
            }
            else if (linkUrl == null &&
                     TryMatchBareDomainUrl(source, start, i, end, out int domainLen, out string domainRaw, out string domainSafe))
            {
                // A bare domain is shown as written and linked to its validated https form.
                FlushPlainChunk();
                int domainStart = plainBuilder.Length;
                plainBuilder.Append(domainRaw);
                entities.Add(new TelegramTextEntity(TelegramTextEntityType.Url, domainStart, domainRaw.Length, domainSafe));
                runs.Add(new TelegramStyledRun(domainRaw, isBold, isItalic, isUnderline, isStrikethrough, false, spoilerGroupId > 0, spoilerGroupId, domainSafe));
                i += domainLen;
            }
            else
            {
                // An unmatched character is buffered and later flushed as part of a single plain
                // run.
                plainBuf.Append(current);
                i++;
            }
        }

        FlushPlainChunk();
    }

    private static bool IsAsciiAlpha(char ch)
    {
        return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
    }

    private static bool IsAsciiAlphaNum(char ch)
    {
        return IsAsciiAlpha(ch) || (ch >= '0' && ch <= '9');
    }

    /// <summary>
    /// ASCII characters accepted in the local part of a bare address.
    /// </summary>
    private static bool IsEmailLocalChar(char ch)
    {
        return IsAsciiAlphaNum(ch)
            || ch == '.'
            || ch == '_'
            || ch == '%'
            || ch == '+'
            || ch == '-';
    }

    /// <summary>
    /// Matches a bare e-mail address starting at <paramref name="i"/>:
    /// <c>local@host.tld</c> (ASCII). DNS rules must still pass <c>mailto:</c> validation.
    /// </summary>
    /// <param name="start">Paragraph start (boundary check before <paramref name="i"/>).</param>
    /// <param name="i">Index of first local-part character.</param>
    /// <param name="end">Exclusive end of the source range.</param>
    /// <param name="matchLength">Length of the matched raw text on success.</param>
    /// <param name="rawEmail">Raw e-mail text without the <c>mailto:</c> prefix.</param>
    private static bool TryMatchBareEmail(
        string source,
        int start,
        int i,
        int end,
        out int matchLength,
        out string rawEmail)
    {
        matchLength = 0;
        rawEmail = string.Empty;
        if (i >= end || !IsAsciiAlphaNum(source[i]))
            return false;

        // Reject immediate alphanumeric or equals sign / email markers before the candidate to avoid false positives
        if (i > start)
        {
            char before = source[i - 1];
            if (before == ':')
            {
                for (int j = i - 2; j >= start && !char.IsWhiteSpace(source[j]); j--)
                {
                    if (j >= start + 2 && source[j - 2] == ':' && source[j - 1] == '/' && source[j] == '/')
                        return false;
                }
            }
            else if (char.IsLetterOrDigit(before) ||
                before is '=' or '@' or '_' or '/' or '+' or '-' or '%' or '&' or '?' or '.')
            {
                // A letter, digit or address or URL punctuation mark right before the candidate
                // means it is the middle of a longer token.
                return false;
            }
        }

        int p = i;
        char lastLocal = source[p];
        // The local part is read for up to 64 characters, rejecting consecutive dots and a
        // trailing dot; it cannot start with a dot because its first character must be
        // alphanumeric.
        int localLimit = Math.Min(end, i + 64);
        while (p < localLimit && IsEmailLocalChar(source[p]))
        {
            if (source[p] == '.' && lastLocal == '.')
                return false;
            lastLocal = source[p];
            p++;
        }

        int localLen = p - i;
        if (localLen <= 0 || localLen > 64 || lastLocal == '.')
            return false;
        if (p >= end || source[p] != '@')
            return false;
        p++;

        int hostStart = p;
        int segmentCount = 0;
        int tldLen = 0;
        bool tldAlphaOnly = false;
        bool hostComplete = false;
        // Each host label starts and ends with a letter or digit and may contain hyphens; a label
        // is capped at 63 characters and the host at 253. The loop continues only over a '.' that
        // is followed by another label, so a sentence-ending dot is left out.
        do
        {
            if (p >= end || !IsAsciiAlphaNum(source[p]))
                return false;

            int segStart = p;
            char lastCh = source[p];
            bool isSegAlphaOnly = true;
            while (p < end && (IsAsciiAlphaNum(source[p]) || source[p] == '-'))
            {
                char ch = source[p];
                if (!IsAsciiAlpha(ch))
                    isSegAlphaOnly = false;
                lastCh = ch;
                p++;
                if (p - segStart > 63 || p - hostStart > 253)
                    return false;
            }
            if (!IsAsciiAlphaNum(lastCh))
                return false;

            segmentCount++;
            tldLen = p - segStart;
            tldAlphaOnly = isSegAlphaOnly;
            if (p >= end || source[p] != '.' || p + 1 >= end || !IsAsciiAlphaNum(source[p + 1]))
            {
                hostComplete = true;
                break;
            }
            p++;
        }
        while (p - hostStart < 253);

        if (!hostComplete || p - hostStart > 253 || segmentCount < 2 || !tldAlphaOnly || tldLen < 2 || tldLen > 24)
            return false;

        if (p < end)
        {
            char after = source[p];
            if (char.IsLetterOrDigit(after) || after is '#' or '&' or '-' or '/' or ':' or '?' or '@' or '_')
                return false;
        }

        matchLength = p - i;
        rawEmail = source.Substring(i, matchLength);
        return true;
    }

    /// <summary>
    /// Matches a bare URL host without a scheme: <c>example.com</c>,
    /// <c>www.x.org</c>, etc. Runs only when no higher-precedence format or scheme URL applies at <paramref name="i"/>.
    /// </summary>
    /// <param name="source">Paragraph text (no CR/LF).</param>
    /// <param name="start">Range start (boundary check before <paramref name="i"/>).</param>
    /// <param name="i">Index of first host character.</param>
    /// <param name="end">Exclusive end of the current inline range.</param>
    /// <param name="matchLength">Length of matched raw text in source on success.</param>
    /// <param name="rawUrl">Normalized display text (what gets appended to plain output).</param>
    /// <param name="safeHttpsUrl">Validated <c>https://…</c> absolute URL stored in the entity.</param>
    private static bool TryMatchBareDomainUrl(
        string source,
        int start,
        int i,
        int end,
        out int matchLength,
        out string rawUrl,
        out string safeHttpsUrl)
    {
        matchLength = 0;
        rawUrl = string.Empty;
        safeHttpsUrl = string.Empty;
        if (i >= end || !IsAsciiAlphaNum(source[i]))
            return false;

        // Reject false protocols preceded by word characters
        if (i > start)
        {
            char before = source[i - 1];
            // After a ':', the candidate is rejected inside a scheme URL, and also when the word
            // before the colon is in BlockedBareUrlSchemePrefixes: for "ftp:files.org" the scan
            // walks back to "ftp" and refuses the match.
            if (before == ':')
            {
                for (int j = i - 2; j >= start && !char.IsWhiteSpace(source[j]); j--)
                {
                    if (j >= start + 2 && source[j - 2] == ':' && source[j - 1] == '/' && source[j] == '/')
                        return false;
                }

                int schemeEnd = i - 1;
                int schemeStart = schemeEnd;
                while (schemeStart > start && (IsAsciiAlphaNum(source[schemeStart - 1]) ||
                       source[schemeStart - 1] is '+' or '-' or '.'))
                {
                    schemeStart--;
                }

                if (schemeEnd > schemeStart &&
                    BlockedBareUrlSchemePrefixes.Contains(source.Substring(schemeStart, schemeEnd - schemeStart)))
                {
                    return false;
                }
            }
            else if (char.IsLetterOrDigit(before) ||
                before is '.' or '-' or '_' or '@' or '%' or '&' or '+' or '=' or '?' or '#' or '/' or '\\' or '~')
            {
                // A letter, digit or URL punctuation mark before the host means the candidate is
                // inside a longer token such as a path or an address.
                return false;
            }
        }

        int p = i;
        int segmentCount = 0;
        int firstSegmentStart = 0;
        int firstSegmentLen = 0;
        int prevSegmentStart = 0;
        int prevSegmentLen = 0;
        int tldSegmentStart = 0;
        int tldSegmentLen = 0;
        bool tldAlphaOnly = false;
        bool tldAllLower = false;
        bool tldAllUpper = false;
        bool hostHasNoLower = true;
        bool hostComplete = false;

        // Host labels have the same shape as in TryMatchBareEmail; along the way the loop records
        // the first, previous and last labels, plus the letter case of the last label and of the
        // whole host, for the checks below.
        do
        {
            if (p >= end || !IsAsciiAlphaNum(source[p]))
                return false;

            int segStart = p;
            char segLast = source[p];
            bool segAlphaOnly = true;
            bool segAllLower = true;
            bool segAllUpper = true;

            while (p < end && (IsAsciiAlphaNum(source[p]) || source[p] == '-'))
            {
                char ch = source[p];
                if (!IsAsciiAlpha(ch))
                {
                    segAlphaOnly = false;
                    segAllLower = false;
                    segAllUpper = false;
                }
                else
                {
                    if (ch is < 'a' or > 'z')
                        segAllLower = false;
                    if (ch is < 'A' or > 'Z')
                        segAllUpper = false;
                    if (ch is >= 'a' and <= 'z')
                        hostHasNoLower = false;
                }

                segLast = ch;
                p++;
                if (p - segStart > 63 || p - i > 253)
                    return false;
            }

            if (!IsAsciiAlphaNum(segLast))
                return false;

            // Store previous segment starts to compute multi-level prefix matches
            prevSegmentStart = tldSegmentStart;
            prevSegmentLen = tldSegmentLen;

            tldSegmentStart = segStart;
            tldSegmentLen = p - segStart;

            if (segmentCount == 0)
            {
                firstSegmentStart = segStart;
                firstSegmentLen = tldSegmentLen;
            }
            segmentCount++;

            tldAlphaOnly = segAlphaOnly;
            tldAllLower = segAllLower;
            tldAllUpper = segAllUpper;

            if (p >= end || source[p] != '.' || p + 1 >= end || !IsAsciiAlphaNum(source[p + 1]))
            {
                hostComplete = true;
                break;
            }
            p++;
        }
        while (p - i < 253);

        if (!hostComplete)
            return false;

        int hostEnd = p;
        // The final label must be 2 to 16 letters.
        if (segmentCount < 2 || !tldAlphaOnly || tldSegmentLen < 2 || tldSegmentLen > 16)
            return false;

        // The host must end cleanly, with no '@', '_' or alphanumeric character after it, and a
        // '.' may follow only as sentence punctuation: "see example.com." still matches, while
        // "example.com.." does not.
        if (p < end)
        {
            char tailCh = source[p];
            if (tailCh is '@' or '_')
                return false;
            if (IsAsciiAlphaNum(tailCh))
                return false;
            if (tailCh == '.' && p + 1 < end)
            {
                char n = source[p + 1];
                if (IsAsciiAlphaNum(n) || n == '_' || n == '.')
                    return false;
            }
        }

        // Optional :port with guards
        if (p < end && source[p] == ':' && p + 1 < end && source[p + 1] is >= '0' and <= '9')
        {
            // The port has 1 to 5 digits, must lie in 1 to 65535 and must not run into a letter,
            // digit or '_': "a.com:8080" passes and "a.com:99999" fails.
            int portStart = p + 1;
            int q = portStart;
            int portVal = 0;
            while (q < end && source[q] is >= '0' and <= '9')
            {
                portVal = portVal * 10 + (source[q] - '0');
                q++;
                if (q - portStart > 5)
                    return false;
            }

            if (portVal < 1 || portVal > 65535)
                return false;
            if (q < end && (IsAsciiAlphaNum(source[q]) || source[q] == '_'))
                return false;

            p = q;
        }

        int afterHostAndPort = p;
        // A path, query or fragment is taken only when it begins right after the host or port, and
        // it runs to whitespace or a stop character.
        if (p < end)
        {
            char c = source[p];
            if (c is '/' or '?' or '#')
            {
                while (p < end && !char.IsWhiteSpace(source[p]) && !IsBareUrlStopChar(source[p]))
                    p++;
            }
        }

        string rawMatch = source.Substring(i, p - i);
        string trimmedUrl = TrimAutoUrlTrailingPunctuation(rawMatch);
        if (trimmedUrl.Length < hostEnd - i)
            return false;

        // True only when at least two characters follow the host and any port: "about.me/x" counts
        // (10 > 9), while "about.me/" (9) and "about.me:80" (11, not > 12) do not.
        bool hasPortOrSlash = trimmedUrl.Length > afterHostAndPort - i + 1;
        bool isWwwPrefixed = segmentCount >= 3 && firstSegmentLen == 3 &&
                             string.Compare(source, firstSegmentStart, "www", 0, 3, StringComparison.OrdinalIgnoreCase) == 0;

        // The final label must be all lowercase, or all uppercase when the whole host has no
        // lowercase letter, a path follows, or the host starts with "www". "EXAMPLE.COM" matches,
        // while "end.Next" and "Hello.COM" do not, which keeps words joined by a dot without a
        // space from becoming links.
        if (!tldAllLower)
        {
            if (!(tldAllUpper && (hostHasNoLower || hasPortOrSlash || isWwwPrefixed)))
                return false;
        }

        string tldText = source.Substring(tldSegmentStart, tldSegmentLen);
        bool primary = BareUrlPrimaryTlds.Contains(tldText);
        bool secondary = !primary && BareUrlPathOrWwwTlds.Contains(tldText);
        bool hasSecondLevelPrefix = segmentCount >= 3 && prevSegmentLen > 0 &&
                                    SecondLevelWebPrefixes.Contains(source.Substring(prevSegmentStart, prevSegmentLen));

        if (!primary)
        {
            if (!(secondary && (isWwwPrefixed || hasPortOrSlash || hasSecondLevelPrefix)))
                return false;
        }

        // The link target is the https form of the trimmed text, validated like any other link;
        // the visible text stays exactly as written in the source.
        string href = "https://" + trimmedUrl;
        if (!TryValidateSafeExternalUrl(href, out safeHttpsUrl, allowImplicitHttps: false))
            return false;

        rawUrl = trimmedUrl;
        matchLength = trimmedUrl.Length;
        return true;
    }

    /// <summary>
    /// Characters that end a bare URL path: ASCII characters that are not valid unescaped in a URL,
    /// plus the listed Unicode punctuation ranges.
    /// </summary>
    private static bool IsBareUrlStopChar(char ch)
    {
        if (ch is '"' or '\'' or '<' or '>' or '\\' or '^' or '`' or '{' or '|' or '}')
            return true;
        if (ch is >= '\u2018' and <= '\u201F')
            return true;
        if (ch is >= '\u3000' and <= '\u303F')
            return true;
        if (ch is >= '\uFF01' and <= '\uFF65')
            return true;
        if (ch is >= '\u17D4' and <= '\u17DA')
            return true;
        return false;
    }

    /// <summary>
    /// Trims sentence punctuation and unmatched brackets from auto-detected URL targets.
    /// </summary>
    private static string TrimAutoUrlTrailingPunctuation(string rawUrl)
    {
        string minimal = rawUrl.TrimEnd('.', ',', ';', ':', '!', '?');
        while (true)
        {
            if (minimal.EndsWith(')') && minimal.Count(ch => ch == ')') > minimal.Count(ch => ch == '('))
                minimal = minimal[..^1].TrimEnd('.', ',', ';', ':', '!', '?');
            else if (minimal.EndsWith(']') && minimal.Count(ch => ch == ']') > minimal.Count(ch => ch == '['))
                minimal = minimal[..^1].TrimEnd('.', ',', ';', ':', '!', '?');
            else
                break;
        }

        return minimal;
    }

    /// <summary>
    /// Returns the index of the next backtick before a newline or the range end, else -1; callers
    /// use it both to close code spans and to skip over them.
    /// </summary>
    private static int FindClosingSingleBacktick(string source, int searchStart, int end)
    {
        for (int i = searchStart; i < end; i++)
        {
            if (source[i] == '\n')
                return -1;
            if (source[i] == '`')
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Finds the first occurrence of delimiter before the next newline, skipping backtick code
    /// spans unless the delimiter is itself three backticks; with requireNonSpaceEdge, the
    /// character before it must not be whitespace. Returns -1 when the line or range ends first.
    /// </summary>
    private static int FindClosingDelimiter(
        string source,
        int searchStart,
        int end,
        string delimiter,
        bool requireNonSpaceEdge)
    {
        int len = delimiter.Length;
        // Once a dominant opener shows up beyond first position, a run of 3+ same-char
        // delimiter marks belongs to the opener's scan (single '*' same-state check below).
        bool sawNestedOpen = false;
        for (int i = searchStart; i <= end - len; i++)
        {
            if (source[i] == '\n')
                return -1;

            if (source[i] == '`' && delimiter != "```")
            {
                int codeClose = FindClosingSingleBacktick(source, i + 1, end);
                if (codeClose > i)
                {
                    i = codeClose;
                    continue;
                }
            }

            // Track the start of a dominant nested opener (e.g. `**` inside `**~~… ~~ **`) so we never
            // let its first char close the enclosing single-asterisk run (which would split into `*~~` + `~~*`).
            if (delimiter == "**" && (i == searchStart || source[i - 1] != '*') && source[i] == '*' && i + 1 < end && source[i + 1] != '*' &&
                !char.IsWhiteSpace(source[i + 1]))
            {
                sawNestedOpen = true;
            }

            if (source.AsSpan(i, len).SequenceEqual(delimiter))
            {
                // For "**a *b***", the '*' at 4 marks a nested opener, and the "**" at 6 is
                // followed by a third '*' at the range end, so 7 is returned; bold then covers "a
                // *b*", and the '*' at 6 closes the inner italic.
                if (!requireNonSpaceEdge || !char.IsWhiteSpace(source[i - 1]))
                {
                    if (delimiter == "**" && sawNestedOpen && i + 2 < end && source[i + 2] == '*' &&
                        (i + 3 >= end || !char.IsLetterOrDigit(source[i + 3]) && source[i + 3] != '*'))
                    {
                        // 3+ identical marks outside the nested-opener run: this mark is the closing
                        // mark of the (still-active) outer `*` run. Skip it without consuming the third mark.
                        return i + 1;
                    }

                    return i;
                }
            }
        }

        return -1;
    }

    /// <returns>Index of closing <c>__</c>, or <c>-1</c> when no close exists anywhere after <paramref name="searchStart"/> (line-end sentinel).</returns>
    private static int FindClosingDoubleUnderscore(string source, int searchStart, int end)
    {
        // The closer needs a non-space character before it and no letter or digit after it,
        // mirroring the opener's rule, so "__a__b" stays literal.
        for (int i = searchStart; i <= end - 2; i++)
        {
            if (source[i] == '\n')
                return -1;

            if (source[i] == '`')
            {
                int codeClose = FindClosingSingleBacktick(source, i + 1, end);
                if (codeClose > i)
                {
                    i = codeClose;
                    continue;
                }
            }

            if (source[i] == '_' && source[i + 1] == '_' && !char.IsWhiteSpace(source[i - 1]) &&
                (i + 2 >= end || !char.IsLetterOrDigit(source[i + 2])))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds a single-underscore emphasis close starting at <paramref name="searchStart"/>.
    /// Skips double-underscore runs (closes of nested <c>__italic__</c>) by jumping past matched pairs;
    /// nested opener's second char is recognized by "previous char is also <c>_</c>" check.
    /// </summary>
    /// <returns>Index of single <c>_</c>, or <c>-1</c> when no close exists.</returns>
    private static int FindClosingSingleUnderscore(string source, int searchStart, int end)
    {
        int nestedCloseEnd = -1;
        for (int i = searchStart; i < end; i++)
        {
            if (source[i] == '\n')
                return -1;

            if (source[i] == '`')
            {
                int codeClose = FindClosingSingleBacktick(source, i + 1, end);
                if (codeClose > i)
                {
                    i = codeClose;
                    continue;
                }
            }

            if (source[i] == '_' && i + 1 < end && source[i + 1] == '_')
            {
                // Whitespace after "__" means the pair cannot open a nested span, so it is stepped
                // over. When "__" is the last two characters, the check looks at the '_' itself,
                // and the search for a close that follows then fails.
                if (!char.IsWhiteSpace(source[i + 2 < end ? i + 2 : i]))
                {
                    int doubleClose = FindClosingDoubleUnderscore(source, i + 2, end);
                    if (doubleClose > i + 2)
                    {
                        nestedCloseEnd = doubleClose + 2;
                        i = doubleClose + 1;
                        continue;
                    }
                }

                i++;
                continue;
            }

            if (source[i] == '_')
            {
                // For "_a __b___", the nested "__b__" is skipped and nestedCloseEnd becomes 8, so
                // the '_' at 8 closes the outer italic even though another '_' precedes it.
                bool isNestedOpener = i == nestedCloseEnd;
                if (!char.IsWhiteSpace(source[i - 1]) &&
                    (isNestedOpener || source[i - 1] != '_') &&
                    (i + 1 >= end || !char.IsLetterOrDigit(source[i + 1]) && source[i + 1] != '_'))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Same shape as <see cref="FindClosingSingleUnderscore"/> but for a single-asterisk emphasis close.
    /// </summary>
    private static int FindClosingSingleAsterisk(string source, int searchStart, int end)
    {
        int nestedCloseEnd = -1;
        for (int i = searchStart; i < end; i++)
        {
            if (source[i] == '\n')
                return -1;

            if (source[i] == '`')
            {
                int codeClose = FindClosingSingleBacktick(source, i + 1, end);
                if (codeClose > i)
                {
                    i = codeClose;
                    continue;
                }
            }

            if (source[i] == '*' && i + 1 < end && source[i + 1] == '*')
            {
                // A "**" that opens a nested bold is skipped as a whole by using the bold closer
                // search, so its closing marks are not taken as this italic's closer.
                if (i + 2 < end && !char.IsWhiteSpace(source[i + 2]))
                {
                    int doubleClose = FindClosingDelimiter(source, i + 2, end, "**", requireNonSpaceEdge: true);
                    if (doubleClose > i + 2)
                    {
                        nestedCloseEnd = doubleClose + 2;
                        i = doubleClose + 1;
                        continue;
                    }
                }

                i++;
                continue;
            }

            if (source[i] == '*')
            {
                // In "*a **b***", the "**b**" pair is skipped and nestedCloseEnd is 8, so the last
                // '*' closes the outer italic.
                bool isNestedOpener = i == nestedCloseEnd;
                if (!char.IsWhiteSpace(source[i - 1]) &&
                    (isNestedOpener || source[i - 1] != '*') &&
                    (i + 1 >= end || !char.IsLetterOrDigit(source[i + 1]) && source[i + 1] != '*'))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Case-insensitive search for the closing underline tag before a newline; returns -1 when
    /// there is none.
    /// </summary>
    private static int IndexOfClosingUnderlineTag(string source, int searchStart, int end)
    {
        for (int i = searchStart; i <= end - 4; i++)
        {
            if (source[i] == '\n')
                return -1;
            if (source[i] == '<' && source.AsSpan(i, 4).Equals("</u>", StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    private static bool TryFindMarkdownLink(
        string source,
        int openBracketIndex,
        int end,
        out int labelEndIndex,
        out int closeParenIndex,
        out string validatedUrl)
    {
        labelEndIndex = -1;
        closeParenIndex = -1;
        validatedUrl = string.Empty;

        int closeBracketScan = -1;
        int nestedBracketCount = 0;
        for (int scan = openBracketIndex + 1; scan < end; scan++)
        {
            char c2 = source[scan];
            if (c2 == '\n')
                return false;

            if (c2 == '`')
            {
                int closeBacktick = FindClosingSingleBacktick(source, scan + 1, end);
                if (closeBacktick > scan)
                {
                    scan = closeBacktick;
                    continue;
                }
            }

            if (c2 == '[')
            {
                nestedBracketCount++;
            }
            else if (c2 == ']')
            {
                if (nestedBracketCount == 0)
                {
                    closeBracketScan = scan;
                    break;
                }

                nestedBracketCount--;
            }
        }

        // The closeBracketScan + 2 >= end test also rejects "[x](" with nothing after the
        // parenthesis.
        if (closeBracketScan <= openBracketIndex + 1 || closeBracketScan + 2 >= end || source[closeBracketScan + 1] != '(')
            return false;

        int urlStart = closeBracketScan + 2;
        int nestedParenCount = 0;
        int closeParenScan = -1;
        for (int urlIndex = urlStart; urlIndex < end; urlIndex++)
        {
            char c2 = source[urlIndex];
            if (c2 == '\n' || char.IsWhiteSpace(c2))
                return false;

            if (c2 == '(')
            {
                nestedParenCount++;
            }
            else if (c2 == ')')
            {
                if (nestedParenCount == 0)
                {
                    closeParenScan = urlIndex;
                    break;
                }

                nestedParenCount--;
            }
        }

        if (closeParenScan <= urlStart)
            return false;
        if (!TryValidateSafeExternalUrl(source.Substring(urlStart, closeParenScan - urlStart), out string safeUrl))
            return false;

        labelEndIndex = closeBracketScan;
        closeParenIndex = closeParenScan;
        validatedUrl = safeUrl;
        return true;
    }

    /// <summary>
    /// Drops empty runs and joins neighbors whose style flags, spoiler group and link all match;
    /// runs from different spoilers stay apart because their group ids differ.
    /// </summary>
    private static List<TelegramStyledRun> CoalesceRuns(IReadOnlyList<TelegramStyledRun> source)
    {
        var result = new List<TelegramStyledRun>(source.Count);
        foreach (TelegramStyledRun run in source)
        {
            if (string.IsNullOrEmpty(run.Text))
                continue;

            if (result.Count > 0)
            {
                TelegramStyledRun prev = result[^1];
                if (prev.IsBold == run.IsBold &&
                    prev.IsItalic == run.IsItalic &&
                    prev.IsUnderline == run.IsUnderline &&
                    prev.IsStrikethrough == run.IsStrikethrough &&
                    prev.IsCode == run.IsCode &&
                    prev.IsSpoiler == run.IsSpoiler &&
                    prev.SpoilerGroupId == run.SpoilerGroupId &&
                    string.Equals(prev.LinkUrl, run.LinkUrl, StringComparison.Ordinal))
                {
                    result[^1] = prev with { Text = prev.Text + run.Text };
                    continue;
                }
            }

            result.Add(run);
        }

        return result;
    }

    /// <summary>
    /// Writes one run as markup. Leading and trailing spaces are moved outside the markers because
    /// the parser opens a marker only before a non-space character and closes one only after a
    /// non-space character: bold " hi " becomes " **hi** ". A run made only of spaces is written
    /// unchanged.
    /// </summary>
    private static string FormatSingleRunWithWhitespaceHoist(TelegramStyledRun run)
    {
        string text = run.Text;
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        if (!run.HasAnyStyle)
            return text;

        // A link-only run becomes "[text](url)", or stays bare text when the text matches its own
        // URL, so the parser detects it again as an address.
        if (!run.IsCode && !run.IsBold && !run.IsItalic && !run.IsUnderline &&
            !run.IsStrikethrough && !run.IsSpoiler && !string.IsNullOrEmpty(run.LinkUrl))
        {
            if (IsSelfMatchingAutoLink(text, run.LinkUrl))
                return text;

            return $"[{text}]({run.LinkUrl})";
        }

        int leading = 0;
        while (leading < text.Length && text[leading] == ' ')
            leading++;
        int trailingStart = text.Length;
        while (trailingStart > leading && text[trailingStart - 1] == ' ')
            trailingStart--;

        if (leading >= trailingStart)
            return text;

        string leadingPart = leading > 0 ? text.Substring(0, leading) : string.Empty;
        string trailingPart = trailingStart < text.Length ? text.Substring(trailingStart) : string.Empty;
        string middle = text.Substring(leading, trailingStart - leading);

        // Code uses triple backticks when the text contains a backtick; a link goes around the
        // code span and a spoiler around both.
        if (run.IsCode)
        {
            string codeDelim = middle.Contains('`', StringComparison.Ordinal) ? "```" : "`";
            string wrapped = codeDelim + middle + codeDelim;
            if (!string.IsNullOrEmpty(run.LinkUrl))
                wrapped = $"[{wrapped}]({run.LinkUrl})";
            if (run.IsSpoiler)
                wrapped = "||" + wrapped + "||";
            return leadingPart + wrapped + trailingPart;
        }

        // Markers open in the order spoiler, strike, underline, bold, italic and close in reverse
        // through the stack, so bold italic "x" is written "**__x__**".
        var open = new StringBuilder();
        var close = new Stack<string>();
        if (run.IsSpoiler) { open.Append("||"); close.Push("||"); }
        if (run.IsStrikethrough) { open.Append("~~"); close.Push("~~"); }
        if (run.IsUnderline) { open.Append("<u>"); close.Push("</u>"); }
        if (run.IsBold) { open.Append("**"); close.Push("**"); }
        if (run.IsItalic) { open.Append("__"); close.Push("__"); }

        var sb = new StringBuilder();
        sb.Append(open);
        sb.Append(middle);
        while (close.Count > 0)
            sb.Append(close.Pop());

        string styled = sb.ToString();
        // The link wraps the styled text unless the visible text is its own URL.
        if (!string.IsNullOrEmpty(run.LinkUrl))
        {
            styled = IsSelfMatchingAutoLink(middle, run.LinkUrl) ? styled : $"[{styled}]({run.LinkUrl})";
        }

        return leadingPart + styled + trailingPart;
    }

    #endregion

    #region Minimal inline HTML serializer (Windows clipboard only)

    /// <summary>
    /// Opens tags in a fixed order and closes them in reverse, so they always nest. Spoilers use a
    /// span with class "tg-spoiler", which ParseHtmlTagFrame reads back as a spoiler because the
    /// class contains "spoiler".
    /// </summary>
    private static void AppendHtmlRun(StringBuilder sb, TelegramStyledRun run)
    {
        if (string.IsNullOrEmpty(run.Text))
            return;

        if (run.IsSpoiler) sb.Append("<span class=\"tg-spoiler\">");
        if (!string.IsNullOrEmpty(run.LinkUrl)) sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(run.LinkUrl)).Append("\">");
        if (run.IsCode) sb.Append("<code>");
        if (run.IsBold) sb.Append("<b>");
        if (run.IsItalic) sb.Append("<i>");
        if (run.IsUnderline) sb.Append("<u>");
        if (run.IsStrikethrough) sb.Append("<s>");
        sb.Append(EncodeHtmlPreservingNewlines(run.Text));
        if (run.IsStrikethrough) sb.Append("</s>");
        if (run.IsUnderline) sb.Append("</u>");
        if (run.IsItalic) sb.Append("</i>");
        if (run.IsBold) sb.Append("</b>");
        if (run.IsCode) sb.Append("</code>");
        if (!string.IsNullOrEmpty(run.LinkUrl)) sb.Append("</a>");
        if (run.IsSpoiler) sb.Append("</span>");
    }

    /// <summary>
    /// Encodes HTML special characters first, then turns each newline into a br tag, so line breaks
    /// survive when the HTML is rendered.
    /// </summary>
    private static string EncodeHtmlPreservingNewlines(string text)
    {
        string encoded = WebUtility.HtmlEncode(text);
        return encoded.Replace("\r\n", "<br>", StringComparison.Ordinal)
            .Replace("\n", "<br>", StringComparison.Ordinal);
    }

    #endregion

    #region HTML fragment parsing helpers (clipboard / round-trip)

    /// <summary>
    /// Paragraph under construction while HTML is read; its kind may still change until it is
    /// emitted.
    /// </summary>
    private sealed class HtmlParagraphBuffer
    {
        public TelegramParagraphKind Kind;
        public readonly List<TelegramStyledRun> Runs = new();
        public HtmlParagraphBuffer(TelegramParagraphKind kind) { Kind = kind; }
        public void AddRun(TelegramStyledRun run) => Runs.Add(run);
    }

    /// <summary>
    /// One open tag, with the styles and link it contributes; HasInlineStyle decides whether
    /// whitespace-only text under it is kept.
    /// </summary>
    private readonly record struct HtmlTagFrame(string TagName, bool IsBold, bool IsItalic, bool IsUnderline, bool IsStrikethrough, bool IsCode, bool IsSpoiler, string? LinkUrl)
    {
        public bool HasInlineStyle => IsBold || IsItalic || IsUnderline || IsStrikethrough || IsCode || IsSpoiler || !string.IsNullOrEmpty(LinkUrl);
    }

    /// <summary>
    /// Combined style of all open tags, as produced by ResolveStackStyle.
    /// </summary>
    private readonly record struct HtmlStyleSnapshot(bool IsBold, bool IsItalic, bool IsUnderline, bool IsStrikethrough, bool IsCode, bool IsSpoiler, string? LinkUrl);

    /// <summary>
    /// Prefers the text between the fragment markers (matched case-insensitively, using the last
    /// end marker), then the contents of the body element, and otherwise returns the whole input.
    /// </summary>
    private static string ExtractHtmlFragment(string cfHtml)
    {
        const string startMarker = "<!--StartFragment-->";
        const string endMarker = "<!--EndFragment-->";

        int startIdx = cfHtml.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
        int endIdx = cfHtml.LastIndexOf(endMarker, StringComparison.OrdinalIgnoreCase);
        if (startIdx >= 0 && endIdx > startIdx)
            return cfHtml[(startIdx + startMarker.Length)..endIdx];

        int bodyStart = cfHtml.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        if (bodyStart >= 0)
        {
            int bodyTagEnd = cfHtml.IndexOf('>', bodyStart);
            int bodyEnd = cfHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (bodyTagEnd > bodyStart && bodyEnd > bodyTagEnd)
                return cfHtml[(bodyTagEnd + 1)..bodyEnd];
        }

        return cfHtml;
    }

    /// <summary>
    /// Non-breaking spaces become ordinary spaces, so whitespace checks and trimming treat them
    /// alike.
    /// </summary>
    private static string DecodeHtmlText(string raw)
    {
        // Prefer the framework decoder for correct entity semantics.
        return WebUtility.HtmlDecode(raw).Replace('\u00A0', ' ');
    }

    /// <summary>
    /// Derives a frame from the tag name, with headings counted as bold, and then from attributes:
    /// href only on a link tag and only if it validates, any class containing "spoiler", and inline
    /// CSS for weight, style, decoration and monospace fonts. A regex timeout keeps only the styles
    /// from the tag name.
    /// </summary>
    private static HtmlTagFrame ParseHtmlTagFrame(string tagName, string attrs)
    {
        bool isBold = tagName is "b" or "strong" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6";
        bool isItalic = tagName is "i" or "em";
        bool isUnderline = tagName == "u";
        bool isStrike = tagName is "s" or "del" or "strike";
        bool isCode = tagName is "code" or "tt" or "kbd";
        bool isSpoiler = tagName == "tg-spoiler";
        string? linkUrl = null;

        if (!string.IsNullOrWhiteSpace(attrs))
        {
            try
            {
                if (tagName == "a")
                {
                    Match hrefMatch = AttrHrefRegex.Match(attrs);
                    if (hrefMatch.Success)
                    {
                        string decodedHref = WebUtility.HtmlDecode(hrefMatch.Groups["v"].Value);
                        // An href that fails validation leaves the frame without a link instead of
                        // keeping the raw value.
                        if (TryValidateSafeExternalUrl(decodedHref, out string safeHref))
                            linkUrl = safeHref;
                    }
                }

                Match classMatch = AttrClassRegex.Match(attrs);
                if (classMatch.Success && classMatch.Groups["v"].Value.Contains("spoiler", StringComparison.OrdinalIgnoreCase))
                    isSpoiler = true;

                Match styleMatch = AttrStyleRegex.Match(attrs);
                if (styleMatch.Success)
                {
                    string style = styleMatch.Groups["v"].Value;
                    if (CssFontWeightBoldRegex.IsMatch(style)) isBold = true;
                    if (CssFontStyleItalicRegex.IsMatch(style)) isItalic = true;
                    if (CssTextDecoUnderlineRegex.IsMatch(style)) isUnderline = true;
                    if (CssTextDecoStrikeRegex.IsMatch(style)) isStrike = true;
                    if (CssFontFamilyMonoRegex.IsMatch(style)) isCode = true;
                }
            }
            catch (RegexMatchTimeoutException) { }
        }

        return new HtmlTagFrame(tagName, isBold, isItalic, isUnderline, isStrike, isCode, isSpoiler, linkUrl);
    }

    /// <summary>
    /// ORs the flags of every open frame; Stack enumerates from the top, so the innermost link wins
    /// when links are nested.
    /// </summary>
    private static HtmlStyleSnapshot ResolveStackStyle(Stack<HtmlTagFrame> stack)
    {
        bool bold = false, italic = false, underline = false, strike = false, code = false, spoiler = false;
        string? linkUrl = null;
        foreach (HtmlTagFrame frame in stack)
        {
            bold |= frame.IsBold;
            italic |= frame.IsItalic;
            underline |= frame.IsUnderline;
            strike |= frame.IsStrikethrough;
            code |= frame.IsCode;
            spoiler |= frame.IsSpoiler;
            if (linkUrl is null && !string.IsNullOrEmpty(frame.LinkUrl))
                linkUrl = frame.LinkUrl;
        }

        return new HtmlStyleSnapshot(bold, italic, underline, strike, code, spoiler, linkUrl);
    }

    /// <summary>
    /// Pops from the inline style stack to the nearest matching open tag (tolerant of malformed nesting).
    /// </summary>
    private static void PopMatchingTag(Stack<HtmlTagFrame> stack, string tagName)
    {
        // With p, b and i open (i on top), a closing b pops i and b; a closing tag with no open
        // match changes nothing.
        if (stack.Count == 0)
            return;
        if (stack.Peek().TagName == tagName)
        {
            stack.Pop();
            return;
        }

        if (!stack.Any(f => f.TagName == tagName))
            return;
        while (stack.Count > 0 && stack.Pop().TagName != tagName)
        {
        }
    }

    #endregion

    #region Precompiled regexes and constants

    /// <summary>
    /// Every regex uses this timeout, and callers catch RegexMatchTimeoutException and fall back to
    /// rejecting or to simpler output.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Anchored at the start of the remaining text; the match stops at whitespace and at characters
    /// not allowed unescaped in URLs.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        @"^https?://[^\s<>""'{}|\\^`]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    private static readonly Regex SafeDomainLikeRegex = new(
        @"^(?:www\.)?[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+(?::\d{1,5})?(?:[/?#][^\s]*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    /// <summary>
    /// Each match is either a tag, with optional closing slash, name, attributes and self-closing
    /// slash, or a run of text up to the next '&lt;'; a '&lt;' that starts no tag matches neither
    /// and is skipped.
    /// </summary>
    private static readonly Regex HtmlTagOrTextRegex = new(
        @"<(?<close>/)?(?<name>[a-zA-Z0-9]+)(?<attrs>[^>]*?)(?<self>/)?>|(?<text>[^<]+)",
        RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);

    /// <summary>
    /// The attribute value may be in double quotes, in single quotes or unquoted; the class pattern
    /// below has the same shape, while style requires quotes.
    /// </summary>
    private static readonly Regex AttrHrefRegex = new(
        @"\bhref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    private static readonly Regex AttrClassRegex = new(
        @"\bclass\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    private static readonly Regex AttrStyleRegex = new(
        @"\bstyle\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    /// <summary>
    /// The backreference makes the closing tag match the opening name, so a style block ends only
    /// at its own closing style tag.
    /// </summary>
    private static readonly Regex HtmlNonContentBlockRegex = new(
        @"<(head|style|script)\b[^>]*>.*?</\1>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout);

    private static readonly Regex HtmlCommentRegex = new(
        @"<!--.*?-->",
        RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);

    /// <summary>
    /// Bold means "bold", "bolder" or a three-digit weight starting with 6 to 9.
    /// </summary>
    private static readonly Regex CssFontWeightBoldRegex = new(
        @"font-weight\s*:\s*(?:bold|bolder|[6-9]\d{2})\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex CssFontStyleItalicRegex = new(
        @"font-style\s*:\s*italic\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex CssTextDecoUnderlineRegex = new(
        @"text-decoration[^;]*\bunderline\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex CssTextDecoStrikeRegex = new(
        @"text-decoration[^;]*\bline-through\b", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex CssFontFamilyMonoRegex = new(
        @"font-family\s*:[^;]*(?:consolas|monospace|courier)", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout);

    #endregion

    #region Bare URL detection whitelists (IANA TLDs)

    /// <summary>
    /// Final labels that make a bare domain a link on their own.
    /// </summary>
    private static readonly HashSet<string> BareUrlPrimaryTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "org", "net", "edu", "gov", "mil", "int",
        "info", "biz", "xyz", "io", "ai", "co", "dev", "app",
        "gg", "ly", "gl", "gle", "tv", "fm", "digital", "tech", "wiki",
        "uk", "kh", "vn", "th", "sg", "la", "ph", "jp", "kr", "cn", "hk", "tw",
        "au", "ca", "de", "fr", "nl", "ch", "se", "dk", "fi", "es", "pt",
        "br", "mx", "nz", "eu", "ru", "ua", "ae", "sa", "tr", "za", "il", "gr",
        "cz", "ro", "hu", "sk", "bg", "hr", "si", "lt", "lv", "ee", "ie", "lu",
        "ar", "cl", "pe", "pk", "bd", "lk", "mm", "bn"
    };

    /// <summary>
    /// Final labels that make a bare domain a link only with a www prefix, a path, or a
    /// second-level label from SecondLevelWebPrefixes.
    /// </summary>
    private static readonly HashSet<string> BareUrlPathOrWwwTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "be", "me", "us", "in", "it", "to", "at", "by", "my", "id", "so", "no", "is",
        "am", "as", "do", "ms", "cc", "im", "re", "st", "pro", "vc", "ac", "ws", "nu",
        "site", "online", "cloud", "store", "shop", "page", "link", "live", "news", "media",
        "studio", "design", "agency", "work", "world", "global", "network", "systems", "solutions",
        "services", "company", "center", "group", "team", "tools", "docs", "chat", "email",
        "blog", "club", "space", "zone", "build", "web", "top", "vip", "engineering", "construction",
        "architect", "google", "youtube", "github"
    };

    /// <summary>
    /// Labels that count as a second-level prefix when they sit directly before the final label.
    /// </summary>
    private static readonly HashSet<string> SecondLevelWebPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "co", "com", "org", "net", "gov", "edu", "ac"
    };

    /// <summary>
    /// Words that, directly before a ':', stop the text after the colon from being read as a bare
    /// domain.
    /// </summary>
    private static readonly HashSet<string> BlockedBareUrlSchemePrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "javascript", "data", "vbscript", "file", "mailto", "ftp", "ftps", "tel", "sms", "about", "blob", "ws", "wss", "view-source"
    };

    #endregion

    #region Parse LRU cache internals

    /// <summary>
    /// Guards both ParseCacheMap and ParseCacheLru; they are always changed together, so each key
    /// has exactly one node and each node one key.
    /// </summary>
    private static readonly object ParseCacheLock = new();

    /// <summary>
    /// Maps normalized text to its list node, giving constant-time lookup and move-to-front.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, TelegramParsedDocument Value)>> ParseCacheMap
        = new(StringComparer.Ordinal);

    /// <summary>
    /// The most recently used entry is at the head; eviction removes from the tail.
    /// </summary>
    private static readonly LinkedList<(string Key, TelegramParsedDocument Value)> ParseCacheLru = new();

    #endregion
}
