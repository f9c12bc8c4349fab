/*
 * Theme options: background preset, light, night or system mode, and wallpaper style.
 */
namespace EVTAREL.Discuss.Themes;

public enum DiscussBackgroundPreset
{
    Default,
    SkyBlueprint,
    MintEngineering,
    WarmSand,
    NordicFrost,
    MidnightObsidian,
    Custom
}

/// <summary>
/// System is 0, so an unset mode follows the system.
/// </summary>
public enum DiscussThemeMode
{
    System,
    Light,
    Night
}

public enum DiscussWallpaperStyle
{
    Subtle,
    Standard,
    BlueprintGrid
}
