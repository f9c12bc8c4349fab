/*
 * Keeps the client's settings as one mutable object whose properties carry their own defaults,
 * alongside a sign-in record with fixed JSON key names for System.Text.Json. Most settings are
 * plain values, but the translation lists and the per-account maps are collections that start
 * null. Clone returns a copy whose collections are new instances, so changing the copy's lists
 * leaves the original untouched. SuiteAuthState is independent of the store and only shares the
 * same default server address.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Services
{
    internal sealed class DiscussSettingsStore
    {
        public bool ExplicitlySignedOut { get; set; }

        public string ServerUrl { get; set; } = "https://chat-server.example";

        public string SuppressedSharedLicenseHash { get; set; } = string.Empty;

        public string ThemeMode { get; set; } = "Light";

        public string BackgroundPreset { get; set; } = "Default";

        public string CustomBackgroundHex { get; set; } = string.Empty;

        public int UiScalePercent { get; set; } = 100;

        public bool ShowChatWallpaper { get; set; } = true;

        public string WallpaperStyle { get; set; } = "Standard";

        public string DownloadDirectory { get; set; } = string.Empty;

        public string LastSaveDirectory { get; set; } = string.Empty;

        public bool AskDownloadPath { get; set; } = true;

        public long AutoDownloadMaxBytes { get; set; } = 5L * 1024 * 1024;

        /// <summary>
        /// 2L * 1024 * 1024 * 1024 = 2,147,483,648 bytes, one above int.MaxValue; without the L
        /// suffix the constant int product would overflow and fail to compile.
        /// </summary>
        public long MaxMediaCacheBytes { get; set; } = 2L * 1024 * 1024 * 1024;

        public int MediaCacheTtlDays { get; set; } = 30;

        public string SendShortcutMode { get; set; } = "Enter";

        public bool UseWindowsNotifications { get; set; }

        public bool SubtleSoundscapeEnabled { get; set; }

        public string AppLockPasscodeBlob { get; set; } = string.Empty;

        public bool AppLockWindowsHelloEnabled { get; set; } = true;

        public int AppLockAutoLockMinutes { get; set; } = 15;

        public bool AppLockOnWorkstationLock { get; set; } = true;

        public bool AppLockHideNotificationPreview { get; set; } = true;

        public bool AppLockEnabled { get; set; }

        public bool AppLockBlockScreenCapture { get; set; }

        public string AudioInputDeviceId { get; set; } = string.Empty;

        public string AudioInputDeviceName { get; set; } = string.Empty;

        public string AudioOutputDeviceId { get; set; } = string.Empty;

        public string AudioOutputDeviceName { get; set; } = string.Empty;

        public double SidebarWidth { get; set; } = 316;

        public double ChatInfoWidth { get; set; } = 344;

        public bool CompactSidebarRail { get; set; }

        public string TodoSortMode { get; set; } = "recent";

        public bool FollowMsProjectSelection { get; set; } = true;

        public long FocusModeUntilUtcMs { get; set; }

        public string ChatTranslateTargetLang { get; set; } = string.Empty;

        public bool ChatTranslateEnabled { get; set; } = true;

        /// <summary>
        /// Unlike most properties, these collections have no initializer and stay null until
        /// assigned; Clone copies them only when they are non-null.
        /// </summary>
        public List<string> ChatDoNotTranslateLangs { get; set; }

        public bool ChatDoNotTranslateConfigured { get; set; }

        public List<string> ChatAutoTranslateThreads { get; set; }

        public List<string> ChatDismissedTranslateBarThreads { get; set; }

        public string ActiveWorkspaceId { get; set; } = string.Empty;

        public string ActiveWorkspaceName { get; set; } = string.Empty;

        public string ActiveWorkspaceOwnerUsername { get; set; } = string.Empty;

        /// <summary>
        /// Maps an account key to that account's thread list; it also starts null.
        /// </summary>
        public Dictionary<string, List<string>> AccountAutoTranslateThreads { get; set; }

        public Dictionary<string, List<string>> AccountDismissedTranslateBarThreads { get; set; }

        /// <summary>
        /// MemberwiseClone copies every value and string and the collection references; the steps
        /// below swap each non-null list and dictionary for a new one so edits to the clone's
        /// collections never reach the original.
        /// </summary>
        public DiscussSettingsStore Clone()
        {
            var clone = (DiscussSettingsStore)MemberwiseClone();
            if (ChatDoNotTranslateLangs != null)
                clone.ChatDoNotTranslateLangs = new List<string>(ChatDoNotTranslateLangs);
            if (ChatAutoTranslateThreads != null)
                clone.ChatAutoTranslateThreads = new List<string>(ChatAutoTranslateThreads);
            if (ChatDismissedTranslateBarThreads != null)
                clone.ChatDismissedTranslateBarThreads = new List<string>(ChatDismissedTranslateBarThreads);
            if (AccountAutoTranslateThreads != null)
            {
                // The copy compares keys with OrdinalIgnoreCase whatever comparer the source used,
                // so source keys differing only in case, such as "Ann" and "ann", collapse into
                // one entry, and the one enumerated later wins.
                var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in AccountAutoTranslateThreads)
                    map[kv.Key] = kv.Value != null ? new List<string>(kv.Value) : new List<string>();
                clone.AccountAutoTranslateThreads = map;
            }
            if (AccountDismissedTranslateBarThreads != null)
            {
                var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in AccountDismissedTranslateBarThreads)
                    map[kv.Key] = kv.Value != null ? new List<string>(kv.Value) : new List<string>();
                clone.AccountDismissedTranslateBarThreads = map;
            }
            // Collections that were null stay null in the clone, since MemberwiseClone already
            // copied the null reference.
            return clone;
        }
    }

    /// <summary>
    /// JsonPropertyName fixes each snake_case key, so the JSON names do not follow the serializer's
    /// naming policy.
    /// </summary>
    internal sealed class SuiteAuthState
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("signed_in")]
        public bool SignedIn { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// Same default address as DiscussSettingsStore.ServerUrl.
        /// </summary>
        [JsonPropertyName("server_url")]
        public string ServerUrl { get; set; } = "https://chat-server.example";

        /// <summary>
        /// Generation and UpdatedUtcMs start at zero until set.
        /// </summary>
        [JsonPropertyName("generation")]
        public long Generation { get; set; }

        [JsonPropertyName("updated_utc_ms")]
        public long UpdatedUtcMs { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; } = "discuss";
    }
}
