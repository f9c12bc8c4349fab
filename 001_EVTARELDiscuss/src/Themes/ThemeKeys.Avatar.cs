/*
 * Adds avatar keys to ThemeKeys: a ring colour, online and offline presence dots, and a background
 * and foreground pair for the placeholder.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    public const string AvatarRing = "Evtarel.Avatar.Ring";
    public const string AvatarOnlineDot = "Evtarel.Avatar.OnlineDot";
    public const string AvatarOfflineDot = "Evtarel.Avatar.OfflineDot";
    public const string AvatarPlaceholderBg = "Evtarel.Avatar.PlaceholderBg";
    public const string AvatarPlaceholderFg = "Evtarel.Avatar.PlaceholderFg";
}
