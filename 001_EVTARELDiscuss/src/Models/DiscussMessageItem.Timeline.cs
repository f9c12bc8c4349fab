/*
 * DiscussMessageItem members the other partial files and their callers use and no file held: the
 * time labels, the layout notification, the reply/forward preview texts, the translation
 * preferences applied to a row, and the timeline pass that sets each row's date separator, unread
 * divider, sender clusters and first/last flags (whole list, or just the tail after an append).
 */
using System.Globalization;

namespace EVTAREL.Discuss.Models;

public partial class DiscussMessageItem
{
    /// <summary>Senders' consecutive messages within this gap form one cluster.</summary>
    private static readonly long ClusterGapMs = (long)TimeSpan.FromMinutes(5).TotalMilliseconds;

    /// <summary>Local "HH:mm" of CreatedAt (empty without a stamp), memoized per stamp.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TimeText
    {
        get
        {
            long ms = _createdAt;
            if (ms <= 0) return string.Empty;
            if (_cachedTimeTextMs == ms) return _cachedTimeText;
            try
            {
                _cachedTimeText = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                _cachedTimeTextMs = ms;
                return _cachedTimeText;
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>The bubble's time: the send time of a scheduled message, else "edited HH:mm" or "HH:mm".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayTimeText
    {
        get
        {
            if (IsScheduledPending && !IsDeleted && _scheduledAtMs > 0)
            {
                try { return "⏱ " + DateTimeOffset.FromUnixTimeMilliseconds(_scheduledAtMs).LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture); }
                catch (ArgumentOutOfRangeException) { }
            }
            return IsEdited && !IsDeleted && TimeText.Length > 0 ? "edited " + TimeText : TimeText;
        }
    }

    /// <summary>Raises the properties that decide the bubble's size and arrangement.</summary>
    private void NotifyVisualLayoutChanged()
    {
        OnPropertyChanged(nameof(PayloadKind));
        OnPropertyChanged(nameof(BubbleMaxWidth));
        OnPropertyChanged(nameof(BubblePadding));
        OnPropertyChanged(nameof(BubbleItemMargin));
        OnPropertyChanged(nameof(BubbleCornerRadius));
        OnPropertyChanged(nameof(ShowBottomFooterRow));
        OnPropertyChanged(nameof(BottomFooterMargin));
    }

    /// <summary>One line for reply bars, pins and previews: the text (cut at 120), else the attachment label, "Deleted message" for a deleted one.</summary>
    public static string BuildReplyPreviewSnippet(DiscussMessageItem? msg)
    {
        if (msg == null) return string.Empty;
        if (msg.IsDeleted) return "Deleted message";
        var text = string.Join(" ", (msg.GetTranslatablePlainText() ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length > 120) text = text[..119].TrimEnd() + "…";
        if (text.Length > 0) return text;
        var badge = msg.AttachmentBadgeLabel;
        return badge.Length > 0 ? badge : "Message";
    }

    /// <summary>What a set of messages holds, e.g. "2 photos, 1 video, 3 messages".</summary>
    public static string BuildMultiForwardSummary(IEnumerable<DiscussMessageItem>? messages)
    {
        int photos = 0, videos = 0, voice = 0, files = 0, texts = 0;
        foreach (var m in messages ?? Enumerable.Empty<DiscussMessageItem>())
        {
            if (m == null) continue;
            if (m.IsImageMedia) photos++;
            else if (m.IsVideoMedia) videos++;
            else if (m.IsAudioMedia) voice++;
            else if (m.HasMedia) files++;
            else texts++;
        }
        static string Part(int n, string one, string many) => n == 1 ? "1 " + one : n.ToString(CultureInfo.InvariantCulture) + " " + many;
        var parts = new List<string>();
        if (photos > 0) parts.Add(Part(photos, "photo", "photos"));
        if (videos > 0) parts.Add(Part(videos, "video", "videos"));
        if (voice > 0) parts.Add(Part(voice, "voice message", "voice messages"));
        if (files > 0) parts.Add(Part(files, "file", "files"));
        if (texts > 0) parts.Add(Part(texts, "message", "messages"));
        return parts.Count == 0 ? "0 messages" : string.Join(", ", parts);
    }

    /// <summary>
    /// After a change of the translation settings: a translation into another language than the new
    /// target, or from a language now on the do-not-translate list, is hidden; with automatic
    /// translation of received messages off, a pending automatic translation stops.
    /// </summary>
    public void ApplyChatTranslationPreferences(IReadOnlyList<string> doNotTranslateLangs, bool autoTranslateReceivedMessages, bool targetChanged, string nextTarget)
    {
        bool wrongTarget = targetChanged && !string.IsNullOrEmpty(_translationTargetLang)
            && !string.Equals(_translationTargetLang, nextTarget, StringComparison.OrdinalIgnoreCase);
        bool excluded = !string.IsNullOrEmpty(_translationSourceLang) && doNotTranslateLangs != null
            && doNotTranslateLangs.Any(l => string.Equals(l, _translationSourceLang, StringComparison.OrdinalIgnoreCase));
        if (wrongTarget || excluded) HideTranslation();
        else if (!autoTranslateReceivedMessages && _isTranslating && !IsOwnMessage) SetTranslatingState(false);
    }

    /// <summary>Recomputes the timeline state of every row.</summary>
    public static void RefreshTimelinePresentation(IList<DiscussMessageItem> messages, bool isDirect,
        long? persistedLocalUserMessageReadAt, string unreadDividerKey, int unreadDividerCount)
        => ApplyTimeline(messages, 0, isDirect, unreadDividerKey, unreadDividerCount);

    /// <summary>After one message was appended: only the last rows (the new one and the one it may join) change.</summary>
    public static void RefreshTailPresentationOnAppend(IList<DiscussMessageItem> messages, bool isDirect,
        long? persistedLocalUserMessageReadAt, string unreadDividerKey, int unreadDividerCount)
        => ApplyTimeline(messages, Math.Max(0, messages.Count - 3), isDirect, unreadDividerKey, unreadDividerCount);

    /// <summary>
    /// Sets, from row <paramref name="start"/> on: a date separator where the local day changes, the
    /// unread divider on the row whose stable key is the anchor, clusters of one sender's messages
    /// within 5 minutes (broken by a separator, the divider, system and call rows), and the
    /// first/last visible flags. Hidden rows (grouped media, pin events) are skipped.
    /// </summary>
    internal static void ApplyTimeline(IList<DiscussMessageItem> messages, int start, bool isDirect, string unreadDividerKey, int unreadDividerCount)
    {
        ApplyMediaGroups(messages);
        var visible = new List<int>();
        for (int i = 0; i < messages.Count; i++)
            if (messages[i] != null && !messages[i].IsHiddenFromTimeline) visible.Add(i);
        var states = new (bool DateSep, string DateText, bool Unread, bool Cont)[visible.Count];
        for (int v = 0; v < visible.Count; v++)
        {
            var m = messages[visible[v]];
            var prev = v > 0 ? messages[visible[v - 1]] : null;
            m.TryGetLocalDate(out var day);
            bool hasPrevDay = prev != null && prev.TryGetLocalDate(out var prevDay) && prevDay == day;
            bool dateSep = m._createdAt > 0 && !hasPrevDay;
            bool unread = !string.IsNullOrEmpty(unreadDividerKey) && string.Equals(m.GetStableTimelineKey(), unreadDividerKey, StringComparison.Ordinal);
            bool cont = prev != null && !dateSep && !unread
                && !m.IsSystemEvent && !prev.IsSystemEvent && !m.IsCallMessage && !prev.IsCallMessage
                && m.IsOwnMessage == prev.IsOwnMessage
                && string.Equals((m.Sender ?? string.Empty).Trim(), (prev.Sender ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && m._createdAt - prev._createdAt <= ClusterGapMs;
            states[v] = (dateSep, dateSep ? FormatDateSeparator(day, DateTime.Now.Date) : string.Empty, unread, cont);
        }
        for (int v = 0; v < visible.Count; v++)
        {
            if (visible[v] < start && v < visible.Count - 2) continue;
            bool followed = v + 1 < visible.Count && states[v + 1].Cont;
            messages[visible[v]].SetTimelineState(isDirect, states[v].Cont, followed, v == 0, v == visible.Count - 1,
                states[v].DateSep, states[v].DateText, states[v].Unread, states[v].Unread ? unreadDividerCount : 0, v > 0);
        }
    }

    /// <summary>
    /// Files sent as one batch carry the batch's quick tag ("album_…" for photos, "docgroup_…" for
    /// documents; SendFilesBoxState.ResolveItemQuickTag). Consecutive rows with the same tag form one
    /// group: the first row leads and holds every member (and the caption), the others hide.
    /// </summary>
    internal static void ApplyMediaGroups(IList<DiscussMessageItem> messages)
    {
        for (int i = 0; i < messages.Count;)
        {
            string? tag = messages[i] == null ? null : MediaGroupTagOf(messages[i]);
            int end = i + 1;
            while (tag != null && end < messages.Count && messages[end] != null && MediaGroupTagOf(messages[end]) == tag)
                end++;
            var members = end - i > 1 ? Enumerable.Range(i, end - i).Select(k => messages[k]).ToList() : new List<DiscussMessageItem>();
            for (int k = i; k < end; k++)
                messages[k]?.SetMediaGroupState(members, k == i, tag);
            i = end;
        }
    }

    private static string? MediaGroupTagOf(DiscussMessageItem m)
    {
        var tag = (m.QuickTag ?? string.Empty).Trim();
        return tag.StartsWith("album_", StringComparison.Ordinal) || tag.StartsWith("docgroup_", StringComparison.Ordinal) ? tag : null;
    }

    private void SetMediaGroupState(List<DiscussMessageItem> members, bool first, string? tag)
    {
        bool grouped = members.Count > 1;
        string caption = grouped ? members.Select(m => (m.Content ?? string.Empty).Trim()).FirstOrDefault(c => c.Length > 0) ?? string.Empty : string.Empty;
        if (_isGroupedMediaMember == grouped && _isGroupedMediaLeader == (grouped && first)
            && _groupMediaItems.SequenceEqual(members) && _groupCaptionText == caption)
            return;
        (_isGroupedMediaMember, _isGroupedMediaLeader, _isHiddenInMediaGroup) = (grouped, grouped && first, grouped && !first);
        _isImageAlbumGroup = grouped && tag!.StartsWith("album_", StringComparison.Ordinal);
        _isDocumentAttachmentGroup = grouped && tag!.StartsWith("docgroup_", StringComparison.Ordinal);
        (_groupMediaItems, _groupCaptionText, _hasGroupCaption) = (members, caption, caption.Length > 0);
        foreach (var name in new[]
        {
            nameof(IsGroupedMediaLeader), nameof(IsGroupedMediaMember), nameof(IsHiddenInMediaGroup), nameof(IsHiddenFromTimeline),
            nameof(IsImageAlbumGroup), nameof(IsDocumentAttachmentGroup), nameof(GroupMediaItems), nameof(HasGroupCaption), nameof(EffectiveContent)
        })
            OnPropertyChanged(name);
        NotifyVisualLayoutChanged();
    }

    /// <summary>"Today", "Yesterday", "Monday, March 3" this year, else "March 3, 2025".</summary>
    internal static string FormatDateSeparator(DateTime day, DateTime today)
    {
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        return day.Year == today.Year
            ? day.ToString("dddd, MMMM d", CultureInfo.InvariantCulture)
            : day.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
    }

    private void SetTimelineState(bool isDirect, bool continuation, bool followed, bool first, bool last,
        bool dateSep, string dateText, bool unread, int unreadCount, bool hasPrevious)
    {
        if (_isDirectContext == isDirect && _isClusterContinuation == continuation && _isClusterFollowed == followed
            && _isFirstVisibleInTimeline == first && _isLastVisibleInTimeline == last && _showDateSeparator == dateSep
            && _dateSeparatorText == dateText && _showUnreadDivider == unread && _unreadDividerCount == unreadCount
            && _hasPreviousMessage == hasPrevious)
            return;
        (_isDirectContext, _isClusterContinuation, _isClusterFollowed, _isFirstVisibleInTimeline, _isLastVisibleInTimeline) = (isDirect, continuation, followed, first, last);
        (_showDateSeparator, _dateSeparatorText, _showUnreadDivider, _unreadDividerCount, _hasPreviousMessage) = (dateSep, dateText, unread, unreadCount, hasPrevious);
        foreach (var name in new[]
        {
            nameof(IsDirectContext), nameof(EffectiveIsDirectThread), nameof(IsClusterContinuation), nameof(IsClusterFollowed),
            nameof(IsFirstVisibleInTimeline), nameof(IsLastVisibleInTimeline), nameof(ShowDateSeparator), nameof(DateSeparatorText),
            nameof(ShowUnreadDivider), nameof(UnreadDividerCount), nameof(UnreadDividerText), nameof(UnreadDividerMargin),
            nameof(ShowStandardSenderHeader), nameof(ShowBubbleTopHeader), nameof(ShowOverlaySenderBadge),
            nameof(ReserveGroupSenderAvatarGutter), nameof(ShowGroupSenderAvatar)
        })
            OnPropertyChanged(name);
        NotifyVisualLayoutChanged();
    }
}
