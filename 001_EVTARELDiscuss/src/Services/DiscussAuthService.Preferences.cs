/*
 * Reads and writes the chat client's local preferences through a shared settings store,
 * normalizing each value both when it is saved and when it is loaded. Most setters send one
 * mutation through UpdateSettings, and an optional override path selects a settings file other
 * than the default. Appearance saves to the default path work differently: they are applied to the
 * in-memory settings cache at once under _appearanceWriteLock and queued per file as chained
 * mutations. A single background loop drains that queue to disk, and FlushPendingAppearanceSaves
 * waits for it up to a timeout. Translation thread lists are kept per account under a key set by
 * SetActiveTranslateAccountScope.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussAuthService
{
    /// <summary>
    /// Raised only by SaveSendShortcutModeToPath, and only when neither an explicit path nor the
    /// test override is in effect. The sender is always null because the raising code is static.
    /// </summary>
    public static event EventHandler<DiscussSendShortcutMode>? SendShortcutModeChanged;

    /// <summary>
    /// Blank theme, preset and wallpaper style fields fall back to fixed defaults, the custom
    /// colour goes through NormalizeCustomHex, and the scale is clamped. The returned record
    /// therefore never carries a blank mode or an out-of-range scale, even if the stored file does.
    /// </summary>
    internal static DiscussAppearancePreferences LoadAppearancePreferencesFromPath(string? settingsPathOverride)
    {
        var s = LoadSettings(settingsPathOverride);
        var theme = string.IsNullOrWhiteSpace(s.ThemeMode) ? DefaultThemeMode : s.ThemeMode;
        var preset = string.IsNullOrWhiteSpace(s.BackgroundPreset) ? "Default" : s.BackgroundPreset;
        var custom = EVTAREL.Discuss.Themes.ThemePalette.NormalizeCustomHex(s.CustomBackgroundHex);
        var uiScale = ClampUiScalePercent(s.UiScalePercent);
        var wallpaperStyle = string.IsNullOrWhiteSpace(s.WallpaperStyle) ? "Standard" : s.WallpaperStyle;
        return new DiscussAppearancePreferences(theme, preset, custom, uiScale, s.ShowChatWallpaper, wallpaperStyle);
    }

    /// <summary>
    /// Passes null for scale, wallpaper visibility and style, which the core overload treats as
    /// "keep the stored value". Theme, preset and custom colour are always overwritten.
    /// </summary>
    public static void SaveAppearancePreferences(string themeMode, string backgroundPreset, string? customBackgroundHex)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, null, null, null, null);
    }

    public static void SaveAppearancePreferences(string themeMode, string backgroundPreset, string? customBackgroundHex, int uiScalePercent)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, uiScalePercent, null, null, null);
    }

    /// <summary>
    /// A null wallpaperStyle, or a blank one, leaves the stored style unchanged. Every other
    /// argument here is written.
    /// </summary>
    public static void SaveAppearancePreferences(string themeMode, string backgroundPreset, string? customBackgroundHex, int uiScalePercent, bool showChatWallpaper, string? wallpaperStyle = null)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, uiScalePercent, showChatWallpaper, wallpaperStyle, null);
    }

    internal static void SaveAppearancePreferencesToPath(string themeMode, string backgroundPreset, string? customBackgroundHex, string? settingsPathOverride)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, null, null, null, settingsPathOverride);
    }

    internal static void SaveAppearancePreferencesToPath(string themeMode, string backgroundPreset, string? customBackgroundHex, int? uiScalePercent, string? settingsPathOverride)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, uiScalePercent, null, null, settingsPathOverride);
    }

    internal static void SaveAppearancePreferencesToPath(string themeMode, string backgroundPreset, string? customBackgroundHex, int? uiScalePercent, bool? showChatWallpaper, string? settingsPathOverride)
    {
        SaveAppearancePreferencesToPath(themeMode, backgroundPreset, customBackgroundHex, uiScalePercent, showChatWallpaper, null, settingsPathOverride);
    }

    /// <summary>
    /// Has two routes. With an override path, the mutation goes synchronously through
    /// UpdateSettings. Without one, the default file's cached copy is updated immediately and the
    /// disk write is deferred to the background flush loop. In both routes a null scale or
    /// wallpaper flag, or a blank style, leaves that stored field alone.
    /// </summary>
    internal static void SaveAppearancePreferencesToPath(string themeMode, string backgroundPreset, string? customBackgroundHex, int? uiScalePercent, bool? showChatWallpaper, string? wallpaperStyle, string? settingsPathOverride)
    {
        var hex = EVTAREL.Discuss.Themes.ThemePalette.NormalizeCustomHex(customBackgroundHex);
        // The scale is clamped once here, so the same value reaches both the cache and the
        // deferred write.
        var scale = uiScalePercent.HasValue ? ClampUiScalePercent(uiScalePercent.Value) : (int?)null;
        if (!string.IsNullOrWhiteSpace(settingsPathOverride))
        {
            UpdateSettings(s =>
            {
                s.ThemeMode = themeMode;
                s.BackgroundPreset = backgroundPreset;
                s.CustomBackgroundHex = hex;
                if (scale.HasValue) s.UiScalePercent = scale.Value;
                if (showChatWallpaper.HasValue) s.ShowChatWallpaper = showChatWallpaper.Value;
                if (!string.IsNullOrWhiteSpace(wallpaperStyle)) s.WallpaperStyle = wallpaperStyle;
            }, settingsPathOverride);
            return;
        }

        // The path is resolved to its full form so the cache and the pending-write dictionary use
        // the same key as other lookups. If GetFullPath throws, the raw path is used as the key.
        var path = SettingsFilePath;
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch
        {
            fullPath = path;
        }

        // The disk snapshot is read before the lock is taken, so file I/O never happens while
        // _appearanceWriteLock is held. It is only used if the cache still has no entry once
        // inside the lock.
        DiscussSettingsStore? diskSnapshot = null;
        if (!_settingsCache.ContainsKey(fullPath))
            diskSnapshot = LoadSettings(fullPath);

        lock (_appearanceWriteLock)
        {
            // This one mutation is applied twice: immediately to the cached copy, and later to the
            // on-disk store by the flush loop.
            var mutation = new Action<DiscussSettingsStore>(s =>
            {
                s.ThemeMode = themeMode;
                s.BackgroundPreset = backgroundPreset;
                s.CustomBackgroundHex = hex;
                if (scale.HasValue) s.UiScalePercent = scale.Value;
                if (showChatWallpaper.HasValue) s.ShowChatWallpaper = showChatWallpaper.Value;
                if (!string.IsNullOrWhiteSpace(wallpaperStyle)) s.WallpaperStyle = wallpaperStyle;
            });
            CachedSettingsEntry? entry;
            DiscussSettingsStore merged;
            // The cached store is cloned before it is changed, so the previous cached instance is
            // replaced rather than mutated. If there is no cache entry, the code uses the disk
            // snapshot, and failing that a fresh store with only ServerUrl set.
            if (_settingsCache.TryGetValue(fullPath, out entry) && entry != null)
            {
                merged = entry.Store.Clone();
            }
            else if (diskSnapshot != null)
            {
                merged = diskSnapshot.Clone();
            }
            else
            {
                merged = new DiscussSettingsStore { ServerUrl = DefaultServerUrl };
            }

            mutation(merged);

            // The cache has no eviction policy. Once it holds 32 paths it is emptied entirely
            // before the new entry is added.
            if (_settingsCache.Count >= 32) _settingsCache.Clear();

            // Only Store is new. The file metadata is carried over from the previous entry, or set
            // to "no file" defaults when there was none, and ValidatedAtTickMs is stamped with the
            // current tick count.
            _settingsCache[fullPath] = new CachedSettingsEntry
            {
                Store = merged,
                FileExists = entry?.FileExists ?? false,
                LastWriteUtc = entry?.LastWriteUtc ?? DateTime.MinValue,
                FileLength = entry?.FileLength ?? 0L,
                ValidatedAtTickMs = Environment.TickCount64
            };

            // Repeated saves to the same path before a flush are composed into one delegate that
            // runs them in call order. The last caller's values therefore win in a single disk
            // update. For example, two rapid theme changes produce one write that ends with the
            // second theme.
            Action<DiscussSettingsStore>? prev;
            if (_pendingAppearanceWrites.TryGetValue(fullPath, out prev))
            {
                _pendingAppearanceWrites[fullPath] = s =>
                {
                    prev(s);
                    mutation(s);
                };
            }
            else
            {
                _pendingAppearanceWrites[fullPath] = mutation;
            }

            // Only one flush loop runs at a time. The flag is read and set under the lock, so
            // concurrent savers cannot both start a task.
            if (!_appearanceFlushRunning)
            {
                _appearanceFlushRunning = true;
                _appearanceFlushTask = Task.Run(FlushPendingAppearanceWritesLoop);
            }
        }
    }

    /// <summary>
    /// Takes one pending path at a time and removes it under the lock, then releases the lock
    /// before writing. New saves can queue while disk I/O is in progress. A failure on one path is
    /// logged and the loop moves on to the next one.
    /// </summary>
    private static void FlushPendingAppearanceWritesLoop()
    {
        try
        {
            while (true)
            {
                string? path = null;
                Action<DiscussSettingsStore>? mutation = null;
                lock (_appearanceWriteLock)
                {
                    foreach (var kv in _pendingAppearanceWrites)
                    {
                        path = kv.Key;
                        mutation = kv.Value;
                        _pendingAppearanceWrites.Remove(kv.Key);
                        break;
                    }
                    // The loop returns only after seeing an empty queue while holding the lock.
                    if (path == null || mutation == null)
                        return;
                }
                try
                {
                    // reapplyQueuedAppearance is passed as true, so the write goes through the same core
                    // path that UpdateSettings uses.
                    UpdateSettingsCore(mutation, path, reapplyQueuedAppearance: true);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.Error("auth", "Deferred settings write failed", ex);
                }
            }
        }
        finally
        {
            // Between the return inside the lock and this point, a saver may queue a new write. It
            // sees _appearanceFlushRunning still true and does not start a task. This re-check
            // restarts the loop in that case, so the queued write is not stranded. If the queue is
            // empty, the flag is cleared.
            lock (_appearanceWriteLock)
            {
                if (_pendingAppearanceWrites.Count == 0)
                    _appearanceFlushRunning = false;
                else
                    _appearanceFlushTask = Task.Run(FlushPendingAppearanceWritesLoop);
            }
        }
    }

    /// <summary>
    /// Blocks until no flush is running and nothing is queued, or until the timeout passes. Each
    /// pass re-reads the current task, because the loop may have replaced it with a restarted one.
    /// </summary>
    public static void FlushPendingAppearanceSaves(int timeoutMs = 2000)
    {
        var sw = Stopwatch.StartNew();
        do
        {
            Task? flushTask;
            lock (_appearanceWriteLock)
            {
                if (!_appearanceFlushRunning && _pendingAppearanceWrites.Count == 0)
                    return;
                flushTask = _appearanceFlushTask;
            }

            // Every wait lasts at least 20 ms, so the total wait can slightly exceed timeoutMs.
            // For example, with timeoutMs 2000 and 1990 ms already elapsed, remaining becomes
            // max(20, 10) = 20.
            var remaining = Math.Max(20, timeoutMs - (int)sw.ElapsedMilliseconds);
            if (flushTask != null)
            {
                try
                {
                    flushTask.Wait(remaining);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("auth", "flush_pending_appearance_saves", ex);
                }
            }
            else
            {
                // A flag can be set with no task recorded yet. In that case the method polls
                // briefly instead of waiting on a task.
                Thread.Sleep(10);
            }
        } while (sw.ElapsedMilliseconds < timeoutMs);
    }

    internal static void FlushPendingAppearanceSavesForTests(int timeoutMs = 2000) =>
        FlushPendingAppearanceSaves(timeoutMs);

    public static int LoadUiScalePercent() => LoadUiScalePercentFromPath(null);

    /// <summary>
    /// The value is clamped on read as well, so an out-of-range number edited into the file still
    /// yields a usable scale.
    /// </summary>
    internal static int LoadUiScalePercentFromPath(string? settingsPathOverride)
    {
        var percent = LoadSettings(settingsPathOverride).UiScalePercent;
        return ClampUiScalePercent(percent);
    }

    public static void SaveUiScalePercent(int percent) => SaveUiScalePercentToPath(percent, null);

    /// <summary>
    /// Unlike the appearance overloads, this writes synchronously through UpdateSettings, not
    /// through the deferred queue.
    /// </summary>
    internal static void SaveUiScalePercentToPath(int percent, string? settingsPathOverride)
    {
        var clamped = ClampUiScalePercent(percent);
        UpdateSettings(s => s.UiScalePercent = clamped, settingsPathOverride);
    }

    /// <summary>
    /// A NaN, infinite or non-positive width is replaced by DefaultSidebarWidth. When a valid total
    /// width is given, the upper bound shrinks so that MinRightChatPaneWidth plus one pixel stays
    /// free, but the bound never drops below MinSidebarWidth. For a very narrow window, the result
    /// is therefore pinned to MinSidebarWidth. The result is rounded to a whole number.
    /// </summary>
    public static double ClampSidebarWidth(double width, double? availableTotalWidth = null)
    {
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            width = DefaultSidebarWidth;

        var maxWidth = MaxSidebarWidth;
        if (availableTotalWidth is { } available && !double.IsNaN(available) && !double.IsInfinity(available) && available > 0)
            maxWidth = Math.Min(MaxSidebarWidth, Math.Max(MinSidebarWidth, available - MinRightChatPaneWidth - 1));

        return Math.Round(Math.Clamp(width, MinSidebarWidth, maxWidth));
    }

    public static double LoadSidebarWidth() => LoadSidebarWidthFromPath(null);

    /// <summary>
    /// No available width is passed here, so only the fixed minimum and maximum apply.
    /// Layout-dependent limits are left to callers that know the window size.
    /// </summary>
    internal static double LoadSidebarWidthFromPath(string? settingsPathOverride) =>
        ClampSidebarWidth(LoadSettings(settingsPathOverride).SidebarWidth);

    public static void SaveSidebarWidth(double width) => SaveSidebarWidthToPath(width, null);

    internal static void SaveSidebarWidthToPath(double width, string? settingsPathOverride)
    {
        var clamped = ClampSidebarWidth(width);
        UpdateSettings(s => s.SidebarWidth = clamped, settingsPathOverride);
    }

    /// <summary>
    /// Works like ClampSidebarWidth, but also subtracts the sidebar width and a 4-pixel gap from
    /// the available width. An invalid sidebarWidth is treated as MinSidebarWidth, which leaves the
    /// chat info pane the most room.
    /// </summary>
    public static double ClampChatInfoWidth(double width, double? availableTotalWidth = null, double sidebarWidth = DefaultSidebarWidth)
    {
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            width = DefaultChatInfoWidth;
        var maxWidth = MaxChatInfoWidth;
        if (availableTotalWidth is { } available && !double.IsNaN(available) && !double.IsInfinity(available) && available > 0)
        {
            var sw = double.IsNaN(sidebarWidth) || double.IsInfinity(sidebarWidth) || sidebarWidth <= 0
                ? MinSidebarWidth
                : sidebarWidth;
            // dynamicMax is floored at MinChatInfoWidth, so Math.Clamp never receives a maximum
            // below its minimum.
            var dynamicMax = Math.Max(MinChatInfoWidth, available - sw - MinRightChatPaneWidth - 4);
            maxWidth = Math.Min(MaxChatInfoWidth, dynamicMax);
        }
        return Math.Round(Math.Clamp(width, MinChatInfoWidth, maxWidth));
    }

    public static double LoadChatInfoWidth() => LoadChatInfoWidthFromPath(null);

    internal static double LoadChatInfoWidthFromPath(string? settingsPathOverride) =>
        ClampChatInfoWidth(LoadSettings(settingsPathOverride).ChatInfoWidth);

    public static void SaveChatInfoWidth(double width) => SaveChatInfoWidthToPath(width, null);

    internal static void SaveChatInfoWidthToPath(double width, string? settingsPathOverride)
    {
        var clamped = ClampChatInfoWidth(width);
        UpdateSettings(s => s.ChatInfoWidth = clamped, settingsPathOverride);
    }

    public static bool LoadFollowMsProjectSelection() => LoadFollowMsProjectSelectionFromPath(null);

    internal static bool LoadFollowMsProjectSelectionFromPath(string? settingsPathOverride) =>
        LoadSettings(settingsPathOverride).FollowMsProjectSelection;

    public static void SaveFollowMsProjectSelection(bool enabled) => SaveFollowMsProjectSelectionToPath(enabled, null);

    internal static void SaveFollowMsProjectSelectionToPath(bool enabled, string? settingsPathOverride)
    {
        UpdateSettings(s => s.FollowMsProjectSelection = enabled, settingsPathOverride);
    }

    public static bool LoadUseWindowsNotifications() => LoadUseWindowsNotificationsFromPath(null);

    internal static bool LoadUseWindowsNotificationsFromPath(string? settingsPathOverride) =>
        LoadSettings(settingsPathOverride).UseWindowsNotifications;

    public static void SaveUseWindowsNotifications(bool useWindowsNotifications) => SaveUseWindowsNotificationsToPath(useWindowsNotifications, null);

    internal static void SaveUseWindowsNotificationsToPath(bool useWindowsNotifications, string? settingsPathOverride)
    {
        UpdateSettings(s => s.UseWindowsNotifications = useWindowsNotifications, settingsPathOverride);
    }

    public static bool LoadSubtleSoundscapeEnabled() => LoadSubtleSoundscapeEnabledFromPath(null);

    internal static bool LoadSubtleSoundscapeEnabledFromPath(string? settingsPathOverride) =>
        LoadSettings(settingsPathOverride).SubtleSoundscapeEnabled;

    public static void SaveSubtleSoundscapeEnabled(bool enabled) => SaveSubtleSoundscapeEnabledToPath(enabled, null);

    internal static void SaveSubtleSoundscapeEnabledToPath(bool enabled, string? settingsPathOverride)
    {
        UpdateSettings(s => s.SubtleSoundscapeEnabled = enabled, settingsPathOverride);
    }

    public static DiscussSendShortcutMode LoadSendShortcutMode() => LoadSendShortcutModeFromPath(null);

    /// <summary>
    /// The stored value is a string converted by DiscussSendShortcutHelper, so an unrecognised
    /// string is resolved by Parse rather than here.
    /// </summary>
    internal static DiscussSendShortcutMode LoadSendShortcutModeFromPath(string? settingsPathOverride) =>
        DiscussSendShortcutHelper.Parse(LoadSettings(settingsPathOverride).SendShortcutMode);

    public static void SaveSendShortcutMode(DiscussSendShortcutMode mode) => SaveSendShortcutModeToPath(mode, null);

    /// <summary>
    /// The event fires after UpdateSettings returns. If the write throws, no change notification is
    /// sent.
    /// </summary>
    internal static void SaveSendShortcutModeToPath(DiscussSendShortcutMode mode, string? settingsPathOverride)
    {
        UpdateSettings(s => s.SendShortcutMode = DiscussSendShortcutHelper.ToSettingValue(mode), settingsPathOverride);
        if (settingsPathOverride == null && _testSettingsPathOverride == null)
            SendShortcutModeChanged?.Invoke(null, mode);
    }

    /// <summary>
    /// The lock counts as enabled only when the flag is set and a non-blank passcode blob exists.
    /// When it is disabled, the blob is returned as empty, so callers never see a stale passcode.
    /// </summary>
    public static DiscussAppLockPreferences LoadAppLockPreferences(string? overridePath = null)
    {
        var s = LoadSettings(overridePath);
        var minutes = NormalizeAutoLockMinutes(s.AppLockAutoLockMinutes);
        var blob = s.AppLockPasscodeBlob ?? string.Empty;
        var enabled = s.AppLockEnabled && !string.IsNullOrWhiteSpace(blob);
        return new DiscussAppLockPreferences(
            enabled,
            enabled ? blob : string.Empty,
            s.AppLockWindowsHelloEnabled,
            minutes,
            s.AppLockOnWorkstationLock,
            s.AppLockHideNotificationPreview,
            s.AppLockBlockScreenCapture);
    }

    /// <summary>
    /// Applies the same rules as loading, before anything is stored. The blob is trimmed, and it is
    /// cleared when the lock is off. Enabled is forced to false if the blob is blank. The minutes
    /// value is snapped to an allowed step.
    /// </summary>
    public static void SaveAppLockPreferences(DiscussAppLockPreferences prefs, string? overridePath = null)
    {
        var mins = NormalizeAutoLockMinutes(prefs.AutoLockMinutes);
        var blob = prefs.Enabled ? (prefs.PasscodeBlob ?? string.Empty).Trim() : string.Empty;
        var enabled = prefs.Enabled && !string.IsNullOrWhiteSpace(blob);
        UpdateSettings(s =>
        {
            s.AppLockEnabled = enabled;
            s.AppLockPasscodeBlob = blob;
            s.AppLockWindowsHelloEnabled = prefs.UseWindowsHello;
            s.AppLockAutoLockMinutes = mins;
            s.AppLockOnWorkstationLock = prefs.LockOnWorkstationLock;
            s.AppLockHideNotificationPreview = prefs.HideNotificationPreview;
            s.AppLockBlockScreenCapture = prefs.BlockScreenCapture;
        }, overridePath);
    }

    /// <summary>
    /// Snaps any minute count to a fixed step. Values of zero or below become 0, exactly 1 stays 1,
    /// values from 2 to 5 become 5, and values from 6 to 15 become 15. Larger values fall through
    /// to the remaining arms. For example, 3 becomes 5 and 10 becomes 15.
    /// </summary>
    internal static int NormalizeAutoLockMinutes(int minutes) => minutes switch
    {
        <= 0 => 0,
        <= 1 => 1,
        <= 5 => 5,
        <= 15 => 15,
        <= DefaultMediaCacheTtlDays => DefaultMediaCacheTtlDays,
        _ => 60
    };

    /// <summary>
    /// Shared host layout rules: follow width thresholds until the user pins the rail.
    /// </summary>
    public static bool ComputeShouldUseCompactRail(
        double workspaceWidth,
        bool currentlyCompact,
        bool userPinnedCompact)
    {
        // A user pin always wins over width-based rules.
        if (userPinnedCompact)
            return true;
        // An unusable width leaves the rail as it is, rather than flipping it.
        if (workspaceWidth <= 0 || double.IsNaN(workspaceWidth) || double.IsInfinity(workspaceWidth))
            return currentlyCompact;
        // Uses two thresholds for hysteresis. An expanded rail collapses below the collapse
        // threshold, and a compact rail expands only once the width reaches the expand threshold.
        // Widths between the two thresholds keep whichever state is current, so small resizes near
        // one threshold do not toggle it.
        if (!currentlyCompact)
            return workspaceWidth < CompactSidebarAutoCollapseThreshold;
        return workspaceWidth < CompactSidebarAutoExpandThreshold;
    }

    public static bool LoadCompactSidebarRail() => LoadCompactSidebarRailFromPath(null);

    internal static bool LoadCompactSidebarRailFromPath(string? settingsPathOverride) =>
        LoadSettings(settingsPathOverride).CompactSidebarRail;

    public static void SaveCompactSidebarRail(bool compact) => SaveCompactSidebarRailToPath(compact, null);

    internal static void SaveCompactSidebarRailToPath(bool compact, string? settingsPathOverride)
    {
        UpdateSettings(s => s.CompactSidebarRail = compact, settingsPathOverride);
    }

    public static DiscussTodoSortMode LoadTodoSortMode() => LoadTodoSortModeFromPath(null);

    internal static DiscussTodoSortMode LoadTodoSortModeFromPath(string? settingsPathOverride) =>
        DiscussTodoSortHelper.ParseSortMode(LoadSettings(settingsPathOverride).TodoSortMode);

    public static void SaveTodoSortMode(DiscussTodoSortMode mode) => SaveTodoSortModeToPath(mode, null);

    internal static void SaveTodoSortModeToPath(DiscussTodoSortMode mode, string? settingsPathOverride)
    {
        UpdateSettings(s => s.TodoSortMode = DiscussTodoSortHelper.ToStorageKey(mode), settingsPathOverride);
    }

    public static long LoadFocusModeUntilUtcMs() => LoadFocusModeUntilUtcMsFromPath(null);

    /// <summary>
    /// Negative stored values are read as 0, and SaveFocusModeUntilUtcMsToPath floors negatives the
    /// same way before storing.
    /// </summary>
    internal static long LoadFocusModeUntilUtcMsFromPath(string? settingsPathOverride) =>
        Math.Max(0L, LoadSettings(settingsPathOverride).FocusModeUntilUtcMs);

    public static void SaveFocusModeUntilUtcMs(long untilUtcMs) => SaveFocusModeUntilUtcMsToPath(untilUtcMs, null);

    internal static void SaveFocusModeUntilUtcMsToPath(long untilUtcMs, string? settingsPathOverride)
    {
        UpdateSettings(s => s.FocusModeUntilUtcMs = Math.Max(0L, untilUtcMs), settingsPathOverride);
    }

    /// <summary>Per-account (server + username) key for auto-translate preferences.</summary>
    internal static string BuildTranslateAccountKey(string serverUrl, string username)
    {
        // The username is trimmed and lower-cased, so " Alice " and "alice" map to the same key. A
        // blank username yields an empty key, which turns account scoping off.
        var user = (username ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(user)) return string.Empty;
        // The origin is sanitized and lower-cased before LocalAccountNamespace is applied. The key
        // is that origin joined to the user with "|".
        var origin = EVTAREL.Scheduler.Services.SuiteSessionVault.LocalAccountNamespace(
            SanitizeTrustedServerUrl(EVTAREL.Scheduler.Services.SuiteSessionVault.RestoreSavedOrigin(serverUrl)).ToLowerInvariant());
        return origin + "|" + user;
    }

    internal static void SetActiveTranslateAccountScope(string serverUrl, string username)
    {
        // Volatile.Write publishes the new key to other threads that read it through
        // Volatile.Read. Passing a blank username clears the scope.
        Volatile.Write(ref _activeTranslateAccountKey, BuildTranslateAccountKey(serverUrl, username));
    }

    /// <summary>
    /// With an account key, only that account's entry in the per-account map is used, and a missing
    /// entry gives an empty list rather than the unscoped list. Without a key, the unscoped lists
    /// are read only when an override path is given; the default path returns an empty list. Every
    /// result is a fresh normalized list, so callers may modify it.
    /// </summary>
    private static List<string>? ReadScopedThreadPrefList(DiscussSettingsStore s, bool isAutoTranslate, string? settingsPathOverride)
    {
        var accountKey = Volatile.Read(ref _activeTranslateAccountKey) ?? string.Empty;
        if (!string.IsNullOrEmpty(accountKey))
        {
            Dictionary<string, List<string>>? map = isAutoTranslate
                ? s.AccountAutoTranslateThreads
                : s.AccountDismissedTranslateBarThreads;
            if (map != null && map.TryGetValue(accountKey, out var scopedList))
                return NormalizeThreadPrefList(scopedList);
            return new List<string>();
        }

        if (string.IsNullOrWhiteSpace(settingsPathOverride))
            return new List<string>();

        return NormalizeThreadPrefList(isAutoTranslate ? s.ChatAutoTranslateThreads : s.ChatDismissedTranslateBarThreads);
    }

    /// <summary>
    /// Mirrors the reading rules. With an account key, a copy of the list is stored under that key
    /// and the matching unscoped list is emptied. Without a key, the write happens only for an
    /// override path and is otherwise dropped silently.
    /// </summary>
    private static void WriteScopedThreadPrefList(DiscussSettingsStore s, bool isAutoTranslate, List<string> normalizedList, string? settingsPathOverride)
    {
        var accountKey = Volatile.Read(ref _activeTranslateAccountKey) ?? string.Empty;
        if (!string.IsNullOrEmpty(accountKey))
        {
            if (isAutoTranslate)
            {
                // The map is created with a case-insensitive comparer only when it is missing. An
                // existing map keeps the comparer it was loaded with.
                s.AccountAutoTranslateThreads ??= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                s.AccountAutoTranslateThreads[accountKey] = new List<string>(normalizedList);
                s.ChatAutoTranslateThreads = new List<string>();
            }
            else
            {
                s.AccountDismissedTranslateBarThreads ??= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                s.AccountDismissedTranslateBarThreads[accountKey] = new List<string>(normalizedList);
                s.ChatDismissedTranslateBarThreads = new List<string>();
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(settingsPathOverride))
            return;

        if (isAutoTranslate)
            s.ChatAutoTranslateThreads = new List<string>(normalizedList);
        else
            s.ChatDismissedTranslateBarThreads = new List<string>(normalizedList);
    }

    public static DiscussChatTranslationPreferences LoadChatTranslationPreferences() =>
        LoadChatTranslationPreferencesFromPath(null);

    internal static DiscussChatTranslationPreferences LoadChatTranslationPreferencesFromPath(string? settingsPathOverride)
    {
        var s = LoadSettings(settingsPathOverride);
        // An unrecognised or empty target language falls back to ResolveDefaultTargetLang.
        var target = ChatTranslationService.NormalizeLangTag(s.ChatTranslateTargetLang) ?? ChatTranslationService.ResolveDefaultTargetLang();
        var skip = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When nothing was ever configured and no list is stored, the skip list defaults to the
        // target language. Once the list is marked configured, a null list yields an empty skip
        // list instead.
        if (!s.ChatDoNotTranslateConfigured && s.ChatDoNotTranslateLangs == null)
        {
            // Brand-new install — default to skipping the target language itself.
            skip.Add(target);
        }
        else if (s.ChatDoNotTranslateLangs != null)
        {
            // Entries that normalize to null are dropped. Duplicates, compared case-insensitively
            // after normalization, keep their first position only.
            foreach (var raw in s.ChatDoNotTranslateLangs)
            {
                var n = ChatTranslationService.NormalizeLangTag(raw);
                if (n == null) continue;
                if (!seen.Add(n)) continue;
                skip.Add(n);
            }
        }
        return new DiscussChatTranslationPreferences(
            target,
            s.ChatTranslateEnabled,
            skip,
            ReadScopedThreadPrefList(s, isAutoTranslate: true, settingsPathOverride),
            ReadScopedThreadPrefList(s, isAutoTranslate: false, settingsPathOverride));
    }

    /// <summary>
    /// Turns a stored list into distinct, normalized keys in their original order. A null list, or
    /// keys that normalize to empty, produce no entries.
    /// </summary>
    private static List<string> NormalizeThreadPrefList(IEnumerable<string>? rawList)
    {
        var outputList = new List<string>();
        if (rawList == null) return outputList;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawList)
        {
            var n = ChatTranslationService.NormalizeThreadPrefKey(raw);
            if (string.IsNullOrEmpty(n)) continue;
            if (!seen.Add(n)) continue;
            outputList.Add(n);
        }
        return outputList;
    }

    public static void SaveChatTranslationPreferences(string targetLang, bool enabled, IEnumerable<string>? doNotTranslateLangs)
    {
        SaveChatTranslationPreferencesToPath(targetLang, enabled, doNotTranslateLangs, null);
    }

    /// <summary>
    /// Normalizes and deduplicates the languages the same way the load path does.
    /// </summary>
    internal static void SaveChatTranslationPreferencesToPath(string targetLang, bool enabled, IEnumerable<string>? doNotTranslateLangs, string? settingsPathOverride)
    {
        var normTarget = ChatTranslationService.NormalizeLangTag(targetLang) ?? ChatTranslationService.ResolveDefaultTargetLang();
        var cleanList = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (doNotTranslateLangs != null)
        {
            foreach (var raw in doNotTranslateLangs)
            {
                var n = ChatTranslationService.NormalizeLangTag(raw);
                if (n == null) continue;
                if (!seen.Add(n)) continue;
                cleanList.Add(n);
            }
        }
        UpdateSettings(s =>
        {
            s.ChatTranslateTargetLang = normTarget;
            s.ChatTranslateEnabled = enabled;
            s.ChatDoNotTranslateLangs = cleanList;
            // Marking the list as configured makes a saved empty list stick. Without this flag,
            // the brand-new-install default of skipping the target language would return on the
            // next load.
            s.ChatDoNotTranslateConfigured = true;
        }, settingsPathOverride);
    }

    public static bool IsThreadAutoTranslateEnabled(string? threadId) =>
        IsThreadAutoTranslateEnabledFromPath(threadId, null);

    internal static bool IsThreadAutoTranslateEnabledFromPath(string? threadId, string? settingsPathOverride)
    {
        // A thread id that normalizes to empty is never reported as enabled.
        var key = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (string.IsNullOrEmpty(key)) return false;
        var s = LoadSettings(settingsPathOverride);
        var list = ReadScopedThreadPrefList(s, isAutoTranslate: true, settingsPathOverride);
        return list.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    public static void SetThreadAutoTranslate(string? threadId, bool enabled)
    {
        SetThreadAutoTranslateToPath(threadId, enabled, null);
    }

    internal static void SetThreadAutoTranslateToPath(string? threadId, bool enabled, string? settingsPathOverride)
    {
        var key = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (string.IsNullOrEmpty(key)) return;
        // The read, change and write all happen inside one UpdateSettings mutation against the
        // same store instance. Enabling a thread also removes it from the dismissed translate-bar
        // list. Disabling only removes it from the auto-translate list. An empty normalized key
        // makes the whole call a no-op.
        UpdateSettings(s =>
        {
            var list = ReadScopedThreadPrefList(s, isAutoTranslate: true, settingsPathOverride);
            if (enabled)
            {
                if (!list.Contains(key, StringComparer.OrdinalIgnoreCase))
                    list.Add(key);
                var dismissed = ReadScopedThreadPrefList(s, isAutoTranslate: false, settingsPathOverride);
                dismissed.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
                WriteScopedThreadPrefList(s, isAutoTranslate: false, dismissed, settingsPathOverride);
            }
            else
            {
                list.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
            }

            WriteScopedThreadPrefList(s, isAutoTranslate: true, list, settingsPathOverride);
        }, settingsPathOverride);
    }

    public static void ClearAllAutoTranslateThreads()
    {
        ClearAllAutoTranslateThreadsToPath(null);
    }

    internal static void ClearAllAutoTranslateThreadsToPath(string? settingsPathOverride)
    {
        UpdateSettings(s =>
        {
            // The scoped write is a no-op when there is no account key and no override path. The
            // explicit reset on the next line makes sure the unscoped list is emptied in that case
            // too.
            WriteScopedThreadPrefList(s, isAutoTranslate: true, new List<string>(), settingsPathOverride);
            s.ChatAutoTranslateThreads = new List<string>();
        }, settingsPathOverride);
    }

    public static int GetAutoTranslateThreadCount() =>
        GetAutoTranslateThreadCountFromPath(null);

    internal static int GetAutoTranslateThreadCountFromPath(string? settingsPathOverride)
    {
        var s = LoadSettings(settingsPathOverride);
        // The count follows the same scoping rules as IsThreadAutoTranslateEnabled. Without an
        // account key on the default path, it is always 0.
        return ReadScopedThreadPrefList(s, isAutoTranslate: true, settingsPathOverride).Count;
    }

    /// <summary>
    /// Like the other public wrappers, this passes a null override, so the default settings file is
    /// used.
    /// </summary>
    public static bool IsTranslateBarDismissed(string? threadId) =>
        IsTranslateBarDismissedFromPath(threadId, null);
}
