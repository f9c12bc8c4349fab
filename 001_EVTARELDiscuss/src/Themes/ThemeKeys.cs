/*
 * Declares the colour keys of the shared ThemeKeys class: surfaces, borders, text, and the blue,
 * green, red and amber accent families. Each constant is the string under which a theme colour or
 * brush is looked up, so XAML and code can name the same resource without retyping the literal.
 * ThemeKeys is partial, so these members merge with the bubble, avatar, chrome, media, logo and
 * glass keys into one class, and every constant name must be unique across all of them. Each
 * string is Evtarel, then the group, then the name, e.g. SurfaceWindow maps to
 * Evtarel.Surface.Window.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    /// <summary>
    /// Each value is const, so the compiler copies it into every assembly that uses it. If a string
    /// changes, those assemblies must be rebuilt; otherwise they keep looking up the old key.
    /// </summary>
    public const string SurfaceWindow = "Evtarel.Surface.Window";
    public const string SurfaceSidebar = "Evtarel.Surface.Sidebar";
    public const string SurfaceChatCanvas = "Evtarel.Surface.ChatCanvas";
    public const string SurfaceElevated = "Evtarel.Surface.Elevated";
    public const string SurfaceElevatedGlass = "Evtarel.Surface.ElevatedGlass";
    public const string SurfaceSubtle = "Evtarel.Surface.Subtle";
    public const string SurfaceMuted = "Evtarel.Surface.Muted";
    public const string SurfaceMutedPill = "Evtarel.Surface.MutedPill";
    public const string SurfaceHover = "Evtarel.Surface.Hover";
    public const string SurfacePressed = "Evtarel.Surface.Pressed";
    public const string SurfaceSelected = "Evtarel.Surface.Selected";
    public const string SurfaceSelectedSoft = "Evtarel.Surface.SelectedSoft";
    public const string SurfaceSelectedBorder = "Evtarel.Surface.SelectedBorder";
    public const string SurfaceInput = "Evtarel.Surface.Input";
    public const string SurfaceScrim = "Evtarel.Surface.Scrim";
    public const string SurfaceDragScrim = "Evtarel.Surface.DragScrim";
    public const string SurfacePopupGlass = "Evtarel.Surface.PopupGlass";
    public const string SurfaceToast = "Evtarel.Surface.Toast";
    public const string SurfaceQuoteHighlight = "Evtarel.Surface.QuoteHighlight";
    public const string SurfaceQuoteTint = "Evtarel.Surface.QuoteTint";
    /// <summary>
    /// Background and foreground of the same state are two separate keys. A theme has to supply
    /// both, or the lookup for the missing one finds nothing.
    /// </summary>
    public const string SurfaceDialogUnreadSelectedBg = "Evtarel.Surface.DialogUnreadSelectedBg";
    public const string SurfaceDialogUnreadSelectedFg = "Evtarel.Surface.DialogUnreadSelectedFg";
    public const string SurfaceUnreadDividerBg = "Evtarel.Surface.UnreadDividerBg";
    public const string SurfaceChatWallpaperPattern = "Evtarel.Surface.ChatWallpaperPattern";

    /// <summary>
    /// The Evtarel.Border group also gets BorderHairline from the glass keys. A new Border
    /// constant must not reuse that name, because all partial declarations form one class.
    /// </summary>
    public const string BorderSubtle = "Evtarel.Border.Subtle";
    public const string BorderDivider = "Evtarel.Border.Divider";
    public const string BorderStrong = "Evtarel.Border.Strong";
    public const string BorderSelectedFocus = "Evtarel.Border.SelectedFocus";
    public const string BorderBlueMedium = "Evtarel.Border.BlueMedium";
    public const string BorderBlueSoft = "Evtarel.Border.BlueSoft";
    public const string BorderGreenSoft = "Evtarel.Border.GreenSoft";
    public const string BorderRedSoft = "Evtarel.Border.RedSoft";
    public const string BorderUnreadDividerLine = "Evtarel.Border.UnreadDividerLine";

    /// <summary>
    /// Text keys hold foreground colours only. TextOnAccent and TextOnToast are named for the
    /// surface they sit on, not for a tone.
    /// </summary>
    public const string TextPrimary = "Evtarel.Text.Primary";
    public const string TextSecondary = "Evtarel.Text.Secondary";
    public const string TextMuted = "Evtarel.Text.Muted";
    public const string TextSubtle = "Evtarel.Text.Subtle";
    public const string TextOnAccent = "Evtarel.Text.OnAccent";
    public const string TextOnToast = "Evtarel.Text.OnToast";
    public const string TextGreenStrong = "Evtarel.Text.GreenStrong";
    public const string TextUnreadDividerFg = "Evtarel.Text.UnreadDividerFg";

    /// <summary>
    /// The blue, green and red families pair strong Accent keys with lighter Soft keys. The
    /// constant prefix matches the middle segment of the string, e.g. SoftBlueBg maps to
    /// Evtarel.Soft.BlueBg and not to the Accent group.
    /// </summary>
    public const string AccentBlue = "Evtarel.Accent.Blue";
    public const string AccentBlueHover = "Evtarel.Accent.BlueHover";
    public const string AccentBlueButton = "Evtarel.Accent.BlueButton";
    public const string AccentBlueButtonHover = "Evtarel.Accent.BlueButtonHover";
    public const string AccentBlueButtonPressed = "Evtarel.Accent.BlueButtonPressed";
    /// <summary>
    /// The Soft keys give each colour family its own background, state and foreground entries. The
    /// green family has no hover key and the red family adds a border key, so the families do not
    /// line up one to one.
    /// </summary>
    public const string SoftBlueBg = "Evtarel.Soft.BlueBg";
    public const string SoftBlueHover = "Evtarel.Soft.BlueHover";
    public const string SoftBluePressed = "Evtarel.Soft.BluePressed";
    public const string SoftBlueAltBg = "Evtarel.Soft.BlueAltBg";
    public const string SoftBlueFg = "Evtarel.Soft.BlueFg";

    public const string AccentGreen = "Evtarel.Accent.Green";
    public const string AccentGreenText = "Evtarel.Accent.GreenText";
    public const string AccentGreenButton = "Evtarel.Accent.GreenButton";
    public const string AccentGreenButtonHover = "Evtarel.Accent.GreenButtonHover";
    public const string AccentGreenButtonPressed = "Evtarel.Accent.GreenButtonPressed";
    public const string SoftGreenBg = "Evtarel.Soft.GreenBg";
    public const string SoftGreenPressed = "Evtarel.Soft.GreenPressed";
    public const string SoftGreenFg = "Evtarel.Soft.GreenFg";
    public const string SoftGreenBrightBorder = "Evtarel.Soft.GreenBrightBorder";

    public const string AccentRed = "Evtarel.Accent.Red";
    public const string AccentRedLight = "Evtarel.Accent.RedLight";
    public const string AccentRedButton = "Evtarel.Accent.RedButton";
    public const string AccentRedButtonHover = "Evtarel.Accent.RedButtonHover";
    public const string SoftRedBg = "Evtarel.Soft.RedBg";
    public const string SoftRedHover = "Evtarel.Soft.RedHover";
    public const string SoftRedBorder = "Evtarel.Soft.RedBorder";
    public const string SoftRedPressed = "Evtarel.Soft.RedPressed";
    public const string SoftRedFg = "Evtarel.Soft.RedFg";

    /// <summary>
    /// The amber family is the smallest: one accent plus a soft background and foreground, with no
    /// button, hover or pressed states.
    /// </summary>
    public const string AccentAmber = "Evtarel.Accent.Amber";
    public const string SoftAmberBg = "Evtarel.Soft.AmberBg";
    public const string SoftAmberFg = "Evtarel.Soft.AmberFg";
}
