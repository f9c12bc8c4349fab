/*
 * Describes one reaction chip under a message. Its color properties look up the theme palette on
 * every read and switch on IsChosenByMe between blue accent tones and neutral surface tones.
 */
using System.Windows.Media;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models;

public sealed class DiscussReactionChipItem
{
    public string Emoji { get; init; } = string.Empty;
    public int Count { get; init; }
    public bool IsChosenByMe { get; init; }
    public List<string> Users { get; init; } = new List<string>();
    public long TargetMessageId { get; init; }

    // Telegram-style chip rendering: emojis with `count == 1` render
    // avatar-with-emoji-badge instead of emoji+number; everything else
    // renders emoji+number with a count badge.
    public bool IsSingleUser => Count == 1 && !string.IsNullOrEmpty(SingleReactorInitial);
    public bool ShowCountBadge => Count > 1;

    public string ChipBackgroundHex => IsChosenByMe
        ? ThemePalette.GetHex("Evtarel.Soft.BlueBg")
        : ThemePalette.GetHex("Evtarel.Surface.Elevated");

    public string ChipBorderHex => IsChosenByMe
        ? ThemePalette.GetHex("Evtarel.Accent.Blue")
        : ThemePalette.GetHex("Evtarel.Border.Subtle");

    public string CountForegroundHex => IsChosenByMe
        ? ThemePalette.GetHex("Evtarel.Soft.BlueFg")
        : ThemePalette.GetHex("Evtarel.Text.Secondary");

    /// <summary>
    /// Username of the lone reactor — empty for multi-user emojis.
    /// </summary>
    public string SingleReactorUsername { get; init; } = string.Empty;

    /// <summary>First letter of the lone reactor's name for the single-user
    /// badge, or empty when multi-user (count &gt; 1).</summary>
    public string SingleReactorInitial { get; init; } = string.Empty;

    /// <summary>
    /// SteelBlue is used when no gradient is supplied.
    /// </summary>
    public Brush SingleReactorGradient { get; init; } = Brushes.SteelBlue;

    /// <summary>
    /// Precomputed hover tooltip text.
    /// </summary>
    public string TooltipText { get; init; } = string.Empty;

    /// <summary>
    /// Shared static set of emojis offered for quick picking.
    /// </summary>
    public static readonly string[] QuickReactions = { "❤️", "😆", "✍️", "👍", "👎", "🔥", "🥰" };
}
