/*
 * Carries a status, message and claims, and only Valid and GracePeriod count as authorized.
 */
using System.Security.Cryptography;

namespace EVTAREL.Scheduler.Services;

public sealed class SuiteLicenseVerifyResult
{
    public SuiteLicenseVerifyStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    public SuiteLicenseClaims? Claims { get; set; }

    public bool IsAuthorized => Status == SuiteLicenseVerifyStatus.Valid || Status == SuiteLicenseVerifyStatus.GracePeriod;
}
