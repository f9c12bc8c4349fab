/*
 * Models one person in a task's team and turns raw presence data into what the member list shows.
 * The presence setters raise change events for their own property and for each derived property
 * that reads them, so the online dot and the subtitle refresh on their own. IsOnlineNow passes the
 * online flag and the presence expiry time to DiscussPresenceFormatter. SubtitleText and
 * OnlineDotHex build on that result. The avatar colour and the initials come from Id, Username and
 * DisplayLabel, and none of them is serialized.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models
{
    public class DiscussTeamMember : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Role { get; set; } = "Member";
        public string Discipline { get; set; } = string.Empty;
        public string AvatarUrl { get; set; } = string.Empty;
        public bool IsAssigned { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsSelf { get; set; }

        private bool _isOnline;
        /// <summary>
        /// A change here also changes IsOnlineNow, OnlineDotHex and SubtitleText, so all three are
        /// notified. The equality guard stops repeated presence updates from causing extra rebinds.
        /// </summary>
        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    OnPropertyChanged(nameof(IsOnline));
                    OnPropertyChanged(nameof(IsOnlineNow));
                    OnPropertyChanged(nameof(OnlineDotHex));
                    OnPropertyChanged(nameof(SubtitleText));
                }
            }
        }

        private long _presenceExpiresAtMs;
        /// <summary>
        /// Changing the expiry time can flip IsOnlineNow even while IsOnline stays the same, so the
        /// same derived properties are notified here.
        /// </summary>
        public long PresenceExpiresAtMs
        {
            get => _presenceExpiresAtMs;
            set
            {
                if (_presenceExpiresAtMs != value)
                {
                    _presenceExpiresAtMs = value;
                    OnPropertyChanged(nameof(PresenceExpiresAtMs));
                    OnPropertyChanged(nameof(IsOnlineNow));
                    OnPropertyChanged(nameof(OnlineDotHex));
                    OnPropertyChanged(nameof(SubtitleText));
                }
            }
        }

        private long _lastSeenAtMs;
        /// <summary>
        /// Only the subtitle reads the last-seen values, so these setters notify nothing beyond
        /// their own property and SubtitleText.
        /// </summary>
        public long LastSeenAtMs
        {
            get => _lastSeenAtMs;
            set
            {
                if (_lastSeenAtMs != value)
                {
                    _lastSeenAtMs = value;
                    OnPropertyChanged(nameof(LastSeenAtMs));
                    OnPropertyChanged(nameof(SubtitleText));
                }
            }
        }

        private string _lastSeenAtIso = string.Empty;
        public string LastSeenAtIso
        {
            get => _lastSeenAtIso;
            set
            {
                if (_lastSeenAtIso != value)
                {
                    _lastSeenAtIso = value;
                    OnPropertyChanged(nameof(LastSeenAtIso));
                    OnPropertyChanged(nameof(SubtitleText));
                }
            }
        }

        [JsonIgnore]
        public bool IsOnlineNow => DiscussPresenceFormatter.IsPresenceCurrentlyOnline(IsOnline, PresenceExpiresAtMs);

        [JsonIgnore]
        public string DisplayLabel => string.IsNullOrWhiteSpace(FullName) ? Username : FullName;

        [JsonIgnore]
        public string SubtitleText
        {
            get
            {
                // Current presence always wins over any last-seen data.
                if (IsOnlineNow)
                {
                    return "online";
                }

                // With no last-seen data in either form, an assigned member shows "Assigned to
                // task". Otherwise the member shows "@" plus the username, for example "@jdoe", or
                // an empty string when there is no username.
                if (LastSeenAtMs <= 0 && string.IsNullOrWhiteSpace(LastSeenAtIso))
                {
                    return IsAssigned
                        ? "Assigned to task"
                        : string.IsNullOrWhiteSpace(Username) ? string.Empty : "@" + Username;
                }

                // Both the millisecond timestamp and the ISO string go to the formatter, so either
                // one alone is enough to reach this branch.
                return DiscussPresenceFormatter.FormatLastSeenTimestampMs(LastSeenAtMs, LastSeenAtIso);
            }
        }

        [JsonIgnore]
        public string OnlineDotHex => IsOnlineNow
            ? ThemePalette.GetHex("Evtarel.Avatar.OnlineDot")
            : ThemePalette.GetHex("Evtarel.Avatar.OfflineDot");

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every caller in this class passes the name explicitly, so CallerMemberName only matters
        /// for calls that leave the name out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Force the presence dot to re-pick its palette-resolved color when the
        /// user toggles the app theme.
        /// </summary>
        public void NotifyThemeChanged() => OnPropertyChanged(nameof(OnlineDotHex));

        [JsonIgnore]
        public string AvatarBrushHex => AvatarPaletteHelper.GetPrimaryHex(Id,
            !string.IsNullOrWhiteSpace(Username) ? Username : DisplayLabel);

        [JsonIgnore]
        public Brush AvatarBackgroundBrush => AvatarPaletteHelper.GetGradientBrush(Id,
            !string.IsNullOrWhiteSpace(Username) ? Username : DisplayLabel);

        [JsonIgnore]
        public string Initials
        {
            get
            {
                var source = DisplayLabel;
                if (string.IsNullOrWhiteSpace(source))
                    return "?";

                // Splits on spaces, underscores and dots, so "Maria Lopez", "maria_lopez" and
                // "maria.lopez" all give "ML". Only the first two parts are used, so "Anna Maria
                // Lopez" gives "AM".
                var parts = source.Trim().Split(new[] { ' ', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";

                // A single-part label takes its first two characters in upper case, so "bob" gives
                // "BO" and "a" gives "A".
                if (parts.Length == 0)
                    return "?";
                if (parts[0].Length < 2)
                    return parts[0].ToUpperInvariant();

                return parts[0][..2].ToUpperInvariant();
            }
        }
    }
}
