/*
 * Adds media keys to ThemeKeys, all in the Evtarel.Media group: thumbnail, badge and play
 * backgrounds, picture-in-picture fill and border, overlay layers, and an accent hover colour.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    public const string MediaThumbDarkBg = "Evtarel.Media.ThumbDarkBg";
    public const string MediaBadgeBg = "Evtarel.Media.BadgeBg";
    public const string MediaPlayBg = "Evtarel.Media.PlayBg";
    public const string MediaPipBg = "Evtarel.Media.PipBg";
    public const string MediaPipBorder = "Evtarel.Media.PipBorder";
    public const string MediaOverlayTimeBg = "Evtarel.Media.OverlayTimeBg";
    public const string MediaOverlayHoverBg = "Evtarel.Media.OverlayHoverBg";
    public const string MediaOverlayBtnBg = "Evtarel.Media.OverlayBtnBg";
    /// <summary>
    /// Unlike the other overlay keys, OverlayWash has no Bg suffix, and the string must be used
    /// exactly as written.
    /// </summary>
    public const string MediaOverlayWash = "Evtarel.Media.OverlayWash";
    public const string MediaAccentHover = "Evtarel.Media.AccentHover";
}
