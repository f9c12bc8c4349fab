/*
 * DiscussSession members that the other partial files call and no file held: the role and file
 * sets of the permission checks, the pin result, and (below) the navigation and project-scope core.
 */
using System.Collections.Concurrent;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>Roles that may run schedule-manager actions (deletes for all, clear history).</summary>
    private static readonly HashSet<string> ScheduleManagerRoles =
        new(StringComparer.OrdinalIgnoreCase) { "admin", "owner", "pm", "project manager", "project_manager", "planner" };

    /// <summary>Roles that may link a discussion message to a drawing.</summary>
    private static readonly HashSet<string> DiscussionDrawingLinkRoles =
        new(StringComparer.OrdinalIgnoreCase) { "admin", "owner", "pm", "project manager", "project_manager", "planner" };

    /// <summary>Drawing file extensions (with the dot) that open as drawings rather than plain files.</summary>
    private static readonly HashSet<string> CadDrawingExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".dwg", ".dxf", ".dwf", ".dwfx" };

    /// <summary>Outcome of a pin request: the status, the pins now in the thread, and the pin it replaced.</summary>
    public sealed record DiscussPinActionResult(DiscussPinActionStatus Status, int PinnedCount, DiscussMessageItem? Replaced = null, string? ErrorMessage = null);

    /// <summary>Quiet time before a typed draft is sent to the server, and before a cleared draft is.</summary>
    private const int RemoteDraftSyncDebounceMs = 1500;
    private const int RemoteDraftSyncClearDelayMs = 400;

    /// <summary>Unix milliseconds as local time.</summary>
    private static DateTime ToLocalDateTime(long unixMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, unixMs)).LocalDateTime;

    /// <summary>True when every space-separated word of the query occurs in the text (case-insensitive); a blank query matches all.</summary>
    internal static bool MatchesCommandPaletteText(string? text, string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var word in query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
        }
        return true;
    }

    /// <summary>The last path segment of a project key ("Site/Tower.xml" gives "Tower.xml").</summary>
    private static string Leaf(string? key)
    {
        var clean = (key ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        var slash = clean.LastIndexOf('/');
        return slash >= 0 ? clean.Substring(slash + 1).Trim() : clean;
    }

    /// <summary>A project key with slashes unified and trimmed; null for a blank key.</summary>
    private static string? NormalizeProjectScope(string? key)
    {
        var clean = (key ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        return clean.Length == 0 ? null : clean;
    }

    private static bool IsGeneralDialog(DiscussDialogItem? dialog) => dialog != null && dialog.IsGeneralThread;

    /// <summary>The dialog sits in the project named by <paramref name="projectFile"/> (any equivalent key).</summary>
    private static bool DoesDialogMatchProjectKeys(DiscussDialogItem? dialog, string? projectFile)
        => dialog != null && AreProjectKeysEquivalent(dialog.ProjectFile, projectFile);

    /// <summary>An own, sent message that a peer (not the current user) has not yet been shown to have read.</summary>
    private bool IsPeerOutgoingReadTarget(DiscussMessageItem? msg, string? readBy)
    {
        if (msg == null || msg.IsDeleted || msg.Id <= 0 || !msg.IsOwnMessage || msg.IsOutgoingRead) return false;
        var reader = (readBy ?? string.Empty).Trim().TrimStart('@');
        return reader.Length > 0 && !string.Equals(reader, (_auth.Username ?? string.Empty).Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Keeps the member list of one project for its @-pickers. Caller holds <c>_collectionsSync</c>.</summary>
    private void CacheProjectMembersLocked(string? scope, IEnumerable<DiscussTeamMember>? members)
    {
        var key = NormalizeProjectScope(scope);
        if (key == null || members == null) return;
        _projectMembersByKey[key] = members.Where(m => m != null).ToList();
    }

    /// <summary>The cached member list of a project, or an empty list.</summary>
    private IReadOnlyList<DiscussTeamMember> GetCachedProjectMembers(string? scope)
    {
        var key = NormalizeProjectScope(scope);
        if (key == null) return Array.Empty<DiscussTeamMember>();
        lock (_collectionsSync)
            return _projectMembersByKey.TryGetValue(key, out var list) ? list.ToList() : Array.Empty<DiscussTeamMember>();
    }
}
