/*
 * A row in the forward-message picker that describes one target thread, such as a task thread, a
 * direct message or the user's Saved Messages. The identity and display data are init-only.
 * IsSelected drives eight theme-coloured properties that come in hex and Brush pairs, and all of
 * them are read from ThemePalette each time they are read. Both the IsSelected setter and
 * NotifyThemeChanged raise change events for that same set. A property added to one of those lists
 * should be added to the other.
 */
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models
{
    public sealed class ForwardTargetOption : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isCurrentTarget;

        public string Key { get; init; } = string.Empty;
        public string ThreadId { get; init; } = string.Empty;
        /// <summary>
        /// Options that are not tied to a project default to this marker value rather than to an
        /// empty string.
        /// </summary>
        public string ProjectFile { get; init; } = "NON_PROJECT";
        public string TaskId { get; init; } = string.Empty;
        public string TaskName { get; init; } = string.Empty;
        public string Wbs { get; init; } = string.Empty;
        public string DisplayTitle { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string BadgeText { get; init; } = string.Empty;
        public string AvatarInitials { get; init; } = "?";
        /// <summary>
        /// These two avatar colours are read from the palette once, when the object is built.
        /// NotifyThemeChanged does not notify them, so they keep the colours of the theme that was
        /// active at construction.
        /// </summary>
        public string AvatarBgHex { get; init; } = ThemePalette.GetHex("Evtarel.Avatar.PlaceholderBg");
        public string AvatarFgHex { get; init; } = ThemePalette.GetHex("Evtarel.Avatar.PlaceholderFg");
        public string PeerUsername { get; init; } = string.Empty;
        public bool IsDirectMessage { get; init; }
        /// <summary>
        /// True when this option is the user's own "Saved Messages" thread.
        /// </summary>
        public bool IsSavedMessages { get; init; }
        public bool IsOnline { get; init; }
        public long LastMessageTime { get; init; }
        /// <summary>
        /// Only IsCurrentTarget itself is notified, because none of the colour properties read it.
        /// </summary>
        public bool IsCurrentTarget
        {
            get => _isCurrentTarget;
            set
            {
                if (_isCurrentTarget != value)
                {
                    _isCurrentTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrentTarget)));
                }
            }
        }

        /// <summary>
        /// These two are always opposites, so exactly one of the bookmark icon and the initials is
        /// shown.
        /// </summary>
        public bool ShowSavedBookmarkIcon => IsSavedMessages;
        public bool ShowAvatarInitials => !IsSavedMessages;
        /// <summary>
        /// Each colour is offered both as a hex string and as a Brush, so bindings of either type
        /// can use it; both forms read the same palette key for the same state.
        /// </summary>
        public string CardBgHex => IsSelected
            ? ThemePalette.GetHex("Evtarel.Soft.BlueBg")
            : ThemePalette.GetHex("Evtarel.Surface.Elevated");
        public string CardBorderHex => IsSelected
            ? ThemePalette.GetHex("Evtarel.Border.SelectedFocus")
            : ThemePalette.GetHex("Evtarel.Border.Subtle");
        public string CheckBgHex => IsSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Surface.Input");
        public string CheckBorderHex => IsSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Border.Strong");

        public Brush CardBgBrush => IsSelected
            ? ThemePalette.CreateBrush("Evtarel.Soft.BlueBg")
            : ThemePalette.CreateBrush("Evtarel.Surface.Elevated");
        public Brush CardBorderBrush => IsSelected
            ? ThemePalette.CreateBrush("Evtarel.Border.SelectedFocus")
            : ThemePalette.CreateBrush("Evtarel.Border.Subtle");
        public Brush CheckBgBrush => IsSelected
            ? ThemePalette.CreateBrush("Evtarel.Accent.BlueButton")
            : ThemePalette.CreateBrush("Evtarel.Surface.Input");
        public Brush CheckBorderBrush => IsSelected
            ? ThemePalette.CreateBrush("Evtarel.Accent.BlueButton")
            : ThemePalette.CreateBrush("Evtarel.Border.Strong");

        /// <summary>
        /// Raises PropertyChanged for every theme-dependent Brush/Hex property so the row
        /// repaints after an app theme change.
        /// </summary>
        public void NotifyThemeChanged()
        {
            // The palette is read again on every property read, so raising these events after a
            // theme switch is enough to repaint the row. IsSelected is not raised here because its
            // value does not depend on the theme.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBgHex)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBorderHex)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBgHex)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBorderHex)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBgBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBorderBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBgBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBorderBrush)));
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Selection changes every card and check colour, so the setter notifies all eight
                // colour properties along with IsSelected.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBgHex)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBorderHex)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBgHex)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBorderHex)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBgBrush)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBorderBrush)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBgBrush)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckBorderBrush)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
