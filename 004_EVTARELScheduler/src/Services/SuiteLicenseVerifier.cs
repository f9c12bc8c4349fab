/*
 * Describes the claims carried by a suite licence and the outcome of verifying one. The claims
 * class turns Unix-second timestamps into UTC dates and counts the remaining days up to the end of
 * the grace period that follows the lease expiry.
 */
using System;

namespace EVTAREL.Scheduler.Services
{
    public enum SuiteLicenseVerifyStatus
    {
        Valid,
        GracePeriod,
        Revoked,
        MachineMismatch,
        Expired,
        InvalidSignature,
        MalformedPayload,
        NoToken,
    }

    public sealed class SuiteLicenseClaims
    {
        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string LicenseType { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public int LicId { get; set; }
        public long IssuedAtUnix { get; set; }
        public long ExpiresAtUnix { get; set; }
        public long LeaseExpiresAtUnix { get; set; }
        public int GraceDays { get; set; } = 14;

        /// <summary>
        /// Null when no expiry is set, meaning zero or negative seconds.
        /// </summary>
        public DateTime? ExpirationDateUtc =>
            ExpiresAtUnix > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnix).UtcDateTime : null;

        public DateTime LeaseExpirationDateUtc =>
            LeaseExpiresAtUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(LeaseExpiresAtUnix).UtcDateTime : DateTime.MinValue;

        /// <summary>
        /// Lease end plus GraceDays, with 14 used when GraceDays is zero or negative; MinValue when
        /// no lease end is set.
        /// </summary>
        public DateTime GracePeriodEndDateUtc =>
            LeaseExpiresAtUnix > 0
                ? LeaseExpirationDateUtc.AddDays(GraceDays > 0 ? GraceDays : 14)
                : DateTime.MinValue;

        /// <summary>
        /// Days from now until the grace end, never below 0; for example, a lease ending now with
        /// 14 grace days gives about 14.
        /// </summary>
        public double RemainingDays
        {
            get
            {
                if (LeaseExpiresAtUnix <= 0) return 0;
                var remaining = GracePeriodEndDateUtc - DateTime.UtcNow;
                return remaining.TotalDays < 0 ? 0 : remaining.TotalDays;
            }
        }
    }

    public sealed class SuiteLicenseVerifyResult
    {
        public SuiteLicenseVerifyStatus Status { get; set; }
        /// <summary>
        /// Valid and GracePeriod both count as authorized; every other status does not.
        /// </summary>
        public bool IsAuthorized => Status == SuiteLicenseVerifyStatus.Valid || Status == SuiteLicenseVerifyStatus.GracePeriod;
        public SuiteLicenseClaims Claims { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
