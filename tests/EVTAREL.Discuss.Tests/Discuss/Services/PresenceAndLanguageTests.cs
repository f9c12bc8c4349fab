using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Services;

public class PresenceFormatterTests
{
    private static long LocalMs(int y, int mo, int d, int h, int mi)
        => new DateTimeOffset(new DateTime(y, mo, d, h, mi, 0, DateTimeKind.Local)).ToUnixTimeMilliseconds();

    [Fact]
    public void Online_until_the_presence_expires_and_never_without_the_flag()
    {
        Assert.True(DiscussPresenceFormatter.IsPresenceCurrentlyOnline(true, 0, 5_000));
        Assert.True(DiscussPresenceFormatter.IsPresenceCurrentlyOnline(true, 5_001, 5_000));
        Assert.False(DiscussPresenceFormatter.IsPresenceCurrentlyOnline(true, 5_000, 5_000));
        Assert.False(DiscussPresenceFormatter.IsPresenceCurrentlyOnline(false, 9_999, 5_000));
    }

    [Fact]
    public void Iso_times_without_zone_are_utc_and_bad_ones_give_zero()
    {
        Assert.Equal(1_700_000_000_000, DiscussPresenceFormatter.ParseIsoToUnixMs("2023-11-14T22:13:20Z"));
        Assert.Equal(1_700_000_000_000, DiscussPresenceFormatter.ParseIsoToUnixMs("2023-11-14T22:13:20"));
        Assert.Equal(1_700_000_000_000, DiscussPresenceFormatter.ParseIsoToUnixMs("2023-11-15T00:13:20+02:00"));
        Assert.Equal(0, DiscussPresenceFormatter.ParseIsoToUnixMs("yesterday"));
        Assert.Equal(0, DiscussPresenceFormatter.ParseIsoToUnixMs(null));
    }

    [Fact]
    public void Last_seen_line_picks_its_bucket_from_the_age()
    {
        long now = LocalMs(2026, 6, 10, 15, 0);
        Assert.Equal("last seen just now", DiscussPresenceFormatter.FormatLastSeenTimestampMs(now - 59_000, null, now));
        Assert.Equal("last seen just now", DiscussPresenceFormatter.FormatLastSeenTimestampMs(now + 120_000, null, now));
        Assert.Equal("last seen 1 minute ago", DiscussPresenceFormatter.FormatLastSeenTimestampMs(now - 60_000, null, now));
        Assert.Equal("last seen 59 minutes ago", DiscussPresenceFormatter.FormatLastSeenTimestampMs(now - 3_599_000, null, now));
        Assert.Equal("last seen today at 09:30", DiscussPresenceFormatter.FormatLastSeenTimestampMs(LocalMs(2026, 6, 10, 9, 30), null, now));
        Assert.Equal("last seen yesterday at 23:05", DiscussPresenceFormatter.FormatLastSeenTimestampMs(LocalMs(2026, 6, 9, 23, 5), null, now));
        Assert.Equal("last seen Mar 3 at 08:00", DiscussPresenceFormatter.FormatLastSeenTimestampMs(LocalMs(2026, 3, 3, 8, 0), null, now));
        Assert.Equal("last seen Dec 31, 2025", DiscussPresenceFormatter.FormatLastSeenTimestampMs(LocalMs(2025, 12, 31, 8, 0), null, now));
    }

    [Fact]
    public void Last_seen_falls_back_to_the_iso_string_then_to_recently()
    {
        long now = DiscussPresenceFormatter.ParseIsoToUnixMs("2026-06-10T12:00:00Z");
        Assert.Equal("last seen 5 minutes ago", DiscussPresenceFormatter.FormatLastSeenTimestampMs(0, "2026-06-10T11:55:00Z", now));
        Assert.Equal("last seen recently", DiscussPresenceFormatter.FormatLastSeenTimestampMs(0, "", now));
    }

