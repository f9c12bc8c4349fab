/*
 * Holds decoded license claims whose times are Unix seconds, and turns them into UTC dates, a
 * grace-period end and a count of remaining days that runs until the grace period ends rather than
 * the lease.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EVTAREL.Scheduler.Services;

public sealed class SuiteLicenseClaims
{
    public int LicId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public long IssuedAtUnix { get; set; }
    public long ExpiresAtUnix { get; set; }
    public long LeaseExpiresAtUnix { get; set; }
    public string LicenseType { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public int GraceDays { get; set; } = 14;

    public DateTime? ExpirationDateUtc =>
        ExpiresAtUnix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnix).UtcDateTime
            : (DateTime?)null;

    public DateTime LeaseExpirationDateUtc =>
        LeaseExpiresAtUnix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(LeaseExpiresAtUnix).UtcDateTime
            : DateTime.MinValue;

    /// <summary>
    /// Grace starts at the lease expiry, and a GraceDays of zero or less falls back to 14. For
    /// example, a lease ending on day 0 with GraceDays 0 gives a grace end on day 14.
    /// </summary>
    public DateTime GracePeriodEndDateUtc => LeaseExpiresAtUnix > 0
        ? LeaseExpirationDateUtc.AddDays(GraceDays > 0 ? GraceDays : 14)
        : DateTime.MinValue;

    public double RemainingDays
    {
        get
        {
            if (LeaseExpiresAtUnix <= 0) return 0;
            var gracePeriodEnd = GracePeriodEndDateUtc;
            // Once the grace end has passed, the result is 0 and never negative.
            if (DateTime.UtcNow > gracePeriodEnd) return 0;
            return Math.Max(0, (gracePeriodEnd - DateTime.UtcNow).TotalDays);
        }
    }
}
