/*
 * Result and DTO shapes that DiscussApiClient returns and DiscussSession, the realtime service and
 * the IPC client hand on: plain property bags, filled once by the parser that builds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Models;

/// <summary>One list fetch: the items, or the HTTP status and whether a retry may succeed.</summary>
public sealed class DiscussFetchResult<T>
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a caller can enumerate Items on a failed fetch
    /// without a null check.
    /// </summary>
    public List<T> Items { get; set; } = new();
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stays 0 unless the parser sets it, so a zero here cannot be told apart from a failure that
    /// never reached an HTTP response.
    /// </summary>
    public int HttpStatusCode { get; set; }
    public bool IsTransientError { get; set; }
}

public sealed class ScheduleTasksFetchResult
{
    public bool Success { get; set; }
    public List<ScheduleTaskOption> Tasks { get; set; } = new();
    /// <summary>
    /// Defaults to an empty string, unlike the nullable ErrorMessage of DiscussFetchResult, so a
    /// blank check covers both "no error" and "unset".
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class DiscussSearchResponse
{
    public bool Success { get; set; }
    public List<DiscussDialogItem> Threads { get; set; } = new();
    public List<DiscussSearchMessageHit> Messages { get; set; } = new();
    public bool HasMore { get; set; }
    /// <summary>
    /// These two cursor values are nullable, so an absent value stays null and is distinct from an
    /// explicit 0.
    /// </summary>
    public long? NextBeforeMs { get; set; }
    public long? NextBeforeId { get; set; }
    /// <summary>
    /// An int that stays 0 when not filled, so zero does not by itself mean there were no hits.
    /// </summary>
    public int TotalEstimate { get; set; }
}

public sealed class DiscussPresenceSnapshot
{
    public int UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public bool Online { get; set; }
    /// <summary>
    /// The millisecond and ISO forms are separate properties; nothing in this class derives one
    /// from the other, so a parser must fill both.
    /// </summary>
    public long LastSeenAtMs { get; set; }
    public string LastSeenAtIso { get; set; } = string.Empty;
    public long ExpiresAtMs { get; set; }
}

/// <summary>One typing/recording activity of a sender in a thread; shown until <see cref="ExpiresAtMs"/>.</summary>
public sealed record ThreadActivityEntry(string SenderUsername, string SenderDisplayName, string Activity, long ExpiresAtMs);

/// <summary>What a toast shows about a thread: the chat label, the avatar seed and initials.</summary>
public sealed record DiscussThreadNotificationMeta(string ChannelLabel, long AvatarSeedId, string AvatarInitials, bool IsCritical, bool IsDirectMessage);

/// <summary>Why the server refused the credentials; a hard revocation ends the session.</summary>
public sealed record AuthRejectionInfo(string Detail, bool IsHardRevocation);

public sealed class AttachmentDownloadJob
{
    public string CanonicalKey { get; set; } = string.Empty;
    /// <summary>
    /// Each job gets its own CancellationTokenSource by default, so cancelling one download does
    /// not touch another.
    /// </summary>
    public CancellationTokenSource Cts { get; set; } = new();
    /// <summary>
    /// Defaults to an already completed task with a null result, so awaiting a job before a real
    /// task is assigned returns null at once instead of blocking.
    /// </summary>
    public Task<string?> Task { get; set; } = System.Threading.Tasks.Task.FromResult<string?>(null);
    /// <summary>Progress of the transfer; fields, so the progress callback can write them with Interlocked.</summary>
    public long BytesReceived;
    public long TotalBytes;
    /// <summary>
    /// Volatile so a write from the thread that finishes the transfer is seen by threads that poll
    /// the flag, without taking a lock.
    /// </summary>
    public volatile bool IsFinished;
}

public sealed class DiscussUploadResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string MediaUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Width and height stay 0 when the upload result carries no dimensions.
    /// </summary>
    public int MediaWidth { get; set; }
    public int MediaHeight { get; set; }
    public string ImageThumbUrl { get; set; } = string.Empty;
    public string BlurThumbB64 { get; set; } = string.Empty;
}

public sealed class DiscussDeleteMessageResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public long MessageId { get; set; }
    /// <summary>
    /// The single MessageId and the MessageIds list sit side by side and are not kept in step by
    /// this class; the same holds for ThreadId and ThreadIds.
    /// </summary>
    public List<long> MessageIds { get; set; } = new();
    public string ThreadId { get; set; } = string.Empty;
    public List<string> ThreadIds { get; set; } = new();
    public bool DeleteForAll { get; set; }
    public long DeletedAtMs { get; set; }
    public bool AlreadyDeleted { get; set; }
}

public sealed class DiscussSlashCommandResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Nullable, so a result without a built message leaves this null while the other string fields
    /// default to empty.
    /// </summary>
    public DiscussMessageItem? Message { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
}

/// <summary>The approved submission a merge writes into the schedule (merge-target endpoint).</summary>
public sealed record FieldProgressMergeTarget(
    string ScheduleFile,
    string TaskId,
    string Wbs,
    int Percent,
    string Notes,
    bool AlreadyApplied,
    int ProjectId,
    string UpdatedAt);

public sealed record SchedulerFocusResult(bool Success, string Message);

/// <summary>
/// A positional record, so two results with the same values compare equal.
/// </summary>
public sealed record SchedulerApplyProgressResult(bool Success, string Message, int SubmissionId, int AppliedPercent, string TaskName, string ProjectFile);

/// <summary>The live MS Project row answered to PING_TASK.</summary>
public sealed record SchedulerLiveTaskInfo(
    bool Success,
    string Message,
    string ProjectFile,
    string TaskId,
    string Wbs,
    string TaskName,
    int PercentComplete,
    bool IsHardLocked,
    bool HasActuals,
    string ResourceNames,
    string ActualWorkDisplay = "",
    double PercentCompletePrecise = 0)
{
    /// <summary>
    /// Another name for TaskId; both return the same string.
    /// </summary>
    public string RowId => TaskId;
    /// <summary>
    /// The file name without folder or extension, so "C:\plans\Site.mpp" gives "Site"; a null
    /// ProjectFile gives an empty string.
    /// </summary>
    public string ProjectName => System.IO.Path.GetFileNameWithoutExtension(ProjectFile ?? string.Empty);
    /// <summary>
    /// Reads the precise double, not the integer PercentComplete, so 42.5 stays 42.5 here while
    /// PercentComplete holds a whole number.
    /// </summary>
    public double ActualPercent => PercentCompletePrecise;
    /// <summary>
    /// Formatted with the invariant culture and "0.#", so 42.5 gives "42.5%" and 40 gives "40%",
    /// with a dot separator on any machine culture.
    /// </summary>
    public string FormattedActualPercent => PercentCompletePrecise.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Not part of the positional constructor, so it can only be set in an object initializer and
    /// otherwise stays empty.
    /// </summary>
    public string StatusDateIso { get; init; } = string.Empty;
    /// <summary>
    /// Init-only like StatusDateIso, and false unless an initializer sets it.
    /// </summary>
    public bool IsSummary { get; init; }
}

public sealed class PhotoScanAttachmentInput
{
    public string Name { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    /// <summary>
    /// Holds the file content as a Base64 string, with MimeType describing it.
    /// </summary>
    public string Base64Data { get; set; } = string.Empty;
}

public sealed class PhotoScanMatchDto
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public int EstimatedProgressPct { get; set; }
    /// <summary>
    /// The estimate and the current value are both held as separate whole percents on the same
    /// match.
    /// </summary>
    public int CurrentProgressPct { get; set; }
    public string Confidence { get; set; } = string.Empty;
    public string VisualReason { get; set; } = string.Empty;
}

public sealed class PhotoScanResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string PhotoSummary { get; set; } = string.Empty;
    public List<PhotoScanMatchDto> Matches { get; set; } = new();
}

public sealed class PhotoScanSaveTaskUpdate
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    /// <summary>
    /// Old and new percents travel together so the saved update records both sides of the change.
    /// </summary>
    public int OldPct { get; set; }
    public int NewPct { get; set; }
    public string AiReason { get; set; } = string.Empty;
}

public sealed class PhotoScanSaveResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

public sealed class TelegramSessionStatusInfo
{
    public bool Configured { get; set; }
    public bool Linked { get; set; }
    public string LinkedAt { get; set; } = string.Empty;
    public bool BotLinked { get; set; }
    public string TelegramUsername { get; set; } = string.Empty;
}

public sealed class TelegramSendCodeResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PhoneMasked { get; set; } = string.Empty;
    /// <summary>
    /// Stays 0 when the response gives no lifetime for the code.
    /// </summary>
    public int ExpiresInSeconds { get; set; }
}

public sealed class TelegramVerifyCodeResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Linked { get; set; }
    /// <summary>
    /// A verify call can succeed with Linked still false; this flag is kept alongside for that
    /// case.
    /// </summary>
    public bool TwoFactorRequired { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class TelegramDisconnectResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool Revoked { get; set; }
    public bool RemoteLoggedOut { get; set; }
    /// <summary>
    /// Kept next to Revoked and RemoteLoggedOut, so a disconnect result reports the link state
    /// after the call as well as what was undone.
    /// </summary>
    public bool Linked { get; set; }
}
