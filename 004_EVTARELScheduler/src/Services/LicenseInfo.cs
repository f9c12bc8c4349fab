/*
 * Holds a snapshot of licence status; the validity and server flags are computed from State, while
 * the sign-in, seat, expiry and display fields are set by callers.
 */
namespace EVTAREL.Scheduler.Services
{
    public class LicenseInfo
    {
        public LicenseState State { get; set; }

        /// <summary>
        /// Computed from State on every read, so it follows any change to State at once; any state
        /// other than these four reads as not valid.
        /// </summary>
        public bool IsValid =>
            State == LicenseState.Developer ||
            State == LicenseState.ActiveServerLicense ||
            State == LicenseState.GracePeriodServerLicense ||
            State == LicenseState.ValidTrial;

        /// <summary>
        /// Only the two server states count here, so a ValidTrial licence is valid but not server
        /// licensed.
        /// </summary>
        public bool IsServerLicensed =>
            State == LicenseState.ActiveServerLicense ||
            State == LicenseState.GracePeriodServerLicense;

        public bool IsDeveloper => State == LicenseState.DeveloperPermanent;

        public bool IsSignedIn { get; set; }
        public string SignedInUsername { get; set; }
        public string SignedInRole { get; set; }
        public string PlanTier { get; set; }
        public string DesktopSeatStatus { get; set; }
        public string DesktopSeatErrorCode { get; set; }
        public string DesktopSeatMessage { get; set; }

        public double DaysRemaining { get; set; }
        /// <summary>
        /// Null means no expiry date is set; nothing here keeps it consistent with DaysRemaining.
        /// </summary>
        public System.DateTime? ExpirationDate { get; set; }

        public string DisplayStatus { get; set; }
        public string Message { get; set; }

        public EVTAREL.Scheduler.Models.LicensePayload Payload { get; set; }

        public string ServerUrl { get; set; }
    }
}
