namespace EVTAREL.Discuss.Services;

/// <summary>Discuss-local saved-media folder preferences.</summary>
public sealed record DiscussDownloadPreferences(
    string DownloadDirectory,
    string LastSaveDirectory,
    bool AskDownloadPath,
    long AutoDownloadMaxBytes = 5 * 1024 * 1024,
    long MaxMediaCacheBytes = 2048L * 1024 * 1024,
    int MediaCacheTtlDays = 30);

/// <summary>Discuss-local chat audio device preferences.</summary>
public sealed record DiscussAudioPreferences(
    string InputDeviceId,
    string InputDeviceName,
    string OutputDeviceId,
    string OutputDeviceName);

/// <summary>Discuss-local appearance preferences (theme + chat wallpaper).</summary>
public sealed record DiscussAppearancePreferences(
    string ThemeMode,
    string BackgroundPreset,
    string CustomBackgroundHex,
    int UiScalePercent = 100,
    bool ShowChatWallpaper = true,
    string WallpaperStyle = "Standard");
