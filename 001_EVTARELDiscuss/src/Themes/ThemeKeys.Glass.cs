/*
 * Adds glass-effect keys to ThemeKeys, mostly in the Evtarel.Glass group: tracks, pills, rows,
 * sidebar, bars, composer and input parts, floating headers, canvas fade, shell tint and modal
 * layers. BorderHairline is declared here too, but its string uses the Evtarel.Border group, so
 * it resolves next to the palette's border keys. Constants whose names end in Brush keep that
 * suffix in the string; the others, such as GlassTrackBg, don't.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    /// <summary>
    /// The string lives in the Border group while the constant sits among the glass keys, so any
    /// search by prefix must cover both places.
    /// </summary>
    public const string BorderHairline = "Evtarel.Border.Hairline";

    public const string GlassTrackBg = "Evtarel.Glass.TrackBg";

    public const string GlassPillActiveFg = "Evtarel.Glass.PillActiveFg";

    public const string GlassSelectedRowBg = "Evtarel.Glass.SelectedRowBg";

    /// <summary>
    /// GlassSidebarFallback and GlassSidebarBrush differ only by suffix but are separate keys. A
    /// lookup must use the exact one the resource was registered under.
    /// </summary>
    public const string GlassSidebarFallback = "Evtarel.Glass.SidebarFallback";

    public const string GlassSidebarBrush = "Evtarel.Glass.SidebarBrush";
    public const string GlassFallbackBackdropBrush = "Evtarel.Glass.FallbackBackdropBrush";
    public const string GlassBarBrush = "Evtarel.Glass.BarBrush";
    public const string GlassClearBarBrush = "Evtarel.Glass.ClearBarBrush";
    public const string GlassSurfaceBrush = "Evtarel.Glass.SurfaceBrush";
    public const string GlassRimBrush = "Evtarel.Glass.RimBrush";
    public const string GlassRimAccentBrush = "Evtarel.Glass.RimAccentBrush";
    public const string GlassPillActiveBrush = "Evtarel.Glass.PillActiveBrush";
    public const string GlassSelectedRowBrush = "Evtarel.Glass.SelectedRowBrush";
    public const string GlassRowHoverBrush = "Evtarel.Glass.RowHoverBrush";
    public const string GlassControlBrush = "Evtarel.Glass.ControlBrush";
    public const string GlassSidebarTitleBrush = "Evtarel.Glass.SidebarTitleBrush";
    public const string GlassRightTitleBrush = "Evtarel.Glass.RightTitleBrush";
    public const string GlassComposerBrush = "Evtarel.Glass.ComposerBrush";
    public const string GlassInputWellBrush = "Evtarel.Glass.InputWellBrush";
    public const string GlassAttachmentBrush = "Evtarel.Glass.AttachmentBrush";
    public const string GlassFloatingPillBrush = "Evtarel.Glass.FloatingPillBrush";
    public const string GlassFloatingHeaderBrush = "Evtarel.Glass.FloatingHeaderBrush";
    public const string GlassCanvasTopFadeBrush = "Evtarel.Glass.CanvasTopFadeBrush";
    public const string GlassShellTintBrush = "Evtarel.Glass.ShellTintBrush";

    /// <summary>
    /// The modal keys form their own set: surface, inner highlight, section fill and border,
    /// keycap, and a standalone modal brush. Each is a separate resource a theme must supply.
    /// </summary>
    public const string GlassModalSurfaceBrush = "Evtarel.Glass.ModalSurfaceBrush";
    public const string GlassModalInnerHighlightBrush = "Evtarel.Glass.ModalInnerHighlightBrush";
    public const string GlassModalSectionBrush = "Evtarel.Glass.ModalSectionBrush";
    public const string GlassModalSectionBorderBrush = "Evtarel.Glass.ModalSectionBorderBrush";
    public const string GlassModalKeycapBrush = "Evtarel.Glass.ModalKeycapBrush";
    public const string GlassStandaloneModalBrush = "Evtarel.Glass.StandaloneModalBrush";

    /// <summary>
    /// The top specular and danger bloom keys share the GlassModal prefix and are looked up like
    /// the other modal keys.
    /// </summary>
    public const string GlassModalTopSpecularBrush = "Evtarel.Glass.ModalTopSpecularBrush";

    public const string GlassModalDangerBloomBrush = "Evtarel.Glass.ModalDangerBloomBrush";
}
