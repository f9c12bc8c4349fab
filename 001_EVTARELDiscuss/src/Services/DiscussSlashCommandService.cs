/*
 * Turns chat text that begins with a slash into a matched built-in command spec plus its argument
 * string. It also decides which specs a user may see, given the thread type and the user's role,
 * and maps argument words onto view modes, task filters and plan phases. The spec table and the
 * role set are static and read-only, and the filter and parse methods share them without changing
 * them. No method keeps any other state, so calls can come in any order.
 */
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Describes one command. Both Requires flags default to true, so a spec that leaves them unset is
/// hidden outside the general project discussion and from users without export permission.
/// </summary>
public sealed class DiscussSlashCommandSpec
{
    public string Command { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Category { get; init; } = "Export";

    public string UsageHint { get; init; } = string.Empty;

    public bool RequiresGeneralProjectDiscussion { get; init; } = true;

    public bool RequiresExportRole { get; init; } = true;
}

/// <summary>
/// Command always holds the spec's own name, not the text as typed. RawArgs is the trimmed text
/// after the first whitespace, or empty when there is none.
/// </summary>
public sealed class DiscussSlashCommandInvocation
{
    public required DiscussSlashCommandSpec Spec { get; init; }

    public string Command { get; init; } = string.Empty;

    public string RawArgs { get; init; } = string.Empty;
}

public static class DiscussSlashCommandService
{
    /// <summary>
    /// Reads tokens left to right and returns on the first one it knows, skipping unknown words.
    /// For example, "foo history l2" skips foo and returns (History, 0). Null, blank or all-unknown
    /// input gives (WorkPackages, 0). OutlineLevel stays 0 unless a level token from 1 to 3 is
    /// given.
    /// </summary>
    public static (WeeklyProgressViewMode Mode, int OutlineLevel) ParseProgressViewArgs(string? rawArgs)
    {
        if (string.IsNullOrWhiteSpace(rawArgs))
            return (WeeklyProgressViewMode.WorkPackages, 0);

        // Spaces, tabs, commas and semicolons all separate tokens, so "l2,history" parses the same
        // as "l2 history".
        foreach (var token in rawArgs.Trim().Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim().ToLowerInvariant();
            if (t is "l1" or "level1" or "outline1" or "1") return (WeeklyProgressViewMode.OutlineLevels, 1);
            if (t is "l2" or "level2" or "outline2" or "2") return (WeeklyProgressViewMode.OutlineLevels, 2);
            if (t is "l3" or "level3" or "outline3" or "3") return (WeeklyProgressViewMode.OutlineLevels, 3);
            // Outline mode without a level token returns OutlineLevel 0.
            if (t is "outline" or "outlines" or "outlinelevel" or "outline-level" or "wbs") return (WeeklyProgressViewMode.OutlineLevels, 0);
            if (t is "history" or "hist" or "trend" or "weeks" or "historical") return (WeeklyProgressViewMode.History, 0);
            if (t is "workpackage" or "workpackages" or "wp" or "trade" or "trades") return (WeeklyProgressViewMode.WorkPackages, 0);
        }

        return (WeeklyProgressViewMode.WorkPackages, 0);
    }

    /// <summary>
    /// Unlike the progress parser, this reads every token, and the last match in each category
    /// wins; filter and phase are set independently. For example, isPlanAlias true with "evening"
    /// gives (Planned, Evening), and "overdue planned" gives Planned. A null in the result means no
    /// option of that kind was given.
    /// </summary>
    public static (TodayTaskFilterKind? Filter, DailyPlanReportPhase? Phase) ParseTodayCommandArgs(
        string? rawArgs,
        bool isPlanAlias = false)
    {
        // The plan alias starts from Planned, so a bare plan command still picks the planned
        // filter; a later filter token replaces it.
        TodayTaskFilterKind? filter = isPlanAlias ? TodayTaskFilterKind.Planned : null;
        DailyPlanReportPhase? phase = null;

        if (string.IsNullOrWhiteSpace(rawArgs))
            return (filter, phase);

        foreach (var token in rawArgs.Trim().Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim().ToLowerInvariant();
            if (t is "planned" or "plan") filter = TodayTaskFilterKind.Planned;
            else if (t is "overdue" or "delay" or "delayed") filter = TodayTaskFilterKind.Overdue;
            else if (t is "today" or "active") filter = TodayTaskFilterKind.Today;
            else if (t is "inprogress" or "in-progress" or "wip") filter = TodayTaskFilterKind.InProgress;
            else if (t is "done" or "completed") filter = TodayTaskFilterKind.Done;
            else if (t is "all") filter = TodayTaskFilterKind.All;
            else if (t is "morning" or "am") phase = DailyPlanReportPhase.Morning;
            else if (t is "evening" or "pm" or "closeout" or "close") phase = DailyPlanReportPhase.Evening;
        }

        return (filter, phase);
    }

