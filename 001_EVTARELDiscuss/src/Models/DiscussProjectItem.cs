/*
 * One project (schedule) row of the sidebar and the project pickers. The public settable
 * properties are its stored shape (TdStorageEngine keeps the list as JSON); the last-message
 * preview and the unread count come from the project-previews endpoint and the realtime inbox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

public class DiscussProjectItem : INotifyPropertyChanged
{
    /// <summary>Key of the scope that holds direct messages and other chats outside any project.</summary>
    public const string NonProjectKey = "NON_PROJECT";

    private string _name = string.Empty;
    private string _displayName = string.Empty;
    private int _unreadCount;
    private bool _isSelected;
    private string _lastThreadId = string.Empty;
    private string _lastTaskId = string.Empty;
    private string _lastTaskName = string.Empty;
    private string _lastWbs = string.Empty;
    private string _lastSender = string.Empty;
    private string _lastContent = string.Empty;
    private string _lastMessageType = "TEXT";
    private long _lastMessageTimeMs;
    private bool _lastIsSelf;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }

    public string Name
    {
        get => _name;
        set { if (SetField(ref _name, value ?? string.Empty)) NotifyTitleChanged(); }
    }

    public string DisplayName
    {
        get => _displayName;
        set { if (SetField(ref _displayName, value ?? string.Empty)) NotifyTitleChanged(); }
    }

    /// <summary>The schedule file the project's chats are keyed by (e.g. "Tower.xml").</summary>
    public string ScheduleFile { get; set; } = string.Empty;

    public string RevCode { get; set; } = string.Empty;

    /// <summary>Other file names the same project went by in earlier revisions.</summary>
    public List<string> RevisionFiles { get; set; } = new();

    /// <summary>The key chats and caches use: the schedule file, else the name.</summary>
    [JsonIgnore]
    public string EffectiveFileKey => !string.IsNullOrWhiteSpace(ScheduleFile) ? ScheduleFile.Trim() : (Name ?? string.Empty).Trim();

    [JsonIgnore]
    public bool IsNonProjectScope =>
        Id == 0 && (string.Equals(EffectiveFileKey, NonProjectKey, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(EffectiveFileKey));

    /// <summary>DisplayName, else Name, else the schedule file without its extension.</summary>
    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DisplayName)) return DisplayName.Trim();
            if (!string.IsNullOrWhiteSpace(Name) && !IsNonProjectScope) return Name.Trim();
            if (IsNonProjectScope) return "Individual";
            return Path.GetFileNameWithoutExtension(ScheduleFile ?? string.Empty);
        }
    }

    /// <summary>The title with the revision code, as the pickers list it.</summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(RevCode) ? DisplayTitle : $"{DisplayTitle} ({RevCode.Trim()})";

    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (SetField(ref _unreadCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(HasUnread));
                OnPropertyChanged(nameof(UnreadBadgeText));
            }
        }
    }

    [JsonIgnore]
    public bool HasUnread => _unreadCount > 0;

    [JsonIgnore]
    public string UnreadBadgeText => _unreadCount > 99 ? "99+" : _unreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public string LastThreadId { get => _lastThreadId; set => _lastThreadId = value ?? string.Empty; }
    public string LastTaskId { get => _lastTaskId; set => _lastTaskId = value ?? string.Empty; }
    public string LastTaskName { get => _lastTaskName; set => _lastTaskName = value ?? string.Empty; }
    public string LastWbs { get => _lastWbs; set => _lastWbs = value ?? string.Empty; }
    public string LastMessageSender { get => _lastSender; set => _lastSender = value ?? string.Empty; }
    public string LastMessagePreview { get => _lastContent; set => _lastContent = value ?? string.Empty; }
    public string LastMessageType { get => _lastMessageType; set => _lastMessageType = string.IsNullOrWhiteSpace(value) ? "TEXT" : value; }
    public long LastMessageTime { get => _lastMessageTimeMs; set => _lastMessageTimeMs = value; }
    public bool LastMessageIsSelf { get => _lastIsSelf; set => _lastIsSelf = value; }

    /// <summary>One line under the title: "You: …" or "Sender: …" with the task name in front when known.</summary>
    [JsonIgnore]
    public string LastMessageSubtitle
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_lastContent) && string.IsNullOrWhiteSpace(_lastMessageType)) return string.Empty;
            string body = string.IsNullOrWhiteSpace(_lastContent) ? DescribeMessageType(_lastMessageType) : _lastContent.Replace('\n', ' ').Trim();
            if (string.IsNullOrWhiteSpace(body)) return string.Empty;
            string who = _lastIsSelf ? "You" : _lastSender;
            return string.IsNullOrWhiteSpace(who) ? body : $"{who}: {body}";
        }
    }

    [JsonIgnore]
    public string LastMessageTimeText
    {
        get
        {
            if (_lastMessageTimeMs <= 0) return string.Empty;
            var local = DateTimeOffset.FromUnixTimeMilliseconds(_lastMessageTimeMs).LocalDateTime;
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd MMM");
        }
    }

    /// <summary>
    /// Takes the latest message of the project from a preview (the project-previews endpoint, the
    /// projects list or a realtime inbox update). An older preview than the one held is ignored;
    /// a null <paramref name="unreadCount"/> keeps the count.
    /// </summary>
    public void ApplyPreviewSnapshot(
        string? threadId,
        string? taskId,
        string? taskName,
        string? wbs,
        string? sender,
        string? content,
        string? messageType,
        long timestampMs,
        bool isSelf,
        int? unreadCount)
    {
        if (timestampMs > 0 && timestampMs >= _lastMessageTimeMs)
        {
            LastThreadId = threadId ?? string.Empty;
            LastTaskId = taskId ?? string.Empty;
            LastTaskName = taskName ?? string.Empty;
            LastWbs = wbs ?? string.Empty;
            LastMessageSender = sender ?? string.Empty;
            LastMessagePreview = content ?? string.Empty;
            LastMessageType = messageType ?? "TEXT";
            LastMessageTime = timestampMs;
            LastMessageIsSelf = isSelf;
            OnPropertyChanged(nameof(LastMessagePreview));
            OnPropertyChanged(nameof(LastMessageSender));
            OnPropertyChanged(nameof(LastMessageTime));
            OnPropertyChanged(nameof(LastMessageSubtitle));
            OnPropertyChanged(nameof(LastMessageTimeText));
        }

        if (unreadCount.HasValue) UnreadCount = unreadCount.Value;
    }

    /// <summary>Re-reads every computed value after a theme switch (the row templates take their brushes through them).</summary>
    public void NotifyThemeChanged() => OnPropertyChanged(string.Empty);

    public override string ToString() => DisplayLabel;

    private static string DescribeMessageType(string? type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "IMAGE" or "PHOTO" => "Photo",
        "VIDEO" => "Video",
        "VOICE" or "AUDIO" => "Voice message",
        "FILE" or "DOCUMENT" => "File",
        _ => string.Empty
    };

    private void NotifyTitleChanged()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(DisplayLabel));
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
