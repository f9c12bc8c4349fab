/*
 * Keeps per-thread mute state and file-attachment download state consistent across the in-memory
 * maps, local storage, the server and the dialog and message items the UI binds to. Mutes live in
 * _mutedThreads, keyed by trimmed thread id, with an expiry in Unix milliseconds where 0 means
 * muted with no end. A mute change is written to memory first, then marshalled to the UI through
 * PostUi, then persisted, then optionally sent to the server. Attachment work computes states on
 * background tasks and applies them on the UI context. Each background task captures
 * _sessionGeneration when it starts and drops its results if the generation or the auth state
 * changed while it ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    private readonly DiscussAuthService _auth;
    private readonly TdStorageEngine _storage;
    private readonly DiscussApiClient _api;
    private readonly MediaCacheManager _media;
    private readonly DiscussRealtimeService _realtime;
    private readonly DiscussCallController _calls;
    private readonly SynchronizationContext? _uiCtx;
    private const int MaxCachedThreads = 40;
    private const int MaxMessagesPerThreadInMemory = 5000;
    /// <summary>Max rows kept for a non-active thread cached in RAM.</summary>
    internal const int MaxColdThreadMessagesInMemory = 300;
    internal const int MaxCachedScheduleTaskProjects = 8;
    /// <summary>
    /// Environment.TickCount64 value from the last time quota enforcement was scheduled; 0 means
    /// never, which lets the first call through without waiting for the interval.
    /// </summary>
    private long _lastCacheQuotaCheckTickMs;
    /// <summary>
    /// 5 * 60 * 1000 = 300,000 ms, i.e. five minutes.
    /// </summary>
    private const long ScheduleTasksAutoRefreshTtlMs = 5 * 60 * 1000;
    private int _pendingFieldProgressCount;

    private readonly EventHandler<AuthRejectionInfo> _apiAuthRejectedHandler;
    private readonly EventHandler<AuthRejectionInfo> _realtimeAuthRejectedHandler;
    private readonly EventHandler<string> _realtimeProjectAccessRejectedHandler;
    private readonly EventHandler<bool> _realtimeConnectionChangedHandler;
    private readonly EventHandler _realtimeReconnectedHandler;
    private readonly EventHandler<string> _realtimeProjectReconnectedHandler;
    private readonly EventHandler<string> _realtimeStatusHandler;

    private const int MaxProcessedRealtimeIds = 500;
    private long _lastDisconnectedUtcMs;
    private int _wasRealtimeConnected;
    private long _lastRealtimeSyncTriggerTickMs;
    private long _lastReconnectCatchUpTickMs;
    private long _lastProjectReconnectDeltaTickMs;
    private const string RemindersLastSyncMetaKey = "reminders_last_sync_ms";
    private int _syncingRemindersFlag;
    private long _lastPlanTierRefreshTickMs;
    /// <summary>
    /// Tick of the last usable cloud mute fetch; non-forced refreshes are throttled to one per 60 s
    /// against it.
    /// </summary>
    private long _lastCloudMutesSyncTickMs;
    private long _lastProjectsSyncedTickMs;
    private long _lastInboxScopeSyncedTickMs;
    private Task? _inFlightSyncTask;
    private (int Gen, long Scope, bool Emit, bool SkipThread) _inFlightSyncKey;
    private int _inFlightProjectsGen;
    private Task<DiscussFetchResult<DiscussProjectItem>>? _inFlightProjectsTask;
    private CancellationTokenSource? _outboxCts;
    private CancellationTokenSource? _presenceClockCts;
    /// <summary>
    /// Background work reads this at start and compares it again before applying results; any
    /// mismatch makes that work return without touching state or UI.
    /// </summary>
    private int _sessionGeneration;
    private int _outboxGeneration;
    private long _scopeSequence;
    private long _filterRebuildSequence;
    private long _realtimeDialogSynthesisSeq;
    private long _lastTypingSentMs;
    private long _lastIdleSentMs;
    private bool _isCurrentlyTyping;
    private long _lastRecordingActivitySentMs;
    private bool _isCurrentlyRecordingVoice;
    private DialogFilterKind _activeFilter;
    private int _unreadDividerCount;
    private int _openingUnreadCount;
    private bool _hasEvaluatedUnreadDivider;
    private bool _unreadDividerConsumedByActiveView;
    private bool _hasScrolledToUnreadDividerForThread;
    private bool _didSyncFreshPageForActiveThread;
    private bool _isBulkReplacingMessages;
    private int _authRejectionHandled;
    /// <summary>
    /// Volatile so background tasks see a rejection without taking a lock; nearly every entry point
    /// and background step below returns early once it is set.
    /// </summary>
    private volatile bool _authRejected;
    private volatile bool _foregroundUiHydrated;
    private volatile bool _userDismissedActiveDialog;
    private bool _disposed;

    private DiscussMessageItem? _selectionAnchorMessage;
    private bool _isMessageSelectionMode;
    private bool _hasAnyActiveSelectionVisuals;
    private int _syncSelectionFastPathSkipsForTests;

    /// <summary>Cancels in-flight link-preview fetches for the previous composer state.</summary>
    private CancellationTokenSource? _linkPreviewCts;

    private volatile bool _isLoadingActiveThreadMessages;

    /// <summary>Max pinned messages per chat.</summary>
    internal const int MaxPinnedMessagesPerChat = 3;

    /// <summary>Quick tag prefix: <c>pin:&lt;messageId&gt;</c> attaches a pin to that message.</summary>
    internal const string PinQuickTagPrefix = "pin:";

    /// <summary>Quick tag: <c>unpin</c>; <c>unpin:&lt;messageId&gt;</c> targets one message.</summary>
    internal const string UnpinQuickTag = "unpin";

    internal const string UnpinQuickTagPrefix = "unpin:";

    private string? _cachedTaskIndexProjKey;
    private List<ScheduleTaskOption>? _cachedTaskIndexListRef;
    private Dictionary<string, (ScheduleTaskOption Task, bool Relaxed)>? _cachedTaskByUniqueId;
    private Dictionary<string, List<ScheduleTaskOption>>? _cachedTaskByRowId;
    private Dictionary<string, (ScheduleTaskOption Task, bool Relaxed)>? _cachedTaskByWbs;
    private Dictionary<string, ScheduleTaskOption>? _cachedTaskByUniqueName;

    private SemaphoreSlim? _presenceLoopWake;
    private long _cachedGlobalCatalogTickMs;
    private List<DiscussDialogItem>? _cachedGlobalDiskDialogs;
    private List<DiscussTeamMember>? _cachedGlobalDiskMembers;
    private const long GlobalSearchCatalogTtlMs = 15_000;
    private const int GlobalRemoteSearchCacheMax = 20;
    private const long GlobalRemoteSearchTtlMs = 20_000;

    private int _lastKnownDirectUnreadCount;
    private long _lastPreviewRefreshTickMs;
    private bool _isQuietProjectsExpanded;
    private CancellationTokenSource? _projectsPersistDebounceCts;

    /// <summary>
    /// A non-positive expiry means the mute never ends; otherwise the mute is active only while the
    /// expiry is strictly in the future. For example, with an expiry of 1000, a time of 999 is
    /// active and a time of 1000 is not, matching the &gt;= test in IsThreadMuted.
    /// </summary>
    internal static bool IsMuteEntryActive(long mutedUntilMs, long nowUtcMs)
    {
        return mutedUntilMs <= 0 || mutedUntilMs > nowUtcMs;
    }

    /// <summary>
    /// Checks the trimmed id against _mutedThreads and expires lazily, so this read can change
    /// state: a time-limited entry that has passed is removed here and storage is told to clear it,
    /// without waiting for that write.
    /// </summary>
    public bool IsThreadMuted(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return false;
        }

        var key = threadId.Trim();
        if (!_mutedThreads.TryGetValue(key, out var mutedUntilMs))
        {
            return false;
        }

        // Example: an expiry of 5,000 with the current time at 5,000 counts as expired, while an
        // expiry of 0 never reaches this branch and stays muted.
        if (mutedUntilMs > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= mutedUntilMs)
        {
            _mutedThreads.TryRemove(key, out _);
            _ = _storage.SetThreadMutedAsync(key, false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null both for threads that are not muted and for mutes with no end, because those
    /// are stored as 0. The expiry is not compared with the current time, so a passed expiry is
    /// still returned until IsThreadMuted or a sync removes it.
    /// </summary>
    public long? GetThreadMuteExpiryMs(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return null;
        }

        return _mutedThreads.TryGetValue(threadId.Trim(), out var until) && until > 0
            ? until
            : null;
    }

    /// <summary>
    /// Public entry point that always pushes the change to the server. Realtime-originated changes
    /// use the overload below with syncCloud false, so they are not echoed back.
    /// </summary>
    public Task SetThreadMutedAsync(string threadId, bool muted, long? mutedUntilMs = null)
    {
        return SetThreadMutedAsync(threadId, muted, syncCloud: true, mutedUntilMs);
    }

    /// <summary>
    /// Runs in a fixed order: memory, then UI items, then local storage (awaited), then the server.
    /// A server failure is only logged, so local state keeps the change even when the server did
    /// not accept it.
    /// </summary>
    public async Task SetThreadMutedAsync(string threadId, bool muted, bool syncCloud, long? mutedUntilMs = null)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return;
        }

        var cleanId = threadId.Trim();
        // Becomes 0 when unmuting or when no positive expiry is given. For example, null or -5
        // both give 0, which means muted with no end.
        var storedUntil = muted && mutedUntilMs is > 0 ? mutedUntilMs.Value : 0L;
        // An expiry that has already passed turns the request into an unmute. The entry is then
        // removed, and storage and the server receive an unmute rather than a mute that is already
        // over.
        if (muted && storedUntil > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= storedUntil)
        {
            muted = false;
        }

        if (muted)
        {
            _mutedThreads[cleanId] = storedUntil;
        }
        else
        {
            _mutedThreads.TryRemove(cleanId, out _);
        }

        // A thread's item may be in the full dialog list, the filtered list and the selection.
        // Each of them is updated, and the full list is updated under _collectionsSync because it
        // is shared with other threads. The event is raised last, so handlers see items that are
        // already updated.
        PostUi(() =>
        {
            lock (_collectionsSync)
            {
                foreach (var d in _allDialogs)
                {
                    if (string.Equals(d.ThreadId, cleanId, StringComparison.OrdinalIgnoreCase))
                    {
                        d.IsMuted = muted;
                    }
                }
            }

            foreach (var d in FilteredDialogs)
            {
                if (string.Equals(d.ThreadId, cleanId, StringComparison.OrdinalIgnoreCase))
                {
                    d.IsMuted = muted;
                }
            }

            if (SelectedDialog != null &&
                string.Equals(SelectedDialog.ThreadId, cleanId, StringComparison.OrdinalIgnoreCase))
            {
                SelectedDialog.IsMuted = muted;
            }

            ThreadMuteStateChanged?.Invoke(this, EventArgs.Empty);
        });

        // Storage gets a null expiry when unmuting and storedUntil, possibly 0, when muting.
        await _storage.SetThreadMutedAsync(
            cleanId,
            muted,
            muted ? storedUntil : null).ConfigureAwait(false);

        // The server call is skipped after dispose, after an auth rejection, or without any token.
        // Storage has already been written at this point, so the local result is the same either
        // way.
        if (syncCloud && !_disposed && !_authRejected && _auth.HasAnyToken)
        {
            try
            {
                // Sends null rather than 0 for a mute with no end, unlike the storage call above.
                await _api.SetThreadMuteAsync(
                    cleanId,
                    muted,
                    muted && storedUntil > 0 ? storedUntil : null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Mute cloud sync: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Treats the server's map of muted thread ids to expiries as authoritative. Local entries it
    /// lacks are removed, and its entries are copied in when they are missing or differ locally. A
    /// forced call bypasses the 60-second throttle.
    /// </summary>
    private async Task SyncCloudMutesInBackgroundAsync(int sessionGen, bool force = false)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return;
        }

        if (!force)
        {
            // Throttle example: with a last sync at tick 100,000 and now at 130,000, the
            // difference is 30,000, which is below 60,000, so the call returns. The subtraction is
            // unchecked because tick values are compared only by their difference.
            var now = Environment.TickCount64;
            var last = Volatile.Read(ref _lastCloudMutesSyncTickMs);
            if (last > 0 && unchecked(now - last) < 60_000L)
            {
                return;
            }
        }

        try
        {
            var cloudMuted = await _api.GetMutedThreadDetailsAsync().ConfigureAwait(false);
            // A null response or a changed session applies nothing and leaves the throttle stamp
            // alone, so the next call retries at once.
            if (cloudMuted == null || sessionGen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
            {
                return;
            }

            // The stamp is set only after a usable response and before applying it, so callers
            // arriving during the apply are throttled.
            Volatile.Write(ref _lastCloudMutesSyncTickMs, Environment.TickCount64);

            // The keys are copied with ToList before any removal, so the map is not changed while
            // its keys are being enumerated. Time-limited local mutes that the server lacks are
            // dropped too.
            var removed = _mutedThreads.Keys.Where(k => !cloudMuted.ContainsKey(k)).ToList();
            foreach (var obsolete in removed)
            {
                _mutedThreads.TryRemove(obsolete, out _);
                await _storage.SetThreadMutedAsync(obsolete, false).ConfigureAwait(false);
            }

            foreach (var kv in cloudMuted)
            {
                // Writes only entries that are missing or have a different expiry, which keeps
                // storage writes down when nothing changed.
                if (!_mutedThreads.TryGetValue(kv.Key, out var localUntil) || localUntil != kv.Value)
                {
                    _mutedThreads[kv.Key] = kv.Value;
                    await _storage.SetThreadMutedAsync(kv.Key, true, kv.Value > 0 ? kv.Value : null).ConfigureAwait(false);
                }
            }

            // Re-derives every item's flag from IsThreadMuted rather than from the server map.
            // Entries whose expiry has passed are therefore also removed during this pass.
            PostUi(() =>
            {
                // The posted delegate can run after a sign-out or account switch, so the
                // generation is checked again here.
                if (sessionGen != Volatile.Read(ref _sessionGeneration) || _disposed)
                {
                    return;
                }

                lock (_collectionsSync)
                {
                    foreach (var d in _allDialogs)
                    {
                        d.IsMuted = IsThreadMuted(d.ThreadId);
                    }
                }

                foreach (var d in FilteredDialogs)
                {
                    d.IsMuted = IsThreadMuted(d.ThreadId);
                }

                if (SelectedDialog != null)
                {
                    SelectedDialog.IsMuted = IsThreadMuted(SelectedDialog.ThreadId);
                }

                ThreadMuteStateChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Mute cloud refresh: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies a server push for one or more threads without echoing it back. It captures the
    /// generation and the storage account key, and the loop stops as soon as either changes, so a
    /// push for an old account is never written into the new one.
    /// </summary>
    private void OnRealtimeThreadMuteSynced(object? sender, RealtimeThreadMuteEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e == null)
        {
            return;
        }

        var sessionGen = Volatile.Read(ref _sessionGeneration);
        var accountKey = _storage.AccountKey;
        // A non-empty ThreadIds list wins; otherwise the single ThreadId is used; with neither,
        // the event is ignored.
        var ids = e.ThreadIds is { Count: > 0 }
            ? e.ThreadIds
            : !string.IsNullOrWhiteSpace(e.ThreadId)
                ? new List<string> { e.ThreadId! }
                : new List<string>();
        if (ids.Count == 0)
        {
            return;
        }

        // Runs off the event thread and awaits each thread in turn, so updates are applied one at
        // a time in list order.
        _ = Task.Run(async () =>
        {
            foreach (var threadId in ids)
            {
                if (!IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(accountKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(threadId))
                {
                    continue;
                }

                // The same IsMuted flag and expiry are applied to every id in the event.
                await SetThreadMutedAsync(threadId, e.IsMuted, syncCloud: false, e.MutedUntilMs).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Sorts the items into two groups. Visual media that lacks a thumbnail is hydrated up to the
    /// cap, while file media is batched for a state refresh followed by auto-download scheduling. A
    /// cap of 0 or less removes the limit.
    /// </summary>
    public void HydrateSharedMediaThumbnails(IEnumerable<DiscussMessageItem>? messages, int maxVisualHydrations = 36)
    {
        if (messages == null || _disposed || _authRejected)
        {
            return;
        }

        var fileBatch = new List<DiscussMessageItem>();
        var visualsDone = 0;
        foreach (var m in messages)
        {
            if (m == null)
            {
                continue;
            }

            // Visual items over the cap are skipped, not batched. A visual item that already has a
            // thumbnail falls through to the file check below.
            if (m.IsVisualMedia && m.ThumbnailSource == null)
            {
                // Example: with the default cap of 36 and 50 visual items missing thumbnails, only
                // the first 36 in enumeration order are hydrated.
                if (maxVisualHydrations <= 0 || visualsDone < maxVisualHydrations)
                {
                    HydrateThumbnailIfNeeded(m, false, 720);
                    visualsDone++;
                }

                continue;
            }

            if (m.IsFileMedia)
            {
                fileBatch.Add(m);
            }
        }

        if (fileBatch.Count > 0)
        {
            RefreshAttachmentDownloadStates(fileBatch);
            ScheduleAutoDownloadDocuments(fileBatch);
        }
    }

    /// <summary>
    /// Runs cache quota enforcement on a background task at most once every 10 minutes (600,000 ms)
    /// unless forced. Download preferences are reloaded on every run, so changes to the limits take
    /// effect on the next run.
    /// </summary>
    public void SchedulePeriodicCacheQuotaEnforcement(bool force = false)
    {
        if (_disposed)
        {
            return;
        }

        const long minimumIntervalMs = 10 * 60 * 1000;
        var now = Environment.TickCount64;
        var previous = Volatile.Read(ref _lastCacheQuotaCheckTickMs);
        if (!force && previous != 0 && unchecked(now - previous) < minimumIntervalMs)
        {
            return;
        }

        // The stamp is written before the task starts, so a run that throws still counts and
        // blocks the next attempt for the full interval.
        Volatile.Write(ref _lastCacheQuotaCheckTickMs, now);
        var gen = Volatile.Read(ref _sessionGeneration);
        _ = Task.Run(() =>
        {
            if (_disposed || gen != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            try
            {
                var preferences = DiscussAuthService.LoadDownloadPreferences();
                _media.EnforceCacheQuota(preferences.MaxMediaCacheBytes, preferences.MediaCacheTtlDays);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_periodic_cache_quota_enforcement", ex);
            }
        });
    }

    /// <summary>
    /// Queues background downloads for small file attachments that the policy allows to open
    /// without a prompt, at most six per call. A download preferences load that throws, or a size
    /// limit of 0 or less, turns auto-download off entirely.
    /// </summary>
    private void ScheduleAutoDownloadDocuments(IReadOnlyList<DiscussMessageItem> candidates)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken || candidates.Count == 0)
        {
            return;
        }

        DiscussDownloadPreferences preferences;
        try
        {
            preferences = DiscussAuthService.LoadDownloadPreferences();
        }
        catch
        {
            return;
        }

        var maxBytes = preferences.AutoDownloadMaxBytes;
        if (maxBytes <= 0)
        {
            return;
        }

        var gen = Volatile.Read(ref _sessionGeneration);
        var eligible = new List<DiscussMessageItem>();
        foreach (var msg in candidates)
        {
            // A candidate must be not deleted, file media, not uploading and NotDownloaded, and
            // must have a media URL. Its size must be known and within the limit: with a limit of
            // 5,000,000, a 4,800,000-byte file passes, while 0 or 5,000,001 is skipped.
            if (msg == null || msg.IsDeleted || !msg.IsFileMedia || msg.IsAttachmentUploading ||
                msg.AttachmentDownloadState != AttachmentDownloadState.NotDownloaded ||
                msg.FileSizeBytes <= 0 || msg.FileSizeBytes > maxBytes || string.IsNullOrWhiteSpace(msg.MediaUrl))
            {
                continue;
            }

            // The policy check uses the file name and falls back to the URL when no name is set.
            var probeName = !string.IsNullOrWhiteSpace(msg.FileName) ? msg.FileName : msg.MediaUrl;
            if (!DiscussAttachmentPolicy.IsSafeDirectOpenWithoutPrompt(probeName))
            {
                continue;
            }

            eligible.Add(msg);
            // Stops scanning after six eligible items, so later candidates wait for a later call.
            if (eligible.Count >= 6)
            {
                break;
            }
        }

        foreach (var target in eligible)
        {
            _ = Task.Run(async () =>
            {
                // The generation and auth state are checked before waiting on the gate and again
                // after entering it, because the wait can outlast a sign-out.
                if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                {
                    return;
                }

                // Release runs only when WaitAsync completed, so a task that never entered the
                // gate cannot raise its count.
                var acquired = false;
                try
                {
                    await _autoDownloadDocGate.WaitAsync().ConfigureAwait(false);
                    acquired = true;
                    if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                    {
                        return;
                    }

                    await DownloadAttachmentAsync(target, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_auto_download_documents", ex);
                }
                finally
                {
                    if (acquired)
                    {
                        try
                        {
                            _autoDownloadDocGate.Release();
                        }
                        catch (Exception releaseEx)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_auto_download_documents_release_gate", releaseEx);
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Builds the key used by both the active-download map and the saved-file map, so every lookup
    /// into them must go through this method. It takes the API's absolute form of the URL, falls
    /// back to the trimmed input when that is blank, and returns empty for blank input.
    /// </summary>
    private string ComputeAttachmentStorageKey(string mediaUrl)
    {
        if (string.IsNullOrWhiteSpace(mediaUrl))
        {
            return string.Empty;
        }

        var absolute = _api.ResolveAbsoluteUrl(mediaUrl);
        return string.IsNullOrWhiteSpace(absolute) ? mediaUrl.Trim() : absolute!;
    }

    /// <summary>
    /// Accepts a saved file only if it is not on a UNC or network path, exists, is not a blocked
    /// symlink or junction, is not empty, and carries a zone-identifier mark. Any exception along
    /// the way, such as one from a malformed path, yields false.
    /// </summary>
    private static bool IsValidExternalSavedFile(string? path)
    {
        if (IsUncOrNetworkPath(path))
        {
            return false;
        }

        try
        {
            var full = System.IO.Path.GetFullPath(path!.Trim());
            if (!System.IO.File.Exists(full))
            {
                return false;
            }

            if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(full))
            {
                return false;
            }

            if (new System.IO.FileInfo(full).Length <= 0)
            {
                return false;
            }

            return MediaCacheManager.HasZoneIdentifierMotw(full);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the recorded saved path for a key only while it still passes validation. A stale
    /// record is removed from the map, and storage is told to clear it without waiting for that
    /// write.
    /// </summary>
    private string? TryGetValidSavedAttachmentPath(string canonicalKey)
    {
        if (string.IsNullOrWhiteSpace(canonicalKey) ||
            !_downloadedFiles.TryGetValue(canonicalKey, out var saved) ||
            string.IsNullOrWhiteSpace(saved))
        {
            return null;
        }

        if (IsValidExternalSavedFile(saved))
        {
            return saved;
        }

        // Only the call that actually removed the entry clears storage, so concurrent callers do
        // not repeat the write.
        if (_downloadedFiles.TryRemove(canonicalKey, out _))
        {
            _ = _storage.SetDownloadedFilePathAsync(canonicalKey, null);
        }

        return null;
    }

    /// <summary>
    /// Collects every file message, across all cached history buckets, whose media URL maps to the
    /// given key, starting with the seed. This lets a cancel or state change reach copies of the
    /// same attachment in other threads. The HashSet keeps an item from being added twice when the
    /// seed is also in the cache.
    /// </summary>
    private List<DiscussMessageItem> FindMessagesForAttachmentKey(string canonicalKey, DiscussMessageItem? seed = null)
    {
        var seen = new HashSet<DiscussMessageItem>();
        var matches = new List<DiscussMessageItem>();

        void Visit(DiscussMessageItem? m)
        {
            if (m == null || !m.IsFileMedia || string.IsNullOrWhiteSpace(m.MediaUrl))
            {
                return;
            }

            // The key is recomputed for every file message in the cache, so the cost grows with
            // the cached history.
            if (!string.Equals(ComputeAttachmentStorageKey(m.MediaUrl), canonicalKey, StringComparison.Ordinal))
            {
                return;
            }

            if (seen.Add(m))
            {
                matches.Add(m);
            }
        }

        Visit(seed);
        lock (_historySync)
        {
            foreach (var bucket in _historyCache.Values)
            {
                foreach (var m in bucket)
                {
                    Visit(m);
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// Takes a snapshot of the job map and clears it under the lock, then cancels and disposes
    /// outside the lock, so callbacks run by Cancel never execute while _attachmentDownloadLock is
    /// held. Each step has its own try, so one failing job does not stop the rest.
    /// </summary>
    private void CancelAllAttachmentDownloads()
    {
        List<AttachmentDownloadJob> jobs;
        lock (_attachmentDownloadLock)
        {
            jobs = _activeAttachmentDownloads.Values.ToList();
            _activeAttachmentDownloads.Clear();
        }

        foreach (var job in jobs)
        {
            try
            {
                job.Cts.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_attachment_downloads", ex);
            }

            try
            {
                job.Cts.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_attachment_downloads_dispose", ex);
            }
        }

        // Enumerates a ToArray snapshot of the photo-preview downloads. The token is cancelled
        // only when TryRemove succeeds, so a source that another caller already removed is not
        // touched again.
        foreach (var kv in _activePhotoPreviewDownloads.ToArray())
        {
            if (_activePhotoPreviewDownloads.TryRemove(kv.Key, out var cts))
            {
                try
                {
                    cts.Cancel();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_attachment_downloads_dispose_2", ex);
                }

                try
                {
                    cts.Dispose();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_attachment_downloads_dispose_3", ex);
                }
            }
        }
    }

    /// <summary>
    /// Stops one attachment's download and resets every message sharing its key. The job is removed
    /// under the lock so a later refresh no longer reports it as transferring.
    /// </summary>
    public void CancelAttachmentDownload(DiscussMessageItem msg)
    {
        if (msg == null || string.IsNullOrWhiteSpace(msg.MediaUrl))
        {
            return;
        }

        var canonicalKey = ComputeAttachmentStorageKey(msg.MediaUrl!);
        if (string.IsNullOrWhiteSpace(canonicalKey))
        {
            return;
        }

        AttachmentDownloadJob? job = null;
        lock (_attachmentDownloadLock)
        {
            if (_activeAttachmentDownloads.TryGetValue(canonicalKey, out var entry))
            {
                job = entry;
                _activeAttachmentDownloads.Remove(canonicalKey);
            }
        }

        if (job != null)
        {
            try
            {
                job.Cts.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_attachment_download", ex);
            }
        }

        // The lookup runs even when no job was found, so items left showing Downloading after a
        // job ended are reset as well.
        var affected = FindMessagesForAttachmentKey(canonicalKey, msg);
        if (affected.Count > 0)
        {
            // Items still showing Downloading go back to NotDownloaded first. The follow-up
            // refresh then upgrades them to Downloaded when a cached or saved copy already exists.
            PostUi(() =>
            {
                foreach (var m in affected)
                {
                    if (m.AttachmentDownloadState == AttachmentDownloadState.Downloading)
                    {
                        m.AttachmentDownloadState = AttachmentDownloadState.NotDownloaded;
                    }
                }

                RefreshAttachmentDownloadStates(affected);
            });
        }
    }

    /// <summary>
    /// Filters on the calling thread, works out states on a background task, then applies them on
    /// the UI. An active job gives progress. Otherwise a cached or saved file gives Downloaded;
    /// with neither, a Failed item stays Failed when preserveFailed is true, and anything else
    /// becomes NotDownloaded.
    /// </summary>
    public void RefreshAttachmentDownloadStates(IEnumerable<DiscussMessageItem> messages, bool preserveFailed = true)
    {
        if (messages == null || _disposed || _authRejected)
        {
            return;
        }

        var targets = new List<DiscussMessageItem>();
        foreach (var m in messages)
        {
            if (m != null && m.IsFileMedia && !string.IsNullOrWhiteSpace(m.MediaUrl))
            {
                targets.Add(m);
            }
        }

        if (targets.Count == 0)
        {
            return;
        }

        var gen = Volatile.Read(ref _sessionGeneration);
        _ = Task.Run(() =>
        {
            if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            var updates = new List<(DiscussMessageItem Msg, string Cached, string Saved, bool Transferring, long Bytes, long Total, AttachmentDownloadState State)>(targets.Count);
            foreach (var m in targets)
            {
                var key = ComputeAttachmentStorageKey(m.MediaUrl);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                AttachmentDownloadJob? job = null;
                lock (_attachmentDownloadLock)
                {
                    _activeAttachmentDownloads.TryGetValue(key, out job);
                }

                // A job counts as active only while it is neither marked finished nor has a
                // completed task.
                if (job != null && !job.IsFinished && !job.Task.IsCompleted)
                {
                    updates.Add((
                        m,
                        string.Empty,
                        string.Empty,
                        true,
                        Interlocked.Read(ref job.BytesReceived),
                        Interlocked.Read(ref job.TotalBytes),
                        AttachmentDownloadState.Downloading));
                    continue;
                }

                var cached = _media.TryGetExistingCachedFilePath(m.MediaUrl, m.FileName, _api);
                var saved = TryGetValidSavedAttachmentPath(key);
                // Example: with no cached path, no valid saved path, an item currently Failed and
                // preserveFailed true, the result is Failed; with preserveFailed false it becomes
                // NotDownloaded.
                var state = !string.IsNullOrWhiteSpace(cached) || !string.IsNullOrWhiteSpace(saved)
                    ? AttachmentDownloadState.Downloaded
                    : preserveFailed && m.AttachmentDownloadState == AttachmentDownloadState.Failed
                        ? AttachmentDownloadState.Failed
                        : AttachmentDownloadState.NotDownloaded;
                updates.Add((m, cached ?? string.Empty, saved ?? string.Empty, false, 0, 0, state));
            }

            // Skips the UI post when nothing was computed or the session changed while the states
            // were being worked out.
            if (updates.Count == 0 || _disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            PostUi(() =>
            {
                if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                {
                    return;
                }

                foreach (var (msg, cached, saved, transferring, bytes, total, state) in updates)
                {
                    if (transferring)
                    {
                        // A total of 0 or less is passed as null, meaning the size is unknown.
                        msg.UpdateAttachmentDownloadProgress(bytes, total > 0 ? total : null);
                        continue;
                    }

                    // An item showing Downloading whose key has a job by now is left alone,
                    // because that download was registered after the background pass. Without this
                    // check, a just-started download would flip back to NotDownloaded.
                    if (msg.AttachmentDownloadState == AttachmentDownloadState.Downloading)
                    {
                        lock (_attachmentDownloadLock)
                        {
                            var k = ComputeAttachmentStorageKey(msg.MediaUrl);
                            if (!string.IsNullOrWhiteSpace(k) && _activeAttachmentDownloads.ContainsKey(k))
                            {
                                continue;
                            }
                        }
                    }

                    msg.CachedAttachmentPath = cached;
                    msg.SavedAttachmentPath = saved;
                    msg.AttachmentDownloadState = state;
                }
            });
        });
    }

    /// <summary>
    /// Works out two candidates: a validated saved copy and a cached copy. By default only the
    /// cached copy is returned, never the saved one. With preferSavedLocation set, the saved copy
    /// wins and the cached copy is the fallback.
    /// </summary>
    public string? GetBestLocalAttachmentPath(DiscussMessageItem msg, bool preferSavedLocation = false)
    {
        if (msg == null)
        {
            return null;
        }

        var key = ComputeAttachmentStorageKey(msg.MediaUrl);
        // The message's own saved path is tried first, then the recorded one. The recorded lookup
        // may drop a stale record even when the result ends up unused.
        var savedValid = IsValidExternalSavedFile(msg.SavedAttachmentPath)
            ? msg.SavedAttachmentPath
            : TryGetValidSavedAttachmentPath(key);

        string? cachedLocal = null;
        // The cached candidate is the first of CachedAttachmentPath and LocalFilePath that is a
        // trusted media path and still exists, else whatever the cache manager finds for the URL.
        if (!string.IsNullOrWhiteSpace(msg.CachedAttachmentPath) &&
            _media.IsTrustedLocalMediaPath(msg.CachedAttachmentPath) &&
            System.IO.File.Exists(msg.CachedAttachmentPath))
        {
            cachedLocal = msg.CachedAttachmentPath;
        }
        else if (!string.IsNullOrWhiteSpace(msg.LocalFilePath) &&
                 _media.IsTrustedLocalMediaPath(msg.LocalFilePath) &&
                 System.IO.File.Exists(msg.LocalFilePath))
        {
            cachedLocal = msg.LocalFilePath;
        }
        else if (!string.IsNullOrWhiteSpace(msg.MediaUrl))
        {
            cachedLocal = _media.TryGetExistingCachedFilePath(msg.MediaUrl, msg.FileName, _api);
        }

        if (!preferSavedLocation)
        {
            return string.IsNullOrWhiteSpace(cachedLocal) ? null : cachedLocal;
        }

        return string.IsNullOrWhiteSpace(savedValid) ? cachedLocal : savedValid;
    }
}
