/*
 * Adds window-chrome keys to ThemeKeys: the scroll thumb at rest, on hover and while dragged, a
 * close-button hover background, and waveform colours.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    public const string ChromeScrollThumb = "Evtarel.Chrome.ScrollThumb";
    public const string ChromeScrollThumbHover = "Evtarel.Chrome.ScrollThumbHover";
    public const string ChromeScrollThumbDrag = "Evtarel.Chrome.ScrollThumbDrag";
    public const string ChromeCloseHoverBg = "Evtarel.Chrome.CloseHoverBg";

    /// <summary>
    /// The waveform keys use the Evtarel.Chrome group, not Evtarel.Media, so lookups must use
    /// that prefix.
    /// </summary>
    public const string ChromeWaveformPlayed = "Evtarel.Chrome.WaveformPlayed";
    public const string ChromeWaveformUnplayed = "Evtarel.Chrome.WaveformUnplayed";
    public const string ChromeWaveformHover = "Evtarel.Chrome.WaveformHover";
}
