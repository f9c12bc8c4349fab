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
    public sealed record DiscussPinActionResult(DiscussPinActionStatus Status, int PinnedCount, DiscussMessageItem? Replaced = null, string? Error = null);
}
