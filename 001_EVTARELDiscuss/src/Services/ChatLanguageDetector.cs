/*
 * Guesses the language of a chat message from its script and, for Latin text, from common short
 * words, among the languages chat translation supports (ChatTranslationService.SupportedLanguages).
 * The session asks it whether a received message should be auto-translated, the message menu
 * whether to offer "Translate", and the thread bar whether a thread is mostly in another language.
 */
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public static class ChatLanguageDetector
{
    private static readonly (string Lang, HashSet<string> Words)[] LatinWords =
    {
        ("en", new(StringComparer.Ordinal) { "the", "and", "is", "are", "to", "of", "in", "for", "on", "with", "this", "that", "it", "you", "we", "be", "have", "will", "not", "please", "can", "was" }),
        ("fr", new(StringComparer.Ordinal) { "le", "la", "les", "et", "est", "des", "une", "un", "pour", "dans", "avec", "pas", "que", "qui", "sur", "nous", "vous", "je", "ce", "du", "merci", "bonjour" }),
        ("id", new(StringComparer.Ordinal) { "dan", "yang", "di", "ini", "itu", "untuk", "dengan", "tidak", "akan", "ada", "saya", "kami", "kita", "sudah", "belum", "ke", "dari", "besok", "terima", "kasih" }),
        ("fil", new(StringComparer.Ordinal) { "ang", "ng", "sa", "mga", "at", "ay", "ko", "mo", "ito", "hindi", "po", "natin", "siya", "para", "lang", "salamat", "bukas", "opo" }),
    };

    /// <summary>
    /// The supported language the text is written in, or null when it can't be told (no letters,
    /// Latin text without telling words, or a script no supported language uses; ForeignScript is
    /// then true).
    /// </summary>
    public static (string? Lang, bool ForeignScript) DetectLanguage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, false);
        int khmer = 0, lao = 0, cjk = 0, viet = 0, latin = 0, french = 0, other = 0;
        foreach (char c in text)
        {
            if (c >= '\u1780' && c <= '\u17FF' || c >= '\u19E0' && c <= '\u19FF') khmer++;
            else if (c >= '\u0E80' && c <= '\u0EFF') lao++;
            else if (c >= '\u4E00' && c <= '\u9FFF' || c >= '\u3400' && c <= '\u4DBF') cjk++;
            else if (c >= '\u1EA0' && c <= '\u1EF9' || "ăĂđĐơƠưƯ".IndexOf(c) >= 0) { viet++; latin++; }
            else if ("éèêëàâçùûîïœÉÈÊÀÇ".IndexOf(c) >= 0) { french++; latin++; }
            else if (c < '\u0250' && char.IsLetter(c)) latin++;
            else if (char.IsLetter(c)) other++;
        }
        int max = new[] { khmer, lao, cjk, latin, other }.Max();
        if (max == 0) return (null, false);
        if (khmer == max) return ("km", false);
        if (lao == max) return ("lo", false);
        if (cjk == max) return ("zh", false);
        if (other == max) return (null, true);
        if (viet > 0) return ("vi", false);

        var words = text.ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim('.', ',', '!', '?', ';', ':', '"', '\'', '(', ')'))
            .Where(w => w.Length > 0)
            .ToList();
        var scores = LatinWords.Select(l => (l.Lang, Score: words.Count(l.Words.Contains) + (l.Lang == "fr" ? french : 0)))
            .OrderByDescending(s => s.Score).ToList();
        return scores[0].Score > 0 && scores[0].Score > scores[1].Score ? (scores[0].Lang, false) : (null, false);
    }

    /// <summary>A received message is auto-translated when its language is known, not the target and not on the do-not-translate list.</summary>
    public static bool ShouldAutoTranslateMessage(string? text, string? targetLang, IReadOnlyCollection<string>? doNotTranslateLangs)
    {
        var (lang, _) = DetectLanguage(text);
        return lang != null && !IsSameLang(lang, targetLang) && !IsExcluded(lang, doNotTranslateLangs);
    }

    /// <summary>
    /// "Translate" is offered (translation enabled) for a message in another known language not on
    /// the do-not-translate list, or in a script no supported language uses.
    /// </summary>
    public static bool ShouldOfferTranslate(string? text, string? targetLang, IReadOnlyCollection<string>? doNotTranslateLangs, bool enabled)
    {
        if (!enabled) return false;
        var (lang, foreignScript) = DetectLanguage(text);
        return lang == null ? foreignScript : !IsSameLang(lang, targetLang) && !IsExcluded(lang, doNotTranslateLangs);
    }

    /// <summary>How many of the texts would be auto-translated, their most frequent language, and whether that reaches the banner's threshold.</summary>
    public static ThreadForeignLanguageSummary AnalyzeThreadForAutoTranslate(
        IEnumerable<string> texts, string? targetLang, IReadOnlyCollection<string>? doNotTranslateLangs, int minForeignMessages = 3)
    {
        var foreign = new List<string>();
        foreach (var t in texts ?? Enumerable.Empty<string>())
        {
            if (ShouldAutoTranslateMessage(t, targetLang, doNotTranslateLangs))
                foreign.Add(DetectLanguage(t).Lang!);
        }
        string dominant = foreign.GroupBy(l => l).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? string.Empty;
        return new ThreadForeignLanguageSummary(foreign.Count, dominant, foreign.Count > 0 && foreign.Count >= minForeignMessages);
    }

    private static bool IsSameLang(string lang, string? targetLang)
        => string.Equals(lang, ChatTranslationService.NormalizeLangTag(targetLang) ?? targetLang?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsExcluded(string lang, IReadOnlyCollection<string>? doNotTranslateLangs)
        => doNotTranslateLangs != null && doNotTranslateLangs.Any(l => string.Equals(ChatTranslationService.NormalizeLangTag(l) ?? l, lang, StringComparison.OrdinalIgnoreCase));
}
