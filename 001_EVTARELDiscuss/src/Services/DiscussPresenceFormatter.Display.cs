/*
 * The coloured presence lines of the chat header: the direct peer's online / last-seen status and
 * the live activity line, with the theme colour (hex) each is drawn in.
 */
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Services;

public static partial class DiscussPresenceFormatter
{
    /// <summary>"online" in the accent colour while the presence is live, else the last-seen line in the muted colour.</summary>
    public static (bool Online, string Text, string BrushHex) FormatDirectPeerStatus(
        bool isPeerOnline, long presenceExpiresAtMs, long lastSeenAtMs, string? lastSeenIso, long? nowMs = null)
    {
        return IsPresenceCurrentlyOnline(isPeerOnline, presenceExpiresAtMs, nowMs)
            ? (true, "online", ThemePalette.GetHex("Evtarel.Accent.Blue"))
            : (false, FormatLastSeenTimestampMs(lastSeenAtMs, lastSeenIso, nowMs), ThemePalette.GetHex("Evtarel.Text.Muted"));
    }

    /// <summary>The activity line in the accent colour; IsActive false when nobody is doing anything.</summary>
    public static (bool IsActive, string Text, string BrushHex, bool IsTyping) ResolveActivityHeaderDisplay(
        IReadOnlyList<(string DisplayName, string Activity)> activities, bool isDirectMessage)
    {
        var line = BuildActivityText(activities, isDirectMessage);
        return line is { } l
            ? (true, l.Text, ThemePalette.GetHex("Evtarel.Accent.Blue"), l.IsTyping)
            : (false, string.Empty, string.Empty, false);
    }
}
