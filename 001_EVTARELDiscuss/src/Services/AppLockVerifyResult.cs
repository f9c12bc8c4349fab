/*
 * Defines an immutable result for a single unlock attempt.
 */
namespace EVTAREL.Discuss.Services;

/// <summary>
/// As a record, results with equal fields compare equal.
/// </summary>
public sealed record AppLockVerifyResult(
    bool Succeeded,
    string? ErrorMessage,
    int RetryAfterSeconds,
    int FailedAttempts);
