/*
 * Describes one entry in the command palette with init-only display data such as the title,
 * badges, unread indicator and avatar, plus an opaque payload. Kind tells the caller which handler
 * receives the entry. IsSelected is the only property that can change after construction, and it
 * is the only one that raises a change event, so keyboard navigation can move the highlight
 * without rebuilding the list.
 */
using System.Windows.Media;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models
{
    /// <summary>
    /// Represents a command palette entry for dialog switching.
    /// </summary>
    public sealed class CommandPaletteItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Item kind used for routing selection to the correct handler.
        /// </summary>
        public CommandPaletteItemKind Kind { get; init; }

        /// <summary>Primary display label.</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>Secondary subtitle text shown below the title.</summary>
        public string Subtitle { get; init; } = string.Empty;

        /// <summary>Badge text displayed on the far right side.</summary>
        public string BadgeText { get; init; } = string.Empty;

        /// <summary>True if badge should be rendered with green background.</summary>
        public bool IsGreenBadge { get; init; }

        /// <summary>Keyboard shortcut hint shown on the far right.</summary>
        public string ShortcutHint { get; init; } = string.Empty;

        /// <summary>Avatar initials or icon label.</summary>
        public string AvatarInitials { get; init; } = "⌘";

        /// <summary>Background brush for the avatar.</summary>
        public Brush AvatarBackgroundBrush { get; init; } = AvatarPaletteHelper.GetGradientBrush(0, "EVTAREL");

        /// <summary>True when there are unread messages (red dot indicator).</summary>
        public bool HasUnread { get; init; }

        /// <summary>Formatted unread count string for display (e.g. "3" or "99+").</summary>
        public string UnreadText { get; init; } = string.Empty;

        /// <summary>Opaque payload object.</summary>
        public object? Payload { get; init; }

        /// <summary>Stable ID for selection persistence (thread ID or action key).</summary>
        public string Id { get; init; } = string.Empty;

        /// <summary>
        /// Whitespace-only text counts as absent for the subtitle, the badge and the shortcut hint,
        /// so none of these gets an empty slot in the row.
        /// </summary>
        public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);

        public bool HasBadge => !string.IsNullOrWhiteSpace(BadgeText);

        public bool HasShortcutHint => !string.IsNullOrWhiteSpace(ShortcutHint);

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again raises no event, so re-applying a selection to an
                // item that is already highlighted does not cause a rebind.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        /// <summary>
        /// Init-only properties never raise this event, so a binding reads them only once.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
