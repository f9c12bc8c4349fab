/*
 * Lists the outcomes of a licence check. The explicit numbers keep each value fixed, and None,
 * which is zero, is the default value.
 */
namespace EVTAREL.Scheduler.Services;

/// <summary>
/// Outcome of verifying a suite license.
/// </summary>
public enum SuiteLicenseVerifyStatus
{
    None = 0,
    Valid = 1,
    GracePeriod = 2,
    ExpiredLease = 3,
    ExpiredLicense = 4,
    MachineMismatch = 5,
    InvalidSignature = 6,
    Corrupted = 7,
}
