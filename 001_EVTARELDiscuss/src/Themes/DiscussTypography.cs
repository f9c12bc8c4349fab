/*
 * Supplies the primary UI font family, preferring an application resource override and otherwise
 * using a built-in fallback chain of bundled and system fonts.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Themes;

public static class DiscussTypography
{
    public const string PrimaryFontResourceKey = "Evtarel.Font.Primary";
    /// <summary>
    /// WPF tries each comma-separated family in order for every character, so later entries only
    /// cover glyphs the earlier ones lack.
    /// </summary>
    public const string PrimaryFontFamilySource =
        "Segoe UI, /EVTAREL.Discuss;component/Resources/Fonts/#Kantumruy Pro, /EVTAREL.Discuss;component/Resources/Fonts/#Noto Sans Lao, Microsoft YaHei UI, Leelawadee UI, Segoe UI Emoji";

    public static FontFamily ResolvePrimaryUiFont(){
        // Falls back when there is no running application, the key is absent, or the resource is
        // not a FontFamily.
        return Application.Current?.TryFindResource(PrimaryFontResourceKey) as FontFamily
            ?? PrimaryUiFont;
    }

    /// <summary>
    /// The pack base URI lets the component-relative font paths in the source resolve to fonts
    /// embedded in the assembly.
    /// </summary>
    public static readonly FontFamily PrimaryUiFont = new(
        new Uri("pack://application:,,,/"),
        PrimaryFontFamilySource);
}
