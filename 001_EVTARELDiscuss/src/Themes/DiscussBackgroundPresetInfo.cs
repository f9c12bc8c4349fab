/*
 * Describes one background preset: its identity, display text, and light and night colours for
 * sidebar, canvas and bubbles.
 */
namespace EVTAREL.Discuss.Themes;

public sealed record DiscussBackgroundPresetInfo(
    DiscussBackgroundPreset Preset,
    string Id,
    string Title,
    string Subtitle,
    string LightSidebarHex,
    string LightCanvasHex,
    string LightBubbleHex,
    string NightSidebarHex,
    string NightCanvasHex,
    string NightBubbleHex);
