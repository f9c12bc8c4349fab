/*
 * Defines immutable event payloads for real-time notifications about messages, deletions, reads,
 * reactions, history clearing, presence, thread activity, calls, reminders, mutes, drafts, to-dos,
 * checklists, daily plans, progress cards, voice listening and drawing links. Every property is
 * init-only, so a payload is filled in once when it is built and afterwards only read by handlers.
 * Strings default to empty, collections to new empty instances and nested model objects to new
 * instances, so handlers can read any property without a null check. Only the properties declared
 * nullable may be null.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Carries one message together with the thread and task identifiers it belongs to. Message
/// defaults to a new empty item, so an unset payload still has a readable message object.
/// </summary>
public sealed class RealtimeMessageEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public DiscussMessageItem Message { get; init; } = new();
}

/// <summary>
/// Has both a single ThreadId and a ThreadIds list, so one event can name several threads.
/// MessageIds defaults to empty, and DeletedAtMs is a millisecond value that stays 0 when unset.
/// </summary>
public sealed class RealtimeMessagesDeletedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new();
    public List<long> MessageIds { get; init; } = new();
    public bool DeleteForAll { get; init; }
    public long DeletedAtMs { get; init; }
    public string DeletedBy { get; init; } = string.Empty;
}

/// <summary>
/// ReadBy is the reader's name, and ThreadIds lets one event cover several threads alongside the
/// single ThreadId.
/// </summary>
public sealed class RealtimeThreadReadEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new();
    public string ReadBy { get; init; } = string.Empty;
}

/// <summary>
/// Reactions uses ordinal key comparison, so keys that differ only in case are distinct; each key
/// maps to a list of strings.
/// </summary>
public sealed class RealtimeMessageReactionEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public string ActorUsername { get; init; } = string.Empty;
    public string MessageSenderUsername { get; init; } = string.Empty;
    public Dictionary<string, List<string>> Reactions { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// ForEveryone and DeleteChat are independent flags that default to false; ClearedAtMs stays 0 when
/// not supplied.
/// </summary>
public sealed class RealtimeHistoryClearedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new();
    public bool ForEveryone { get; init; }
    public bool DeleteChat { get; init; }
    public long ClearedAtMs { get; init; }
}

/// <summary>
/// Identifies a user by both a numeric id and a username. The last-seen time is carried both as
/// milliseconds and as an ISO string, and each has its own default.
/// </summary>
public sealed class RealtimePresenceEventArgs : EventArgs
{
    public int UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public bool Online { get; init; }
    public long ExpiresAtMs { get; init; }
    public long LastSeenAtMs { get; init; }
    public string LastSeenAtIso { get; init; } = string.Empty;
}

/// <summary>
/// Activity is a free-form string that defaults to empty.
/// </summary>
public sealed class RealtimeThreadActivityEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string SenderUsername { get; init; } = string.Empty;
    public string SenderDisplayName { get; init; } = string.Empty;
    public string Activity { get; init; } = string.Empty;
}

/// <summary>
/// Type is a plain string rather than an enum, so handlers compare strings. Participants defaults
/// to an empty list.
/// </summary>
public sealed class RealtimeCallEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string CallerUsername { get; init; } = string.Empty;
    public string CalleeUsername { get; init; } = string.Empty;
    public string FromUsername { get; init; } = string.Empty;
    public string HostUsername { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public bool IsVideo { get; init; }
    public bool IsGroupCall { get; init; }
    public string Reason { get; init; } = string.Empty;
    public List<string> Participants { get; init; } = new();
}

/// <summary>
/// Reminder defaults to a new instance, and IsDue defaults to false.
/// </summary>
public sealed class RealtimeReminderEventArgs : EventArgs
{
    public DiscussMessageReminder Reminder { get; init; } = new();
    public string ClientId { get; init; } = string.Empty;
    public bool IsDue { get; init; }
}

/// <summary>
/// MutedUntilMs is nullable, so null stays distinct from 0. ThreadIds lets one event cover several
/// threads.
/// </summary>
public sealed class RealtimeThreadMuteEventArgs : EventArgs
{
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new();
    public bool IsMuted { get; init; }
    public long? MutedUntilMs { get; init; }
    public string ClientId { get; init; } = string.Empty;
}

/// <summary>
/// ReplyToId is nullable, so a draft without a reply target carries null rather than 0.
/// </summary>
public sealed class RealtimeDraftSyncEventArgs : EventArgs
{
    public string ThreadId { get; init; } = string.Empty;
    public string ThreadKey { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string DraftText { get; init; } = string.Empty;
    public long? ReplyToId { get; init; }
    public string ReplyToSender { get; init; } = string.Empty;
    public string ReplyToContent { get; init; } = string.Empty;
    public long UpdatedAtMs { get; init; }
    public string ClientId { get; init; } = string.Empty;
}

public sealed class RealtimeTodoSyncEventArgs : EventArgs
{
    public string Action { get; init; } = string.Empty;
    public int? TodoId { get; init; }
    public DiscussTodoItem? Todo { get; init; }
    public int SyncedCount { get; init; }
    public long UpdatedAtMs { get; init; }
    public string ClientId { get; init; } = string.Empty;
}

/// <summary>
/// ChecklistId is a non-nullable int, so an unset value reads as 0.
/// </summary>
public sealed class RealtimeChecklistSyncEventArgs : EventArgs
{
    public string Action { get; init; } = string.Empty;
    public int ChecklistId { get; init; }
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskWbs { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
}

/// <summary>
/// Phase is the only string property here with a non-empty default, "morning". PlanDate is kept as
/// a string.
/// </summary>
public sealed class RealtimeDailyPlanSyncEventArgs : EventArgs
{
    public string ProjectFile { get; init; } = string.Empty;
    public string ProjectScopeKey { get; init; } = string.Empty;
    public string PlanDate { get; init; } = string.Empty;
    public string Phase { get; init; } = "morning";
    public string Action { get; init; } = string.Empty;
    public string UpdatedBy { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
}

/// <summary>
/// Card defaults to a new instance. MessageId is a long and SubmissionId is an int.
/// </summary>
public sealed class RealtimeProgressCardUpdatedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int SubmissionId { get; init; }
    public string ProjectFile { get; init; } = string.Empty;
    public string ActorUsername { get; init; } = string.Empty;
    public FieldProgressCardInfo Card { get; init; } = new();
}

/// <summary>
/// Identifies the batch with a string BatchId, unlike the int SubmissionId of the single-card
/// event.
/// </summary>
public sealed class RealtimeProgressBatchCardUpdatedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string ActorUsername { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public ProgressBatchCardInfo Card { get; init; } = new();
}

/// <summary>
/// ListenedByAll is a string, not a bool, and defaults to empty.
/// </summary>
public sealed class RealtimeVoiceListenedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public string Listener { get; init; } = string.Empty;
    public string ListenedByAll { get; init; } = string.Empty;
}

/// <summary>
/// MessageIds lists every message whose reactions were read in one event.
/// </summary>
public sealed class RealtimeReactionsReadEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<long> MessageIds { get; init; } = new();
    public string ReaderUsername { get; init; } = string.Empty;
}

/// <summary>
/// Carries the drawing's code, title, revision and discipline alongside LinkedDrawingId; an unset
/// id reads as 0.
/// </summary>
public sealed class RealtimeMessageDrawingLinkedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int LinkedDrawingId { get; init; }
    public string LinkedDrawingCode { get; init; } = string.Empty;
    public string LinkedDrawingTitle { get; init; } = string.Empty;
    public string LinkedDrawingRevision { get; init; } = string.Empty;
    public string LinkedDrawingDiscipline { get; init; } = string.Empty;
}

/// <summary>Everything in a scope (or one project) was read by ReadBy, possibly on another client.</summary>
public sealed class RealtimeAllReadEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string ReadBy { get; init; } = string.Empty;
    public string Scope { get; init; } = string.Empty;
}

public sealed class RealtimeMessagePhotoPinnedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int LinkedDrawingId { get; init; }
    public string LinkedDrawingCode { get; init; } = string.Empty;
    public string LinkedDrawingTitle { get; init; } = string.Empty;
    public string LinkedDrawingRevision { get; init; } = string.Empty;
    public string LinkedDrawingDiscipline { get; init; } = string.Empty;
    public int PinnedDrawingPinId { get; init; }
    public int PinnedDrawingPage { get; init; }
    public string PinnedDrawingZone { get; init; } = string.Empty;
}

public sealed class RealtimeMessageDrawingUnlinkedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public int DrawingId { get; init; }
    public bool DrawingDeleted { get; init; }
    public List<UnlinkedDrawingMessageRef> UnlinkedMessages { get; init; } = new();
}

public sealed class RealtimeThreadPinsUpdatedEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public List<string> ThreadIds { get; init; } = new();
    public string ProjectFile { get; init; } = string.Empty;
    public List<long> PinnedMessageIds { get; init; } = new();
    public List<DiscussMessageItem> PinnedMessages { get; init; } = new();
    public int MaxPins { get; init; }
    public long UpdatedAtMs { get; init; }
}

/// <summary>The last message of a project that is not the open one (sidebar preview and unread badge).</summary>
public sealed class RealtimeProjectInboxUpdateEventArgs : EventArgs
{
    public string Channel { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public string ThreadId { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string Sender { get; init; } = string.Empty;
    public int SenderId { get; init; }
    public string Content { get; init; } = string.Empty;
    public string MessageType { get; init; } = string.Empty;
    public long TimestampMs { get; init; }
    public long MessageId { get; init; }
}
