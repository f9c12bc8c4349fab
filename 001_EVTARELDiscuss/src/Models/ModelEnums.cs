/*
 * Model-level choices for attachments, translation pauses, filters, search, delivery, payloads,
 * markup tools, reminders and task health. None sets explicit values, so each member is numbered
 * from 0 in listed order and default(T) is always the first member. Where that member is None, All
 * or Unknown, an unset field therefore reads as "nothing" or "no filter".
 */
namespace EVTAREL.Discuss.Models;

/// <summary>
/// An unset state reads as NotDownloaded.
/// </summary>
public enum AttachmentDownloadState
{
    NotDownloaded,
    Downloading,
    Downloaded,
    Failed
}

public enum AutoTranslatePauseReason
{
    None,
    RateLimited,
    OfflineOrError
}

public enum ChatInfoSharedTab
{
    Media,
    Files,
    Drawings,
    Voice,
    Links,
    Members
}

public enum CommandPaletteItemKind
{
    Action,
    SavedMessages,
    Dialog,
    Person,
    Project,
    Task,
    Bookmark,
    Message
}

public enum DailyPlanReportPhase
{
    Morning,
    Evening
}

public enum DialogFilterKind
{
    All,
    Projects,
    Tasks,
    Direct,
    Unread
}

public enum DiscussDragMimeState
{
    None,
    PhotoFiles,
    VideoFiles,
    Files,
    PlainText
}

public enum DiscussDropTargetZone
{
    None,
    QuickCompressed,
    UncompressedFile,
    SingleZone
}

/// <summary>
/// Success is 0, so an unset status reads as success.
/// </summary>
public enum DiscussPinApiStatus
{
    Success,
    LimitReached,
    UnsupportedOrOffline,
    Error
}

public enum DiscussTodoFilterTab
{
    All,
    Overdue,
    OnTrack,
    Urgent,
    Completed
}

public enum DiscussTodoSortMode
{
    Recent,
    TitleAsc
}

public enum GlobalSearchResultItemKind
{
    SectionHeader,
    Dialog,
    Person,
    Message
}

public enum GlobalSearchTabKind
{
    Chats,
    Messages,
    Media,
    Links,
    Files,
    Voice,
    Drawings
}

/// <summary>
/// Sending is 0, so a freshly created state reads as Sending.
/// </summary>
public enum MessageDeliveryState
{
    Sending,
    Sent,
    Failed
}

/// <summary>
/// None is 0, so a message without a set payload kind reads as having no payload.
/// </summary>
public enum MessagePayloadKind
{
    None,
    VisualMedia,
    Voice,
    File,
    FieldProgressCard,
    Call,
    ProgressBatchCard
}

public enum PhotoMarkupTool
{
    Arrow,
    Rectangle,
    Ellipse,
    Pen,
    Text,
    Blur,
    Stamp,
    Crop
}

/// <summary>
/// Custom comes last, after the fixed presets.
/// </summary>
public enum ReminderPreset
{
    In30Minutes,
    In2Hours,
    Tomorrow8Am,
    BeforeWeeklyCutoff,
    Custom
}

public enum ScheduleTaskAvatarKind
{
    Unknown,
    MainSummary,
    SubSummary,
    Leaf
}

public enum ScheduleTaskFilterKind
{
    All,
    Summary,
    Leaf,
    Critical,
    Delayed,
    InProgress
}

public enum ThreadMessageFilterKind
{
    All,
    Text,
    Files,
    Voice,
    Media,
    Links,
    Drawings
}

public enum TodayTaskFilterKind
{
    All,
    Overdue,
    Today,
    InProgress,
    Done,
    Planned
}

/// <summary>
/// Only two timings exist; no member means done or future.
/// </summary>
public enum TodayTaskTimingKind
{
    Overdue,
    HappeningToday
}

public enum WeeklyProgressViewMode
{
    WorkPackages,
    OutlineLevels,
    History
}