    /// <summary>
    /// Returns every spec, whatever the thread or role.
    /// </summary>
    public static IReadOnlyList<DiscussSlashCommandSpec> GetAllSpecs() => BuiltInSpecs;

    /// <summary>
    /// Role names match regardless of case; CanUserRunExportCommands trims the incoming values
    /// before the lookup.
    /// </summary>
    private static readonly HashSet<string> AllowedExportRoles =
        new(System.StringComparer.OrdinalIgnoreCase) { "admin", "owner", "pm", "project manager", "project_manager", "planner" };

    /// <summary>
    /// The filters list commands in this order, and TryParseCommand takes the first
    /// case-insensitive name match, so command names must stay unique.
    /// </summary>
    private static readonly DiscussSlashCommandSpec[] BuiltInSpecs =
    {
        new()
        {
            Command = "excelscurve",
            Title = "Export S-Curve Excel",
            Description = "Posts Weekly, Monthly, Trade S-Curves, Increment, Overdue & Next Monthly (.xlsx)",
            Category = "Export",
            UsageHint = "/excelscurve",
            RequiresGeneralProjectDiscussion = true,
            RequiresExportRole = true
        },
        new()
        {
            Command = "pdfprogress",
            Title = "Export Progress PDF",
            Description = "Posts combined Increment & Overdue report (.pdf) to General Discussion",
            Category = "Export",
            UsageHint = "/pdfprogress",
            RequiresGeneralProjectDiscussion = true,
            RequiresExportRole = true
        },
        new()
        {
            Command = "progress",
            Title = "Weekly Progress",
            Description =
                "Inspect Overall, Work Package, Outline Level & Historical weekly progress",
            Category = "Progress",
            UsageHint = "/progress [workpackages|outline|history|l1|l2|l3]",
            RequiresGeneralProjectDiscussion = false,
            RequiresExportRole = false
        },
        new()
        {
            Command = "today",
            Title = "Today Tasks & Daily Plan",
            Description = "Open Today Tasks & Daily Work Plan drawer (Morning/Evening PPC)",
            Category = "Progress",
            UsageHint = "/today [planned|overdue|today|evening|morning]",
            RequiresGeneralProjectDiscussion = false,
            RequiresExportRole = false
        },
        new()
        {
            Command = "plan",
            Title = "Daily Work Plan",
            Description = "Jump directly to Today's Planned tasks (Morning Plan / Evening Close-Out)",
            Category = "Progress",
            UsageHint = "/plan [morning|evening]",
            RequiresGeneralProjectDiscussion = false,
            RequiresExportRole = false
        },
        new()
        {
            Command = "updateprogress",
            Title = "Open Update Progress",
            Description = "Opens this project's weekly Update Progress grid in browser",
            Category = "Progress",
            UsageHint = "/updateprogress [this-week|overdue|2w|4w|approvals|all]",
            RequiresGeneralProjectDiscussion = false,
            RequiresExportRole = false
        }
    };

    /// <summary>
    /// Grants export permission when either the thread role or the workspace role, after trimming,
    /// is in the allowed set; null or blank roles never match. For example, role "Viewer" with
    /// workspace role " PM " returns true.
    /// </summary>
    public static bool CanUserRunExportCommands(string? role, string? username, string? workspaceRole = null)
    {
        var r = (role ?? string.Empty).Trim();
        if (r.Length > 0 && AllowedExportRoles.Contains(r))
            return true;
        var w = (workspaceRole ?? string.Empty).Trim();
        return w.Length > 0 && AllowedExportRoles.Contains(w);
    }

    /// <summary>
    /// Resolves permission from the role strings, then defers to the boolean overload.
    /// </summary>
    public static IReadOnlyList<DiscussSlashCommandSpec> FilterCommands(
        string? query,
        bool isGeneralProjectDiscussion,
        string? userRole,
        string? username,
        string? workspaceRole = null)
        => FilterCommands(query, isGeneralProjectDiscussion,
            CanUserRunExportCommands(userRole, username, workspaceRole));

