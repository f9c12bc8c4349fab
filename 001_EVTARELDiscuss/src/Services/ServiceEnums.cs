/*
 * Result and state sets for app lock, auth failures, updates, sounds, sending, backdrops,
 * microphone, notifications, slash commands, lists and voice.
 */
namespace EVTAREL.Discuss.Services;

public enum AppLockHelloResult
{
    Verified,
    Canceled,
    Failed,
    Unavailable
}

/// <summary>
/// Internal, so only this assembly can see it.
/// </summary>
internal enum AuthFailureDisposition
{
    Transient,
    GlobalAuthRejected,
    ProjectAccessDenied
}

public enum DesktopUpdateState
{
    Idle,
    Checking,
    Downloading,
    ReadyToInstall,
    WaitingForMsProject,
    UpToDate,
    Error
}

public enum DiscussAcousticCue
{
    Send,
    Confirm,
    Export,
    Attention,
    Error
}

public enum DiscussSendShortcutMode
{
    Enter,
    CtrlEnter
}

public enum DwmBackdropKind
{
    None,
    Windows11MicaAlt,
    Windows11Mica,
    Windows10Acrylic,
    Windows10BlurBehind,
    Windows11Acrylic
}

public enum MicrophoneCheckStatus
{
    Available,
    NoHardware,
    PrivacyBlocked
}

/// <summary>
/// Numbering starts at 1, so Busy is 2 and App is 7; no member is 0, which means
/// default(QueryUserNotificationState) matches no named state.
/// </summary>
public enum QueryUserNotificationState
{
    NotPresent = 1,
    Busy,
    RunningD3dFullScreen,
    PresentationMode,
    AcceptsNotifications,
    QuietTime,
    App
}

/// <summary>
/// None is 0, so a key press the code does not classify reads as no action.
/// </summary>
public enum SendKeyAction
{
    None,
    Send,
    InsertNewLine
}

public enum SlashCommandRunPhase
{
    Processing,
    Succeeded,
    Failed
}

public enum SmartListActionKind
{
    None,
    ExitList,
    ContinueNumbered,
    ContinueBullet
}

public enum VoiceRecordingState
{
    Idle,
    Recording,
    PausedPreview,
    Finalizing
}
