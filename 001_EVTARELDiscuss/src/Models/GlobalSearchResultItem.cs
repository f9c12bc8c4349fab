/*
 * Holds one row of the global search list: a section header, a dialog, a person or a message hit,
 * chosen by Kind and filled once through init setters. The display flags and StableResultKey are
 * computed from Kind and the string fields on every get, so they can't drift from the data after
 * construction. Badge colours are read from ThemePalette on each get and are never cached. After a
 * theme switch the owner must call NotifyThemeChanged so bindings read them again. IsActiveHit is
 * the only state that changes later, and it raises its own change event.
 */
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Models;

public sealed class GlobalSearchResultItem : INotifyPropertyChanged
{
    /// <summary>
    /// Only the second constructor sets this. The parameterless one leaves it at the enum's default
    /// value, so the badge colours then come from whichever arm that value matches.
    /// </summary>
    private readonly ThreadMessageFilterKind _typeBadgeKind;
    private bool _isActiveHit;

    public GlobalSearchResultItem()
    {
    }

    public GlobalSearchResultItem(ThreadMessageFilterKind typeBadgeKind)
    {
        _typeBadgeKind = typeBadgeKind;
    }

    public GlobalSearchResultItemKind Kind { get; init; }

    public DiscussDialogItem Dialog { get; init; }

    public DiscussTeamMember Member { get; init; }

    public DiscussMessageItem Message { get; init; }

    public bool IsDirectMessage { get; init; }

    public bool ShowGeneralAvatarIcon { get; init; }

    public bool ShowSavedAvatarIcon { get; init; }

    public bool ShowTaskAvatarIcon { get; init; }

    /// <summary>
    /// Initials are the fallback avatar: true only when all three icon flags are false.
    /// </summary>
    public bool ShowTextAvatarInitials => !ShowGeneralAvatarIcon && !ShowSavedAvatarIcon && !ShowTaskAvatarIcon;

    public bool IsOnlineNow { get; init; }

    public BitmapSource ThumbnailSource { get; init; }

    public bool HasThumbnail => ThumbnailSource is not null;

    public bool IsVideo { get; init; }

