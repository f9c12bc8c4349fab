/*
 * Immutable app-lock options where only Enabled and PasscodeBlob must be given; the rest have
 * defaults.
 */
namespace EVTAREL.Discuss.Services;

public sealed record DiscussAppLockPreferences(
    bool Enabled,
    string PasscodeBlob,
    bool UseWindowsHello = true,
    int AutoLockMinutes = 15,
    bool LockOnWorkstationLock = true,
    bool HideNotificationPreview = true,
    bool BlockScreenCapture = false);
