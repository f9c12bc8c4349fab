/*
 * Reads and writes per-user chat preferences through the shared settings store: which threads have
 * dismissed the Translate bar, the do-not-translate language list, download and media-cache
 * limits, the last save folder, and the audio devices. Each public method forwards to an internal
 * twin that takes an optional settings-path override, and every write goes through UpdateSettings
 * with that override. Directory paths pass through SanitizeLocalDirectoryPath before they are used
 * or stored, and the loaders clamp numeric limits so that out-of-range stored values still yield
 * usable preferences.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussAuthService
{
    /// <summary>True when the user has dismissed the current thread's Translate bar (persisted).</summary>
    internal static bool IsTranslateBarDismissedFromPath(string threadId, string settingsPathOverride)
    {
        // The normalized thread key is the form that is stored, so lookups and writes agree; an
        // empty key means nothing can match.
        var key = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (string.IsNullOrEmpty(key)) return false;
        var list = ReadScopedThreadPrefList(LoadSettings(settingsPathOverride), false, settingsPathOverride);
        // Matching ignores case, which fits how the setter avoids duplicates and removes entries.
        return list.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    public static void SetTranslateBarDismissed(string threadId, bool dismissed)
    {
        SetTranslateBarDismissedToPath(threadId, dismissed, null);
    }

    internal static void SetTranslateBarDismissedToPath(string threadId, bool dismissed, string settingsPathOverride)
    {
        var key = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        // A thread id that normalizes to empty is ignored, and the settings file is left
        // untouched.
        if (string.IsNullOrEmpty(key)) return;
        UpdateSettings(s =>
        {
            var list = ReadScopedThreadPrefList(s, false, settingsPathOverride);
            // The read, change and write all happen inside one UpdateSettings callback, so the
            // list is rebuilt from the settings object being saved.
            if (dismissed)
            {
                if (!list.Contains(key, StringComparer.OrdinalIgnoreCase))
                    list.Add(key);
            }
            else
            {
                // RemoveAll drops every entry that matches regardless of case, including
                // duplicates that differ only in case.
                list.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
            }
            WriteScopedThreadPrefList(s, false, list, settingsPathOverride);
        }, settingsPathOverride);
    }

    public static void AddDoNotTranslateLanguage(string langTag)
    {
        AddDoNotTranslateLanguageToPath(langTag, null);
    }

    internal static void AddDoNotTranslateLanguageToPath(string langTag, string settingsPathOverride)
    {
        var norm = ChatTranslationService.NormalizeLangTag(langTag);
        // A tag that fails normalization is dropped without any change to the settings.
        if (norm is null) return;
        UpdateSettings(s =>
        {
            var target = ChatTranslationService.NormalizeLangTag(s.ChatTranslateTargetLang)
                ?? ChatTranslationService.ResolveDefaultTargetLang(null);
            var out_ = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the list was never configured and nothing is stored, it is seeded with the
            // current target language first, so adding "fr" with target "en" yields ["en", "fr"]
            // and not just ["fr"].
            if (!s.ChatDoNotTranslateConfigured && s.ChatDoNotTranslateLangs is null)
            {
                seen.Add(target);
                out_.Add(target);
            }
            else if (s.ChatDoNotTranslateLangs is not null)
            {
                // Stored tags are normalized again and deduplicated case-insensitively, and any
                // that fail normalization are discarded.
                foreach (var raw in s.ChatDoNotTranslateLangs)
                {
                    var n = ChatTranslationService.NormalizeLangTag(raw);
                    if (n is not null && seen.Add(n)) out_.Add(n);
                }
            }
            if (seen.Add(norm)) out_.Add(norm);
            s.ChatDoNotTranslateLangs = out_;
            // The configured flag is set so that a later call does not reseed the target language
            // after the user edits the list.
            s.ChatDoNotTranslateConfigured = true;
        }, settingsPathOverride);
    }

    public static string GetDefaultDownloadDirectory()
    {
        var known = TryGetKnownDownloadsFolder();
        var downloadsFolder = string.IsNullOrWhiteSpace(known)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            : known;
        // Fallback chain: the known Downloads folder, then UserProfile\Downloads, then My
        // Documents, then LocalApplicationData, each used only when it is non-blank and rooted.
        if (string.IsNullOrWhiteSpace(downloadsFolder) || !Path.IsPathRooted(downloadsFolder))
            downloadsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(downloadsFolder) || !Path.IsPathRooted(downloadsFolder))
            downloadsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // The result is always an app-named subfolder under the chosen base, normalized with
        // GetFullPath.
        return Path.GetFullPath(Path.Combine(downloadsFolder, "EVTAREL Discuss"));
    }

    public static string? SanitizeLocalDirectoryPath(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return null;
        try
        {
            var trimmed = rawPath.Trim().Trim('"');
            // Rejects blank input after trimming quotes, UNC and forward-slash network prefixes,
            // invalid path characters and relative paths, so only local rooted paths survive.
            if (trimmed.Length == 0 ||
                trimmed.StartsWith(@"\\", StringComparison.Ordinal) ||
                trimmed.StartsWith("//", StringComparison.Ordinal) ||
                trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                !Path.IsPathRooted(trimmed))
            {
                return null;
            }

            var full = Path.GetFullPath(trimmed);
            // The expanded path is checked again because GetFullPath can itself produce a result
            // that starts with a double backslash.
            return full.StartsWith(@"\\", StringComparison.Ordinal) ? null : full;
        }
        catch
        {
            // Any exception from path handling is treated as an invalid path and yields null, not
            // an error.
            return null;
        }
    }

    private static string? TryGetKnownDownloadsFolder()
    {
        var pPath = IntPtr.Zero;
        try
        {
            // SHGetKnownFolderPath returns 0 on success and hands back a COM-allocated string that
            // the caller must free.
            var hr = SHGetKnownFolderPath(FolderIdDownloads, 0, IntPtr.Zero, out pPath);
            if (hr == 0 && pPath != IntPtr.Zero)
                return SanitizeLocalDirectoryPath(Marshal.PtrToStringUni(pPath));
        }
        catch (Exception ex)
        {
            // Failures are logged and null is returned, so GetDefaultDownloadDirectory falls back
            // to the profile-based path.
            DiscussDiagnosticLogger.Warn("auth", $"Downloads known-folder lookup failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (pPath != IntPtr.Zero)
            {
                // The buffer is freed even after an error, and a failure to free is only traced.
                try { Marshal.FreeCoTaskMem(pPath); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("auth", "try_get_known_downloads_folder", ex, default); }
            }
        }

        return null;
    }

    public static DiscussDownloadPreferences LoadDownloadPreferences()
    {
        return LoadDownloadPreferencesFromPath(null);
    }

    internal static DiscussDownloadPreferences LoadDownloadPreferencesFromPath(string? settingsPathOverride)
    {
        var st = LoadSettings(settingsPathOverride);
        var defaultDirectory = GetDefaultDownloadDirectory();
        var savedDownloadDirectory = SanitizeLocalDirectoryPath(st.DownloadDirectory);
        var directory = savedDownloadDirectory ?? defaultDirectory;
        var savedLastSaveDirectory = SanitizeLocalDirectoryPath(st.LastSaveDirectory);
        // The last save folder is used only if it is valid and still exists on disk; otherwise it
        // falls back to the download directory.
        var lastSaveDirectory = !string.IsNullOrWhiteSpace(savedLastSaveDirectory) && Directory.Exists(savedLastSaveDirectory)
            ? savedLastSaveDirectory
            : directory;
        long autoMax = st.AutoDownloadMaxBytes;
        // Negative values mean unset and get the default, values above 104857600 are capped, and
        // zero passes through unchanged.
        if (autoMax < 0) autoMax = DefaultAutoDownloadMaxBytes;
        if (autoMax > 104857600) autoMax = 104857600;

        // A stored value of zero or less gives the default; otherwise it is clamped, so 1000
        // becomes 134217728.
        var maxMediaCache = st.MaxMediaCacheBytes <= 0 ? DefaultMaxMediaCacheBytes : Math.Clamp(st.MaxMediaCacheBytes, 134217728L, 53687091200L);
        // A negative TTL gives the default, zero stays zero, and other values are clamped to
        // 1..365, so 400 becomes 365.
        var mediaTtl = st.MediaCacheTtlDays < 0 ? DefaultMediaCacheTtlDays
            : st.MediaCacheTtlDays == 0 ? 0 : Math.Clamp(st.MediaCacheTtlDays, 1, 365);

        return new DiscussDownloadPreferences(directory, lastSaveDirectory, st.AskDownloadPath, autoMax, maxMediaCache, mediaTtl);
    }

    public static void SaveDownloadPreferences(
        string downloadDirectory,
        bool askDownloadPath,
        long? autoDownloadMaxBytes = null,
        long? maxMediaCacheBytes = null,
        int? mediaCacheTtlDays = null)
    {
        SaveDownloadPreferencesToPath(downloadDirectory, askDownloadPath, null, autoDownloadMaxBytes, maxMediaCacheBytes, mediaCacheTtlDays);
    }

    internal static void SaveDownloadPreferencesToPath(
        string downloadDirectory,
        bool askDownloadPath,
        string? settingsPathOverride,
        long? autoDownloadMaxBytes = null,
        long? maxMediaCacheBytes = null,
        int? mediaCacheTtlDays = null)
    {
        var cleanDir = SanitizeLocalDirectoryPath(downloadDirectory);
        var defaultDir = GetDefaultDownloadDirectory();
        // Empty = app-managed default Downloads folder; store explicitly empty so we
        // never persist the user's literal Downloads path as if it were a custom save.
        var newNormalized = !string.IsNullOrWhiteSpace(cleanDir) && !string.Equals(cleanDir, defaultDir, StringComparison.OrdinalIgnoreCase)
            ? cleanDir
            : string.Empty;
        // newResolved is the folder that will actually be used, for comparison with the previous
        // effective folder.
        var newResolved = string.IsNullOrEmpty(newNormalized) ? defaultDir : newNormalized;

        UpdateSettings(s =>
        {
            // The previous effective folder is computed before DownloadDirectory is overwritten;
            // an empty or invalid stored value resolves to the default.
            var prevResolved = SanitizeLocalDirectoryPath(s.DownloadDirectory)
                ?? defaultDir;
            var downloadLocationChanged = !string.Equals(prevResolved, newResolved, StringComparison.OrdinalIgnoreCase);
            // Changing the download location resets LastSaveDirectory to it. For example, going
            // from the default to D:\Files sets LastSaveDirectory to D:\Files.
            if (downloadLocationChanged)
                s.LastSaveDirectory = newResolved;

            s.DownloadDirectory = newNormalized;
            s.AskDownloadPath = askDownloadPath;
            // Null limits leave the stored values as they were. Negative auto-download sizes are
            // stored as 0, whereas on load only a stored negative maps to the default.
            if (autoDownloadMaxBytes.HasValue)
                s.AutoDownloadMaxBytes = Math.Clamp(autoDownloadMaxBytes.Value, 0L, 104857600L);
            if (maxMediaCacheBytes.HasValue)
                s.MaxMediaCacheBytes = Math.Clamp(maxMediaCacheBytes.Value, 134217728L, 53687091200L);
            if (mediaCacheTtlDays.HasValue)
                s.MediaCacheTtlDays = mediaCacheTtlDays.Value <= 0 ? 0 : Math.Clamp(mediaCacheTtlDays.Value, 1, 365);
        }, settingsPathOverride);
    }

    public static void RememberLastSaveDirectory(string directoryPath)
    {
        RememberLastSaveDirectoryToPath(directoryPath, null);
    }

    public static DiscussAudioPreferences LoadAudioPreferences()
    {
        return LoadAudioPreferencesFromPath(null);
    }

    internal static DiscussAudioPreferences LoadAudioPreferencesFromPath(string? settingsPathOverride)
    {
        var st = LoadSettings(settingsPathOverride);
        // Stored device values are cleaned again on load, so hand-edited entries are trimmed and
        // capped as well.
        return new DiscussAudioPreferences(
            SanitizeAudioSettingValue(st.AudioInputDeviceId),
            SanitizeAudioSettingValue(st.AudioInputDeviceName),
            SanitizeAudioSettingValue(st.AudioOutputDeviceId),
            SanitizeAudioSettingValue(st.AudioOutputDeviceName));
    }

    public static void SaveAudioPreferences(
        string? inputDeviceId,
        string? inputDeviceName,
        string? outputDeviceId,
        string? outputDeviceName)
    {
        SaveAudioPreferencesToPath(inputDeviceId, inputDeviceName, outputDeviceId, outputDeviceName, null);
    }

    internal static void SaveAudioPreferencesToPath(
        string? inputDeviceId,
        string? inputDeviceName,
        string? outputDeviceId,
        string? outputDeviceName,
        string? settingsPathOverride)
    {
        // Strip line breaks and NULs, then cap to a sane length so a
        // hand-edited settings file can't smuggle in a huge device name.
        var cleanInId = SanitizeAudioSettingValue(inputDeviceId);
        var cleanInName = SanitizeAudioSettingValue(inputDeviceName);
        var cleanOutId = SanitizeAudioSettingValue(outputDeviceId);
        var cleanOutName = SanitizeAudioSettingValue(outputDeviceName);
        UpdateSettings(s =>
        {
            s.AudioInputDeviceId = cleanInId;
            s.AudioInputDeviceName = cleanInName;
            s.AudioOutputDeviceId = cleanOutId;
            s.AudioOutputDeviceName = cleanOutName;
        }, settingsPathOverride);
    }

    private static string SanitizeAudioSettingValue(string? value)
    {
        // A blank or null value becomes an empty string, never null.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var cleaned = value
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Trim();
        // Longer values are cut, so a 300-character name keeps its first 256 characters.
        return cleaned.Length <= 256 ? cleaned : cleaned[..256];
    }

    internal static void RememberLastSaveDirectoryToPath(string directoryPath, string? settingsPathOverride)
    {
        var cleanDir = SanitizeLocalDirectoryPath(directoryPath);
        // An invalid or non-local path is ignored, and the previously remembered folder stays in
        // place.
        if (string.IsNullOrWhiteSpace(cleanDir)) return;
        UpdateSettings(s => s.LastSaveDirectory = cleanDir, settingsPathOverride);
    }
}