    /// <summary>
    /// Returns nothing unless the thread is the general discussion and the user may export. Even
    /// then it lists only specs that need the export role, so progress, today, plan and
    /// updateprogress never appear here. The query loses surrounding whitespace and leading
    /// slashes, then matches as a case-insensitive substring of command, title or description, so
    /// "/pdf" finds pdfprogress.
    /// </summary>
    public static IReadOnlyList<DiscussSlashCommandSpec> FilterCommands(
        string? query,
        bool isGeneralProjectDiscussion,
        bool canRunExportCommands)
    {
        if (!isGeneralProjectDiscussion || !canRunExportCommands)
            return System.Array.Empty<DiscussSlashCommandSpec>();

        var cleanQ = (query ?? string.Empty).Trim().TrimStart('/');
        var eligible = BuiltInSpecs.Where(s => s.RequiresExportRole);
        if (string.IsNullOrEmpty(cleanQ))
            return eligible.ToList();

        return eligible
            .Where(s =>
                s.Command.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase) ||
                s.Title.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase) ||
                s.Description.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static IReadOnlyList<DiscussSlashCommandSpec> FilterCommandsForDialog(
        string? query,
        bool isProjectThread,
        bool isGeneralProjectDiscussion,
        string? userRole,
        string? username,
        string? workspaceRole = null)
        => FilterCommandsForDialog(query, isProjectThread, isGeneralProjectDiscussion,
            CanUserRunExportCommands(userRole, username, workspaceRole));

    /// <summary>
    /// In any project thread, a spec is hidden only when its own flags are unmet. Export specs need
    /// both the general discussion and export permission; the others need neither. For example, a
    /// non-general project thread with export rights still lists progress, today, plan and
    /// updateprogress but not the two exports. An empty query keeps every allowed spec.
    /// </summary>
    public static IReadOnlyList<DiscussSlashCommandSpec> FilterCommandsForDialog(
        string? query,
        bool isProjectThread,
        bool isGeneralProjectDiscussion,
        bool canRunExportCommands)
    {
        if (!isProjectThread)
            return System.Array.Empty<DiscussSlashCommandSpec>();

        var cleanQ = (query ?? string.Empty).Trim().TrimStart('/');
        return BuiltInSpecs
            .Where(s =>
                (!s.RequiresGeneralProjectDiscussion || isGeneralProjectDiscussion) &&
                (!s.RequiresExportRole || canRunExportCommands) &&
                (string.IsNullOrEmpty(cleanQ) ||
                 s.Command.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase) ||
                 s.Title.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase) ||
                 s.Description.Contains(cleanQ, System.StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Returns false with a null invocation for blank text, text without a leading slash, an empty
    /// command name or an unknown name. The name runs from after the slash to the first whitespace,
    /// is lower-cased and loses any @ suffix, so "/Progress@bot l2" yields progress with args "l2".
    /// </summary>
    public static bool TryParseCommand(string? rawText, out DiscussSlashCommandInvocation? invocation)
    {
        invocation = null;
        if (string.IsNullOrWhiteSpace(rawText))
            return false;

        var txt = rawText.Trim();
        if (!txt.StartsWith("/", System.StringComparison.Ordinal))
            return false;

        var spaceIdx = -1;
        // Starts at 1 to skip the slash. Whitespace at index 1 leaves an empty name, so "/ today"
        // fails.
        for (var i = 1; i < txt.Length; i++)
        {
            if (char.IsWhiteSpace(txt[i]))
            {
                spaceIdx = i;
                break;
            }
        }

        var token = (spaceIdx > 0 ? txt[1..spaceIdx] : txt[1..]).Trim().ToLowerInvariant();
        if (token.Length == 0)
            return false;

        // A name that starts with @ keeps it, because index 0 is not stripped, and so it matches
        // no spec.
        var atIdx = token.IndexOf('@');
        if (atIdx > 0)
            token = token[..atIdx];

        var spec = BuiltInSpecs.FirstOrDefault(s =>
            string.Equals(s.Command, token, System.StringComparison.OrdinalIgnoreCase));
        if (spec == null)
            return false;

        // The text was already trimmed, so any whitespace found is followed by more text; the args
        // are trimmed again to drop extra spaces.
        var rawArgs = spaceIdx > 0 && spaceIdx + 1 < txt.Length ? txt[(spaceIdx + 1)..].Trim() : string.Empty;
        invocation = new DiscussSlashCommandInvocation
        {
            Spec = spec,
            Command = spec.Command,
            RawArgs = rawArgs
        };
        return true;
    }
}
