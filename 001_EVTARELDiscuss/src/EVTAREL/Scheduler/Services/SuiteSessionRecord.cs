/*
 * Holds one signed-in session: server, user, plan tiers, tokens, desktop seat state and active
 * workspace. The bearer token prefers the access token and falls back to the desktop license
 * token. A content signature hashes the fields that identify the session into a hex digest in
 * which the tokens appear only as their own hashes.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace EVTAREL.Scheduler.Services;

public sealed class SuiteSessionRecord
{
    public int Version { get; set; } = 2;
    public long Generation { get; set; }
    public bool SignedIn { get; set; }
    public string ServerUrl { get; set; } = "https://planning-suite.example";
    public string Source { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string PlanTier { get; set; } = "free";
    public string ChatTranslationTier { get; set; } = "free";
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string DesktopLicenseToken { get; set; } = string.Empty;
    public string DesktopSeatStatus { get; set; } = string.Empty;
    public string DesktopSeatErrorCode { get; set; } = string.Empty;
    public string DesktopSeatMessage { get; set; } = string.Empty;
    public string DesktopCompanyName { get; set; } = string.Empty;
    public string DesktopSeatDisplay { get; set; } = string.Empty;
    public string SoftReauthReason { get; set; } = string.Empty;
    public string ActiveWorkspaceId { get; set; } = string.Empty;
    public string ActiveWorkspaceName { get; set; } = string.Empty;
    public string ActiveWorkspaceOwnerUsername { get; set; } = string.Empty;
    public long UpdatedUtcMs { get; set; }
    public int UserId { get; set; }
    public bool ChatTranslationAllowed { get; set; }
    public int DesktopMaxDevices { get; set; }
    public bool SoftReauthRequired { get; set; }

    /// <summary>
    /// An access token that is empty or only whitespace counts as absent, so the desktop license
    /// token is used instead.
    /// </summary>
    public string EffectiveBearerToken =>
        !string.IsNullOrWhiteSpace(AccessToken)
            ? AccessToken
            : DesktopLicenseToken;

    public bool HasAnyToken =>
        !string.IsNullOrWhiteSpace(EffectiveBearerToken);

    public bool HasDesktopLicenseToken =>
        !string.IsNullOrWhiteSpace(DesktopLicenseToken);

    /// <summary>
    /// Only the sign-in flag, username, server URL, reauth flag, seat status and the two token
    /// hashes go into the digest. Text fields are trimmed and lowercased first, so a change in
    /// letter case, refresh token, tiers or workspace leaves the signature unchanged.
    /// </summary>
    public string ComputeContentSignature()
    {
        return SuiteSessionVault.ComputeSha256Hex(string.Join("|", new[]
        {
            SignedIn ? "1" : "0",
            (Username ?? string.Empty).Trim().ToLowerInvariant(),
            (ServerUrl ?? string.Empty).Trim().ToLowerInvariant(),
            SoftReauthRequired ? "1" : "0",
            (DesktopSeatStatus ?? string.Empty).Trim().ToLowerInvariant(),
            SuiteSessionVault.ComputeSha256Hex(AccessToken),
            SuiteSessionVault.ComputeSha256Hex(DesktopLicenseToken)
        }));
    }
}
