/*
 * Suite licence check outcomes; None is zero, so each shared name sits one above its
 * TokenVerificationStatus value.
 */
namespace EVTAREL.Scheduler.Services
{
    public enum SuiteLicenseVerifyStatus
    {
        None,
        Valid,
        GracePeriod,
        ExpiredLease,
        ExpiredLicense,
        MachineMismatch,
        InvalidSignature,
        Corrupted
    }
}
