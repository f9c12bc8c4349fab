/*
 * The claims of a verified desktop licence token under their token names, as OfflineLicenseVerifier
 * hands them to LicenseService and the UI.
 */
using System;

namespace EVTAREL.Scheduler.Models
{
    public class LicensePayload
    {
        public int lic_id { get; set; }
        public string u { get; set; } = string.Empty;
        public string role { get; set; } = string.Empty;
        public string mid { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
        public string company_name { get; set; } = string.Empty;
        public long iat { get; set; }
        public long exp { get; set; }
        public long lease_exp { get; set; }
        public int grace_days { get; set; } = 14;

        /// <summary>Null when the token has no expiry.</summary>
        public DateTime? ExpirationDateUtc =>
            exp > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime : null;

        /// <summary>Days left until the lease end plus the grace days, never below 0.</summary>
        public double RemainingDays
        {
            get
            {
                if (lease_exp <= 0) return 0;
                var end = DateTimeOffset.FromUnixTimeSeconds(lease_exp).UtcDateTime.AddDays(grace_days > 0 ? grace_days : 14);
                var remaining = (end - DateTime.UtcNow).TotalDays;
                return remaining < 0 ? 0 : remaining;
            }
        }
    }

    public enum LicenseBootstrapStatus
    {
        Allowed,
        Blocked
    }
}
