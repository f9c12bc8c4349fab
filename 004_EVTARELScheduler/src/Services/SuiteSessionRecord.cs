/*
 * Holds the session record shared by the suite's apps: identity, plan, seat and workspace fields,
 * plus the access, refresh and desktop licence tokens. Its helpers pick a bearer token and compute
 * a signature over the main session fields.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Shared owner session shape used by Discuss and EVTAREL Scheduler.
    /// </summary>
    public sealed class SuiteSessionRecord
    {
        public int Version { get; set; } = 2;
        public long Generation { get; set; }
        public string ServerUrl { get; set; } = EvtarelHostedUrl.Canonical;
        public bool SignedIn { get; set; }
        public string Source { get; set; } = string.Empty;
        public long UpdatedUtcMs { get; set; }

        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string PlanTier { get; set; } = "basic";
        public string ChatTranslationTier { get; set; } = "basic";
        public bool ChatTranslationAllowed { get; set; }
        public int DesktopMaxDevices { get; set; }
        /// <summary>
        /// IsExplicitlySignedOut treats a signed-out record with this flag set as a deliberate
        /// sign-out.
        /// </summary>
        public bool SoftReauthRequired { get; set; }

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

        /// <summary>
        /// Prefers the access token and falls back to the desktop licence token when the access
        /// token is blank; HasAnyToken is true when either one is non-blank.
        /// </summary>
        public string EffectiveBearerToken =>
            string.IsNullOrWhiteSpace(AccessToken) ? DesktopLicenseToken : AccessToken;
        public bool HasAnyToken => !string.IsNullOrWhiteSpace(EffectiveBearerToken);

        public bool HasDesktopLicenseToken => !string.IsNullOrWhiteSpace(DesktopLicenseToken);

        /// <summary>
        /// Joins the signed-in flag, username, server URL, reauth flag and seat status, each
        /// trimmed and lower-cased, with SHA-256 hex of the access and licence tokens, one per
        /// line, and hashes the result. The raw tokens are therefore never part of the joined text,
        /// and changes to role, refresh token or workspace fields leave the signature unchanged.
        /// </summary>
        public string ComputeContentSignature()
        {
            return SuiteSessionVault.ComputeSha256Hex(string.Join("\n",
                SignedIn ? "1" : "0",
                (Username ?? string.Empty).Trim().ToLowerInvariant(),
                (ServerUrl ?? string.Empty).Trim().ToLowerInvariant(),
                SoftReauthRequired ? "1" : "0",
                (DesktopSeatStatus ?? string.Empty).Trim().ToLowerInvariant(),
                SuiteSessionVault.ComputeSha256Hex(AccessToken),
                SuiteSessionVault.ComputeSha256Hex(DesktopLicenseToken)));
        }
    }
}
