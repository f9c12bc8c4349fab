/*
 * Carries the outcome of a sign-in relay: tokens, user and plan details, chat translation rights,
 * and desktop seat state with company and device data, or an error message.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class OAuthRelayResult
    {
        public bool Success { get; set; }
        public bool IsSuitePayload { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string LicenseToken { get; set; }
        public string Username { get; set; }
        public int UserId { get; set; }
        public string Role { get; set; }
        public string PlanTier { get; set; }
        public bool ChatTranslationAllowed { get; set; }
        public string ChatTranslationTier { get; set; }
        public string DesktopSeatStatus { get; set; }
        public string DesktopSeatErrorCode { get; set; }
        public string DesktopSeatMessage { get; set; }
        public string CompanyName { get; set; }
        public string SeatDisplay { get; set; }
        public int MaxDevices { get; set; }
        public List<Dictionary<string, object>> ActiveDevices { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// True only when there is a non-blank licence token and the seat status is blank or
        /// matches the value below, ignoring case; without a token it is never true.
        /// </summary>
        public bool HasActiveDesktopSeat => !string.IsNullOrWhiteSpace(LicenseToken)
            && (string.IsNullOrWhiteSpace(DesktopSeatStatus) || string.Equals(DesktopSeatStatus, zl.aox.IB(), StringComparison.OrdinalIgnoreCase));
    }
}
