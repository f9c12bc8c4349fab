/*
 * Holds the state of one timeline message. Every setter turns a change into PropertyChanged
 * notifications, so the bound view recomputes the badges, placeholders and sizes that derive from
 * that state. Each setter compares against the stored value and returns early when nothing
 * changed. Otherwise it raises its own name plus every computed property that reads it, and
 * helpers such as NotifyVisualLayoutChanged, NotifyFooterAndBubbleSpacingChanged and
 * RefreshReactions raise the larger groups. Two values are computed lazily and reset by their
 * sources: the local date (reset by CreatedAt) and the decoded blur bitmap (reset by
 * BlurThumbB64). Recorded waveform bars are registered under id and URL keys as those values
 * arrive, and reaction refreshes on media-group members cascade to the group leader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Represents a single message in the discuss timeline.
/// </summary>
public partial class DiscussMessageItem : INotifyPropertyChanged
{
    /// <summary>
    /// Server id. IsScheduledPending treats a value of zero or below as "not yet assigned", and the
    /// Id setter only registers waveform keys for positive values.
    /// </summary>
    private long _id;
    private int _mediaWidth;
    private int _mediaHeight;
    /// <summary>
    /// Decoded once from BlurThumbB64 on first read. The attempted flag stops a bad string from
    /// being decoded again on every binding read, and the BlurThumbB64 setter resets both fields.
    /// </summary>
    private BitmapSource? _blurThumbnailSource;
    private bool _blurDecodeAttempted;
    private BitmapSource? _thumbnailSource;
    private long _fileSizeBytes;
    private int _audioDurationSeconds;
    /// <summary>
    /// Epoch milliseconds, converted with DateTimeOffset.FromUnixTimeMilliseconds in
    /// TryGetLocalDate.
    /// </summary>
    private long _createdAt;
    /// <summary>
    /// Memoized local calendar date. It is valid only while _cachedLocalDateMs equals _createdAt.
    /// </summary>
    private DateTime _cachedLocalDate;
    private bool _isOwnMessage;
    private bool _isDeleted;
    private bool _isEdited;
    private bool _isBookmarked;
    private bool _isPinned;
    private bool _isSilent;
    /// <summary>
    /// Schedule time in milliseconds; any positive value marks the message as scheduled for
    /// IsScheduledPending.
    /// </summary>
    private long _scheduledAtMs;
    private long? _replyToId;
    private int _replyCount;
    private BitmapSource? _replyToThumbnailSource;
    private bool _replyToIsVideo;
    private bool _replyToIsExternalPreview;
    private long? _forwardedFromDate; // transient fwdFrom.date — set when origin_message_id is resolved
    // Transient: generic drawing attachment (PDF / markup image). Not persisted — refreshed on load.
    private int? _linkedDrawingId;
    private int? _pinnedDrawingPinId;
    private int? _pinnedDrawingPage;
    private bool _isJumpHighlighted;

    /// <summary>
    /// Generic <c>drawing_pins</c> attachments for this message (PDF artifact drawings, MPP
    /// schedule pins, and native service drawing pins).
    /// </summary>
    private int _drawingPinCount;
    /// <summary>
    /// Starts as an empty list through the collection expression, so readers never see null here
    /// unless it is replaced.
    /// </summary>
    private List<MessageDrawingPinItem> _drawingPins = [];

    public long Id
    {
        get => _id;
        set
        {
            if (_id != value)
            {
                _id = value;
                // When a real server id arrives for an item with recorded bars, the same bar array
                // is registered under the key "id:" plus the id, e.g. id 42 gives "id:42". Ids of
                // zero or below are skipped.
                if (_hasCustomRecordedWaveform
                    && _voiceWaveformBars is not null
                    && value > 0)
                {
                    RegisterRecordedWaveformKey($"id:{value}", _voiceWaveformBars);
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(IsScheduledPending));
                OnPropertyChanged(nameof(CanReplyToMessage));
                OnPropertyChanged(nameof(ShowHoverActionsBar));
                OnPropertyChanged(nameof(DisplayTimeText));
                OnPropertyChanged(nameof(FullTimestampTooltip));
                OnPropertyChanged(nameof(DeliveryStatusIcon));
            }
        }
    }

    /// <summary>
    /// Excluded from JSON, so the serializer neither writes nor reads this link to another message
    /// item.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal DiscussMessageItem? UnfurlFollowUpReply { get; set; }
    private bool _isVoiceActive;
    private bool _isVoicePlaying;
    private bool _isVoiceLoading;
    private double _voiceProgress;
    private double[]? _voiceWaveformBars;
    private string? _wavExtractionStartedPath;
    /// <summary>
    /// True when the bars came from a recording. AudioDurationSeconds then keeps the bars instead
    /// of discarding them, and Id and MediaUrl changes register them under new keys.
    /// </summary>
    private bool _hasCustomRecordedWaveform;
    private AttachmentDownloadState _attachmentDownloadState;
    private double _attachmentDownloadProgress;
    private long _attachmentDownloadedBytes;
    private long _attachmentTotalBytes;
    private Geometry? _attachmentProgressGeometry;
    private double _attachmentUploadProgress;
    private long _attachmentUploadBytesSent;
    private Geometry? _attachmentUploadProgressGeometry;

    /// <summary>
    /// True for the leader item of a consecutive same-sender media group
    /// (photos, documents, or mixed visual + file). Transient — populated after
    /// load, never serialized.
    /// </summary>
    private bool _isGroupedMediaLeader;
    /// <summary>
    /// Set together with the leader flag when items are grouped. ShowPinnedBadge and
    /// ShowGroupItemPinnedBadge split on this flag, so exactly one of them can be true for a
    /// pinned, undeleted item.
    /// </summary>
    private bool _isGroupedMediaMember;
    private bool _isHiddenInMediaGroup;
    private bool _isImageAlbumGroup;
    private bool _isDocumentAttachmentGroup;
    private bool _hasGroupCaption;
    private bool _isMultiSelected;
    private bool _isSelectionModeActive;
    private bool _isTranslating;
    private bool _isTranslationVisible;
    private bool _isTranscribing;
    private bool _isTranscriptionExpanded;
    private DiscussLinkPreviewData? _linkPreview;
    private BitmapSource? _linkPreviewThumbnail;
    private int? _submissionId;
    private FieldProgressCardInfo? _progressCard;
    private string? _progressBatchId;
    private ProgressBatchCardInfo? _progressBatchCard;
    private bool _canApproveProgressCard;
    private bool _canApplyProgressCardToMpp;
    private bool _isProgressCardActionBusy;

    // ── View-grouping: dispatch / unread-divider state (transient, UI) ───────
    private bool _isDirectContext;
    private bool _isClusterContinuation;
    private bool _isClusterFollowed;
    private bool _isFirstVisibleInTimeline;
    private bool _isLastVisibleInTimeline;
    private bool _showDateSeparator;
    private bool _showUnreadDivider;
    private int _unreadDividerCount;
    private bool _hasPreviousMessage;

    /// <summary>Optional SqueakSheets submission id from message.metadata.</summary>
    public int? SubmissionId
    {
        get => _submissionId;
        set
        {
            if (_submissionId == value) return;
            _submissionId = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Field-progress card payload when this message is a progress batch.</summary>
    public FieldProgressCardInfo? ProgressCard
    {
        get => _progressCard;
        set
        {
            // Reference equality, not value equality. Assigning the same instance does nothing,
            // while a new instance with identical contents still raises the card notifications and
            // a layout pass.
            if (ReferenceEquals(_progressCard, value))
                return;

            _progressCard = value;
            RaiseProgressCardPropertiesChanged();
            NotifyVisualLayoutChanged();
        }
    }

    public string? ProgressBatchId
    {
        get => _progressBatchId;
        set
        {
            // Ordinal comparison, and two nulls compare equal, so clearing an already empty id
            // raises nothing.
            if (string.Equals(_progressBatchId, value, StringComparison.Ordinal))
                return;

            _progressBatchId = value;
            OnPropertyChanged();
        }
    }

    public ProgressBatchCardInfo? ProgressBatchCard
    {
        get => _progressBatchCard;
        set
        {
            if (ReferenceEquals(_progressBatchCard, value))
                return;

            _progressBatchCard = value;
            // Writes the backing field directly, bypassing the ProgressBatchId setter and its
            // equality check. A card whose BatchId is null or whitespace leaves the previous id in
            // place rather than clearing it.
            if (!string.IsNullOrWhiteSpace(value?.BatchId))
                _progressBatchId = value.BatchId;
            RaiseProgressCardPropertiesChanged();
            NotifyVisualLayoutChanged();
        }
    }

    public string MessageType
    {
        get => _messageType;
        set
        {
            if (_messageType != value)
            {
                _messageType = value;
                // Runs after the new type is stored, so the media checks see the new type.
                // Switching to a visual, file or audio type drops any link preview before the
                // notifications go out.
                if (IsVisualMedia || IsFileMedia || IsAudioMedia)
                    ClearLinkPreview();
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsAudioMedia));
                OnPropertyChanged(nameof(IsVideoMedia));
                OnPropertyChanged(nameof(IsImageMedia));
                OnPropertyChanged(nameof(IsVisualMedia));
                OnPropertyChanged(nameof(IsFileMedia));
                OnPropertyChanged(nameof(VideoDurationText));
                OnPropertyChanged(nameof(IsCallMessage));
                OnPropertyChanged(nameof(IsMissedCall));
                OnPropertyChanged(nameof(BubbleBackgroundHex));
                OnPropertyChanged(nameof(BubbleBorderHex));
                OnPropertyChanged(nameof(ContentForegroundHex));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            if (_content != value)
            {
                _content = value;
                // Both helpers run before any notification is raised, so listeners reacting to
                // Content already see whatever these helpers reset.
                ClearTranslationIfSourceChanged();
                ClearLinkPreviewIfUrlChanged();
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveContent));
                OnPropertyChanged(nameof(HasContent));
                OnPropertyChanged(nameof(IsCallMessage));
                OnPropertyChanged(nameof(IsMissedCall));
                OnPropertyChanged(nameof(BubbleBackgroundHex));
                OnPropertyChanged(nameof(BubbleBorderHex));
                OnPropertyChanged(nameof(ContentForegroundHex));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public string? MediaUrl
    {
        get => _mediaUrl;
        set
        {
            if (_mediaUrl != value)
            {
                _mediaUrl = value;
                // The recorded bars are also registered under "url:" followed by the new URL.
                // Null, empty or whitespace URLs are skipped, though the URL itself is still
                // stored.
                if (_hasCustomRecordedWaveform
                    && _voiceWaveformBars is not null
                    && !string.IsNullOrWhiteSpace(value))
                {
                    RegisterRecordedWaveformKey($"url:{value}", _voiceWaveformBars);
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(HasMedia));
                OnPropertyChanged(nameof(IsImageMedia));
                OnPropertyChanged(nameof(IsVideoMedia));
                OnPropertyChanged(nameof(IsVisualMedia));
                OnPropertyChanged(nameof(IsAudioMedia));
                OnPropertyChanged(nameof(IsFileMedia));
                NotifyVisualLayoutChanged();
                NotifyAttachmentDownloadChanged();
            }
        }
    }

    public string? PosterUrl
    {
        get => _posterUrl;
        set
        {
            if (_posterUrl != value)
            {
                _posterUrl = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsVideoMedia));
                OnPropertyChanged(nameof(IsImageMedia));
                OnPropertyChanged(nameof(IsVisualMedia));
                OnPropertyChanged(nameof(IsFileMedia));
                NotifyVisualLayoutChanged();
            }
        }
    }

    /// <summary>
    /// Plain auto-properties raise no PropertyChanged. Bindings that depend on the video size,
    /// through GetVisualMediaDimensions, refresh only when a notifying setter such as MediaWidth or
    /// ThumbnailSource re-raises the derived size properties.
    /// </summary>
    public long VideoDurationMs { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }

    /// <summary>
    /// Upload dimensions take priority over video size and thumbnail pixels in
    /// GetVisualMediaDimensions, so both width and height must be positive for them to be used.
    /// </summary>
    public int MediaWidth
    {
        get => _mediaWidth;
        set
        {
            if (_mediaWidth != value)
            {
                _mediaWidth = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveMediaAspectRatio));
                OnPropertyChanged(nameof(SingleImagePlaceholderWidth));
                OnPropertyChanged(nameof(SingleImagePlaceholderHeight));
                OnPropertyChanged(nameof(BubbleMaxWidth));
            }
        }
    }

    public int MediaHeight
    {
        get => _mediaHeight;
        set
        {
            if (_mediaHeight != value)
            {
                _mediaHeight = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveMediaAspectRatio));
                OnPropertyChanged(nameof(SingleImagePlaceholderWidth));
                OnPropertyChanged(nameof(SingleImagePlaceholderHeight));
                OnPropertyChanged(nameof(BubbleMaxWidth));
            }
        }
    }

    public string? ImageThumbUrl
    {
        get => _imageThumbUrl;
        set
        {
            // Null is stored as an empty string, so assigning null over an empty value raises
            // nothing and the getter returns empty rather than null after any set.
            var next = value ?? string.Empty;
            if (!string.Equals(_imageThumbUrl, next, StringComparison.Ordinal))
            {
                _imageThumbUrl = next;
                OnPropertyChanged();
            }
        }
    }

    public string BlurThumbB64
    {
        get => _blurThumbB64;
        set
        {
            // Null becomes empty. A real change clears the decoded bitmap and the attempted flag,
            // so the next read of BlurThumbnailSource decodes the new string once.
            var next = value ?? string.Empty;
            if (!string.Equals(_blurThumbB64, next, StringComparison.Ordinal))
            {
                _blurThumbB64 = next;
                _blurThumbnailSource = null;
                _blurDecodeAttempted = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BlurThumbnailSource));
                OnPropertyChanged(nameof(HasBlurThumbnail));
                OnPropertyChanged(nameof(ShowPhotoBlurPlaceholder));
                OnPropertyChanged(nameof(ShowPhotoEmptyPlaceholder));
            }
        }
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            // Null is coalesced to empty, and the comparison is ordinal, so a case-only rename
            // still counts as a change and refreshes the extension badge and media-type checks.
            var next = value ?? string.Empty;
            if (!string.Equals(_fileName, next, StringComparison.Ordinal))
            {
                _fileName = next;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayFileName));
                OnPropertyChanged(nameof(AttachmentExtensionTag));
                OnPropertyChanged(nameof(AttachmentBadgeBgHex));
                OnPropertyChanged(nameof(AttachmentStatusText));
                OnPropertyChanged(nameof(IsAudioMedia));
                OnPropertyChanged(nameof(IsVideoMedia));
                OnPropertyChanged(nameof(IsImageMedia));
                OnPropertyChanged(nameof(IsVisualMedia));
                OnPropertyChanged(nameof(IsFileMedia));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public long FileSizeBytes
    {
        get => _fileSizeBytes;
        set
        {
            if (_fileSizeBytes != value)
            {
                _fileSizeBytes = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FileSizeText));
                OnPropertyChanged(nameof(VoiceSizeSuffix));
                OnPropertyChanged(nameof(AttachmentStatusText));
            }
        }
    }

    public int AudioDurationSeconds
    {
        get => _audioDurationSeconds;
        set
        {
            if (_audioDurationSeconds != value)
            {
                _audioDurationSeconds = value;
                // Cached bars are discarded on a duration change unless they came from a
                // recording; recorded bars survive any duration change.
                if (!_hasCustomRecordedWaveform)
                    _voiceWaveformBars = null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AudioDurationText));
                OnPropertyChanged(nameof(VoiceTitleText));
                OnPropertyChanged(nameof(VoiceDurationLabel));
                OnPropertyChanged(nameof(VoiceWaveformBars));
                OnPropertyChanged(nameof(VideoDurationText));
            }
        }
    }

    public long CreatedAt
    {
        get => _createdAt;
        set
        {
            if (_createdAt != value)
            {
                _createdAt = value;
                // long.MinValue cannot match a stored timestamp, because TryGetLocalDate returns
                // before the cache check for any value of zero or below.
                _cachedLocalDateMs = long.MinValue; // invalidate cache
                OnPropertyChanged();
                OnPropertyChanged(nameof(TimeText));
                OnPropertyChanged(nameof(DisplayTimeText));
                OnPropertyChanged(nameof(FullTimestampTooltip));
            }
        }
    }

    /// <summary>
    /// Returns the cached local-date for this message, computing and memoizing on
    /// first access. The cache is invalidated automatically when <see cref="CreatedAt"/>
    /// changes.
    /// </summary>
    internal bool TryGetLocalDate(out DateTime localDate)
    {
        // Reads the field once, so the check, conversion and cache all use one value. Zero or
        // negative timestamps mean "no date", and the method returns false without caching.
        long ms = _createdAt;
        if (ms <= 0) { localDate = default; return false; }
        if (_cachedLocalDateMs == ms) { localDate = _cachedLocalDate; return true; }
        try
        {
            // Only the date part of local time is kept. For example, a message at 23:30 UTC viewed
            // in a zone two hours ahead of UTC falls on the next calendar day. An out-of-range
            // value makes FromUnixTimeMilliseconds throw, and the catch returns false without
            // caching, so the conversion is tried again on each call.
            localDate = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.Date;
            _cachedLocalDate = localDate;
            _cachedLocalDateMs = ms;
            return true;
        }
        catch { localDate = default; return false; }
    }

    public bool IsOwnMessage
    {
        get => _isOwnMessage;
        set
        {
            if (_isOwnMessage != value)
            {
                _isOwnMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSenderHeader));
                OnPropertyChanged(nameof(ShowStandardSenderHeader));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                OnPropertyChanged(nameof(ShowOverlaySenderBadge));
                OnPropertyChanged(nameof(ReserveGroupSenderAvatarGutter));
                OnPropertyChanged(nameof(ShowGroupSenderAvatar));
                OnPropertyChanged(nameof(DeliveryStatusIcon));
                OnPropertyChanged(nameof(DeliveryStatusColorHex));
                OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
                OnPropertyChanged(nameof(ReadByTooltip));
                OnPropertyChanged(nameof(BubbleBackgroundHex));
                OnPropertyChanged(nameof(BubbleBorderHex));
                OnPropertyChanged(nameof(BubbleCornerRadius));
                OnPropertyChanged(nameof(VisualMediaCornerRadius));
                OnPropertyChanged(nameof(ShowUnlistenedVoiceDot));
                OnPropertyChanged(nameof(VoiceListenedTooltip));
            }
        }
    }

    /// <summary>
    /// Plain auto-property with no notification; the bindable deleted state is IsDeleted.
    /// </summary>
    public long? DeletedAt { get; set; }

    /// <summary>Pipe-separated user IDs. <see cref="string.Empty"/> until someone plays the voice (null from JSON is coalesced in the setter).</summary>
    public string ListenedBy
    {
        get => _listenedBy;
        set
        {
            // Null is coalesced to empty, so IsVoiceListened and ShowUnlistenedVoiceDot only have
            // to test for blank text.
            var next = value ?? string.Empty;
            if (!string.Equals(_listenedBy, next, StringComparison.Ordinal))
            {
                _listenedBy = next;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsVoiceListened));
                OnPropertyChanged(nameof(ShowUnlistenedVoiceDot));
                OnPropertyChanged(nameof(VoiceListenedTooltip));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsVoiceListened =>
        IsAudioMedia && !IsDeleted && !string.IsNullOrWhiteSpace(_listenedBy);

    /// <summary>Blue badge on sent voice messages until anyone has played them.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowUnlistenedVoiceDot =>
        IsAudioMedia
        && !IsDeleted
        && DeliveryState == MessageDeliveryState.Sent
        && string.IsNullOrWhiteSpace(_listenedBy);

    [System.Text.Json.Serialization.JsonIgnore]
    public string VoiceListenedTooltip =>
        IsOwnMessage
            ? (IsVoiceListened ? $"Listened by {_listenedBy}" : "Not listened yet")
            : (IsVoiceListened ? "Played" : "New voice message");

    public long? EditedAt { get; set; }

    public bool IsDeleted
    {
        get => _isDeleted;
        set
        {
            if (_isDeleted != value)
            {
                _isDeleted = value;
                // Only the change to deleted clears the translation and link preview. Setting the
                // flag back to false does not restore them.
                if (_isDeleted)
                {
                    HideTranslation();
                    ClearLinkPreview();
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(EffectiveContent));
                OnPropertyChanged(nameof(HasContent));
                OnPropertyChanged(nameof(HasMedia));
                OnPropertyChanged(nameof(IsImageMedia));
                OnPropertyChanged(nameof(IsVideoMedia));
                OnPropertyChanged(nameof(IsVisualMedia));
                OnPropertyChanged(nameof(IsAudioMedia));
                OnPropertyChanged(nameof(IsFileMedia));
                OnPropertyChanged(nameof(DisplayTimeText));
                OnPropertyChanged(nameof(FullTimestampTooltip));
                OnPropertyChanged(nameof(ContentForegroundHex));
                OnPropertyChanged(nameof(HasReactions));
                OnPropertyChanged(nameof(BubbleBackgroundHex));
                OnPropertyChanged(nameof(BubbleBorderHex));
                OnPropertyChanged(nameof(HasLinkedDrawing));
                OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
                OnPropertyChanged(nameof(HasSubThreadReplies));
                OnPropertyChanged(nameof(HasReplyPreviewSenders));
                OnPropertyChanged(nameof(SubThreadContextMenuLabel));
                OnPropertyChanged(nameof(ShowPinnedBadge));
                OnPropertyChanged(nameof(ShowGroupItemPinnedBadge));
                OnPropertyChanged(nameof(ShowBookmarkBadge));
                OnPropertyChanged(nameof(HasReplyQuote));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                OnPropertyChanged(nameof(HasReplyToThumbnail));
                OnPropertyChanged(nameof(ShowReplyToVideoBadge));
                OnPropertyChanged(nameof(DeliveryStatusIcon));
                OnPropertyChanged(nameof(DeliveryStatusColorHex));
                OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
                OnPropertyChanged(nameof(ReadByTooltip));
                OnPropertyChanged(nameof(BubbleOpacity));
                OnPropertyChanged(nameof(BubblePadding));
                OnPropertyChanged(nameof(IsVoiceListened));
                OnPropertyChanged(nameof(ShowUnlistenedVoiceDot));
                OnPropertyChanged(nameof(VoiceListenedTooltip));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public bool IsEdited
    {
        get => _isEdited;
        set
        {
            if (_isEdited != value)
            {
                _isEdited = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayTimeText));
                OnPropertyChanged(nameof(FullTimestampTooltip));
            }
        }
    }

    public bool IsBookmarked
    {
        get => _isBookmarked;
        set
        {
            if (_isBookmarked != value)
            {
                _isBookmarked = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowBookmarkBadge));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowBookmarkBadge => _isBookmarked && !IsDeleted;

    /// <summary>
    /// Excluded from JSON, unlike IsBookmarked, so the serializer neither writes nor reads the pin
    /// state.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned != value)
            {
                _isPinned = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowPinnedBadge));
                OnPropertyChanged(nameof(ShowGroupItemPinnedBadge));
            }
        }
    }

    /// <summary>
    /// Wide "Pinned" chip in the header for standalone messages.
    /// Album members use a compact icon-only badge instead.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPinnedBadge => _isPinned && !IsDeleted && !IsGroupedMediaMember;

    /// <summary>
    /// Icon-only pin badge on individual items inside a media group.
    /// The card-level badge handles the header — this avoids double-badging.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowGroupItemPinnedBadge => _isPinned && !IsDeleted && IsGroupedMediaMember;

    public bool IsSilent
    {
        get => _isSilent;
        set
        {
            if (_isSilent != value)
            {
                _isSilent = value;
                OnPropertyChanged();
            }
        }
    }

    public long ScheduledAtMs
    {
        get => _scheduledAtMs;
        set
        {
            // Changing the schedule time also refreshes the reply and hover-action availability
            // and the time labels, because each of them reads IsScheduledPending or the schedule
            // time.
            if (_scheduledAtMs != value)
            {
                _scheduledAtMs = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsScheduledPending));
                OnPropertyChanged(nameof(CanReplyToMessage));
                OnPropertyChanged(nameof(ShowHoverActionsBar));
                OnPropertyChanged(nameof(DisplayTimeText));
                OnPropertyChanged(nameof(FullTimestampTooltip));
                OnPropertyChanged(nameof(DeliveryStatusIcon));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsScheduledPending =>
        _scheduledAtMs > 0
        && _deliveryState == MessageDeliveryState.Sent
        && _id <= 0;

    public string? DeliveryStatus
    {
        get => _deliveryStatus;
        set
        {
            if (_deliveryStatus != value)
            {
                _deliveryStatus = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsIncomingRead));
                OnPropertyChanged(nameof(DeliveryStatusIcon));
                OnPropertyChanged(nameof(DeliveryStatusColorHex));
                OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
                OnPropertyChanged(nameof(ReadByTooltip));
                OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
                OnPropertyChanged(nameof(ShowInlineSingleFileTimestamp));
                OnPropertyChanged(nameof(SingleFileContainerMargin));
                OnPropertyChanged(nameof(ShowBottomFooterRow));
            }
        }
    }

    public string? ReadBy
    {
        get => _readBy;
        set
        {
            if (_readBy != value)
            {
                _readBy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DeliveryStatusIcon));
                OnPropertyChanged(nameof(DeliveryStatusColorHex));
                OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
                OnPropertyChanged(nameof(ReadByTooltip));
            }
        }
    }

    /// <summary>bindable so ReactionSummaryText / HasReactions update on incremental changes</summary>
    public Dictionary<string, List<string>> Reactions
    {
        get => _reactions;
        set
        {
            // There is no equality check, so every assignment rebuilds the chips and raises the
            // full reaction set. Null becomes an empty dictionary with ordinal keys.
            _reactions = value ?? new Dictionary<string, List<string>>(StringComparer.Ordinal);
            RefreshReactions();
        }
    }

    /// <summary>
    /// Rebuild <see cref="ReactionChips"/> / <see cref="OwnReactionChips"/> /
    /// <see cref="ReactionSummaryText"/> / <see cref="HasReactions"/> after an
    /// in-place dictionary mutation. Call this instead of raising PropertyChanged
    /// directly from callers that mutate <see cref="Reactions"/>.
    /// </summary>
    public void RefreshReactions()
    {
        // Chips are rebuilt before any notification goes out, so bindings that react to these
        // events read the new chips rather than the previous ones.
        RebuildReactionChips();
        OnPropertyChanged(nameof(Reactions));
        OnPropertyChanged(nameof(ReactionChips));
        OnPropertyChanged(nameof(OwnReactionChips));
        OnPropertyChanged(nameof(HasOwnReactions));
        OnPropertyChanged(nameof(ReactionSummaryText));
        OnPropertyChanged(nameof(HasReactions));
        OnPropertyChanged(nameof(ShowGroupFooterReactionChips));
        NotifyFooterAndBubbleSpacingChanged();

        // Non-leader group items cascade the refresh to the group leader so
        // the leader's footer stays in sync.
        if (!_isGroupedMediaLeader && _groupMediaItems.Count > 0 && _groupMediaItems[0]._isGroupedMediaLeader)
            _groupMediaItems[0].RefreshReactions();
    }

    public MessageDeliveryState DeliveryState
    {
        get => _deliveryState;
        set
        {
            if (_deliveryState != value)
            {
                // A delivery change ripples into reactions, reply and hover actions, upload state
                // and footer spacing, because all of them read DeliveryState.
                _deliveryState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DeliveryStatusIcon));
                OnPropertyChanged(nameof(DeliveryStatusColorHex));
                OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
                OnPropertyChanged(nameof(ReadByTooltip));
                OnPropertyChanged(nameof(IsFailed));
                OnPropertyChanged(nameof(IsScheduledPending));
                OnPropertyChanged(nameof(ShowUnlistenedVoiceDot));
                OnPropertyChanged(nameof(VoiceListenedTooltip));
                OnPropertyChanged(nameof(CanReactToMessage));
                OnPropertyChanged(nameof(CanReplyToMessage));
                OnPropertyChanged(nameof(ShowHoverActionsBar));
                OnPropertyChanged(nameof(HasReactions));
                OnPropertyChanged(nameof(HasOwnReactions));
                OnPropertyChanged(nameof(ShowGroupFooterReactionChips));
                OnPropertyChanged(nameof(IsAttachmentUploading));
                OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
                NotifyFooterAndBubbleSpacingChanged();
                NotifyAttachmentDownloadChanged();
            }
        }
    }

    /// <summary>
    /// Notifies every computed footer/bubble-padding property that depends on the
    /// combined state of <see cref="DeliveryState"/>, <see cref="Reactions"/>, and
    /// <see cref="DeliveryStatus"/>. Use this after any operation that may flip
    /// "HasReactions" or "DeliveryState" on this item — including reassigning the
    /// Reactions dictionary (where all 11 dependents must be refreshed) and
    /// DeliveryState transitions.
    /// </summary>
    private void NotifyFooterAndBubbleSpacingChanged()
    {
        OnPropertyChanged(nameof(ShowInlineVoiceTimestamp));
        OnPropertyChanged(nameof(ShowInlineSingleFileTimestamp));
        OnPropertyChanged(nameof(ShowInlineCallTimestamp));
        OnPropertyChanged(nameof(SingleFileContainerMargin));
        OnPropertyChanged(nameof(VoiceContainerMargin));
        OnPropertyChanged(nameof(ShowBottomFooterRow));
        OnPropertyChanged(nameof(ShowOverlayTimeOnHover));
        OnPropertyChanged(nameof(BubblePadding));
        OnPropertyChanged(nameof(BottomFooterMargin));
        OnPropertyChanged(nameof(VisualMediaCornerRadius));
        OnPropertyChanged(nameof(BubbleMaxWidth));
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public BitmapSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            if (_thumbnailSource != value)
            {
                // Dimensions are sampled before and after the swap because thumbnail pixels are
                // only the last fallback in GetVisualMediaDimensions. The size properties are
                // re-raised only when the effective size changes. For example, with MediaWidth and
                // MediaHeight already 1200x900, a new thumbnail leaves them untouched.
                var previousDimensions = GetVisualMediaDimensions();
                _thumbnailSource = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasThumbnail));
                OnPropertyChanged(nameof(ShowPhotoBlurPlaceholder));
                OnPropertyChanged(nameof(ShowPhotoEmptyPlaceholder));
                OnPropertyChanged(nameof(ShowPhotoLoadingOverlay));
                OnPropertyChanged(nameof(ShowPhotoProgressRing));
                OnPropertyChanged(nameof(ShowPhotoDownloadPrompt));
                var nextDimensions = GetVisualMediaDimensions();
                if (previousDimensions != nextDimensions)
                {
                    OnPropertyChanged(nameof(EffectiveMediaAspectRatio));
                    OnPropertyChanged(nameof(SingleImagePlaceholderWidth));
                    OnPropertyChanged(nameof(SingleImagePlaceholderHeight));
                    OnPropertyChanged(nameof(BubbleMaxWidth));
                }
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasThumbnail => ThumbnailSource != null;

    [System.Text.Json.Serialization.JsonIgnore]
    public BitmapSource? BlurThumbnailSource
    {
        get
        {
            // Returns without decoding when a bitmap is cached, a decode was already tried, or
            // there is no string. In that case the result may be null.
            if (_blurThumbnailSource != null || _blurDecodeAttempted || string.IsNullOrWhiteSpace(_blurThumbB64))
                return _blurThumbnailSource;

            // The flag is set before decoding, so a decode that throws is not retried on the next
            // read.
            _blurDecodeAttempted = true;
            try
            {
                // Accepts bare base64 or a data URI. Everything up to and including "base64," is
                // dropped, case-insensitively, so "data:image/png;base64,<payload>" becomes
                // "<payload>".
                var raw = _blurThumbB64.Trim();
                var comma = raw.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                if (comma >= 0)
                    raw = raw[(comma + "base64,".Length)..];

                // Malformed base64 throws FormatException, which the catch below turns into a null
                // result. Zero bytes also return null with the attempted flag still set.
                var bytes = Convert.FromBase64String(raw);
                if (bytes.Length == 0)
                    return null;

                using var ms = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Only the width is set, so WPF scales the height to keep the aspect ratio, and
                // the decoded bitmap stays small.
                bitmap.DecodePixelWidth = 64;
                // OnLoad reads the whole stream during EndInit. That is required because the using
                // declaration disposes the MemoryStream when the try block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, so it can be shared across threads and
                // bound without change tracking.
                bitmap.Freeze();
                _blurThumbnailSource = bitmap;
            }
            catch
            {
                // Any decode failure leaves null with the attempted flag still set, so no retry
                // happens until BlurThumbB64 changes.
                _blurThumbnailSource = null;
            }

            return _blurThumbnailSource;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasBlurThumbnail => BlurThumbnailSource != null;

    /// <summary>
    /// Tier-1 blur placeholder — shows while the real thumbnail hasn't decoded yet
    /// but a <c>blur_thumb_b64</c> is available.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPhotoBlurPlaceholder => IsImageMedia && !HasThumbnail && HasBlurThumbnail;

    /// <summary>Tier-0 empty placeholder — loading state or download prompt, no blur or thumb.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPhotoEmptyPlaceholder => IsImageMedia && !HasThumbnail && !HasBlurThumbnail;

    /// <summary>Loading overlay (spinner / Photo label) when thumbnail not ready.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPhotoLoadingOverlay => IsImageMedia && !HasThumbnail;

    /// <summary>Download ring when an image attachment is loading or in progress.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPhotoProgressRing => IsImageMedia && !HasThumbnail && IsAttachmentDownloading;

    /// <summary>Download arrow when user can start loading a photo or video still.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowPhotoDownloadPrompt => IsImageMedia && !HasThumbnail && !IsAttachmentDownloading;

    private (int width, int height) GetVisualMediaDimensions()
    {
        // Each source is used only when both of its sides are positive, and the order is upload
        // size, then video size, then thumbnail pixels. For example, MediaWidth 0 with video
        // 1080x1920 yields (1080, 1920). The result is therefore either two positive numbers or
        // (0, 0).
        if (MediaWidth > 0 && MediaHeight > 0)
            return (MediaWidth, MediaHeight);
        if (VideoWidth > 0 && VideoHeight > 0)
            return (VideoWidth, VideoHeight);
        var thumb = ThumbnailSource;
        if (thumb is null || thumb.PixelWidth <= 0 || thumb.PixelHeight <= 0)
            return (0, 0);
        return (thumb.PixelWidth, thumb.PixelHeight);
    }

    /// <summary>
    /// Natural aspect ratio for images/videos, using the known upload/poster-derived
    /// dimensions when available and the currently decoded thumbnail only as a fallback.
    /// Falls back to 4:3 until either source is known.
    /// E.g. a tall 9:16 portrait video → ~0.5625 ratio → tall narrow bubble.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double EffectiveMediaAspectRatio
    {
        get
        {
            var (w, h) = GetVisualMediaDimensions();
            // Because the helper returns either positive pairs or (0, 0), only the unknown case
            // reaches the 4:3 fallback, and the ratio is otherwise always positive.
            if (h <= 0) return 4.0 / 3.0;
            return (double)w / h;
        }
    }

    /// <summary>
    /// Width for the single-image photo/video still placeholder so the box matches
    /// the asset aspect (portrait or landscape) up to the same display limits on each axis.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double SingleImagePlaceholderWidth
    {
        get
        {
            var (w, h) = GetVisualMediaDimensions();
            // The unknown-size fallback 280x210 is 4:3, matching the fallback of
            // EffectiveMediaAspectRatio.
            if (w <= 0 || h <= 0) return 280;
            const double maxW = 360;
            const double maxH = 380;
            // The scale fits the box inside 360x380 without enlarging. For example, 1200x900 gives
            // scale min(0.3, 0.42) = 0.3, so width 360 and height 270, and portrait 1080x1920
            // gives scale 0.198, so width 214 and height 380.
            var scale = Math.Min(1, Math.Min(maxW / w, maxH / h));
            // Width is clamped to 160..360 after rounding, so a 100x100 image reports 160 here.
            return Math.Max(160, Math.Min(360, Math.Round(w * scale)));
        }
    }

    /// <summary>Height that matches <see cref="SingleImagePlaceholderWidth"/> and source aspect.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double SingleImagePlaceholderHeight
    {
        get
        {
            var (w, h) = GetVisualMediaDimensions();
            if (w <= 0 || h <= 0) return 210;
            const double maxW = 360;
            const double maxH = 380;
            var scale = Math.Min(1, Math.Min(maxW / w, maxH / h));
            // Height is clamped to 120..380 after rounding. For example, 100x100 reports 120, and
            // a wide 2000x200 image scales to 36 but reports 120.
            return Math.Max(120, Math.Min(380, Math.Round(h * scale)));
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFailed => DeliveryState == MessageDeliveryState.Failed;

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveContent
    {
        get
        {
            // A group leader with more than one item shows the group caption instead of its own
            // text. A deleted message shows fixed wording chosen by IsOwnMessage, whatever Content
            // holds.
            if (!IsDeleted)
                return _isGroupedMediaLeader && _groupMediaItems.Count > 1
                    ? _groupCaptionText
                    : Content;
            return IsOwnMessage ? "You deleted this message" : "This message was deleted";
        }
    }
}