    public bool IsActiveHit
    {
        get => _isActiveHit;
        set
        {
            // Assigning the current value raises no event, so re-marking the same hit causes no
            // rebinding.
            if (_isActiveHit != value)
            {
                _isActiveHit = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActiveHit)));
            }
        }
    }

    public string SectionTitle { get; init; } = string.Empty;

    public string SectionCountText { get; init; } = string.Empty;

    /// <summary>
    /// Key for matching a row across result lists. Message hits combine thread, Id (0 when Message
    /// is null) and LocalTempId, for example "msg:t1:0:abc", so rows with the same Id are still
    /// told apart by LocalTempId. Kinds without their own arm fall back to Kind plus TitleText, so
    /// two such rows with equal titles share a key.
    /// </summary>
    public string StableResultKey => Kind switch
    {
        GlobalSearchResultItemKind.SectionHeader => "hdr:" + SectionTitle,
        GlobalSearchResultItemKind.Dialog => "dlg:" + ThreadId,
        GlobalSearchResultItemKind.Person => "per:" + PeerUsername,
        GlobalSearchResultItemKind.Message => $"msg:{ThreadId}:{Message?.Id ?? 0}:{Message?.LocalTempId}",
        _ => Kind + ":" + TitleText
    };

    public string ThreadId { get; init; } = string.Empty;

    public string ProjectFile { get; init; } = string.Empty;

    public string ProjectDisplayName { get; init; } = string.Empty;

    public string TaskId { get; init; } = string.Empty;

    public string TaskName { get; init; } = string.Empty;

    public string Wbs { get; init; } = string.Empty;

    public string PeerUsername { get; init; } = string.Empty;

    public string TitleText { get; init; } = string.Empty;

    public string ScopeBadgeText { get; init; } = string.Empty;

    public string TypeBadgeText { get; init; } = string.Empty;

    public string SenderPrefixText { get; init; } = string.Empty;

    public string SnippetText { get; init; } = string.Empty;

    public string DateTimeText { get; init; } = string.Empty;

    public string HighlightQuery { get; init; } = string.Empty;

    public bool IsSectionHeader => Kind == GlobalSearchResultItemKind.SectionHeader;

    public bool IsDialog => Kind == GlobalSearchResultItemKind.Dialog;

    public bool IsPerson => Kind == GlobalSearchResultItemKind.Person;

    public bool IsDialogOrPerson => Kind is GlobalSearchResultItemKind.Dialog or GlobalSearchResultItemKind.Person;

    public bool IsMessageHit => Kind == GlobalSearchResultItemKind.Message;

    public bool HasScopeBadge => !string.IsNullOrWhiteSpace(ScopeBadgeText);

    public bool ShowPersonRowBadge => IsPerson && HasScopeBadge;

    public bool ShowDialogSubtitleScopeBadge => IsDialog && HasScopeBadge;

    public bool HasTypeBadge => !string.IsNullOrWhiteSpace(TypeBadgeText);

    public bool HasSenderPrefix => !string.IsNullOrWhiteSpace(SenderPrefixText);

    /// <summary>
    /// These defaults apply when the builder sets no avatar data.
    /// </summary>
    public string AvatarInitials { get; init; } = "PM";

    public Brush AvatarBackgroundBrush { get; init; } = Brushes.SteelBlue;

    public string VideoDurationText { get; init; } = string.Empty;

    /// <summary>
    /// Direct messages and person rows get the green pair and everything else gets blue. In the
    /// dark theme the blue foreground switches from the accent to the soft tone. The brush
    /// properties below choose the same keys, so hex and brush bindings always show matching
    /// colours.
    /// </summary>
    public string ScopeBadgeBgHex => IsDirectMessage || IsPerson
        ? ThemePalette.GetHex("Evtarel.Soft.GreenBg")
        : ThemePalette.GetHex("Evtarel.Soft.BlueBg");

    public string ScopeBadgeFgHex => IsDirectMessage || IsPerson
        ? ThemePalette.GetHex("Evtarel.Soft.GreenFg")
        : ThemePalette.GetHex(ThemePalette.IsDarkActive ? "Evtarel.Soft.BlueFg" : "Evtarel.Accent.Blue");

    /// <summary>
    /// Voice is green, and media and links are blue. Files share the muted background with every
    /// other kind and differ only in foreground, where they use primary rather than secondary text.
    /// </summary>
    public string TypeBadgeBgHex => _typeBadgeKind switch
    {
        ThreadMessageFilterKind.Voice => ThemePalette.GetHex("Evtarel.Soft.GreenBg"),
        ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links => ThemePalette.GetHex("Evtarel.Soft.BlueBg"),
        _ => ThemePalette.GetHex("Evtarel.Surface.Muted")
    };

    public string TypeBadgeFgHex => _typeBadgeKind switch
    {
        ThreadMessageFilterKind.Voice => ThemePalette.GetHex("Evtarel.Soft.GreenFg"),
        ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links => ThemePalette.GetHex("Evtarel.Accent.Blue"),
        ThreadMessageFilterKind.Files => ThemePalette.GetHex("Evtarel.Text.Primary"),
        _ => ThemePalette.GetHex("Evtarel.Text.Secondary")
    };

    /// <summary>
    /// Each get creates a new brush from the current palette, so a binding refreshed by
    /// NotifyThemeChanged picks up the new theme.
    /// </summary>
    public Brush ScopeBadgeBgBrush => ThemePalette.CreateBrush(
        IsDirectMessage || IsPerson ? "Evtarel.Soft.GreenBg" : "Evtarel.Soft.BlueBg");

    public Brush ScopeBadgeFgBrush => ThemePalette.CreateBrush(
        IsDirectMessage || IsPerson
            ? "Evtarel.Soft.GreenFg"
            : ThemePalette.IsDarkActive ? "Evtarel.Soft.BlueFg" : "Evtarel.Accent.Blue");

    public Brush TypeBadgeBgBrush => ThemePalette.CreateBrush(
        _typeBadgeKind switch
        {
            ThreadMessageFilterKind.Voice => "Evtarel.Soft.GreenBg",
            ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links => "Evtarel.Soft.BlueBg",
            _ => "Evtarel.Surface.Muted"
        });

    public Brush TypeBadgeFgBrush => ThemePalette.CreateBrush(
        _typeBadgeKind switch
        {
            ThreadMessageFilterKind.Voice => "Evtarel.Soft.GreenFg",
            ThreadMessageFilterKind.Media or ThreadMessageFilterKind.Links => "Evtarel.Accent.Blue",
            ThreadMessageFilterKind.Files => "Evtarel.Text.Primary",
            _ => "Evtarel.Text.Secondary"
        });

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises change events for all eight colour properties so bound views re-read them. Nothing is
    /// recomputed here, so the palette must already hold the new theme when this runs.
    /// </summary>
    public void NotifyThemeChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeBadgeBgHex)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeBadgeFgHex)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeBadgeBgHex)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeBadgeFgHex)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeBadgeBgBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeBadgeFgBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeBadgeBgBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeBadgeFgBrush)));
    }
}
