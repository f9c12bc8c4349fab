/*
 * Holds init-only data objects for workspace lists, workspace switches, pending company
 * invitations and device sessions, plus computed properties that turn raw values into display
 * strings and WPF Visibility values for binding. WorkspaceVisibilityPolicy takes a
 * WorkspaceListResult and decides which rows to show, dropping the personal row only under the
 * rule in ShouldShowPersonalWorkspace. Each result type pairs a Success flag and ErrorMessage with
 * its payload, and its list properties start as empty lists.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Formatted strings are stored, not computed from the byte counts, so whoever builds this must
/// keep them consistent. PercentUsed is on a 0–100 scale, as the progress properties of
/// WorkspaceSlotItem assume.
/// </summary>
public sealed class WorkspaceStorageInfo
{
    public long UsedBytes { get; init; }
    public long MaxBytes { get; init; }
    public string UsedFormatted { get; init; } = "0 B";
    public string MaxFormatted { get; init; } = "0 B";
    public double PercentUsed { get; init; }
    public double AvailablePercent { get; init; }
}

/// <summary>Platform workspace row (personal vault or company).</summary>
public sealed class WorkspaceSlotItem
{
    public string Id { get; init; } = string.Empty;
    public string Type { get; init; } = "personal";
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public int? CompanyId { get; init; }
    public string PlanTier { get; init; } = "free";
    public WorkspaceStorageInfo Storage { get; init; } = new();
    public int ProjectCount { get; init; }
    public bool IsCurrent { get; init; }

    internal string Role { get; init; } = string.Empty;

    /// <summary>
    /// Either field alone marks a row as personal, ignoring case, so a row whose Type is "company"
    /// but whose Id is "personal" still counts as personal.
    /// </summary>
    public bool IsPersonal =>
        string.Equals(Type, "personal", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Id, "personal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A count of 0 gives "0 projects"; only exactly 1 uses the singular.
    /// </summary>
    public string ProjectCountLabel => ProjectCount == 1 ? "1 project" : $"{ProjectCount} projects";

    public string StorageSummaryLabel => $"{Storage.UsedFormatted} / {Storage.MaxFormatted}";

    public string ActionButtonLabel => IsCurrent ? "Active" : "Switch";

    public bool CanSwitch => !IsCurrent;

    /// <summary>
    /// Scales to 0..1 and clamps, so a PercentUsed of 130 gives 1 and -5 gives 0.
    /// </summary>
    public double StorageProgressRatio => Math.Clamp(Storage.PercentUsed / 100d, 0d, 1d);

    public double StorageProgressPercent => Math.Clamp(Storage.PercentUsed, 0d, 100d);

    /// <summary>
    /// The badge and the switch button are always opposite, so exactly one of them shows for any
    /// row.
    /// </summary>
    public Visibility ActiveBadgeVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SwitchButtonVisibility => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class WorkspaceListResult
{
    public bool Success { get; init; }
    public string ActiveWorkspaceId { get; init; } = string.Empty;
    public string ActiveWorkspaceType { get; init; } = "personal";
    public string ActiveWorkspaceName { get; init; } = string.Empty;
    public List<WorkspaceSlotItem> Workspaces { get; init; } = new();
    public int MaxCompaniesAllowed { get; init; } = 2;
    public int CurrentCompaniesCount { get; init; }
    public bool CanJoinMore { get; init; }
    public bool CanSwitchWorkspaces { get; init; }
    /// <summary>When false, hide personal workspace (multi-company user with no personal projects).</summary>
    public bool PersonalWorkspaceVisible { get; init; } = true;
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>Client-side visibility rules for workspace rows.</summary>
public static class WorkspaceVisibilityPolicy
{
    /// <summary>
    /// Hide personal vault only when the user has at least one company, zero personal projects,
    /// and the personal vault is not active.
    /// </summary>
    public static bool ShouldShowPersonalWorkspace(int companyCount, int personalProjectCount, bool isPersonalActive)
        => companyCount == 0 || personalProjectCount > 0 || isPersonalActive;

    /// <summary>
    /// A null result or an empty list gives an empty array. Otherwise the non-personal rows are
    /// counted first, because the hiding rule needs that count before any personal row can be
    /// judged.
    /// </summary>
    public static IReadOnlyList<WorkspaceSlotItem> FilterVisibleSlots(WorkspaceListResult? result)
    {
        if (result == null || result.Workspaces.Count == 0)
        {
            return Array.Empty<WorkspaceSlotItem>();
        }

        var companyCount = 0;
        foreach (var slot in result.Workspaces)
        {
            if (!slot.IsPersonal)
            {
                companyCount++;
            }
        }

        // With no company rows the rule always shows the personal row, so the same list instance
        // is returned uncopied; callers must not assume they got a separate list.
        if (companyCount == 0)
        {
            return result.Workspaces;
        }

        // Active state is taken from the result-level fields as well as the slot's own IsCurrent,
        // so either source keeps the personal row. Example: two companies, a personal row with
        // ProjectCount 0, IsCurrent false and ActiveWorkspaceType "company" is skipped; with
        // ProjectCount 3 it stays.
        var personalActive = string.Equals(result.ActiveWorkspaceType, "personal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(result.ActiveWorkspaceId, "personal", StringComparison.OrdinalIgnoreCase);

        // The new list keeps the original row order, and company rows are always kept.
        var visible = new List<WorkspaceSlotItem>(result.Workspaces.Count);
        foreach (var slot in result.Workspaces)
        {
            if (slot.IsPersonal)
            {
                var personalIsActive = slot.IsCurrent || personalActive;
                if (!ShouldShowPersonalWorkspace(companyCount, slot.ProjectCount, personalIsActive))
                {
                    continue;
                }
            }

            visible.Add(slot);
        }

        return visible;
    }
}

public sealed class WorkspaceSwitchResult
{
    public bool Success { get; init; }
    public string ActiveWorkspaceId { get; init; } = string.Empty;
    public string ActiveWorkspaceType { get; init; } = "personal";
    public string ActiveWorkspaceName { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
}

public sealed class PendingWorkspaceInviteItem
{
    public int Id { get; init; }
    public string CompanyName { get; init; } = string.Empty;
    public string CompanyPlan { get; init; } = "team";
    public string InviterUsername { get; init; } = string.Empty;
    public string InviterName { get; init; } = string.Empty;
    internal string TargetRole { get; init; } = string.Empty;
    internal string Discipline { get; init; } = string.Empty;
    public int AllocatedPcSeats { get; init; } = 1;
    public int CompanyId { get; init; }
    public string ExpiresAt { get; init; } = string.Empty;

    /// <summary>
    /// The inviter falls back from InviterName to InviterUsername to "Team Admin", blank or
    /// whitespace counting as missing. Example: no name, a username and 3 seats give "Invited by"
    /// that username, then " · 3 seats"; 0 seats gives "0 seats".
    /// </summary>
    public string SubtitleLabel
    {
        get
        {
            var by = string.IsNullOrWhiteSpace(InviterName)
                ? (string.IsNullOrWhiteSpace(InviterUsername) ? "Team Admin" : InviterUsername)
                : InviterName;
            var seats = AllocatedPcSeats == 1 ? "1 seat" : $"{AllocatedPcSeats} seats";
            return $"Invited by {by} · {seats}";
        }
    }

    /// <summary>
    /// Repeats the inviter fallback in SubtitleLabel, so a change to one must be made in both.
    /// </summary>
    public string DisplayInviter => string.IsNullOrWhiteSpace(InviterName)
        ? (string.IsNullOrWhiteSpace(InviterUsername) ? "Team Admin" : InviterUsername)
        : InviterName;
}

public sealed class PendingInvitesResult
{
    public bool Success { get; init; }
    public List<PendingWorkspaceInviteItem> Invites { get; init; } = new();
    public string ErrorMessage { get; init; } = string.Empty;
}

public sealed class ActiveDeviceSessionItem
{
    public string Id { get; init; } = string.Empty;
    public string Device { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public bool IsCurrent { get; init; }
    public string CreatedAt { get; init; } = string.Empty;
    public string LastActive { get; init; } = string.Empty;

    /// <summary>
    /// A blank Device falls back to the fixed client label. AppName is appended only when it is
    /// non-blank and not already contained in the device text, ignoring case: Device "Laptop" with
    /// AppName "Discuss" gives "Laptop · Discuss", while Device "Discuss Desktop" stays unchanged.
    /// </summary>
    public string DeviceTitle
    {
        get
        {
            var device = string.IsNullOrWhiteSpace(Device) ? "EVTAREL Client" : Device.Trim();
            var app = AppName?.Trim() ?? string.Empty;
            if (app.Length > 0 && !device.Contains(app, StringComparison.OrdinalIgnoreCase))
            {
                return $"{device} · {app}";
            }

            return device;
        }
    }

    /// <summary>
    /// Joins Platform, Location and Ip in that order, trimmed, skipping blank ones; when all three
    /// are blank the text is "Active session".
    /// </summary>
    public string MetaSubtitle
    {
        get
        {
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(Platform))
            {
                parts.Add(Platform.Trim());
            }

            if (!string.IsNullOrWhiteSpace(Location))
            {
                parts.Add(Location.Trim());
            }

            if (!string.IsNullOrWhiteSpace(Ip))
            {
                parts.Add(Ip.Trim());
            }

            return parts.Count > 0 ? string.Join(" · ", parts) : "Active session";
        }
    }

    public Visibility CurrentBadgeVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The terminate button is hidden for the current session, so the list never offers to end the
    /// session this client is using.
    /// </summary>
    public Visibility TerminateButtonVisibility => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class ActiveDeviceSessionsResult
{
    public bool Success { get; init; }
    /// <summary>
    /// This id is kept separately from each item's IsCurrent flag, and nothing in these models
    /// makes the two agree.
    /// </summary>
    public string CurrentSessionId { get; init; } = string.Empty;
    public int ActiveCount { get; init; }
    public List<ActiveDeviceSessionItem> Sessions { get; init; } = new();
    public string ErrorMessage { get; init; } = string.Empty;
}
