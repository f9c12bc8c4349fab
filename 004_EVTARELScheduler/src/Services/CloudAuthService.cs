/*
 * Data holders with settable properties whose only logic is HasActiveDesktopSeat, which derives
 * whether a sign-in result carries a usable desktop seat. Expiry times such as LeaseExpiresAt are
 * kept as strings and device lists as untyped dictionaries, so parsing happens wherever they are
 * read.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Scheduler.Models;
using ChatRes = EVTAREL.Scheduler.Resources.Strings;

namespace EVTAREL.Scheduler.Services
{
    #region Result Classes

    public class ActivateResult
    {
        public bool Success { get; set; }
        public string LicenseToken { get; set; }
        public string Username { get; set; }
        public string Role { get; set; }
        public string LicenseType { get; set; }
        public string LeaseExpiresAt { get; set; }
        public int MaxDevices { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
        public string CompanyName { get; set; }
        public string SeatDisplay { get; set; }
        public bool IsTeamMember { get; set; }
        /// <summary>
        /// Each device is an untyped name-to-value map, so readers must cast the values themselves.
        /// </summary>
        public List<Dictionary<string, object>> ActiveDevices { get; set; }
    }

    public class HeartbeatResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Revocation and authorisation failure have their own flags next to Success, so a caller
        /// checks them separately.
        /// </summary>
        public bool IsRevoked { get; set; }
        public bool IsUnauthorized { get; set; }
        public string RenewedToken { get; set; }
        public string LeaseExpiresAt { get; set; }
        public string Message { get; set; }
    }

    public class DeactivateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class SuiteAuthResult
    {
        public bool Success { get; set; }
        public bool IsUnauthorized { get; set; }
        public bool IsRevoked { get; set; }
        public bool UsedLegacyFallback { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Username { get; set; }
        public int UserId { get; set; }
        public string Role { get; set; }
        public string PlanTier { get; set; }
        public bool ChatTranslationAllowed { get; set; }
        public string ChatTranslationTier { get; set; }
        public string DesktopLicenseToken { get; set; }
        public string DesktopSeatStatus { get; set; }
        public string DesktopSeatErrorCode { get; set; }
        public string DesktopSeatMessage { get; set; }
        public string LicenseType { get; set; }
        public string LeaseExpiresAt { get; set; }
        public int MaxDevices { get; set; }
        public string CompanyName { get; set; }
        public string SeatDisplay { get; set; }
        public bool IsTeamMember { get; set; }
        public List<Dictionary<string, object>> ActiveDevices { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }

        /// <summary>
        /// True only when DesktopSeatStatus equals ChatRes.Json_Active, ignoring case, and
        /// DesktopLicenseToken is non-blank. A null status gives false, and so does an active
        /// status with an empty token.
        /// </summary>
        public bool HasActiveDesktopSeat =>
            string.Equals(DesktopSeatStatus, ChatRes.Json_Active, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(DesktopLicenseToken);
    }
    #endregion
}
