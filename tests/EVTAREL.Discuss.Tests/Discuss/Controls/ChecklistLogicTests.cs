using System.Text.Json;
using EVTAREL.Discuss.Models;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Controls;

public class ChecklistLogicTests
{
    private static InspectionChecklistItemDto Item(string? result, bool hp = false, string? section = null, string title = "t") =>
        new() { Result = result, IsHoldPoint = hp, Section = section, Title = title };

    [Fact]
    public void Server_checklist_is_graded_into_stats_status_donut_and_task_badge()
    {
        // The overlay loads the detail, computes missing stats, derives the status and the donut;
        // MainWindow turns the list rows into the task button's badge.
        const string json = """
        {"id":7,"ref_code":"QA-7","title":"Slab pour","status":"in_progress",
         "items":[{"id":1,"result":"pass","is_hold_point":true},{"id":2,"result":"fail"},
                  {"id":3,"result":"na"},{"id":4,"result":null},{"id":5,"result":"pending"},{"id":6,"result":"pass"}]}
        """;
        var chk = JsonSerializer.Deserialize<InspectionChecklistDetailDto>(json)!;
        Assert.Null(chk.Stats);

        var stats = InspectionChecklistLogic.ComputeStats(chk.Items);
        Assert.Equal((6, 2, 1, 1, 2), (stats.Total, stats.Passed, stats.Failed, stats.Na, stats.Pending));
        Assert.Equal((1, 1, 0), (stats.HoldPointsTotal, stats.HoldPointsPassed, stats.HoldPointsFailed));
        Assert.Equal(66.7, stats.CompletionPct);
        Assert.Equal("failed", InspectionChecklistLogic.ComputeStatus(stats, chk.Status));
        Assert.Equal(67, InspectionChecklistLogic.ComputeDonutPercent(stats));
        Assert.Equal("2/6 · 1 Fail", InspectionChecklistLogic.FormatBadgeText(1, stats.Passed, stats.Total, stats.Failed, false));
    }

    [Theory]
    [InlineData(" PASS ", "pass")]
    [InlineData("Fail", "fail")]
    [InlineData("", "pending")]
    [InlineData("   ", "pending")]
    [InlineData("pending", "pending")]
    [InlineData("NA", "na")]
    public void Grades_are_read_trimmed_and_case_blind_and_blank_counts_as_pending(string result, string expected)
    {
        var s = InspectionChecklistLogic.ComputeStats(new[] { Item(result) });
        var got = s.Passed == 1 ? "pass" : s.Failed == 1 ? "fail" : s.Na == 1 ? "na" : s.Pending == 1 ? "pending" : "?";
        Assert.Equal(expected, got);
    }

    [Theory]
    [InlineData(new[] { "pass", "fail" }, "signed_off", "signed_off")]
    [InlineData(new[] { "pass", "fail" }, "passed", "failed")]
    [InlineData(new[] { "pass", "na" }, "in_progress", "passed")]
    [InlineData(new[] { "pass", "pending" }, "passed", "in_progress")]
    [InlineData(new string[0], "in_progress", "in_progress")]
    public void Status_latches_sign_off_and_otherwise_follows_the_grades(string[] grades, string current, string expected)
    {
        var stats = InspectionChecklistLogic.ComputeStats(grades.Select(g => Item(g)));
        Assert.Equal(expected, InspectionChecklistLogic.ComputeStatus(stats, current));
    }

    [Fact]
    public void Donut_arcs_follow_each_other_from_twelve_and_leave_pending_unfilled()
    {
        var stats = InspectionChecklistLogic.ComputeStats(new[] { Item("pass"), Item("pass"), Item("na"), Item(null) });
        var arcs = InspectionChecklistLogic.ComputeDonutArcs(stats);
        Assert.Equal(new[] { "pass", "na" }, arcs.Select(a => a.Kind));
        Assert.Equal((0.0, 180.0), (arcs[0].StartAngleDeg, arcs[0].SweepAngleDeg));
        Assert.Equal((180.0, 90.0), (arcs[1].StartAngleDeg, arcs[1].SweepAngleDeg));
        Assert.Equal(75, InspectionChecklistLogic.ComputeDonutPercent(stats));
        Assert.Empty(InspectionChecklistLogic.ComputeDonutArcs(new InspectionChecklistStatsDto()));
    }

    [Theory]
    [InlineData(2, 5, 5, 0, true, "✓ 5/5 (2)")]
    [InlineData(1, 4, 5, 1, true, "4/5 · 1 Fail")]
    [InlineData(1, 3, 5, 0, false, "3/5")]
    [InlineData(3, 0, 0, 0, true, "3 Checklists")]
    public void Badge_shows_failures_before_the_tick_and_names_lists_without_checks(int lists, int passed, int total, int failed, bool satisfied, string expected)
    {
        Assert.Equal(expected, InspectionChecklistLogic.FormatBadgeText(lists, passed, total, failed, satisfied));
    }

    [Theory]
    [InlineData("DOCX", "docx")]
    [InlineData(" dossier-pdf ", "dossier_pdf")]
    [InlineData("itp docx", "itp_docx")]
    [InlineData("word", "docx")]
    [InlineData(".pdf", "pdf")]
    [InlineData("xlsx", "pdf")]
    [InlineData(null, "pdf")]
    public void Export_format_keys_are_normalized_and_unknown_ones_fall_back_to_pdf(string? raw, string expected)
    {
        Assert.Equal(expected, InspectionChecklistLogic.NormalizeExportFormat(raw));
    }

    [Fact]
    public void Item_patch_sends_only_the_field_it_sets()
    {
        // A measured-value save must not clear the grade on the server, and the other way round.
        Assert.Equal("{\"measured_value\":\"12.5\"}", JsonSerializer.Serialize(new PatchInspectionItemRequest { MeasuredValue = "12.5" }));
        Assert.Equal("{\"result\":\"pass\"}", JsonSerializer.Serialize(new PatchInspectionItemRequest { Result = "pass" }));
    }

    [Fact]
    public void Blank_sections_group_under_General_Checks_as_the_section_pass_matches_them()
    {
        Assert.Equal("General Checks", Item("pass", section: "  ").SectionName);
        Assert.Equal("General Checks", Item("pass").SectionName);
        Assert.Equal("Rebar", Item("pass", section: "Rebar").SectionName);
    }

    [Fact]
    public void Chat_summary_lists_failed_checkpoints_and_only_open_ncrs()
    {
        var chk = new InspectionChecklistDetailDto
        {
            RefCode = "QA-9",
            Title = "Columns",
            Status = "failed",
            LocationZone = "L3",
            Items = { Item("pass", title: "Cover"), Item("fail", title: "Verticality") },
            Ncrs = new() { new() { NcrCode = "NCR-1", Title = "Out of plumb", Status = "open" }, new() { NcrCode = "NCR-0", Title = "Old", Status = "verified_closed" } },
        };
        var md = InspectionChecklistLogic.BuildChatSummaryMarkdown(chk);
        Assert.StartsWith("**QA/QC Checklist QA-9** — Columns", md);
        Assert.Contains("Status: FAILED · Pass 1/2 · Fail 1 · N/A 0 · Pending 0", md);
        Assert.Contains("Location: L3 · Drawing: -", md);
        Assert.Contains("- Verticality", md);
        Assert.DoesNotContain("- Cover", md);
        Assert.Contains("- NCR-1 — Out of plumb", md);
        Assert.DoesNotContain("NCR-0", md);
    }
}
