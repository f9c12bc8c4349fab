/*
 * Holds the state of one chat-list row and turns it into values that WPF bindings read: title,
 * badge, avatar colours and brushes, presence text, a one-line last-message subtitle and a
 * progress-ring geometry. Raw fields arrive through the setters or through the batch methods
 * ApplySummaryUpdate, ApplyLastMessageSender and ApplyCurrentUserIdentity. Each change raises
 * PropertyChanged for itself and for every computed property that reads it, mostly through the
 * NotifyLastMessageDisplayChanged fan-out. The subtitle is computed once into a cached pair and
 * reused until some input clears that cache. Static helpers build dialog and notification text
 * straight from a DiscussMessageItem, for callers that hold a full message rather than this
 * summary.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Members marked JsonIgnore are derived or runtime-only and are skipped by System.Text.Json. The
/// remaining public properties make up the serialized shape of a row.
/// </summary>
public class DiscussDialogItem : INotifyPropertyChanged
{
    private string _lastMessagePreview = string.Empty;
    private string _lastMessageSender = string.Empty;
    private bool _lastMessageIsDeleted;
    /// <summary>
    /// Starts as TEXT. With no media URLs set, a new row therefore fails every media test: the TEXT
    /// rule in IsLastMessageImageMedia returns false before any extension is examined.
    /// </summary>
    private string _lastMessageType = "TEXT";
    private string _lastMessageMediaUrl = string.Empty;
    private string _lastMessageThumbnailUrl = string.Empty;
    private string _lastMessageFileName = string.Empty;
    private string _lastMessageLocalFilePath = string.Empty;
    /// <summary>
    /// This is a decoded bitmap kept only in memory. ApplySummaryUpdate decides whether an incoming
    /// update keeps it, replaces it or drops it.
    /// </summary>
    private BitmapSource? _lastMessageThumbnailSource;
    private long _lastMessageTime;
    private int _unreadCount;
    private bool _hasUnreadReaction;
    private int _unreadReactionCount;
    private long? _unreadReactionMessageId;
    private bool _isSelected;
    private bool _isMuted;
    private bool _isPeerOnline;
    private string _peerDisplayName = string.Empty;
    private string _currentUserUsername = string.Empty;
    private string _currentUserDisplayName = string.Empty;
    private long _presenceExpiresAtMs;
    private long _lastSeenAtMs;
    private string _lastSeenAtIso = string.Empty;
    /// <summary>
    /// When this holds a value it decides IsLastMessageFromSelf outright. Null means the answer
    /// comes from matching LastMessageSender against the current user's username or display name.
    /// </summary>
    private bool? _explicitLastMessageIsOwn;
    private bool _isPinnedDialog;
    private int _lastMessageAudioDuration;
    /// <summary>
    /// Memo of ComputeSubtitleParts, where null means stale. Every input that the computation reads
    /// must clear this field when it changes. Otherwise SubtitleText and its sibling properties
    /// return the old text even after PropertyChanged has fired.
    /// </summary>
    private (string SenderPrefix, string BodyText)? _cachedSubtitleParts;
    private string _draftText = string.Empty;
    private ScheduleTaskAvatarKind _taskAvatarKind;
    /// <summary>
    /// A draft is split on these characters and rejoined with single spaces, so a multi-line draft
    /// shows as one line. Spaces are not in the set, so runs of spaces inside a line are kept.
    /// </summary>
    private static readonly char[] DraftWhitespaceChars = ['\r', '\n', '\t'];
    /// <summary>
    /// Runs of two or more whitespace characters become one space. FlattenSingleLinePreview applies
    /// this after line breaks and tabs have already been turned into spaces.
    /// </summary>
    private static readonly Regex CollapseMultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Collapses every whitespace run, single newlines included, before a pin notification's prefix
    /// is stripped.
    /// </summary>
    private static readonly Regex CollapseAnySpaceRegex = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex NotificationPinPrefixRegex = new(
        @"^(?:📌\s*)?(?:\[(?:pin:\d+|unpin:\d+|unpin)\]\s*)?(?:@?.+?\s+)?pinned(?::|\s+)\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the whole text of a call line. It allows optional brackets, an optional leading
    /// emoji, an optional direction or status word, then Voice, Video, Audio or Group Call. A
    /// duration or an end-state word may follow. Examples that match: "Missed Voice Call", "📞 Video
    /// Call • 3:05" and "[Group Call Ended]".
    /// </summary>
    private static readonly Regex CanonicalCallPreviewRegex = new(
        @"^\[?\s*(?:📞|📹|👥|☎\uFE0F|🎥)?\uFE0F?\s*(?:(?:Missed|Incoming|Outgoing|Declined|Cancelled|Canceled)\s+)?(?:Voice|Video|Audio|Group)\s+Call(?:\s*[•·\-–—]\s*\d{1,2}:\d{2}(?::\d{2})?|\s+(?:Declined|Busy|Ended|Canceled|Cancelled|No Answer|Rejected|Failed|Missed))?\s*\]?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures the actor, the verb and the remaining text. For "Ann Lee pinned: Budget" these are
    /// "Ann Lee", "pinned" and ": Budget". The lookahead requires the verb to be followed by the
    /// end of the text, a colon or whitespace, so "pinnedX" does not match.
    /// </summary>
    private static readonly Regex PinUnpinActorRegex = new(
        @"^(?:📌\s*)?@?(.+?)\s+(pinned|unpinned)(?=$|:|\s)(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Arc cache: the geometry is reused while the percent it was built for stays within 0.01 of
    /// the current value. The TaskProgressPercent setter resets both fields.
    /// </summary>
    private double? _taskProgressPercent;
    private double? _cachedArcGeometryPercent;
    private Geometry? _cachedTaskProgressArcGeometry;
    public string ThreadId { get; set; } = string.Empty;
    public bool IsDirectMessage { get; set; }
    public string ProjectFile { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string Wbs { get; set; } = string.Empty;
    public string PeerUsername { get; set; } = string.Empty;
    public int? PeerId { get; set; }
    /// <summary>
    /// In direct chats DisplayTitle, the initials and the avatar seed all fall back through this
    /// name, so those dependents are raised along with it.
    /// </summary>
    public string PeerDisplayName
    {
        get => _peerDisplayName;
        set
        {
            if (_peerDisplayName != value)
            {
                _peerDisplayName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(AvatarInitials));
                OnPropertyChanged(nameof(AvatarBrushHex));
                OnPropertyChanged(nameof(AvatarBackgroundBrush));
            }
        }
    }

    public string PeerDiscipline { get; set; } = string.Empty;
    public string PeerAvatarUrl { get; set; } = string.Empty;
    public bool IsCritical { get; set; }
    public long ClearedAtMs { get; set; }
    public long DeletedAtMs { get; set; }

    /// <summary>
    /// The subtitle cache is dropped and the display is re-raised here. The next read of the subtitle recomputes labels
    /// such as "Voice (12s)" from the new duration.
    /// </summary>
    public int LastMessageAudioDuration
    {
        get => _lastMessageAudioDuration;
        set
        {
            if (_lastMessageAudioDuration != value)
            {
                _lastMessageAudioDuration = value;
                _cachedSubtitleParts = null;
                OnPropertyChanged();
                NotifyLastMessageDisplayChanged();
            }
        }
    }

    /// <summary>
    /// Null is stored as empty; any other value is kept as given, with no trimming. The media URL
    /// feeds video and image detection and the thumbnail URL, so a change re-raises the whole
    /// last-message display.
    /// </summary>
    public string LastMessageMediaUrl
    {
        get => _lastMessageMediaUrl;
        set
        {
            var trimmed = value ?? string.Empty;
            if (_lastMessageMediaUrl == trimmed)
                return;

            _lastMessageMediaUrl = trimmed;
            OnPropertyChanged();
            NotifyLastMessageDisplayChanged();
        }
    }

    /// <summary>
    /// Same handling as LastMessageMediaUrl. A thumbnail ending in /poster also marks the row as
    /// video in IsLastMessageVideoMedia.
    /// </summary>
    public string LastMessageThumbnailUrl
    {
        get => _lastMessageThumbnailUrl;
        set
        {
            var trimmed = value ?? string.Empty;
            if (_lastMessageThumbnailUrl == trimmed)
                return;

            _lastMessageThumbnailUrl = trimmed;
            OnPropertyChanged();
            NotifyLastMessageDisplayChanged();
        }
    }

    /// <summary>
    /// The file name is the first candidate for extension-based media detection. It also replaces
    /// placeholder previews in the file branch of ComputeSubtitleParts.
    /// </summary>
    public string LastMessageFileName
    {
        get => _lastMessageFileName;
        set
        {
            var trimmed = value ?? string.Empty;
            if (_lastMessageFileName == trimmed)
                return;

            _lastMessageFileName = trimmed;
            OnPropertyChanged();
            NotifyLastMessageDisplayChanged();
        }
    }

    /// <summary>
    /// Nothing in the subtitle or the media checks reads this path, so only its own change is
    /// raised.
    /// </summary>
    [JsonIgnore]
    public string LastMessageLocalFilePath
    {
        get => _lastMessageLocalFilePath;
        set
        {
            var trimmed = value ?? string.Empty;
            if (_lastMessageLocalFilePath == trimmed)
                return;

            _lastMessageLocalFilePath = trimmed;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Compared by reference, so assigning a different bitmap object with the same pixels still
    /// counts as a change.
    /// </summary>
    [JsonIgnore]
    public BitmapSource? LastMessageThumbnailSource
    {
        get => _lastMessageThumbnailSource;
        set
        {
            if (ReferenceEquals(_lastMessageThumbnailSource, value))
                return;

            _lastMessageThumbnailSource = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLastMessageThumbnail));
        }
    }

    [JsonIgnore]
    public bool HasLastMessageThumbnail => LastMessageThumbnailSource != null;

    /// <summary>
    /// The comparison here is exact, but readers trim and upper-case the value. So "video" and
    /// "VIDEO" display the same, yet switching between them still fires a refresh.
    /// </summary>
    public string LastMessageType
    {
        get => _lastMessageType;
        set
        {
            if (_lastMessageType != value)
            {
                _lastMessageType = value;
                OnPropertyChanged();
                NotifyLastMessageDisplayChanged();
            }
        }
    }

    public bool LastMessageIsDeleted
    {
        get => _lastMessageIsDeleted;
        set
        {
            if (_lastMessageIsDeleted != value)
            {
                _lastMessageIsDeleted = value;
                OnPropertyChanged();
                NotifyLastMessageDisplayChanged();
            }
        }
    }

    /// <summary>
    /// Direct chats with an empty preview show "● Online" as their subtitle. That is why the cache
    /// is cleared and the subtitle properties are raised together with the presence properties.
    /// </summary>
    public bool IsPeerOnline
    {
        get => _isPeerOnline;
        set
        {
            if (_isPeerOnline != value)
            {
                _isPeerOnline = value;
                _cachedSubtitleParts = null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPeerOnlineNow));
                OnPropertyChanged(nameof(SubtitleText));
                OnPropertyChanged(nameof(LastMessageBodyText));
                OnPropertyChanged(nameof(LastMessageSubtitleColorHex));
                OnPropertyChanged(nameof(DirectPresenceText));
                OnPropertyChanged(nameof(HeaderPresenceColorHex));
            }
        }
    }

    /// <summary>
    /// Feeds IsPresenceCurrentlyOnline together with IsPeerOnline, so it invalidates the same set
    /// of dependents.
    /// </summary>
    public long PresenceExpiresAtMs
    {
        get => _presenceExpiresAtMs;
        set
        {
            if (_presenceExpiresAtMs != value)
            {
                _presenceExpiresAtMs = value;
                _cachedSubtitleParts = null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPeerOnlineNow));
                OnPropertyChanged(nameof(SubtitleText));
                OnPropertyChanged(nameof(LastMessageBodyText));
                OnPropertyChanged(nameof(LastMessageSubtitleColorHex));
                OnPropertyChanged(nameof(DirectPresenceText));
                OnPropertyChanged(nameof(HeaderPresenceColorHex));
            }
        }
    }

    /// <summary>
    /// Only DirectPresenceText reads the last-seen values; the subtitle does not depend on them.
    /// </summary>
    public long LastSeenAtMs
    {
        get => _lastSeenAtMs;
        set
        {
            if (_lastSeenAtMs != value)
            {
                _lastSeenAtMs = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DirectPresenceText));
            }
        }
    }

    public string LastSeenAtIso
    {
        get => _lastSeenAtIso;
        set
        {
            if (_lastSeenAtIso != value)
            {
                _lastSeenAtIso = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DirectPresenceText));
            }
        }
    }

    /// <summary>
    /// Always false for group, task and saved-messages rows, whatever the online flag holds. Only
    /// real direct chats with another person ask the formatter.
    /// </summary>
    [JsonIgnore]
    public bool IsPeerOnlineNow =>
        IsDirectMessage && !EffectiveIsSavedMessages &&
        DiscussPresenceFormatter.IsPresenceCurrentlyOnline(IsPeerOnline, PresenceExpiresAtMs);

    [JsonIgnore]
    public string DirectPresenceText =>
        DiscussPresenceFormatter
            .FormatDirectPeerStatus(IsPeerOnline, PresenceExpiresAtMs, LastSeenAtMs, LastSeenAtIso)
            .Item2;

    [JsonIgnore]
    public string HeaderPresenceColorHex =>
        IsPeerOnlineNow
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Blue")
            : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Text.Muted");

    /// <summary>
    /// Re-raises the presence-derived properties and drops the subtitle cache without changing any
    /// stored field. A caller can use it when those values may read differently while no setter has
    /// run.
    /// </summary>
    public void RefreshPresenceBindings()
    {
        OnPropertyChanged(nameof(IsPeerOnlineNow));
        OnPropertyChanged(nameof(DirectPresenceText));
        OnPropertyChanged(nameof(HeaderPresenceColorHex));
        _cachedSubtitleParts = null;
        OnPropertyChanged(nameof(SubtitleText));
    }

    /// <summary>
    /// Central fan-out for anything that alters the last-message summary or the draft. The cache is
    /// cleared first, so a listener that reads the subtitle during a notification gets the
    /// recomputed text.
    /// </summary>
    private void NotifyLastMessageDisplayChanged()
    {
        _cachedSubtitleParts = null;
        OnPropertyChanged(nameof(SubtitleText));
        OnPropertyChanged(nameof(IsLastMessageImageMedia));
        OnPropertyChanged(nameof(IsLastMessageVideoMedia));
        OnPropertyChanged(nameof(IsLastMessageVisualMedia));
        OnPropertyChanged(nameof(IsLastMessageVoiceNote));
        OnPropertyChanged(nameof(IsLastMessageCall));
        OnPropertyChanged(nameof(IsLastMessageMissedCall));
        OnPropertyChanged(nameof(IsLastMessageVideoCall));
        OnPropertyChanged(nameof(IsLastMessageGroupCall));
        OnPropertyChanged(nameof(ShowLastMessageCallIcon));
        OnPropertyChanged(nameof(ShowLastMessageCallPhoneMissedIcon));
        OnPropertyChanged(nameof(ShowLastMessageCallPhoneIcon));
        OnPropertyChanged(nameof(ShowLastMessageCallVideoIcon));
        OnPropertyChanged(nameof(ShowLastMessageCallGroupIcon));
        OnPropertyChanged(nameof(LastMessageCallIconColorHex));
        OnPropertyChanged(nameof(LastMessageSubtitleColorHex));
        OnPropertyChanged(nameof(LastMessageSenderPrefixColorHex));
        OnPropertyChanged(nameof(HasLastMessageSenderPrefix));
        OnPropertyChanged(nameof(LastMessageSenderPrefixText));
        OnPropertyChanged(nameof(LastMessageBodyText));
        OnPropertyChanged(nameof(LastMessageThumbBackdropHex));
        OnPropertyChanged(nameof(EffectiveLastMessageThumbnailUrl));
    }

    /// <summary>
    /// Replaces the whole last-message summary in one step, so dependents are raised once per
    /// update rather than once per field. Null strings count as empty. A null messageTimeMs leaves
    /// the stored time unchanged.
    /// </summary>
    internal void ApplySummaryUpdate(
        string? messageType,
        bool isDeleted,
        int audioDurationSeconds,
        string? mediaUrl,
        string? thumbnailUrl,
        string? fileName,
        string? localFilePath,
        string? preview,
        string? sender,
        bool? isOwnOverride,
        long? messageTimeMs,
        BitmapSource? thumbnailSource,
        bool clearThumbnail)
    {
        var normalizedType = messageType ?? string.Empty;
        var normalizedMediaUrl = mediaUrl ?? string.Empty;
        var normalizedThumbnailUrl = thumbnailUrl ?? string.Empty;
        var normalizedFileName = fileName ?? string.Empty;
        var normalizedLocalPath = localFilePath ?? string.Empty;
        var normalizedPreview = preview ?? string.Empty;
        var normalizedSender = sender ?? string.Empty;

        // Every flag compares the old field with the new value before anything is written. Writing
        // first would make every flag read false.
        var typeChanged = _lastMessageType != normalizedType;
        var deletedChanged = _lastMessageIsDeleted != isDeleted;
        var durationChanged = _lastMessageAudioDuration != audioDurationSeconds;
        var mediaUrlChanged = _lastMessageMediaUrl != normalizedMediaUrl;
        var thumbUrlChanged = _lastMessageThumbnailUrl != normalizedThumbnailUrl;
        var fileNameChanged = _lastMessageFileName != normalizedFileName;
        var localPathChanged = _lastMessageLocalFilePath != normalizedLocalPath;
        var previewChanged = _lastMessagePreview != normalizedPreview;
        var senderChanged = _lastMessageSender != normalizedSender;
        var ownChanged = _explicitLastMessageIsOwn != isOwnOverride;
        var timeChanged = messageTimeMs.HasValue && _lastMessageTime != messageTimeMs.Value;

        // Thumbnail rule: clearThumbnail drops the current bitmap, and a non-null thumbnailSource
        // replaces it unless the message is deleted. With isDeleted true, clearThumbnail false and
        // a new source given, the previous bitmap is kept.
        var nextThumb = _lastMessageThumbnailSource;
        if (clearThumbnail)
            nextThumb = null;
        if (thumbnailSource != null && !isDeleted)
            nextThumb = thumbnailSource;
        var thumbSourceChanged = !ReferenceEquals(_lastMessageThumbnailSource, nextThumb);

        // All fields are written before any event is raised. A handler reacting to the first
        // notification therefore already sees the complete new summary.
        _lastMessageType = normalizedType;
        _lastMessageIsDeleted = isDeleted;
        _lastMessageAudioDuration = audioDurationSeconds;
        _lastMessageMediaUrl = normalizedMediaUrl;
        _lastMessageThumbnailUrl = normalizedThumbnailUrl;
        _lastMessageFileName = normalizedFileName;
        _lastMessageLocalFilePath = normalizedLocalPath;
        _lastMessagePreview = normalizedPreview;
        _lastMessageSender = normalizedSender;
        _explicitLastMessageIsOwn = isOwnOverride;
        _lastMessageThumbnailSource = nextThumb;
        if (timeChanged)
            _lastMessageTime = messageTimeMs!.Value;

        // Per-property events go out only for fields that actually changed, which keeps binding
        // churn low when summaries repeat.
        if (thumbSourceChanged)
        {
            OnPropertyChanged(nameof(LastMessageThumbnailSource));
            OnPropertyChanged(nameof(HasLastMessageThumbnail));
        }
        if (typeChanged)
            OnPropertyChanged(nameof(LastMessageType));
        if (deletedChanged)
            OnPropertyChanged(nameof(LastMessageIsDeleted));
        if (mediaUrlChanged)
            OnPropertyChanged(nameof(LastMessageMediaUrl));
        if (thumbUrlChanged)
            OnPropertyChanged(nameof(LastMessageThumbnailUrl));
        if (fileNameChanged)
            OnPropertyChanged(nameof(LastMessageFileName));
        if (localPathChanged)
            OnPropertyChanged(nameof(LastMessageLocalFilePath));
        if (previewChanged)
            OnPropertyChanged(nameof(LastMessagePreview));
        if (senderChanged)
            OnPropertyChanged(nameof(LastMessageSender));
        if (senderChanged || ownChanged)
            OnPropertyChanged(nameof(IsLastMessageFromSelf));
        if (timeChanged)
        {
            OnPropertyChanged(nameof(LastMessageTime));
            OnPropertyChanged(nameof(LastMessageTimeText));
        }

        // The local path and the thumbnail bitmap are left out of this test because none of the
        // display getters read them.
        if (typeChanged || deletedChanged || durationChanged || mediaUrlChanged || thumbUrlChanged
            || fileNameChanged || previewChanged || senderChanged || ownChanged)
        {
            NotifyLastMessageDisplayChanged();
        }
    }

    /// <summary>
    /// The value is trimmed before comparing, so " hi " and "hi" count as the same draft.
    /// Whitespace-only input clears the draft.
    /// </summary>
    [JsonIgnore]
    public string DraftText
    {
        get => _draftText;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            if (string.Equals(_draftText, normalized, StringComparison.Ordinal))
                return;
            _draftText = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasDraft));
            NotifyLastMessageDisplayChanged();
        }
    }

    [JsonIgnore]
    public bool HasDraft => !string.IsNullOrWhiteSpace(_draftText);

    [JsonIgnore]
    public bool IsPinnedDialog
    {
        get => _isPinnedDialog;
        set
        {
            if (_isPinnedDialog != value)
            {
                _isPinnedDialog = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowPinnedDialogBadge));
                OnPropertyChanged(nameof(PinActionToolTip));
            }
        }
    }

    /// <summary>
    /// The general project thread always shows the pin badge. CanTogglePinDialog below keeps users
    /// from unpinning it.
    /// </summary>
    [JsonIgnore]
    public bool ShowPinnedDialogBadge => _isPinnedDialog || IsGeneralThread;

    [JsonIgnore]
    public bool CanTogglePinDialog => !IsGeneralThread;

    [JsonIgnore]
    public string PinActionToolTip => _isPinnedDialog ? "Unpin chat" : "Pin chat to top";

    /// <summary>
    /// Unlike the media setters, a null value is stored as given; readers in this class coalesce it
    /// to empty.
    /// </summary>
    public string LastMessagePreview
    {
        get => _lastMessagePreview;
        set
        {
            if (_lastMessagePreview != value)
            {
                _lastMessagePreview = value;
                OnPropertyChanged();
                NotifyLastMessageDisplayChanged();
            }
        }
    }

    /// <summary>
    /// A new sender drops any explicit ownership override, so ownership is then decided by name
    /// matching. ApplyLastMessageSender sets both values together.
    /// </summary>
    public string LastMessageSender
    {
        get => _lastMessageSender;
        set
        {
            if (_lastMessageSender != value)
            {
                _lastMessageSender = value;
                _explicitLastMessageIsOwn = null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLastMessageFromSelf));
                NotifyLastMessageDisplayChanged();
            }
        }
    }

    public bool IsSavedMessages { get; set; }

    [JsonIgnore]
    public bool EffectiveIsSavedMessages =>
        IsSavedMessages
        || string.Equals(ThreadId, "saved_messages", StringComparison.OrdinalIgnoreCase)
        || string.Equals(TaskId, "SAVED_MESSAGES", StringComparison.OrdinalIgnoreCase)
        || IsSelfDirectThreadId(ThreadId)
        || (EffectiveIsDirectMessage
            && !string.IsNullOrWhiteSpace(_currentUserUsername)
            && !string.IsNullOrWhiteSpace(PeerUsername)
            && MatchesUserIdentity(PeerUsername, _currentUserUsername, _currentUserDisplayName));

    /// <summary>
    /// The thread is a self direct chat when both ids after "dm_" parse, are positive and are
    /// equal. Examples: "dm_7_7" gives true; "dm_7_9", "dm_0_0" and "dm_7" give false. Segments
    /// after the second are ignored, so "dm_7_7_x" gives true.
    /// </summary>
    public static bool IsSelfDirectThreadId(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return false;
        var trimmed = threadId.Trim();
        if (!trimmed.StartsWith("dm_", StringComparison.OrdinalIgnoreCase))
            return false;
        var rest = trimmed[3..];
        var parts = rest.Split('_');
        return parts.Length >= 2
               && long.TryParse(parts[0], out var a)
               && long.TryParse(parts[1], out var b)
               && a > 0
               && a == b;
    }

    /// <summary>
    /// Static form of the saved-messages key test, for code that has only a thread id and task id
    /// and no row instance. Unlike EffectiveIsSavedMessages, it does not consult the flag or the
    /// user identity.
    /// </summary>
    public static bool IsSavedMessagesThreadKey(string? threadId, string? taskId = null)
        => IsSelfDirectThreadId(threadId)
           || string.Equals(threadId?.Trim(), "saved_messages", StringComparison.OrdinalIgnoreCase)
           || string.Equals(taskId?.Trim(), "SAVED_MESSAGES", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool EffectiveIsDirectMessage =>
        IsDirectMessage || IsSavedMessages || (ThreadId ?? string.Empty).StartsWith("dm_", StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(ProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) &&
        (TaskId ?? string.Empty).StartsWith("DM_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A "GENERAL"-style task id on a direct or saved row does not make that row the general
    /// thread.
    /// </summary>
    [JsonIgnore]
    public bool IsGeneralThread => !EffectiveIsDirectMessage && IsGeneralTaskId(TaskId);

    /// <summary>
    /// The task id is trimmed and compared case-insensitively. Null or blank gives false.
    /// </summary>
    public static bool IsGeneralTaskId(string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
            return false;
        var normalized = taskId.Trim();
        return string.Equals(normalized, "GENERAL", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "PROJECT_GENERAL", StringComparison.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public bool IsLastMessageFromSelf
    {
        get
        {
            if (_explicitLastMessageIsOwn.HasValue)
                return _explicitLastMessageIsOwn.Value;

            return MatchesUserIdentity(LastMessageSender, _currentUserUsername, _currentUserDisplayName);
        }
    }

    public static bool MatchesUserIdentity(string? sender, string? username, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(sender))
            return false;

        var normalized = sender.Trim().TrimStart('@');
        if (!string.IsNullOrWhiteSpace(username)
            && string.Equals(normalized, username.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(displayName)
            && string.Equals(normalized, displayName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Trims both values and returns early if neither changed. Otherwise it raises every property
    /// that depends on who the current user is: saved detection, titles, avatars and the "You: "
    /// prefix.
    /// </summary>
    public void ApplyCurrentUserIdentity(string? username, string? displayName = null)
    {
        var normalizedUser = (username ?? string.Empty).Trim();
        var normalizedDisplay = (displayName ?? string.Empty).Trim();
        if (string.Equals(_currentUserUsername, normalizedUser, StringComparison.Ordinal)
            && string.Equals(_currentUserDisplayName, normalizedDisplay, StringComparison.Ordinal))
        {
            return;
        }

        _currentUserUsername = normalizedUser;
        _currentUserDisplayName = normalizedDisplay;
        OnPropertyChanged(nameof(EffectiveIsSavedMessages));
        OnPropertyChanged(nameof(ShowRowBadge));
        OnPropertyChanged(nameof(BadgeTitle));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(AvatarInitials));
        OnPropertyChanged(nameof(ShowSavedAvatarIcon));
        OnPropertyChanged(nameof(ShowGeneralAvatarIcon));
        OnPropertyChanged(nameof(ShowTaskAvatarIcon));
        OnPropertyChanged(nameof(ShowTextAvatarInitials));
        OnPropertyChanged(nameof(AvatarBrushHex));
        OnPropertyChanged(nameof(AvatarBackgroundBrush));
        OnPropertyChanged(nameof(IsLastMessageFromSelf));
        NotifyLastMessageDisplayChanged();
    }

    /// <summary>
    /// Sets the sender and the override together. Going through the LastMessageSender setter would
    /// reset the override to null.
    /// </summary>
    public void ApplyLastMessageSender(string? sender, bool? isOwnOverride = null)
    {
        var normalized = sender ?? string.Empty;
        var senderChanged = _lastMessageSender != normalized;
        var ownChanged = _explicitLastMessageIsOwn != isOwnOverride;
        _lastMessageSender = normalized;
        _explicitLastMessageIsOwn = isOwnOverride;

        if (senderChanged)
            OnPropertyChanged(nameof(LastMessageSender));
        if (senderChanged || ownChanged)
        {
            OnPropertyChanged(nameof(IsLastMessageFromSelf));
            NotifyLastMessageDisplayChanged();
        }
    }

    /// <summary>
    /// Raises only the time and its text; the subtitle does not read the time.
    /// </summary>
    public long LastMessageTime
    {
        get => _lastMessageTime;
        set
        {
            if (_lastMessageTime != value)
            {
                _lastMessageTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LastMessageTimeText));
            }
        }
    }

    /// <summary>
    /// The compact reaction dot depends on this count, since it hides while the unread badge shows.
    /// </summary>
    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (_unreadCount != value)
            {
                _unreadCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasUnread));
                OnPropertyChanged(nameof(UnreadCountText));
                OnPropertyChanged(nameof(ShowCompactRailReactionDot));
            }
        }
    }

    /// <summary>
    /// Selection changes the row colours and the subtitle, prefix and call-icon colours, which use
    /// brighter variants on a selected row in the dark theme.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RowBackgroundHex));
                OnPropertyChanged(nameof(RowBorderHex));
                OnPropertyChanged(nameof(LastMessageSubtitleColorHex));
                OnPropertyChanged(nameof(LastMessageSenderPrefixColorHex));
                OnPropertyChanged(nameof(LastMessageCallIconColorHex));
            }
        }
    }

    [JsonIgnore]
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (_isMuted != value)
            {
                _isMuted = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowMutedDialogBadge));
                OnPropertyChanged(nameof(MuteActionToolTip));
            }
        }
    }

    [JsonIgnore]
    public bool ShowMutedDialogBadge => _isMuted;

    [JsonIgnore]
    public string MuteActionToolTip => _isMuted ? "Unmute notifications" : "Mute notifications";

    [JsonIgnore]
    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Caps the label: 150 gives "99+" and 7 gives "7". Zero gives "0"; HasUnread decides whether
    /// that label is shown.
    /// </summary>
    [JsonIgnore]
    public string UnreadCountText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();

    /// <summary>
    /// Setting false also zeroes the count. Setting true keeps the count as it is, so a badge with
    /// no number can appear while the count is 0.
    /// </summary>
    public bool HasUnreadReaction
    {
        get => _hasUnreadReaction;
        set
        {
            if (_hasUnreadReaction != value)
            {
                _hasUnreadReaction = value;
                if (!value)
                    _unreadReactionCount = 0;
                OnPropertyChanged();
                OnPropertyChanged(nameof(UnreadReactionCount));
                OnPropertyChanged(nameof(ShowUnreadReactionBadge));
                OnPropertyChanged(nameof(UnreadReactionBadgeText));
                OnPropertyChanged(nameof(ShowUnreadReactionCountText));
                OnPropertyChanged(nameof(ShowCompactRailReactionDot));
            }
        }
    }

    /// <summary>
    /// Negative values are clamped to 0. The flag is rewritten from the count, so setting 3 turns
    /// the flag on and setting 0 turns it off.
    /// </summary>
    public int UnreadReactionCount
    {
        get => _unreadReactionCount;
        set
        {
            var normalized = Math.Max(0, value);
            var hasPending = normalized > 0;
            if (_unreadReactionCount != normalized || _hasUnreadReaction != hasPending)
            {
                _unreadReactionCount = normalized;
                _hasUnreadReaction = hasPending;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasUnreadReaction));
                OnPropertyChanged(nameof(ShowUnreadReactionBadge));
                OnPropertyChanged(nameof(UnreadReactionBadgeText));
                OnPropertyChanged(nameof(ShowUnreadReactionCountText));
                OnPropertyChanged(nameof(ShowCompactRailReactionDot));
            }
        }
    }

    public long? UnreadReactionMessageId
    {
        get => _unreadReactionMessageId;
        set
        {
            if (_unreadReactionMessageId != value)
            {
                _unreadReactionMessageId = value;
                OnPropertyChanged();
            }
        }
    }

    [JsonIgnore]
    public bool ShowUnreadReactionBadge => _hasUnreadReaction || _unreadReactionCount > 0;

    [JsonIgnore]
    public string UnreadReactionBadgeText =>
        _unreadReactionCount <= 1
            ? string.Empty
            : _unreadReactionCount > 99 ? "99+" : _unreadReactionCount.ToString();

    [JsonIgnore]
    public bool ShowUnreadReactionCountText => _unreadReactionCount > 1;

    /// <summary>
    /// The dot is the reaction hint used only when no unread-count badge is shown.
    /// </summary>
    [JsonIgnore]
    public bool ShowCompactRailReactionDot => ShowUnreadReactionBadge && !HasUnread;

    [JsonIgnore]
    public string LastMessageTimeText => FormatTelegramTimestamp(LastMessageTime);

    /// <summary>
    /// Formats a Unix-millisecond time in local time relative to today. Today gives a clock time
    /// such as "3:05 PM"; the previous day gives "Yesterday"; two to six days back gives a short
    /// weekday name; anything older gives day and short month. Zero or negative returns empty, and
    /// so does any conversion error.
    /// </summary>
    internal static string FormatTelegramTimestamp(long unixMs)
    {
        if (unixMs <= 0) return string.Empty;
        try
        {
            var localTime = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
            var now = DateTime.Now;
            
            if (localTime.Date == now.Date)
                return localTime.ToString("h:mm tt", CultureInfo.InvariantCulture);
            
            if (localTime.Date == now.Date.AddDays(-1))
                return "Yesterday";
            
            if ((now.Date - localTime.Date).TotalDays < 7)
                return localTime.ToString("ddd", CultureInfo.InvariantCulture);
                
            return localTime.ToString("dd MMM", CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Direct and saved rows get no badge; the badge is only for project and task threads.
    /// </summary>
    [JsonIgnore]
    public bool ShowRowBadge => !EffectiveIsDirectMessage && !EffectiveIsSavedMessages;

    [JsonIgnore]
    public string BadgeTitle
    {
        get
        {
            if (EffectiveIsSavedMessages)
                return "SAVED";

            if (IsDirectMessage)
                return "DIRECT";

            if (IsGeneralThread)
                return string.IsNullOrWhiteSpace(Wbs) ? "ALL" : Wbs;

            if (!string.IsNullOrWhiteSpace(Wbs))
                return Wbs;

            if (!string.IsNullOrWhiteSpace(TaskId))
                return "#" + TaskId;

            return "TASK";
        }
    }

    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            if (EffectiveIsSavedMessages)
                return "Saved Messages";

            if (IsDirectMessage)
            {
                if (!string.IsNullOrWhiteSpace(PeerDisplayName))
                    return PeerDisplayName;

                return string.IsNullOrWhiteSpace(PeerUsername) ? TaskName : PeerUsername;
            }

            return string.IsNullOrWhiteSpace(TaskName) ? ThreadId : TaskName;
        }
    }

    /// <summary>
    /// Takes the file name first, then the media URL, then the thumbnail URL. It strips any query
    /// and returns the lower-case extension. Example: "clip.MP4?sig=x" gives ".mp4". No candidate,
    /// or an exception, gives empty.
    /// </summary>
    private string ResolveLastMediaExtension()
    {
        var candidate = !string.IsNullOrWhiteSpace(LastMessageFileName)
            ? LastMessageFileName
            : !string.IsNullOrWhiteSpace(LastMessageMediaUrl)
                ? LastMessageMediaUrl
                : LastMessageThumbnailUrl;
        if (string.IsNullOrWhiteSpace(candidate))
            return string.Empty;

        try
        {
            var query = candidate.IndexOf('?', StringComparison.Ordinal);
            if (query >= 0)
                candidate = candidate[..query];
            return Path.GetExtension(candidate)?.ToLowerInvariant() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    [JsonIgnore]
    public bool IsLastMessageVideoMedia
    {
        get
        {
            if (HasDraft || LastMessageIsDeleted) return false;

            var type = (LastMessageType ?? string.Empty).Trim().ToUpperInvariant();
            // These types are never video, even if a URL or extension suggests otherwise.
            if (type is "CALL" or "AUDIO" or "VOICE" or "SYSTEM_EVENT") return false;
            if (type == "VIDEO") return true;
            if (type is "IMAGE" or "PHOTO") return false;

            if (!string.IsNullOrWhiteSpace(LastMessageMediaUrl)
                && LastMessageMediaUrl.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(LastMessageThumbnailUrl)
                && LastMessageThumbnailUrl.EndsWith("/poster", StringComparison.OrdinalIgnoreCase))
                return true;

            var ext = ResolveLastMediaExtension();
            return ext is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".webm";
        }
    }

    [JsonIgnore]
    public bool IsLastMessageImageMedia
    {
        get
        {
            if (HasDraft || LastMessageIsDeleted || IsLastMessageVideoMedia) return false;

            var type = (LastMessageType ?? string.Empty).Trim().ToUpperInvariant();
            if (type is "CALL" or "AUDIO" or "VOICE" or "SYSTEM_EVENT") return false;
            if (type is "IMAGE" or "PHOTO") return true;
            // A TEXT message with no media URLs is never an image, even if LastMessageFileName
            // ends in ".png".
            if (type == "TEXT"
                && string.IsNullOrWhiteSpace(LastMessageMediaUrl)
                && string.IsNullOrWhiteSpace(LastMessageThumbnailUrl))
                return false;

            var ext = ResolveLastMediaExtension();
            return ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp";
        }
    }

    [JsonIgnore]
    public bool IsLastMessageVisualMedia => !HasDraft && (IsLastMessageImageMedia || IsLastMessageVideoMedia);

    /// <summary>
    /// True when the text contains either of the two escaped code points anywhere, not just at the
    /// start.
    /// </summary>
    private static bool ContainsVoiceEmoji(string text)
        => !string.IsNullOrEmpty(text)
           && (text.Contains("\U0001F399", StringComparison.Ordinal)
               || text.Contains("\U0001F3A4", StringComparison.Ordinal));

    /// <summary>
    /// Removes those code points from anywhere in the text, then trims. The form with a trailing
    /// variation selector is removed first so that no stray selector is left behind.
    /// </summary>
    private static string StripVoiceEmojiPrefix(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        return text
            .Replace("\U0001F399\uFE0F", string.Empty, StringComparison.Ordinal)
            .Replace("\U0001F399", string.Empty, StringComparison.Ordinal)
            .Replace("\U0001F3A4", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// A bracket followed by one of three emoji counts as a call at once. Otherwise the whole
    /// trimmed text must match CanonicalCallPreviewRegex.
    /// </summary>
    private static bool LooksLikeCallPreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        if (trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            var inner = trimmed[1..].TrimStart();
            if (inner.StartsWith("📞", StringComparison.Ordinal)
                || inner.StartsWith("📹", StringComparison.Ordinal)
                || inner.StartsWith("👥", StringComparison.Ordinal))
                return true;
        }

        return CanonicalCallPreviewRegex.IsMatch(trimmed);
    }

    [JsonIgnore]
    public bool IsLastMessageCall
    {
        get
        {
            if (HasDraft || LastMessageIsDeleted || IsLastMessageVisualMedia)
                return false;

            var type = (LastMessageType ?? string.Empty).Trim().ToUpperInvariant();
            return type is "CALL" or "CALL_LOG"
                   || LooksLikeCallPreview(LastMessagePreview);
        }
    }

    [JsonIgnore]
    public bool IsLastMessageVoiceNote
    {
        get
        {
            if (HasDraft || LastMessageIsDeleted || IsLastMessageVisualMedia || IsLastMessageCall)
                return false;

            var type = (LastMessageType ?? string.Empty).Trim().ToUpperInvariant();
            return type is "AUDIO" or "VOICE"
                   || ContainsVoiceEmoji(LastMessagePreview);
        }
    }

    [JsonIgnore]
    public bool IsLastMessageMissedCall =>
        IsLastMessageCall && DiscussMessageItem.IsMissedOrDeclinedCallText(LastMessagePreview);

    [JsonIgnore]
    public bool IsLastMessageVideoCall =>
        IsLastMessageCall
        && !string.IsNullOrWhiteSpace(LastMessagePreview)
        && (LastMessagePreview.Contains("Video", StringComparison.OrdinalIgnoreCase)
            || LastMessagePreview.Contains("\U0001F4F9", StringComparison.Ordinal));

    [JsonIgnore]
    public bool IsLastMessageGroupCall =>
        IsLastMessageCall
        && !IsLastMessageVideoCall
        && !string.IsNullOrWhiteSpace(LastMessagePreview)
        && (LastMessagePreview.Contains("Group Call", StringComparison.OrdinalIgnoreCase)
            || LastMessagePreview.Contains("\U0001F465", StringComparison.Ordinal));

    [JsonIgnore]
    public bool ShowLastMessageCallIcon => IsLastMessageCall;

    [JsonIgnore]
    public bool ShowLastMessageCallPhoneMissedIcon =>
        IsLastMessageCall && IsLastMessageMissedCall && !IsLastMessageVideoCall && !IsLastMessageGroupCall;

    [JsonIgnore]
    public bool ShowLastMessageCallPhoneIcon =>
        IsLastMessageCall && !IsLastMessageMissedCall && !IsLastMessageVideoCall && !IsLastMessageGroupCall;

    [JsonIgnore]
    public bool ShowLastMessageCallVideoIcon =>
        IsLastMessageCall && IsLastMessageVideoCall;

    [JsonIgnore]
    public bool ShowLastMessageCallGroupIcon =>
        IsLastMessageCall && !IsLastMessageVideoCall && IsLastMessageGroupCall;

    [JsonIgnore]
    public string LastMessageCallIconColorHex
    {
        get
        {
            if (IsLastMessageMissedCall)
            {
                return IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                    ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.RedFg")
                    : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Red");
            }

            return IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.GreenFg")
                : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.GreenText");
        }
    }

    [JsonIgnore]
    public string LastMessageSenderPrefixColorHex
    {
        get
        {
            if (HasDraft)
            {
                return IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                    ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.RedFg")
                    : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Red");
            }

            return IsSelected
                ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Bubble.QuoteContent")
                : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Text.Secondary");
        }
    }

    [JsonIgnore]
    public string LastMessageSubtitleColorHex
    {
        get
        {
            if (IsLastMessageMissedCall)
            {
                return IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                    ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.RedFg")
                    : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Red");
            }

            if (!LastMessageIsDeleted
                && string.IsNullOrWhiteSpace(LastMessagePreview)
                && IsDirectMessage
                && IsPeerOnlineNow)
            {
                return IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                    ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.GreenFg")
                    : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.GreenText");
            }

            if (IsSelected && EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive)
            {
                return EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Bubble.Out.Meta");
            }

            return EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Text.Muted");
        }
    }

    [JsonIgnore]
    public string LastMessageThumbBackdropHex =>
        IsLastMessageVideoMedia
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Media.ThumbDarkBg")
            : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Surface.Pressed");

    [JsonIgnore]
    public string EffectiveLastMessageThumbnailUrl
    {
        get
        {
            if (LastMessageIsDeleted || !IsLastMessageVisualMedia)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(LastMessageThumbnailUrl))
            {
                var thumb = LastMessageThumbnailUrl.Trim();
                if (thumb.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase)
                    && thumb.EndsWith("/file", StringComparison.OrdinalIgnoreCase))
                {
                    // The range [..^5] drops the five characters "/file". Example:
                    // ".../discussion/videos/42/file" becomes ".../discussion/videos/42/poster".
                    return thumb[..^5] + "/poster";
                }
                return thumb;
            }

            // A video whose media URL lies outside the videos path gives no thumbnail at all.
            if (IsLastMessageVideoMedia && !string.IsNullOrWhiteSpace(LastMessageMediaUrl))
            {
                var media = LastMessageMediaUrl.Trim();
                if (media.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase))
                    return media.EndsWith("/file", StringComparison.OrdinalIgnoreCase)
                        ? media[..^5] + "/poster"
                        : media + "/poster";
                return string.Empty;
            }

            return IsLastMessageImageMedia ? (LastMessageMediaUrl ?? string.Empty).Trim() : string.Empty;
        }
    }

    /// <summary>
    /// Returns true when the preview carries no real caption. That covers blank text, the file name
    /// itself, emoji only, a generic "Photo" or "Video" label, or a bare file name with a matching
    /// media extension. Callers then show a short label instead. Example: "IMG_01.heic" with
    /// isVideo false gives true.
    /// </summary>
    public static bool IsSyntheticOrFileNameMediaPreview(string? preview, string? fileName, bool isVideo)
    {
        if (string.IsNullOrWhiteSpace(preview))
            return true;

        var trimmed = preview.Trim();
        if (!string.IsNullOrWhiteSpace(fileName)
            && string.Equals(trimmed, fileName.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        // Media emoji are removed before the label comparisons, so "📷 Photo" counts as the bare
        // label "Photo".
        var withoutEmoji = trimmed
            .Replace("📷", string.Empty, StringComparison.Ordinal)
            .Replace("📹", string.Empty, StringComparison.Ordinal)
            .Replace("🎥", string.Empty, StringComparison.Ordinal)
            .Replace("🖼\uFE0F", string.Empty, StringComparison.Ordinal)
            .Replace("🖼", string.Empty, StringComparison.Ordinal)
            .Trim();
        if (string.IsNullOrWhiteSpace(withoutEmoji))
            return true;

        if (isVideo)
        {
            if (withoutEmoji.Equals("Video", StringComparison.OrdinalIgnoreCase)
                || withoutEmoji.Equals("[Video]", StringComparison.OrdinalIgnoreCase)
                || withoutEmoji.Equals("Video message", StringComparison.OrdinalIgnoreCase)
                || withoutEmoji.Equals("Video clip", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        else if (withoutEmoji.Equals("Photo", StringComparison.OrdinalIgnoreCase)
                 || withoutEmoji.Equals("[Photo]", StringComparison.OrdinalIgnoreCase)
                 || withoutEmoji.Equals("[Image]", StringComparison.OrdinalIgnoreCase)
                 || withoutEmoji.Equals("Image", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only text with no whitespace is treated as a possible file name, so a caption such as
        // "see clip.mp4" counts as real text.
        var looksLikeFileName = !trimmed.Any(char.IsWhiteSpace);
        if (looksLikeFileName)
        {
            try
            {
                var ext = Path.GetExtension(trimmed).ToLowerInvariant();
                if (isVideo && ext is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".webm")
                    return true;
                if (!isVideo && ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" or ".heic" or ".heif")
                    return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Joins lines and collapses spacing into one line. Example: "a\r\n b\tc" becomes "a  b c"
    /// after the replacements, then "a b c" after the collapse.
    /// </summary>
    internal static string FlattenSingleLinePreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var flattened = text
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\t", " ", StringComparison.Ordinal);

        return CollapseMultiSpaceRegex.Replace(flattened, " ").Trim();
    }

    /// <summary>
    /// Builds the chat-list preview from a full message. Cases run in order: deleted, call, video,
    /// image, audio, text, file name, document type, and finally the raw type name. Captions are
    /// converted with ToPlainText and then flattened.
    /// </summary>
    public static string BuildDialogPreviewText(DiscussMessageItem? msg)
    {
        if (msg == null)
            return string.Empty;

        if (msg.IsDeleted)
            return "Message deleted";

        if (msg.IsCallMessage)
            return msg.CallDisplayTitle;

        if (msg.IsVideoMedia)
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || IsSyntheticOrFileNameMediaPreview(msg.Content, msg.FileName, isVideo: true))
            {
                return "Video";
            }
            return FlattenSingleLinePreview(
                EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim()));
        }

        if (msg.IsImageMedia)
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || IsSyntheticOrFileNameMediaPreview(msg.Content, msg.FileName, isVideo: false))
            {
                return "Photo";
            }
            return FlattenSingleLinePreview(
                EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim()));
        }

        if (msg.IsAudioMedia)
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || DiscussMessageItem.IsAutoVoiceCaption(msg.Content))
            {
                return msg.AudioDurationSeconds > 0
                    ? $"Voice ({msg.AudioDurationSeconds}s)"
                    : "Voice message";
            }

            return FlattenSingleLinePreview(
                EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(msg.Content))
        {
            return FlattenSingleLinePreview(
                EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(msg.FileName))
            return DiscussMessageItem.FormatDisplayFileName(msg.FileName);

        if (string.Equals(msg.MessageType, "DOCUMENT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(msg.MessageType, "FILE", StringComparison.OrdinalIgnoreCase))
        {
            return "Document";
        }

        return FlattenSingleLinePreview(msg.MessageType ?? string.Empty);
    }

    /// <summary>
    /// Builds the phrasing for a notification. Unlike BuildDialogPreviewText, it also trusts the
    /// raw type string when the message's media flags are false. Pin events get a short summary,
    /// and anything else falls back to the dialog preview text, then to "New message".
    /// </summary>
    public static string BuildNotificationPreviewText(DiscussMessageItem? msg)
    {
        if (msg == null)
            return "New message";

        if (msg.IsDeleted)
            return "Message deleted";

        var type = (msg.MessageType ?? string.Empty).Trim().ToUpperInvariant();

        if (msg.IsVideoMedia || type == "VIDEO")
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || IsSyntheticOrFileNameMediaPreview(msg.Content, msg.FileName, isVideo: true))
            {
                return "Sent you a Video";
            }

            var caption = EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim());
            return $"Sent you a Video: {caption}";
        }

        if (msg.IsImageMedia || type == "IMAGE" || type == "PHOTO")
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || IsSyntheticOrFileNameMediaPreview(msg.Content, msg.FileName, isVideo: false))
            {
                return "Sent you a Photo";
            }

            var caption = EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim());
            return $"Sent you a Photo: {caption}";
        }

        if (msg.IsAudioMedia || type == "AUDIO" || type == "VOICE")
        {
            if (string.IsNullOrWhiteSpace(msg.Content)
                || DiscussMessageItem.IsAutoVoiceCaption(msg.Content))
            {
                return "Sent you a Voice message";
            }

            var caption = EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(msg.Content.Trim());
            return $"Sent you a Voice message: {caption}";
        }

        // A system event counts as a pin when its tag starts with "pin:" or its text reads as
        // someone pinning. Other system events fall through to the dialog preview.
        if (type == "SYSTEM_EVENT")
        {
            var raw = (msg.Content ?? string.Empty).Trim();
            if ((msg.QuickTag ?? string.Empty).Trim().StartsWith("pin:", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("Pinned ", StringComparison.OrdinalIgnoreCase)
                || raw.IndexOf(" pinned:", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf(" pinned ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var display = EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(raw);
                display = CollapseAnySpaceRegex.Replace(display, " ").Trim();
                var afterPrefix = NotificationPinPrefixRegex.Replace(display, string.Empty).Trim();
                afterPrefix = afterPrefix.Trim('"', '«', '»').Trim();
                // Known pinned-content labels map to fixed phrases. Anything else is quoted and
                // cut to 48 characters. Example: "@ann pinned: \"Budget\"" gives Pinned "Budget".
                var summary = afterPrefix.ToLowerInvariant() switch
                {
                    "" or "message" or "a message" => "Pinned a message",
                    "a photo" or "photo" or "📷 photo" => "Pinned a photo",
                    "a video" or "video" or "📹 video" => "Pinned a video",
                    "voice message" or "🎙\uFE0F voice message" or "a voice message" => "Pinned a voice message",
                    "document" or "📎 attachment" or "file" or "attachment" or "a file" => "Pinned a file",
                    _ => $"Pinned \"{(afterPrefix.Length > 48 ? afterPrefix[..48].TrimEnd() : afterPrefix)}\"",
                };
                return summary;
            }
        }

        var dialogPreview = BuildDialogPreviewText(msg);
        if (!string.IsNullOrWhiteSpace(dialogPreview))
            return dialogPreview;

        return "New message";
    }

    /// <summary>
    /// Every subtitle property reads through here, so ComputeSubtitleParts runs at most once until
    /// the cache is cleared.
    /// </summary>
    private (string SenderPrefix, string BodyText) ResolveSubtitleParts()
    {
        if (_cachedSubtitleParts != null)
            return _cachedSubtitleParts.Value;

        var parts = ComputeSubtitleParts();
        _cachedSubtitleParts = parts;
        return parts;
    }

    /// <summary>
    /// Returns a sender prefix and a body, in strict precedence: draft, deleted, media label, file
    /// label, progress card, empty placeholders, call, voice, then system event. After that come
    /// direct chats with no prefix and, last, group rows with a sender prefix. Placeholder and call
    /// results return early, so they never get a prefix.
    /// </summary>
    private (string SenderPrefix, string BodyText) ComputeSubtitleParts()
    {
        if (HasDraft)
        {
            var plainDraft = EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(_draftText);
            var singleLineDraft = string.Join(
                " ",
                plainDraft.Split(DraftWhitespaceChars, StringSplitOptions.RemoveEmptyEntries));
            return (
                "Draft: ",
                string.IsNullOrWhiteSpace(singleLineDraft) ? _draftText : singleLineDraft);
        }
        if (LastMessageIsDeleted)
            return (string.Empty, "Message deleted");

        var type = (LastMessageType ?? string.Empty).Trim().ToUpperInvariant();
        var preview = (LastMessagePreview ?? string.Empty).Trim();
        if (IsLastMessageVideoMedia)
        {
            if (IsSyntheticOrFileNameMediaPreview(preview, LastMessageFileName, isVideo: true))
                preview = "Video";
        }
        else if (IsLastMessageImageMedia)
        {
            if (IsSyntheticOrFileNameMediaPreview(preview, LastMessageFileName, isVideo: false))
                preview = "Photo";
        }
        else if (!IsLastMessageVoiceNote
                 && !IsLastMessageCall
                 && (type is "DOCUMENT" or "FILE"
                     || (!string.IsNullOrWhiteSpace(LastMessageFileName)
                         && type is not ("TEXT" or "CALL" or "CALL_LOG" or "SYSTEM_EVENT" or "PROGRESS_CARD"))))
        {
            // This branch handles DOCUMENT and FILE types, and any other non-text type that
            // carries a file name. Generic labels, and a preview equal to the file name, are
            // replaced with the formatted file name, or with "Document" when there is none.
            if (string.IsNullOrWhiteSpace(preview)
                || preview.Equals("DOCUMENT", StringComparison.OrdinalIgnoreCase)
                || preview.Equals("FILE", StringComparison.OrdinalIgnoreCase)
                || preview.Equals("[Document]", StringComparison.OrdinalIgnoreCase)
                || preview.Equals("[File]", StringComparison.OrdinalIgnoreCase)
                || preview.Equals("Attachment", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(LastMessageFileName)
                    && string.Equals(preview, LastMessageFileName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                preview = !string.IsNullOrWhiteSpace(LastMessageFileName)
                    ? DiscussMessageItem.FormatDisplayFileName(LastMessageFileName)
                    : "Document";
            }
        }
        else if (string.Equals(type, "PROGRESS_CARD", StringComparison.OrdinalIgnoreCase)
                 && string.IsNullOrWhiteSpace(preview))
        {
            // A progress card with an empty preview gets a fixed label. One with a non-empty
            // preview keeps its own text.
            preview = "📊 Field Progress Update";
        }
        else if (string.IsNullOrWhiteSpace(preview))
        {
            // With nothing to show, voice types get a duration label; for example 12 seconds gives
            // "Voice (12s)". Other row kinds get a placeholder that depends on the row type.
            if (type is "AUDIO" or "VOICE")
            {
                preview = LastMessageAudioDuration > 0
                    ? $"Voice ({LastMessageAudioDuration}s)"
                    : "Voice message";
            }
            else
            {
                if (EffectiveIsSavedMessages)
                    return (string.Empty, "Personal notes, bookmarks & files");
                return (
                    string.Empty,
                    IsDirectMessage
                        ? IsPeerOnlineNow
                            ? "● Online"
                            : "Tap to start a direct chat"
                        : IsGeneralThread
                            ? "Project Group Chat · Tap to message or call"
                            : "No messages yet");
            }
        }

        // Call lines are reformatted by DiscussMessageItem.FormatCallAuditTitle and never carry a
        // sender prefix.
        if (IsLastMessageCall)
        {
            var formatted = DiscussMessageItem.FormatCallAuditTitle(preview);
            return (string.Empty, FlattenSingleLinePreview(formatted));
        }

        // The voice code points are removed; if nothing meaningful remains, the duration label is
        // used instead.
        if (IsLastMessageVoiceNote)
        {
            preview = StripVoiceEmojiPrefix(preview);
            if (string.IsNullOrWhiteSpace(preview)
                || preview.Equals("Voice message", StringComparison.OrdinalIgnoreCase))
            {
                preview = LastMessageAudioDuration > 0
                    ? $"Voice ({LastMessageAudioDuration}s)"
                    : "Voice message";
            }
        }

        // Markup is reduced to plain text, then newlines are flattened, so the row always renders
        // on a single line.
        if (!string.IsNullOrWhiteSpace(preview))
        {
            preview = FlattenSingleLinePreview(
                EVTAREL.Discuss.Services.TelegramMessageFormatter.ToPlainText(preview));
        }

        // Pin and unpin notices are reworded from the viewer's point of view, for example "You
        // pinned: Budget".
        if (string.Equals(type, "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase))
        {
            return (string.Empty, FlattenSingleLinePreview(
                FormatSystemEventPreviewForViewer(
                    preview,
                    IsLastMessageFromSelf,
                    _currentUserUsername,
                    _currentUserDisplayName)));
        }

        if (EffectiveIsDirectMessage)
            return (string.Empty, preview);

        // In project and task threads the sender is shown as "Ann: " or, for the current user,
        // "You: ".
        if (!string.IsNullOrWhiteSpace(LastMessageSender) && !string.Equals(LastMessageType, "CALL", StringComparison.OrdinalIgnoreCase))
            return ((IsLastMessageFromSelf ? "You" : LastMessageSender.Trim()) + ": ", preview);

        return (string.Empty, preview);
    }

    /// <summary>
    /// Strips any number of leading pin emoji. Each one is a surrogate pair, two UTF-16 chars,
    /// hence [2..].
    /// </summary>
    internal static string SanitizeSystemEventPreview(string? text)
    {
        var cleaned = (text ?? string.Empty).Trim();
        while (cleaned.StartsWith("📌", StringComparison.Ordinal))
            cleaned = cleaned[2..].TrimStart();
        return cleaned;
    }

    /// <summary>
    /// Rewrites "&lt;actor&gt; pinned/unpinned ..." as "You ..." when the action is the viewer's
    /// own. Text that does not match the pattern is returned without the leading pin emoji but
    /// otherwise unchanged.
    /// </summary>
    internal static string FormatSystemEventPreviewForViewer(
        string? text,
        bool isOwnAction,
        string? currentUsername = null,
        string? currentDisplayName = null)
    {
        var cleaned = SanitizeSystemEventPreview(text);
        if (string.IsNullOrEmpty(cleaned))
            return cleaned;

        var match = PinUnpinActorRegex.Match(cleaned);
        if (!match.Success)
            return cleaned;

        var actor = match.Groups[1].Value.Trim();
        var verb = match.Groups[2].Value.ToLowerInvariant();
        var rest = match.Groups[3].Value;

        if (actor.Equals("You", StringComparison.OrdinalIgnoreCase)
            || isOwnAction
            || MatchesUserIdentity(actor, currentUsername, currentDisplayName))
        {
            return $"You {verb}{rest}";
        }

        // For an @-prefixed actor name that contains a space, the leading @ is dropped. Example:
        // "@Ann Lee pinned" becomes "Ann Lee pinned".
        if (cleaned.StartsWith("@", StringComparison.Ordinal) && actor.Any(char.IsWhiteSpace))
            return $"{actor} {verb}{rest}";

        return cleaned;
    }

    [JsonIgnore]
    public bool HasLastMessageSenderPrefix => !string.IsNullOrEmpty(ResolveSubtitleParts().SenderPrefix);

    [JsonIgnore]
    public string LastMessageSenderPrefixText => ResolveSubtitleParts().SenderPrefix;

    [JsonIgnore]
    public string LastMessageBodyText => ResolveSubtitleParts().BodyText;

    /// <summary>
    /// Prefix and body joined, for example "You: " + "hello". The templates can bind the parts
    /// separately to colour the prefix.
    /// </summary>
    [JsonIgnore]
    public string SubtitleText
    {
        get
        {
            var (prefix, body) = ResolveSubtitleParts();
            return prefix + body;
        }
    }

    [JsonIgnore]
    public string AvatarInitials
    {
        get
        {
            if (EffectiveIsSavedMessages)
                return "SM";

            if (IsDirectMessage)
            {
                var source = DisplayTitle;
                if (string.IsNullOrWhiteSpace(source))
                    return "?";

                var parts = source.Trim().Split([' ', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";

                var word = parts.Length > 0 ? parts[0] : source.Trim();
                return word.Length < 2
                    ? word.ToUpperInvariant()
                    : word[..2].ToUpperInvariant();
            }

            if (!string.IsNullOrWhiteSpace(Wbs))
            {
                var wbsValue = Wbs.Trim();
                return wbsValue.Length <= 4 ? wbsValue : wbsValue[..4];
            }

            return "TK";
        }
    }

    [JsonIgnore]
    internal ScheduleTaskAvatarKind TaskAvatarKind
    {
        get => _taskAvatarKind;
        set
        {
            if (_taskAvatarKind == value)
                return;

            _taskAvatarKind = value;
            OnPropertyChanged();
        }
    }

    [JsonIgnore]
    public double? TaskProgressPercent
    {
        get => _taskProgressPercent;
        set
        {
            if (_taskProgressPercent == value)
                return;

            _taskProgressPercent = value;
            _cachedArcGeometryPercent = null;
            _cachedTaskProgressArcGeometry = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasTaskProgress));
            OnPropertyChanged(nameof(TaskProgressStrokeHex));
            OnPropertyChanged(nameof(TaskProgressArcGeometry));
        }
    }

    /// <summary>
    /// Every row that is neither direct (saved included) nor the general thread counts as a task
    /// thread.
    /// </summary>
    [JsonIgnore]
    public bool IsTaskThread => !EffectiveIsDirectMessage && !IsGeneralThread;

    [JsonIgnore]
    public bool ShowSavedAvatarIcon => EffectiveIsSavedMessages;

    [JsonIgnore]
    public bool ShowGeneralAvatarIcon => IsGeneralThread;

    [JsonIgnore]
    public bool ShowTaskAvatarIcon => IsTaskThread;

    /// <summary>
    /// Saved, general and task rows each have an icon, so text initials appear only for direct
    /// chats.
    /// </summary>
    [JsonIgnore]
    public bool ShowTextAvatarInitials =>
        !ShowSavedAvatarIcon && !ShowGeneralAvatarIcon && !ShowTaskAvatarIcon;

    [JsonIgnore]
    public bool HasTaskProgress =>
        IsTaskThread && TaskProgressPercent.HasValue && TaskProgressPercent.Value > 0.5;

    [JsonIgnore]
    public string TaskProgressStrokeHex => TaskProgressPercent >= 99.5
        ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Green")
        : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Blue");

    [JsonIgnore]
    public Geometry? TaskProgressArcGeometry
    {
        get
        {
            if (!HasTaskProgress)
                return null;

            var percent = Math.Clamp(TaskProgressPercent!.Value, 0, 100);
            if (_cachedTaskProgressArcGeometry != null
                && _cachedArcGeometryPercent.HasValue
                && Math.Abs(_cachedArcGeometryPercent.Value - percent) < 0.01)
            {
                return _cachedTaskProgressArcGeometry;
            }

            const double cx = 21, cy = 21, r = 19.8;
            // The sweep is capped at 359.6° because at 360° the start and end points coincide and
            // the arc segment would draw nothing.
            var sweepDeg = Math.Min(359.6, percent / 100.0 * 360.0);
            var startRad = -Math.PI / 2;
            var endRad = startRad + sweepDeg * Math.PI / 180;
            var start = new Point(cx + r * Math.Cos(startRad), cy + r * Math.Sin(startRad));
            var end = new Point(cx + r * Math.Cos(endRad), cy + r * Math.Sin(endRad));
            // The large-arc flag must be set for sweeps over 180°; without it ArcTo takes the
            // shorter path between the two points.
            var largeArc = sweepDeg > 180;

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(start, isFilled: false, isClosed: false);
                ctx.ArcTo(end, new Size(r, r), 0, largeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            // A frozen geometry cannot be modified and can be shared across bindings without
            // change tracking.
            geo.Freeze();

            _cachedArcGeometryPercent = percent;
            _cachedTaskProgressArcGeometry = geo;
            return geo;
        }
    }

    [JsonIgnore]
    public string AvatarBrushHex
    {
        get
        {
            if (EffectiveIsSavedMessages || IsGeneralThread)
                return "#0284C7";

            if (IsTaskThread)
            {
                var taskSeedStr = $"{Wbs}|{TaskName}|{TaskId}";
                return AvatarPaletteHelper.GetTaskPrimaryHex(0, taskSeedStr, IsCritical);
            }

            var (avatarSeedId, avatarSeedText) = ResolveAvatarSeedInput();
            return AvatarPaletteHelper.GetPrimaryHex(avatarSeedId, avatarSeedText);
        }
    }

    [JsonIgnore]
    public System.Windows.Media.Brush AvatarBackgroundBrush
    {
        get
        {
            if (EffectiveIsSavedMessages)
                return AvatarPaletteHelper.GetSavedMessagesBrush();

            if (IsGeneralThread)
                return AvatarPaletteHelper.GetGeneralProjectBrush();

            if (IsTaskThread)
            {
                var taskSeedStr = $"{Wbs}|{TaskName}|{TaskId}";
                return AvatarPaletteHelper.GetTaskThreadBrush(0, taskSeedStr, IsCritical);
            }

            var (avatarSeedId, avatarSeedText) = ResolveAvatarSeedInput();
            return AvatarPaletteHelper.GetGradientBrush(avatarSeedId, avatarSeedText);
        }
    }

    /// <summary>
    /// A direct chat seeds from PeerId when it is positive, otherwise 0, with the username or the
    /// title as text. The non-direct branch is reached for effective direct rows whose
    /// IsDirectMessage flag is false, such as a "dm_" thread id. It uses a positive numeric TaskId,
    /// otherwise 0.
    /// </summary>
    private (long AvatarSeedId, string AvatarSeedText) ResolveAvatarSeedInput()
    {
        if (IsDirectMessage)
        {
            var ownerId = PeerId.GetValueOrDefault() > 0 ? PeerId!.Value : 0;
            var ownerIdentity = !string.IsNullOrWhiteSpace(PeerUsername) ? PeerUsername : DisplayTitle;
            return (ownerId, ownerIdentity);
        }

        var avatarSeedId = long.TryParse(TaskId, out var parsedTaskId) && parsedTaskId > 0
            ? parsedTaskId
            : 0L;
        var avatarSeedText = !string.IsNullOrWhiteSpace(TaskName) ? TaskName : ThreadId;
        return (avatarSeedId, avatarSeedText);
    }

    [JsonIgnore]
    public string BadgeBackgroundHex =>
        IsDirectMessage
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.GreenBg")
            : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.BlueBg");

    [JsonIgnore]
    public string BadgeForegroundHex =>
        IsDirectMessage
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.GreenFg")
            : EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive
                ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Soft.BlueFg")
                : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Accent.Blue");

    [JsonIgnore]
    public string RowBackgroundHex =>
        IsSelected
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Surface.Selected")
            : EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Surface.Sidebar");

    [JsonIgnore]
    public string RowBorderHex =>
        IsSelected
            ? EVTAREL.Discuss.Themes.ThemePalette.GetHex("Evtarel.Surface.SelectedBorder")
            : "Transparent";

    /// <summary>
    /// Re-raises every getter whose value depends on ThemePalette, so bindings re-read the palette
    /// after a theme switch.
    /// </summary>
    public void NotifyThemeChanged()
    {
        OnPropertyChanged(nameof(BadgeBackgroundHex));
        OnPropertyChanged(nameof(BadgeForegroundHex));
        OnPropertyChanged(nameof(HeaderPresenceColorHex));
        OnPropertyChanged(nameof(LastMessageCallIconColorHex));
        OnPropertyChanged(nameof(LastMessageSenderPrefixColorHex));
        OnPropertyChanged(nameof(LastMessageSubtitleColorHex));
        OnPropertyChanged(nameof(LastMessageThumbBackdropHex));
        OnPropertyChanged(nameof(RowBackgroundHex));
        OnPropertyChanged(nameof(RowBorderHex));
        OnPropertyChanged(nameof(TaskProgressStrokeHex));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
