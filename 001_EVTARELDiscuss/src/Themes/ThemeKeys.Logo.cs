/*
 * Adds logo keys to ThemeKeys: a hero brush, a brush for each part of the logo, and a badge
 * background and border. The part keys keep the Brush suffix in the string as well, while the
 * badge keys end in Bg and Border.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    public const string LogoTriadHeroBrush = "Evtarel.Logo.TriadHeroBrush";

    /// <summary>
    /// Each logo part has its own key, so a theme can recolour one part without touching the
    /// others.
    /// </summary>
    public const string LogoHatBodyBrush = "Evtarel.Logo.HatBodyBrush";
    public const string LogoCraneBrush = "Evtarel.Logo.CraneBrush";
    public const string LogoStructureBrush = "Evtarel.Logo.StructureBrush";
    public const string LogoHatBandBrush = "Evtarel.Logo.HatBandBrush";
    public const string LogoHatOutlineBrush = "Evtarel.Logo.HatOutlineBrush";
    public const string LogoHighlightStrokeBrush = "Evtarel.Logo.HighlightStrokeBrush";

    public const string LogoBadgeBg = "Evtarel.Logo.BadgeBg";

    public const string LogoBadgeBorder = "Evtarel.Logo.BadgeBorder";
}
