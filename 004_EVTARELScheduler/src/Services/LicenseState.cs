/*
 * Licence and trial states, plus the outcomes of checking a licence token.
 */
namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// DeveloperPermanent is zero and therefore the default.
    /// </summary>
    public enum LicenseState
    {
        DeveloperPermanent,
        ActiveServerLicense,
        GracePeriodServerLicense,
        ExpiredServerLicense,
        SignedInNoDesktopSeat,
        SignedOut,
        ValidTrial,
        ExpiredTrial,
        ClockRollbackTampered,
        HardDeadlinePassed,

        // The names LicenseService and LicenseInfo use for the same states.
        Developer = DeveloperPermanent,
        ValidServerLicense = ActiveServerLicense,
        ValidGracePeriod = GracePeriodServerLicense
    }

    /// <summary>
    /// Valid is zero and therefore the default.
    /// </summary>
    public enum TokenVerificationStatus
    {
        Valid,
        GracePeriod,
        ExpiredLease,
        ExpiredLicense,
        MachineMismatch,
        InvalidSignature,
        Corrupted
    }
}
