/*
 * Works out how one chat message row looks and behaves in the conversation timeline: call titles
 * and colours, pin and system-event hiding, unread and date divider spacing, reply quotes,
 * forwarded headers, sub-thread counts, translation state and bubble geometry. Most members are
 * computed from other members, so a setter that changes stored state raises PropertyChanged for
 * every computed property that reads it. Layout flags such as cluster continuation, date separator
 * and unread divider live in private fields that the timeline sets, and the bubble margins,
 * corners and headers are derived from them. Reply-target visuals come from
 * ResolveVisualPreviewInfo on the quoted message and are copied in through ApplyReplyTargetMedia.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models;

public partial class DiscussMessageItem : INotifyPropertyChanged
{
    /// <summary>
    /// Call card title taken from the raw content, so it refreshes only when Content changes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CallDisplayTitle => FormatCallAuditTitle(Content);

    /// <summary>
    /// Strips one pair of surrounding square brackets and any leading call emojis. For example "[📞
    /// Voice call]" becomes "📞 Voice call", the loop removes the emoji, and the trim leaves "Voice
    /// call".
    /// </summary>
    internal static string FormatCallAuditTitle(string rawContent)
    {
        // Null content becomes empty so the later checks never throw; content that is empty or
        // only an emoji falls through to "Call".
        var s = (rawContent ?? string.Empty).Trim();
        // Only one bracket pair is removed, so "[[x]]" becomes "[x]".
        if (s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal) && s.Length >= 2)
            s = s.Substring(1, s.Length - 2).Trim();
        // The last entry carries the U+FE0F variation selector, so both the plain and the selector
        // forms of that emoji are stripped.
        var emojis = new[] { "📞", "📹", "👥", "🎥", "☎\uFE0F" };
        bool stripped;
        // Repeats until no emoji matches, so stacked prefixes such as "📞📹 Call" are all removed,
        // whatever order they come in.
        do
        {
            stripped = false;
            // Stray variation selectors and spaces left by an earlier strip are trimmed first, so
            // the StartsWith checks see the next emoji directly.
            s = s.TrimStart('\uFE0F', ' ', '\t');
            foreach (var e in emojis)
            {
                if (s.StartsWith(e, StringComparison.Ordinal))
                {
                    s = s.Substring(e.Length);
                    stripped = true;
                    break;
                }
            }
        } while (stripped);
        s = s.TrimStart('\uFE0F', ' ', '\t').Trim();
        // A title that is blank after stripping falls back to the fixed label "Call".
        return string.IsNullOrWhiteSpace(s) ? "Call" : s;
    }

    /// <summary>
    /// Missed calls get a red badge: the pressed red in dark theme and the border red in light
    /// theme. All other calls use the green pressed colour.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CallIconBadgeBackgroundHex =>
        IsMissedCall
            ? (ThemePalette.IsDarkActive ? ThemePalette.GetHex("Evtarel.Soft.RedPressed") : ThemePalette.GetHex("Evtarel.Soft.RedBorder"))
            : ThemePalette.GetHex("Evtarel.Soft.GreenPressed");

    /// <summary>
    /// The call meta text follows the same missed-or-answered split as the badge, again with
    /// separate red keys for dark and light themes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CallMetaForegroundHex =>
        IsMissedCall
            ? (ThemePalette.IsDarkActive ? ThemePalette.GetHex("Evtarel.Soft.RedFg") : ThemePalette.GetHex("Evtarel.Accent.RedButtonHover"))
            : ThemePalette.GetHex("Evtarel.Soft.GreenFg");

    /// <summary>
    /// The three system type names are compared case-insensitively, so "system_pin" also counts.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSystemEvent =>
        string.Equals(MessageType, "SYSTEM", StringComparison.OrdinalIgnoreCase)
        || string.Equals(MessageType, "SYSTEM_PIN", StringComparison.OrdinalIgnoreCase)
        || string.Equals(MessageType, "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pin/unpin system events; these rows are hidden from the timeline.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPinSystemEvent
    {
        // SYSTEM_PIN always counts, and any type other than SYSTEM_EVENT never does. For
        // SYSTEM_EVENT rows the quick tag is checked first, and only then the preview text.
        get
        {
            if (string.Equals(MessageType, "SYSTEM_PIN", StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.Equals(MessageType, "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase))
                return false;
            if (DiscussSession.IsPinSystemEventQuickTag(QuickTag))
                return true;

            // The phrase checks run on the sanitized preview and not on the raw Content, and an
            // empty preview counts as not a pin event.
            var pv = DiscussDialogItem.SanitizeSystemEventPreview(Content);
            if (string.IsNullOrEmpty(pv))
                return false;
            // Each phrase begins with a space, so the verb has to follow a word such as the
            // actor's name. "X unpinned" matches through EndsWith, but a bare "pinned" at the
            // start of the preview does not match.
            return pv.Contains(" pinned:", StringComparison.OrdinalIgnoreCase)
                   || pv.Contains(" pinned ", StringComparison.OrdinalIgnoreCase)
                   || pv.Contains(" unpinned:", StringComparison.OrdinalIgnoreCase)
                   || pv.Contains(" unpinned ", StringComparison.OrdinalIgnoreCase)
                   || pv.EndsWith(" unpinned", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Hides rows folded into a media group and pin system events from the timeline.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsHiddenFromTimeline => IsHiddenInMediaGroup || IsPinSystemEvent;

    /// <summary>
    /// Only an exact "READ" status in any letter case counts; any other or null status is unread.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsIncomingRead =>
        string.Equals(DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase);

    /// <summary>Incoming rows that count toward the sticky unread divider.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEligibleForUnreadAnchor => !IsDeleted && !IsOwnMessage && !IsSystemEvent;

    /// <summary>Stable timeline key — DB id wins; optimistic sends fall back to the local temp id, then a text signature.</summary>
    public string GetStableTimelineKey()
    {
        // A saved row with an id above zero is always keyed by that id, even if it also has a temp
        // id. This keeps the key the same when an optimistic send is later confirmed and given an
        // id.
        if (Id > 0)
            return $"id:{Id}";
        if (!string.IsNullOrWhiteSpace(LocalTempId))
            return "tmp:" + LocalTempId.Trim();
        // The last fallback joins the creation time, the trimmed sender and a hash of the text.
        // Two rows with the same values for all three would get the same key.
        var txt = Content ?? string.Empty;
        return $"anon:{CreatedAt}:{(Sender ?? string.Empty).Trim()}:{ComputeStableHash(txt)}";
    }

    /// <summary>
    /// Own messages and call rows never show the sender name.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSenderHeader => !IsOwnMessage && !IsCallMessage;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is three separate tests: a thread id starting with
    /// "dm_", the NON_PROJECT project file, or a task id starting with "DM_", all case-insensitive.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDirectThread => !string.IsNullOrWhiteSpace(ThreadId) && ThreadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(TaskId) && TaskId.StartsWith("DM_", StringComparison.OrdinalIgnoreCase);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDirectContext => _isDirectContext;

    /// <summary>
    /// The context flag set by the timeline can force direct-thread behaviour even when the row's
    /// own ids do not mark it as direct.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool EffectiveIsDirectThread => _isDirectContext || IsDirectThread;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsClusterContinuation => _isClusterContinuation;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsClusterFollowed => _isClusterFollowed;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFirstVisibleInTimeline => _isFirstVisibleInTimeline;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLastVisibleInTimeline => _isLastVisibleInTimeline;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowDateSeparator => _showDateSeparator;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DateSeparatorText => _dateSeparatorText;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowUnreadDivider => _showUnreadDivider;

    [System.Text.Json.Serialization.JsonIgnore]
    public int UnreadDividerCount => _unreadDividerCount;

    /// <summary>
    /// A count of 0 or 1 shows the plain label, and 5 gives "5 Unread Messages".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string UnreadDividerText => _unreadDividerCount <= 1 ? "Unread Messages" : $"{_unreadDividerCount} Unread Messages";

    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness UnreadDividerMargin
    {
        // With a date separator the divider has no top margin. Otherwise it gets 10 after a
        // previous message, or 8 on the first row, and always 10 below.
        get
        {
            if (_showDateSeparator)
                return new Thickness(0, 0, 0, 10);
            return _hasPreviousMessage ? new Thickness(0, 10, 0, 10) : new Thickness(0, 8, 0, 10);
        }
    }

    /// <summary>
    /// The spacing is zero on hidden grouped rows, under a date separator or unread divider, and on
    /// the first row. Otherwise a cluster continuation gets 2, or 4 for frameless media, and a new
    /// cluster starts 8 below the previous row.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness BubbleItemMargin =>
        _isHiddenInMediaGroup || _showDateSeparator || _showUnreadDivider || !_hasPreviousMessage
            ? new Thickness(0)
            : _isClusterContinuation
                ? new Thickness(0, IsFramelessVisualMedia ? 4 : 2, 0, 0)
                : new Thickness(0, 8, 0, 0);

    /// <summary>
    /// Deleted media loses its frameless look and falls back to a normal bubble.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFramelessVisualMedia => !IsDeleted && (IsVisualMedia || IsImageAlbumGroup);

    public long? ReplyToId
    {
        get => _replyToId;
        // Setting the same id again does nothing, so the cached reply visuals survive repeated
        // assignments.
        set
        {
            if (_replyToId != value)
            {
                _replyToId = value;
                // A new target makes the old thumbnail, video flag, URL and local path stale, so
                // they are reset here. ApplyReplyTargetMedia has to run after this setter, or its
                // results are wiped.
                _replyToThumbnailSource = null;
                _replyToIsVideo = false;
                _replyToIsExternalPreview = false;
                _replyToVisualUrl = string.Empty;
                _replyToVisualLocalPath = string.Empty;
                OnPropertyChanged(nameof(ReplyToId));
                OnPropertyChanged(nameof(HasReplyQuote));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                OnPropertyChanged(nameof(ReplyToThumbnailSource));
                OnPropertyChanged(nameof(HasReplyToThumbnail));
                OnPropertyChanged(nameof(ReplyToIsVideo));
                OnPropertyChanged(nameof(ShowReplyToVideoBadge));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public string ReplyToSender
    {
        get => _replyToSender;
        set
        {
            // Null becomes empty, so the string is never null and setting null over empty raises
            // no change.
            var normalized = value ?? string.Empty;
            if (_replyToSender != normalized)
            {
                _replyToSender = normalized;
                OnPropertyChanged(nameof(ReplyToSender));
                OnPropertyChanged(nameof(ReplyToSenderDisplay));
                OnPropertyChanged(nameof(HasReplyQuote));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public string ReplyToContent
    {
        get => _replyToContent;
        set
        {
            var normalized = value ?? string.Empty;
            if (_replyToContent != normalized)
            {
                _replyToContent = normalized;
                OnPropertyChanged(nameof(ReplyToContent));
                OnPropertyChanged(nameof(ReplyToContentDisplay));
                OnPropertyChanged(nameof(HasReplyQuote));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                NotifyVisualLayoutChanged();
            }
        }
    }

    /// <summary>Number of replies in this message's sub-thread. 0 = none.</summary>
    public int ReplyCount
    {
        get => _replyCount;
        set
        {
            // Negative counts are clamped, so -3 is stored as 0.
            int next = Math.Max(0, value);
            if (_replyCount != next)
            {
                _replyCount = next;
                OnPropertyChanged(nameof(ReplyCount));
                OnPropertyChanged(nameof(HasSubThreadReplies));
                OnPropertyChanged(nameof(HasReplyPreviewSenders));
                OnPropertyChanged(nameof(SubThreadReplyBadgeText));
                OnPropertyChanged(nameof(SubThreadContextMenuLabel));
            }
        }
    }

    /// <summary>Comma-separated senders who replied in the sub-thread — for bubble footer avatars.</summary>
    public string ReplyPreviewSenders
    {
        get => _replyPreviewSenders;
        set
        {
            var normalized = value ?? string.Empty;
            if (_replyPreviewSenders != normalized)
            {
                _replyPreviewSenders = normalized;
                OnPropertyChanged(nameof(ReplyPreviewSenders));
                OnPropertyChanged(nameof(HasReplyPreviewSenders));
            }
        }
    }

    /// <summary>
    /// Deleted and call rows never show a sub-thread footer, whatever the count.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSubThreadReplies => !IsDeleted && !IsCallMessage && _replyCount > 0;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasReplyPreviewSenders => HasSubThreadReplies && !string.IsNullOrWhiteSpace(_replyPreviewSenders);

    /// <summary>
    /// Only exactly 1 takes the singular; 0 gives "0 replies", but HasSubThreadReplies hides the
    /// badge in that case.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SubThreadReplyBadgeText => _replyCount == 1 ? "1 reply" : $"{_replyCount} replies";

    /// <summary>
    /// With 0 replies the menu offers to start a thread, and with 3 it reads "View thread (3)".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SubThreadContextMenuLabel => _replyCount > 0 ? $"View thread ({_replyCount})" : "Reply in thread";

    [System.Text.Json.Serialization.JsonIgnore]
    public string AttachmentBadgeLabel
    {
        get
        {
            // Rows without media get no badge. Otherwise the first true check wins: image, then
            // video, then audio, then the generic attachment label with its file name.
            if (!HasMedia)
                return string.Empty;

            if (IsImageMedia)
                return "📷 Photo";
            if (IsVideoMedia)
                return "🎬 Video";
            if (IsAudioMedia)
                return "🎤 Voice note";
            return string.IsNullOrWhiteSpace(FileName) ? "📎 Attachment" : "📎 " + FileName;
        }
    }

    public string ForwardedFromUsername
    {
        get => _forwardedFromUsername;
        set
        {
            var normalized = value ?? string.Empty;
            if (_forwardedFromUsername != normalized)
            {
                _forwardedFromUsername = normalized;
                OnPropertyChanged(nameof(ForwardedFromUsername));
                OnPropertyChanged(nameof(HasForwardedHeader));
                OnPropertyChanged(nameof(ShowBubbleTopHeader));
                OnPropertyChanged(nameof(ForwardedHeaderText));
                NotifyVisualLayoutChanged();
            }
        }
    }

    public long? ForwardedFromDate
    {
        get => _forwardedFromDate;
        set
        {
            if (_forwardedFromDate != value)
            {
                _forwardedFromDate = value;
                OnPropertyChanged(nameof(ForwardedFromDate));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsJumpHighlighted
    {
        get => _isJumpHighlighted;
        set
        {
            // A grouped media member highlights its own tile while any other row highlights the
            // whole row, and the bubble colours are re-read as well.
            if (_isJumpHighlighted != value)
            {
                _isJumpHighlighted = value;
                OnPropertyChanged(nameof(IsJumpHighlighted));
                OnPropertyChanged(nameof(ShowRowJumpHighlight));
                OnPropertyChanged(nameof(ShowGroupItemJumpHighlight));
                OnPropertyChanged(nameof(BubbleBackgroundHex));
                OnPropertyChanged(nameof(BubbleBorderHex));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowRowJumpHighlight => _isJumpHighlighted && !IsGroupedMediaMember;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowGroupItemJumpHighlight => _isJumpHighlighted && IsGroupedMediaMember;

    /// <summary>
    /// A quote appears when any of the three reply fields is set. A ReplyToId that is null, zero or
    /// negative does not count by itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasReplyQuote => !IsDeleted && (ReplyToId is > 0 || !string.IsNullOrWhiteSpace(ReplyToSender) || !string.IsNullOrWhiteSpace(ReplyToContent));

    [System.Text.Json.Serialization.JsonIgnore]
    public string ReplyToSenderDisplay => string.IsNullOrWhiteSpace(ReplyToSender) ? "Message" : ReplyToSender;

    /// <summary>
    /// Stored reply text is turned into plain text by the formatter for the one-line quote, and
    /// blank text shows the "Quoted message" placeholder.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ReplyToContentDisplay =>
        string.IsNullOrWhiteSpace(ReplyToContent)
            ? "Quoted message"
            : TelegramMessageFormatter.ToPlainText(ReplyToContent);

    [System.Text.Json.Serialization.JsonIgnore]
    public BitmapSource? ReplyToThumbnailSource
    {
        get => _replyToThumbnailSource;
        set
        {
            // Reference comparison is used, so assigning the same bitmap object again raises no
            // notifications.
            if (!ReferenceEquals(_replyToThumbnailSource, value))
            {
                _replyToThumbnailSource = value;
                OnPropertyChanged(nameof(ReplyToThumbnailSource));
                OnPropertyChanged(nameof(HasReplyToThumbnail));
                OnPropertyChanged(nameof(ShowReplyToVideoBadge));
                NotifyVisualLayoutChanged();
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasReplyToThumbnail => !IsDeleted && ReplyToThumbnailSource is not null;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ReplyToIsVideo
    {
        get => _replyToIsVideo;
        set
        {
            if (_replyToIsVideo != value)
            {
                _replyToIsVideo = value;
                OnPropertyChanged(nameof(ReplyToIsVideo));
                OnPropertyChanged(nameof(ShowReplyToVideoBadge));
            }
        }
    }

    /// <summary>
    /// The video badge needs both a loaded thumbnail and the video flag, so a video reply without a
    /// bitmap shows no badge.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowReplyToVideoBadge => HasReplyToThumbnail && _replyToIsVideo;

    /// <summary>
    /// This and the next two fields are stored without change notification and are reset by the
    /// ReplyToId setter.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool ReplyToIsExternalPreview
    {
        get => _replyToIsExternalPreview;
        set => _replyToIsExternalPreview = value;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    internal string ReplyToVisualUrl
    {
        get => _replyToVisualUrl;
        set => _replyToVisualUrl = value ?? string.Empty;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    internal string ReplyToVisualLocalPath
    {
        get => _replyToVisualLocalPath;
        set => _replyToVisualLocalPath = value ?? string.Empty;
    }

    /// <summary>
    /// Finds the thumbnail that should represent this message when another message quotes it. The
    /// message's own media is tried first, then the first usable album item, then a link preview,
    /// and otherwise default is returned.
    /// </summary>
    public DiscussVisualPreviewInfo ResolveVisualPreviewInfo()
    {
        // A deleted message never offers a preview.
        if (IsDeleted)
            return default;

        // For an album, the first member that is not null, not deleted and is visual media is
        // used.
        var visual = IsVisualMedia
            ? this
            : IsImageAlbumGroup
                ? GroupMediaItems.FirstOrDefault(g => g is not null && !g.IsDeleted && g.IsVisualMedia)
                : null;

        if (visual is not null)
        {
            var isVideo = visual.IsVideoMedia;
            // Videos use only their poster URL. Images prefer the thumbnail URL and fall back to
            // the full media URL, and all URLs are trimmed.
            var url = isVideo
                ? (visual.PosterUrl ?? string.Empty).Trim()
                : (!string.IsNullOrWhiteSpace(visual.ImageThumbUrl)
                    ? visual.ImageThumbUrl.Trim()
                    : (visual.MediaUrl ?? string.Empty).Trim());
            // A local file path is passed on only for images, never for videos.
            var local = visual.IsImageMedia && !string.IsNullOrWhiteSpace(visual.LocalFilePath)
                ? visual.LocalFilePath.Trim()
                : null;
            // The last argument is false here and true in the link-preview branch below.
            return new DiscussVisualPreviewInfo(visual.ThumbnailSource, isVideo, url, local, false);
        }

        // Calls, files and voice notes with no visual media never fall through to link previews.
        if (IsCallMessage || IsFileMedia || IsAudioMedia)
            return default;

        // A YouTube video id is looked up only when a previewable URL was found.
        var linkUrl = LinkPreviewService.ExtractPreviewableUrl(this);
        var ytId = !string.IsNullOrWhiteSpace(linkUrl)
            ? LinkPreviewService.TryExtractYouTubeVideoId(linkUrl)
            : null;
        var isYoutube = !string.IsNullOrWhiteSpace(ytId);
        // A link counts as having a thumbnail if there is a cached bitmap, a preview image URL, or
        // a recognised YouTube id.
        var previewUrl = (_linkPreview?.ImageUrl ?? string.Empty).Trim();
        var hasLinkThumb = _linkPreviewThumbnail is not null
            || !string.IsNullOrWhiteSpace(previewUrl)
            || isYoutube;
        if (!hasLinkThumb)
            return default;

        // The preview's own image URL wins. Otherwise a YouTube link gets that service's standard
        // thumbnail address built from the id, and anything else gets an empty URL.
        var resolvedUrl = !string.IsNullOrWhiteSpace(previewUrl)
            ? previewUrl
            : isYoutube
                ? $"https://i.ytimg.com/vi/{ytId}/hqdefault.jpg"
                : string.Empty;

        // A link preview is treated as video when the row already says so, when the service
        // recognises the URL and site name as video, or when it is a YouTube link.
        var isVideoLinkSource = IsVideoLinkPreview
            || (!string.IsNullOrWhiteSpace(linkUrl)
                && LinkPreviewService.IsVideoPreviewUrl(linkUrl, _linkPreview?.SiteName))
            || isYoutube;

        return new DiscussVisualPreviewInfo(
            _linkPreviewThumbnail,
            isVideoLinkSource,
            resolvedUrl,
            null,
            true);
    }

    /// <summary>
    /// Copies the quoted message's preview into this row's reply fields. A null target is turned
    /// into default info.
    /// </summary>
    public void ApplyReplyTargetMedia(DiscussMessageItem? target)
    {
        var info = target?.ResolveVisualPreviewInfo() ?? default;

        // When the info has no source, nothing changes and earlier reply visuals stay.
        if (!info.HasAnySource)
            return;

        // The two flags are always overwritten, but the URL, the local path and the bitmap are set
        // only when present, so a missing value never clears an existing one.
        ReplyToIsExternalPreview = info.IsExternalPreview;
        ReplyToIsVideo = info.IsVideo;

        if (!string.IsNullOrWhiteSpace(info.Url))
            ReplyToVisualUrl = info.Url;
        if (!string.IsNullOrWhiteSpace(info.LocalPath))
            ReplyToVisualLocalPath = info.LocalPath;
        if (info.CachedBitmap is not null)
            ReplyToThumbnailSource = info.CachedBitmap;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasForwardedHeader => !IsDeleted && !string.IsNullOrWhiteSpace(ForwardedFromUsername);

    [System.Text.Json.Serialization.JsonIgnore]
    public string ForwardedHeaderText => string.IsNullOrWhiteSpace(ForwardedFromUsername)
        ? string.Empty
        : "Forwarded from " + ForwardedFromUsername;

    /// <summary>
    /// Only frameless media needs a separate header strip above the image, and only when there is a
    /// forwarded line or a reply quote to show.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasTopHeaderAboveMedia => IsFramelessVisualMedia && (HasForwardedHeader || HasReplyQuote);

    /// <summary>
    /// Frameless media has no bubble padding, so its header gets its own inset. Framed bubbles just
    /// add 5 below the header.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness TopBubbleHeaderMargin =>
        IsFramelessVisualMedia
            ? new Thickness(10, 7, 10, 6)
            : new Thickness(0, 0, 0, 5);

    /// <summary>
    /// Frameless media without a header strip shows the sender as an overlay badge instead, so the
    /// two sender displays never show together. Direct threads and cluster continuations show
    /// neither.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowStandardSenderHeader =>
        HasSenderHeader
        && (!IsFramelessVisualMedia || HasTopHeaderAboveMedia)
        && !EffectiveIsDirectThread
        && !IsClusterContinuation;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowBubbleTopHeader => HasForwardedHeader || ShowStandardSenderHeader || HasReplyQuote;

    /// <summary>
    /// This is the overlay counterpart of ShowStandardSenderHeader. It is true exactly when
    /// frameless media would otherwise show a sender but has no header strip above it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowOverlaySenderBadge =>
        HasSenderHeader && IsFramelessVisualMedia && !HasTopHeaderAboveMedia
        && !EffectiveIsDirectThread && !IsClusterContinuation;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTranslating
    {
        get => _isTranslating;
        // The translation state setters are private, so only members of this class can change it,
        // and each change refreshes the translation UI as a group.
        private set
        {
            if (_isTranslating != value)
            {
                _isTranslating = value;
                OnPropertyChanged(nameof(IsTranslating));
                NotifyTranslationUiChanged();
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTranslationVisible
    {
        get => _isTranslationVisible;
        private set
        {
            if (_isTranslationVisible != value)
            {
                _isTranslationVisible = value;
                OnPropertyChanged(nameof(IsTranslationVisible));
                NotifyTranslationUiChanged();
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TranslatedText
    {
        get => _translatedText;
        private set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_translatedText, normalized, StringComparison.Ordinal))
            {
                _translatedText = normalized;
                OnPropertyChanged(nameof(TranslatedText));
                NotifyTranslationUiChanged();
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TranslationSourceLang
    {
        get => _translationSourceLang;
        // A change of source or target language affects only the footer label, so the full
        // translation UI is not refreshed.
        private set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_translationSourceLang, normalized, StringComparison.Ordinal))
            {
                _translationSourceLang = normalized;
                OnPropertyChanged(nameof(TranslationSourceLang));
                OnPropertyChanged(nameof(TranslationFooterLabel));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TranslationTargetLang
    {
        get => _translationTargetLang;
        private set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_translationTargetLang, normalized, StringComparison.Ordinal))
            {
                _translationTargetLang = normalized;
                OnPropertyChanged(nameof(TranslationTargetLang));
                OnPropertyChanged(nameof(TranslationFooterLabel));
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TranslationError
    {
        get => _translationError;
        private set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_translationError, normalized, StringComparison.Ordinal))
            {
                _translationError = normalized;
                OnPropertyChanged(nameof(TranslationError));
                NotifyTranslationUiChanged();
            }
        }
    }

    /// <summary>
    /// A voice note shows its time inside the player only when nothing below it needs the footer
    /// row: no text, no reactions, no failure and no translation.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowInlineVoiceTimestamp =>
        IsAudioMedia && !ShowTextContent && !HasReactions && !IsFailed && !ShowTranslationSection;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowInlineSingleFileTimestamp =>
        IsSingleFileMedia && !ShowTextContent && !HasReactions && !IsFailed && !ShowLinkedDrawingBadge && !ShowTranslationSection;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowInlineCallTimestamp =>
        ShowCallCard && !HasReactions && !IsFailed && !ShowTranslationSection;

    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness SingleFileContainerMargin =>
        ShowBottomFooterRow ? new Thickness(0, 1, 0, 7) : new Thickness(0, 1, 0, 1);

    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness VoiceContainerMargin =>
        ShowBottomFooterRow ? new Thickness(0, 1, 0, 5) : new Thickness(0, 1, 0, 1);

    /// <summary>
    /// The footer row is dropped only for layouts that place the time inline or over the media.
    /// Text, reactions, a failed send, a translation or a link preview bring it back in every case.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowBottomFooterRow =>
        !(IsFramelessVisualMedia || ShowInlineVoiceTimestamp || ShowInlineSingleFileTimestamp || ShowInlineCallTimestamp)
        || ShowTextContent
        || HasReactions
        || IsFailed
        || ShowTranslationSection
        || ShowLinkPreview;

    /// <summary>
    /// Frameless media without a footer shows its time as an overlay on hover.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowOverlayTimeOnHover => IsFramelessVisualMedia && !ShowBottomFooterRow;

    /// <summary>
    /// The name is trimmed and the first UploadHashPrefixRegex match is removed. If nothing would
    /// be left, the trimmed original is returned, so a non-blank input never comes back blank.
    /// </summary>
    public static string FormatDisplayFileName(string? rawFileName)
    {
        var normalized = (rawFileName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(normalized))
            return string.Empty;

        var withoutHashPrefix = UploadHashPrefixRegex.Replace(normalized, string.Empty, 1).TrimStart();
        return string.IsNullOrWhiteSpace(withoutHashPrefix) ? normalized : withoutHashPrefix;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayFileName => FormatDisplayFileName(FileName);

    /// <summary>
    /// The first matching case sets the padding: frameless media has none, call cards get tighter
    /// padding with a wider right side, and deleted rows are slightly shorter than normal text
    /// bubbles.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness BubblePadding =>
        IsFramelessVisualMedia
            ? new Thickness(0)
            : ShowCallCard
                ? new Thickness(8, 6, 11, 6)
                : IsDeleted
                    ? new Thickness(10, 4, 10, 4)
                    : new Thickness(10, 5, 10, 6);

    /// <summary>
    /// Deleted rows are drawn at 78% opacity.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double BubbleOpacity => IsDeleted ? 0.78 : 1.0;

    /// <summary>
    /// Only frameless media with a footer needs this inset, because its bubble padding is zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Thickness BottomFooterMargin =>
        IsFramelessVisualMedia && ShowBottomFooterRow
            ? new Thickness(10, 5, 10, 6)
            : new Thickness(0);

    /// <summary>
    /// Corner radii for transparent visual-media bubbles.
    /// Top corners square off when a forwarded/reply header sits directly above media.
    /// Bottom corners square off when the footer row sits directly below.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CornerRadius VisualMediaCornerRadius
    {
        get
        {
            var base_ = BubbleCornerRadius;
            // Each corner is set to zero where a header or footer touches it, and otherwise sits 1
            // inside the bubble radius. For a standalone own message with no header or footer, all
            // four corners are 13.
            double topL = HasTopHeaderAboveMedia ? 0 : Math.Max(0, base_.TopLeft - 1);
            double topR = HasTopHeaderAboveMedia ? 0 : Math.Max(0, base_.TopRight - 1);
            double botR = ShowBottomFooterRow ? 0 : Math.Max(0, base_.BottomRight - 1);
            double botL = ShowBottomFooterRow ? 0 : Math.Max(0, base_.BottomLeft - 1);
            return new CornerRadius(topL, topR, botR, botL);
        }
    }

    /// <summary>
    /// WPF's CornerRadius takes top-left, top-right, bottom-right, bottom-left in that order. Own
    /// messages narrow their right-side corners to 5 inside a cluster and incoming messages narrow
    /// their left-side corners, the top one as a continuation and the bottom one when followed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CornerRadius BubbleCornerRadius
        => IsOwnMessage
            ? new CornerRadius(14, IsClusterContinuation ? 5 : 14, IsClusterFollowed ? 5 : 14, 14)
            : new CornerRadius(IsClusterContinuation ? 5 : 14, 14, 14, IsClusterFollowed ? 5 : 14);

    [System.Text.Json.Serialization.JsonIgnore]
    public double BubbleMaxWidth
    {
        // Progress cards and image albums have fixed widths, and other framed bubbles allow up to
        // 560.
        get
        {
            if (ShowProgressCard || ShowProgressBatchCard)
                return 388;
            if (IsImageAlbumGroup)
                return 336;

            if (!IsFramelessVisualMedia)
                return 560;

            var (width, height) = GetVisualMediaDimensions();
            // Frameless media with an overlay time, or with unknown size, uses the full 360.
            if (!ShowBottomFooterRow || width <= 0 || height <= 0)
                return 360;

            // Videos are limited to 360 in height and images to 380, and the scale never goes
            // above 1, so small media is not enlarged.
            var maxHeight = IsVideoMedia ? 360d : 380d;
            var scale = Math.Min(1, Math.Min(360d / width, maxHeight / height));
            var displayWidth = width * scale;
            // The width is rounded up and clamped to 220–360. For example, a 1200×800 image scales
            // by 0.3 to 360, while a 300×1000 video scales by 0.36 to 108 and is raised to 220.
            return Math.Max(220, Math.Min(360, Math.Ceiling(displayWidth)));
        }
    }
}