    [Fact]
    public void Activity_line_names_people_in_groups_only_and_ignores_idle()
    {
        var one = new[] { ("Ann", "typing") };
        Assert.Equal(("typing…", true), DiscussPresenceFormatter.BuildActivityText(one, isDirectMessage: true));
        Assert.Equal(("Ann is typing…", true), DiscussPresenceFormatter.BuildActivityText(one, isDirectMessage: false));
        Assert.Equal(("Ann and Bo are recording voice…", false),
            DiscussPresenceFormatter.BuildActivityText(new[] { ("Ann", "recording"), ("Bo", "typing") }, false));
        Assert.Equal(("Ann and 2 others are typing…", true),
            DiscussPresenceFormatter.BuildActivityText(new[] { ("Ann", "typing"), ("Bo", "typing"), ("Cy", "typing"), ("ann", "typing") }, false));
        Assert.Null(DiscussPresenceFormatter.BuildActivityText(new[] { ("Ann", "idle"), ("Bo", " ") }, false));
    }
}

public class ChatLanguageDetectorTests
{
    [Theory]
    [InlineData("សួស្តី​ពិភពលោក", "km")]
    [InlineData("ສະບາຍດີ ທຸກຄົນ", "lo")]
    [InlineData("明天上午九点开会", "zh")]
    [InlineData("Ngày mai chúng ta đổ bê tông", "vi")]
    [InlineData("The slab is ready for the pour and we will start", "en")]
    [InlineData("Besok kami akan mulai pengecoran dan tidak ada masalah", "id")]
    [InlineData("Nous allons couler la dalle demain avec le béton", "fr")]
    [InlineData("Salamat po, bukas na ang buhos ng semento", "fil")]
    public void Script_and_common_words_name_the_language(string text, string lang)
        => Assert.Equal(lang, ChatLanguageDetector.DetectLanguage(text).Lang);

    [Fact]
    public void Unknown_latin_is_undecided_and_other_scripts_are_foreign()
    {
        Assert.Equal((null, false), ChatLanguageDetector.DetectLanguage("OK 👍 123"));
        Assert.Equal((null, true), ChatLanguageDetector.DetectLanguage("Заливка завтра утром"));
        Assert.Equal((null, false), ChatLanguageDetector.DetectLanguage("   "));
    }

    [Fact]
    public void Auto_translation_skips_the_target_and_the_do_not_translate_list()
    {
        Assert.False(ChatLanguageDetector.ShouldAutoTranslateMessage("The pour starts at nine and we need the pump", "en-US", null));
        Assert.True(ChatLanguageDetector.ShouldAutoTranslateMessage("Besok kami akan mulai pengecoran dan tidak ada masalah", "en", null));
        Assert.False(ChatLanguageDetector.ShouldAutoTranslateMessage("Salamat po, bukas na ang buhos ng semento", "en", new[] { "tl" }));
        Assert.False(ChatLanguageDetector.ShouldAutoTranslateMessage("Заливка завтра утром", "en", null));
    }

    [Fact]
    public void Translate_is_offered_for_foreign_scripts_only_when_enabled()
    {
        Assert.True(ChatLanguageDetector.ShouldOfferTranslate("Заливка завтра утром", "en", null, enabled: true));
        Assert.False(ChatLanguageDetector.ShouldOfferTranslate("Заливка завтра утром", "en", null, enabled: false));
        Assert.False(ChatLanguageDetector.ShouldOfferTranslate("OK 👍", "en", null, enabled: true));
        Assert.True(ChatLanguageDetector.ShouldOfferTranslate("明天上午九点开会", "en", null, enabled: true));
    }

    [Fact]
    public void Thread_analysis_counts_foreign_messages_and_names_the_dominant_one()
    {
        var texts = new[]
        {
            "明天上午九点开会", "混凝土已经到了", "Besok kami akan mulai pengecoran dan tidak ada masalah",
            "The crane is ready for the lift", "OK"
        };
        var s = ChatLanguageDetector.AnalyzeThreadForAutoTranslate(texts, "en", null, minForeignMessages: 3);
        Assert.Equal(3, s.ForeignMessageCount);
        Assert.Equal("zh", s.DominantForeignLang);
        Assert.True(s.ShouldSuggestBanner);
        Assert.False(ChatLanguageDetector.AnalyzeThreadForAutoTranslate(texts, "en", new[] { "zh" }, 3).ShouldSuggestBanner);
        Assert.False(ChatLanguageDetector.AnalyzeThreadForAutoTranslate(new[] { "OK" }, "en", null, 0).ShouldSuggestBanner);
    }
}
