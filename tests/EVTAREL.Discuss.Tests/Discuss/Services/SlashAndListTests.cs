/*
 * Tests for the slash-command parser, the canned-reply template store and the smart-list helper.
 * Almost every test calls a static method with literal text and checks the value it returns. The
 * canned-reply tests are the exception: they work on a JSON store file through pathOverride and
 * listen on a static event, so each one must unsubscribe and delete its file in a finally block.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Services;

public class SlashCommandTests
{
    [Fact]
    public void TryParseCommand_strips_bot_suffix_and_keeps_trimmed_args()
    {
        // The input has surrounding spaces, mixed case and an "@bot" suffix. The command comes
        // back lowercased without the suffix, and the arguments come back trimmed.
        Assert.True(DiscussSlashCommandService.TryParseCommand("  /Progress@bot   l2 ", out var inv));
        Assert.Equal("progress", inv!.Command);
        Assert.Equal("l2", inv.RawArgs);
    }

    /// <summary>
    /// The refused inputs are: no leading slash, a space between the slash and the name, an unknown
    /// name, and whitespace only. A refusal also leaves the out value null.
    /// </summary>
    [Theory]
    [InlineData("progress")]
    [InlineData("/ today")]
    [InlineData("/nosuchcommand")]
    [InlineData("   ")]
    public void TryParseCommand_refuses_text_that_is_no_known_command(string text)
    {
        Assert.False(DiscussSlashCommandService.TryParseCommand(text, out var inv));
        Assert.Null(inv);
    }

    /// <summary>
    /// The cases show that tokens are split on spaces or commas and unknown tokens such as "foo"
    /// are skipped. The first known token decides: "history" before "l2" gives History with level
    /// 0, and "l2" before "history" gives OutlineLevels at level 2. "wbs" gives OutlineLevels at
    /// level 0, and null gives WorkPackages.
    /// </summary>
    [Theory]
    [InlineData("foo history l2", WeeklyProgressViewMode.History, 0)]
    [InlineData("l2,history", WeeklyProgressViewMode.OutlineLevels, 2)]
    [InlineData("wbs", WeeklyProgressViewMode.OutlineLevels, 0)]
    [InlineData(null, WeeklyProgressViewMode.WorkPackages, 0)]
    public void ParseProgressViewArgs_takes_the_first_known_token(string? args, WeeklyProgressViewMode mode, int level)
    {
        Assert.Equal((mode, level), DiscussSlashCommandService.ParseProgressViewArgs(args));
    }

    [Fact]
    public void ParseTodayCommandArgs_last_token_of_each_kind_wins_and_plan_alias_starts_planned()
    {
        // With the plan alias and only a phase token, the filter still starts as Planned.
        Assert.Equal((TodayTaskFilterKind.Planned, DailyPlanReportPhase.Evening), DiscussSlashCommandService.ParseTodayCommandArgs("evening", isPlanAlias: true));
        // "planned" comes after "overdue", so Planned wins. With no phase token, the phase stays
        // null.
        Assert.Equal((TodayTaskFilterKind.Planned, (DailyPlanReportPhase?)null), DiscussSlashCommandService.ParseTodayCommandArgs("overdue planned"));
        Assert.Equal(((TodayTaskFilterKind?)null, (DailyPlanReportPhase?)null), DiscussSlashCommandService.ParseTodayCommandArgs(" "));
    }

    [Fact]
    public void Export_commands_only_for_manager_roles()
    {
        // The role is accepted despite its surrounding spaces.
        Assert.True(DiscussSlashCommandService.CanUserRunExportCommands(" PM ", "someone"));
        Assert.False(DiscussSlashCommandService.CanUserRunExportCommands("viewer", "someone"));
    }
}

public class CannedReplyTests
{
    [Fact]
    public void Saving_removing_and_resetting_templates_raises_CannedRepliesChanged()
    {
        // A Guid in the file name gives each run its own store file, so runs never share one.
        var path = Path.Combine(Path.GetTempPath(), "evtarel-canned-" + Guid.NewGuid().ToString("N") + ".json");
        var raised = 0;
        // Every save, delete and reset should raise the event exactly once, which makes the counts
        // 1, 2 and 3.
        EventHandler onChanged = (_, _) => raised++;
        SlashTemplateService.CannedRepliesChanged += onChanged;
        try
        {
            Assert.True(SlashTemplateService.UpsertTemplate("/site-walk", "Site walk", "Walk at 9.", pathOverride: path));
            Assert.Equal(1, raised);
            // The delete uses the name without the slash and still succeeds, so the leading slash
            // given to the upsert is not part of the stored key.
            Assert.True(SlashTemplateService.DeleteTemplate("site-walk", path));
            Assert.Equal(2, raised);
            SlashTemplateService.ResetToDefaults(path);
            Assert.Equal(3, raised);
        }
        finally
        {
            SlashTemplateService.CannedRepliesChanged -= onChanged;
            File.Delete(path);
        }
    }

    [Fact]
    public void Saving_a_template_leaves_an_unreadable_store_in_place()
    {
        var path = Path.Combine(Path.GetTempPath(), "evtarel-canned-" + Guid.NewGuid().ToString("N") + ".json");
        // The JSON array has no closing bracket, so the store cannot be parsed.
        const string handEdited = "[ { \"Command\": \"site-walk\", \"Title\": \"Site walk\", \"Body\": \"Walk at 9.\" }";
        File.WriteAllText(path, handEdited);
        try
        {
            // The upsert throws instead of replacing the file, and the next check confirms the
            // text is byte-for-byte unchanged.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => SlashTemplateService.UpsertTemplate("/pour", "Pour", "Pour at 7.", pathOverride: path));
            Assert.Equal(handEdited, File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public class SmartListTests
{
    [Fact]
    public void Enter_on_numbered_item_continues_with_next_number_and_indent()
    {
        // Two spaces of indent and item 3 give a continuation at the same indent with number 4.
        var a = DiscussSmartListHelper.EvaluateNewlineOnLine("  3. milk");
        Assert.Equal(SmartListActionKind.ContinueNumbered, a.Kind);
        Assert.Equal("  ", a.Indent);
        Assert.Equal(4, a.NextNumber);
    }

    /// <summary>
    /// A marker with nothing after it ends the list instead of adding another empty item.
    /// </summary>
    [Theory]
    [InlineData("1. ")]
    [InlineData("- ")]
    public void Enter_on_empty_item_exits_the_list(string line)
    {
        Assert.Equal(SmartListActionKind.ExitList, DiscussSmartListHelper.EvaluateNewlineOnLine(line).Kind);
    }

    [Fact]
    public void Enter_keeps_the_users_bullet_marker()
    {
        // The user's "*" is kept rather than replaced by another bullet symbol.
        var a = DiscussSmartListHelper.EvaluateNewlineOnLine("  * eggs");
        Assert.Equal(SmartListActionKind.ContinueBullet, a.Kind);
        Assert.Equal("*", a.BulletSymbol);
    }

    [Fact]
    public void Number_out_of_range_is_not_continued()
    {
        // A number this large gets no continuation at all.
        Assert.Equal(SmartListActionKind.None, DiscussSmartListHelper.EvaluateNewlineOnLine("9999. x").Kind);
    }

    [Fact]
    public void Toggle_numbered_continues_from_the_line_above_and_toggles_back_off()
    {
        // Offset 5 is where "b" starts, after the five characters of "4. a\n". The new numbers
        // follow on from the 4 above, giving 5 and 6.
        var text = "4. a\nb\nc";
        var r = DiscussSmartListHelper.ToggleNumberedList(text, 5, 8);
        Assert.Equal("4. a\n5. b\n6. c", r.UpdatedText);

        // With every line numbered, toggling over the whole text removes all the prefixes,
        // including the "4. " that the first call never touched.
        var off = DiscussSmartListHelper.ToggleNumberedList(r.UpdatedText, 0, r.UpdatedText.Length);
        Assert.Equal("a\nb\nc", off.UpdatedText);
    }

    [Fact]
    public void Toggle_bullets_replaces_a_numbered_prefix()
    {
        // An empty selection at offset 0 still converts the caret's line, swapping "2. " for a
        // bullet.
        var r = DiscussSmartListHelper.ToggleBulletList("2. a", 0, 0);
        Assert.Equal("• a", r.UpdatedText);
    }
}
