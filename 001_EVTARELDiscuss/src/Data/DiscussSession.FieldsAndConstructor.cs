/*
 * Declares the session's shared state and builds the services it depends on. Most per-thread
 * caches are concurrent dictionaries keyed by thread id without regard to case, so realtime
 * callbacks and UI code can reach them without one shared lock. Plain lists and dictionaries are
 * paired with lock objects or semaphores instead. The constructor creates or accepts auth,
 * storage, API, media, realtime and call services in dependency order, then subscribes handlers to
 * API and realtime events. It also gives every message added to ActiveMessages the current
 * viewer's name, approval rights, bookmark state and pin state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Message lists cached per thread id; OrdinalIgnoreCase makes ids that differ only in letter
    /// case share one entry. It is a plain Dictionary, unlike the concurrent maps below, and
    /// _historyLru and _historySync are declared beside it.
    /// </summary>
    private readonly Dictionary<string, List<DiscussMessageItem>> _historyCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _historyLru = new();
    private readonly object _historySync = new();
    /// <summary>
    /// Each of these maps a case-insensitive key to a long. As ConcurrentDictionary instances they
    /// accept reads and writes from realtime event threads and the UI thread without an outside
    /// lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _clearedCutoffs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _deletedDialogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _mutedThreads = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _bookmarkedMessages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each thread id maps to a List, which is not itself thread-safe, even though the outer
    /// dictionary is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<PinnedThreadMessageRecord>> _pinnedMessages = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _serverPinSyncTimeByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _pinnedDialogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the draft text and its update time as one tuple per thread, so replacing an entry
    /// swaps both values together.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Text, long UpdatedAtMs)> _threadDrafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A byte-valued ConcurrentDictionary acts as a concurrent set: only key presence matters, and
    /// TryAdd returning false shows the key is already there.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlightReplyThumbnailKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _downloadedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A plain Dictionary is not safe for concurrent use, so it is declared next to the dedicated
    /// _attachmentDownloadLock object.
    /// </summary>
    private readonly Dictionary<string, AttachmentDownloadJob> _activeAttachmentDownloads = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _attachmentDownloadLock = new();
    /// <summary>
    /// Keyed with Ordinal rather than OrdinalIgnoreCase, so two upload temp ids that differ only in
    /// letter case stay separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeUploadCts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _canceledUploadTempIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Created with an initial and maximum count of 2, so at most two callers can hold it at once.
    /// </summary>
    private readonly SemaphoreSlim _autoDownloadDocGate = new(2, 2);
    /// <summary>
    /// Starts empty rather than null; only this class can set it.
    /// </summary>
    public string LastAttachmentStagingError { get; private set; } = string.Empty;
    /// <summary>
    /// Three per-thread paging flags; a thread with no entry has no recorded value, which callers
    /// must treat separately from false.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hasMoreOlderByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _hasMoreNewerByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _isDetachedFromLatestByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DiscussCalendarMonthResult> _calendarMonthCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nested concurrent maps: the outer key is a thread id and the inner key identifies one
    /// activity entry within that thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ThreadActivityEntry>> _threadActivities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-thread int counts in a ConcurrentDictionary, which can be adjusted atomically through
    /// methods such as AddOrUpdate.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _activeSendingCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DiscussPresenceSnapshot> _presenceByUser = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<ScheduleTaskOption>> _scheduleTasksCache = new(StringComparer.OrdinalIgnoreCase);
    // Secondary index ordered by insertion time (add/promote to tail; LRU evicts the head). Stores the
    // exact same key strings in _scheduleTasksCache. _scheduleTasksLruLock guards BOTH this list and the
    // _scheduleTasksCache.TryGetValue that precedes relinking, so the LRU sync is atomic with the lookup.
    private readonly LinkedList<string> _scheduleTasksLru = new();
    private readonly object _scheduleTasksLruLock = new();
    /// <summary>
    /// Holds the Task itself rather than its result, so a caller can await a fetch that has already
    /// started for the same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _scheduleTasksLastRemoteHydratedTick = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task<ScheduleTasksFetchResult>> _scheduleTasksInFlightFetches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Plain Lists with no built-in synchronization.
    /// </summary>
    private readonly List<DiscussProjectItem> _cachedProjects = new List<DiscussProjectItem>();
    private readonly List<DiscussDialogItem> _allDialogs = new List<DiscussDialogItem>();
    private readonly List<DiscussTeamMember> _allMembers = new List<DiscussTeamMember>();
    private readonly List<DiscussTeamMember> _globalContactsCache = new List<DiscussTeamMember>();

    /// <summary>
    /// One WAL row: durable, single-writer queue. Snapshot under <see cref="_outboxSync"/>, then
    /// serialize to JSON after unlock — not on the WAL I/O worker thread.
    /// </summary>
    private readonly List<OutboxWalRecord> _outboxQueue = new List<OutboxWalRecord>();
    // _outboxSync protects _outboxQueue (both sync lock in JumpToThread and async lock in TryDrainOutbox).
    // TryDrainOutboxInternalAsync only holds _outboxSync for in-memory snapshot/removal — never during I/O.
    // _walIoLock is a SemaphoreSlim serializing WAL file I/O: only one WAL Task.Run runs at a time,
    // preventing parallel File.WriteAllText / File.Replace races on outbox.wal and doing I/O off the UI thread.
    private readonly object _outboxSync = new();
    /// <summary>
    /// Created with zero permits, so a Wait or WaitAsync blocks until some other code calls
    /// Release.
    /// </summary>
    private readonly SemaphoreSlim _outboxSignal = new(0);
    private readonly SemaphoreSlim _walIoLock = new(1, 1);
    // Only one initial thread hydration at a time. Without this, reopening the dialog and hitting
    // "Load older" can slow the first thread open because the hydration target changes twice.
    private readonly SemaphoreSlim _loadOlderGate = new(1, 1);
    // Progress PUT retries are interval/outbox driven. Only one publisher should drain at a time,
    // otherwise the next renderer pass resubmits the same head PUT while the first request is still in flight.
    private readonly SemaphoreSlim _progressOutboxDrainGate = new(1, 1);
    // Caps how many photo-preview downloads may run concurrently for the active channel.
    private readonly SemaphoreSlim _photoPreviewDownloadGate = new(2, 2);
    // Per-message CTS for individual photo-preview downloads in the active channel.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activePhotoPreviewDownloads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock object for the plain collections in this class; the reaction-unread map further down
    /// states that it is maintained only under this lock.
    /// </summary>
    private readonly object _collectionsSync = new object();
    private readonly List<DiscussDialogItem> _highlightedDialogs = new List<DiscussDialogItem>();
    /// <summary>
    /// Per-thread long values held in a concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _markedReadLastMsgTimeByThread = new(StringComparer.OrdinalIgnoreCase);
    // Dedupe: OnRealtimeMessageReceived fires FlushThreadRead for every foreign listener that RecipientsRead
    // fans out to on a publish-style thread echo. Without this, a chat watched by N EVTAREL users fires N
    // identical empty-POST /api/chat/readings_update events whenever the author sends a photo, drawing,
    // todo, or location. Gate ensures ≤1 self-read POST per (thread, cooldown-window).
    private readonly ConcurrentDictionary<string, long> _lastSelfReadSentTickByThread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _processedRealtimeMessageIds gives constant-time membership checks, and
    /// _processedRealtimeMessageOrder keeps the same ids in arrival order, which a HashSet cannot.
    /// Both are plain collections guarded by _realtimeDedupSync.
    /// </summary>
    private readonly object _realtimeDedupSync = new();
    private readonly HashSet<long> _processedRealtimeMessageIds = new();
    private readonly Queue<long> _processedRealtimeMessageOrder = new();
    /// <summary>
    /// Records the last message time and total message count for each thread as one tuple, so both
    /// are read and replaced together.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long LastMsgTimeTicks, int Totalmsg)> _knownDialogStateByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _catchUpNotifiedLastTimeByThread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-thread notification metadata, keyed case-insensitively like the other thread maps.
    /// </summary>
    private readonly ConcurrentDictionary<string, DiscussThreadNotificationMeta> _crossScopeThreadMeta = new(StringComparer.OrdinalIgnoreCase);

    // A snapshot fetched below this age is reused directly; between this and the hard staleness window a
    // background refresh carries the cached list (HasAll == false). Tests tighten it to simulate aging.
    internal long ProjectsReuseWindowMs { get; set; } = 15000L;
    // A cached global-inbox scope fetch is reused (no network) while younger than this and the tracked set
    // is unchanged. Matches EVTAREL's 8s window so a repeat open / backend's scope safety-net tick issue no read.
    internal long InboxScopeFreshnessWindowMs { get; set; } = 8000L;
    /// <summary>
    /// Dedicated lock objects: private readonly instances that no outside code can lock on.
    /// </summary>
    private readonly object _syncInFlightLock = new object();
    private readonly object _projectsFetchLock = new object();
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting this source from running inline on the
    /// thread that completes it. The field is not readonly, so a fresh source can replace a
    /// completed one.
    /// </summary>
    private TaskCompletionSource<bool> _hydrationReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Background hydration (self-heal reconnect + per-dialog catch-up) that the main channel-open hydration
    // sync chain must wait on before its connected task returns — mirrors EVTAREL's EnqueueWorkspaceHydration /
    // _workspaceMediaHydrationChain so a slow self-heal round-trip never stalls the open paint.
    private Task _secondaryHydrationTask = Task.CompletedTask;
    /// <summary>
    /// Per-thread long values in a concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _realtimeSynthesizedDialogSeq = new(StringComparer.OrdinalIgnoreCase);
    // Per-thread recently-committed msg_id → commit tick. Walking the realtime delta stream against
    // _knownDialogStateByThread is sufficient for already-cached threads, but a brand-new msg_id can
    // legitimately arrive twice when a second POST observes the first persisted: the first event
    // commits B optimistically; B is then advanced past during the acknowledged sequence; the second
    // POST must remain a no-op rather than re-committing the same message. Idempotency contract: a given msg_id
    // either materializes a row or it does not, exactly once per thread.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, long>> _recentlyCommittedIdsByThread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// String state starts as empty rather than null, so comparisons and Length checks need no null
    /// guard.
    /// </summary>
    private string _lastActivityThreadId = string.Empty;
    private string _lastRecordingThreadId = string.Empty;
    private string _searchQuery = string.Empty;
    private string _activeProjectKey = string.Empty;
    private string _selectedThreadId = string.Empty;
    private string _unreadDividerThreadId = string.Empty;
    private string _unreadDividerAnchorKey = string.Empty;
    /// <summary>
    /// Selected message keys in a List, plus a HashSet of the selected message objects themselves,
    /// which are compared by reference unless DiscussMessageItem overrides equality.
    /// </summary>
    private readonly List<string> _selectedMessageKeys = new List<string>();
    private readonly HashSet<DiscussMessageItem> _selectedMessageRefs = new();
    /// <summary>
    /// A plain Dictionary for forward drafts, used with its own _forwardDraftSync lock object.
    /// </summary>
    private readonly Dictionary<string, DiscussForwardDraft> _forwardDrafts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _forwardDraftSync = new();
    private readonly ConcurrentDictionary<string, CachedChatTranslationRecord> _translationCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _inFlightTranslations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by a long message id rather than a thread id string.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _inFlightTranscriptions = new();
    /// <summary>
    /// One CancellationTokenSource per thread, so cancelling auto-translation in one thread leaves
    /// other threads running.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _autoTranslateCtsByThread = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _autoTranslatingThreads = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AutoTranslatePauseReason> _autoTranslatePauseByThread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nested concurrent maps: thread id, then long message id. The inner byte values make each
    /// inner map a set of ids.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, byte>> _manuallyHiddenTranslationsByThread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The outer key combines thread and language by its name; each inner map ties a long message
    /// id to a string.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, string>> _autoAttemptedHashesByThreadLang = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, byte> _autoInFlightMessageIds = new();
    private readonly ConcurrentDictionary<string, DiscussLinkPreviewData> _linkPreviewCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _inFlightLinkPreviews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows at most three link-preview operations to hold the semaphore at once.
    /// </summary>
    private readonly SemaphoreSlim _linkPreviewSemaphore = new(3, 3);
    // A per-channel cancel handle rather than a flat scratch list: opening another channel must NOT retarget
    // the open channel's in-flight metadata-only preview prefetch, since ApplyLinkPreviewData early-returns
    // for any other thread_id. The CTS is bound to the channel whose messages it prefetched, so its
    // ThreadId always equals the channel whose bubbles are on screen — the two can no longer diverge.
    private readonly object _linkPreviewCtsLock = new();
    /// <summary>
    /// Thread id of the channel whose preview-prefetch cancel handle is current; starts empty, so
    /// it matches no channel.
    /// </summary>
    private string _linkPreviewCtsThreadId = string.Empty;
    private readonly List<DiscussMessageItem> _activeThreadUnreadMentions = new List<DiscussMessageItem>();
    /// <summary>
    /// Ordinal comparison makes mention keys case-sensitive, unlike the thread-id maps.
    /// </summary>
    private readonly HashSet<string> _visitedMentionKeys = new(StringComparer.Ordinal);
    private string _mentionTrackingThreadId = string.Empty;
    /// <summary>
    /// Internal and settable from outside the class; starts empty.
    /// </summary>
    internal string ActiveWorkspaceRole { get; set; } = string.Empty;
    private readonly ConcurrentDictionary<string, byte> _remoteDraftSyncedThreads = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _draftRemoteSyncDebounceCts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each pending local draft save keeps its cancel handle together with the thread id, text and
    /// time it would write, so a newer edit can cancel the old save and still see what it held.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Cts, string ThreadId, string Text, long UpdatedAtUtc)> _draftLocalPersistDebounce = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _inFlightDialogThumbnailKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows at most four dialog-thumbnail operations to hold the semaphore at once.
    /// </summary>
    private readonly SemaphoreSlim _dialogThumbnailGate = new(4, 4);
    /// <summary>
    /// _cachedGlobalCatalogGen starts at -1, the value it holds before any catalog generation has
    /// been recorded.
    /// </summary>
    private readonly object _globalSearchCacheLock = new();
    private int _cachedGlobalCatalogGen = -1;
    // Subset of _globalRemoteSearchCache that stores only the compact result metadata: ambiguous_users +
    // total_candidate_count (preserved from the bounded 500-row server window) and scope_thread_ids (the
    // ALL-channels-in-scope list). hits is always omitted because ApplySearchResponse/ApplyOrMergeSearchHits
    // drops the expensive per-row hydration (~428 MB HydratedHits over 1200 ticks was 90% of the heap).
    // A tiny VALUE over the same 1200-distinct-key LRU is insignificant; the breakdown is now only 10 MB.
    private readonly Dictionary<string, (long Ts, int Gen, DiscussSearchResponse Resp)> _globalRemoteSearchCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Recency list for _globalRemoteSearchCache, with keys compared Ordinal to match that
    /// dictionary.
    /// </summary>
    private readonly LinkedList<string> _globalRemoteSearchLru = new();
    /// <summary>
    /// A SemaphoreSlim(1, 1) gives mutual exclusion that can be awaited across async calls, which a
    /// lock statement cannot do.
    /// </summary>
    private readonly SemaphoreSlim _todoSyncLock = new(1, 1);
    /// <summary>
    /// Member lists per project key, held in a plain Dictionary.
    /// </summary>
    private readonly Dictionary<string, List<DiscussTeamMember>> _projectMembersByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Observable collections exposed read-only as properties; CollectionChanged is raised on
    /// whichever thread modifies them.
    /// </summary>
    public RangeObservableCollection<DiscussProjectItem> Projects { get; } = new();
    public RangeObservableCollection<DiscussDialogItem> FilteredDialogs { get; } = new();
    public RangeObservableCollection<DiscussMessageItem> ActiveMessages { get; } = new();
    public RangeObservableCollection<DiscussTeamMember> ProjectMembers { get; } = new();
    /// <summary>
    /// When set, the sidebar unified view shows local EVTAREL items (todos, reminders, checklist, daily plan)
    /// that match this scope context — as opposed to being empty in a pre-context channel-only view.
    /// A pre-context channel view showed only dialogs from a fixed project list, so client-only rows were
    /// wrongly omitted.
    /// </summary>
    public RangeObservableCollection<object> SidebarItems { get; } = new();
    /// <summary>
    /// Both reauth texts start empty and only this class can change them.
    /// </summary>
    public string ReauthPausedReason { get; private set; } = string.Empty;
    public string ReauthPausedUsername { get; private set; } = string.Empty;
    // Attached (is_listen=1) messages with reactions whose author is cached in the channel but NOT in the
    // receiver's Projects.message_users workspace set (pre-context scope-only channel entry naturally leaves
    // many more participant profiles than accumulated EVTAREL roster). FormatReactionChipsForDisplay filters them from the
    // roll-up outright, so no reaction-only (no-media) bubble materializes. Maintained exclusively under
    // _collectionsSync via the helpers on DiscussSession.Messages.cs; read both inside and outside that lock.
    private readonly Dictionary<string, HashSet<long>> _unreadReactionMsgIdsByThread = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null overrides fall back to default instances; a supplied storage override skips the
    /// default-cache path that reads the auth service's server URL, username and company header.
    /// </summary>
    internal DiscussSession(SynchronizationContext uiContext, DiscussAuthService authOverride, TdStorageEngine storageOverride, DiscussApiClient apiOverride)
    {
        // Kept for PostUi, which sends work back to the UI context.
        _uiCtx = uiContext;
        _auth = authOverride ?? new DiscussAuthService();
        // Uses values from _auth, so auth has to be assigned before this line.
        _storage = storageOverride ?? TdStorageEngine.CreateForDefaultCache(_auth.ServerUrl, _auth.Username, _auth.GetActiveCompanyHeaderValue());
        _api = apiOverride ?? new DiscussApiClient(_auth);
        // Media is cached under the storage engine's base cache directory, so storage has to exist
        // first.
        _media = new MediaCacheManager(Path.Combine(_storage.BaseCacheDirectory, "Media"));
        _media.SetAccountScope(_storage.AccountKey, StagedUploadsDir);
        // Realtime takes both auth and the API client; the call controller then takes realtime,
        // plus IsAuthorizedProject as a delegate used to check projects.
        _realtime = new DiscussRealtimeService(_auth, _api);
        _calls = new DiscussCallController(_auth, _api, _realtime, IsAuthorizedProject);

        // Keeping each lambda in a field gives a delegate instance that a later -= can match; an
        // inline lambda could not be removed that way. Auth rejections from the API and from
        // realtime go through the same handler.
        _apiAuthRejectedHandler = (_, info) => HandleAuthenticationRejected(info.Detail, info.IsHardRevocation);
        _realtimeAuthRejectedHandler = (_, info) => HandleAuthenticationRejected(info.Detail, info.IsHardRevocation);
        _realtimeProjectAccessRejectedHandler = (_, projectKey) => OnRealtimeProjectAccessRejected(projectKey);
        _realtimeConnectionChangedHandler = (_, connected) => OnRealtimeConnectionChanged(connected);
        // HandleRealtimeReconnectedAsync is called without being awaited, so this event handler
        // returns without waiting for it to finish.
        _realtimeReconnectedHandler = (_, _) => { HandleRealtimeReconnectedAsync(); };
        // The returned task is discarded, so the project reconnect work runs without the handler
        // waiting on it.
        _realtimeProjectReconnectedHandler = (sender, projectKey) => { _ = HandleProjectRealtimeReconnectedAsync(projectKey); };
        // Status text is posted to the UI context. After an auth rejection the server text is
        // replaced by a session-expired message, and IsReauthPaused chooses between the "to
        // resume" wording and the plain wording.
        _realtimeStatusHandler = (_, text) => PostUi(() =>
        {
            StatusChanged?.Invoke(this, _authRejected
                ? (IsReauthPaused ? "Session expired · Sign in to resume" : "Session expired · Sign in")
                : text);
        });

        // Auth rejections are handled from both the API client and the realtime service.
        _api.AuthenticationRejectedDetailed += _apiAuthRejectedHandler;
        _realtime.AuthenticationRejectedDetailed += _realtimeAuthRejectedHandler;
        _realtime.ProjectAccessRejected += _realtimeProjectAccessRejectedHandler;
        _realtime.ConnectionChanged += _realtimeConnectionChangedHandler;
        // The remaining realtime events are bound straight to method groups on this class.
        _realtime.MessageReceived += OnRealtimeMessageReceived;
        _realtime.MessageEdited += OnRealtimeMessageEdited;
        _realtime.MessagesDeleted += OnRealtimeMessagesDeleted;
        _realtime.ThreadRead += OnRealtimeThreadRead;
        _realtime.AllThreadsRead += OnRealtimeAllThreadsRead;
        _realtime.MessageReactionUpdated += OnRealtimeMessageReactionUpdated;
        _realtime.MessageListened += OnRealtimeMessageListened;
        _realtime.ReactionsRead += OnRealtimeReactionsRead;
        _realtime.HistoryCleared += OnRealtimeHistoryCleared;
        _realtime.PresenceUpdated += OnRealtimePresenceUpdated;
        _realtime.ThreadActivityReceived += OnRealtimeThreadActivityReceived;
        _realtime.GroupCallStateReceived += OnRealtimeGroupCallStateReceived;
        _realtime.MessageDrawingLinked += OnRealtimeMessageDrawingLinked;
        _realtime.MessagePhotoPinned += OnRealtimeMessagePhotoPinned;
        _realtime.MessageDrawingUnlinked += OnRealtimeMessageDrawingUnlinked;
        _realtime.ThreadPinsUpdated += OnRealtimeThreadPinsUpdated;
        _realtime.ReminderSynced += OnRealtimeReminderSynced;
        _realtime.ReminderDue += OnRealtimeReminderDue;
        _realtime.ThreadMuteSynced += OnRealtimeThreadMuteSynced;
        _realtime.DraftSynced += OnRealtimeDraftSynced;
        _realtime.TodoSynced += OnRealtimeTodoSynced;
        _realtime.ChecklistSynced += OnRealtimeChecklistSynced;
        _realtime.DailyPlanSynced += OnRealtimeDailyPlanSynced;
        _realtime.ProgressCardUpdated += OnRealtimeProgressCardUpdated;
        _realtime.ProgressBatchCardUpdated += OnRealtimeProgressBatchCardUpdated;
        _realtime.ProjectInboxUpdated += OnRealtimeProjectInboxUpdated;
        // Reconnect and status events use the stored handler fields built above.
        _realtime.Reconnected += _realtimeReconnectedHandler;
        _realtime.ProjectReconnected += _realtimeProjectReconnectedHandler;
        _realtime.StatusTextChanged += _realtimeStatusHandler;

        // Remove and Reset notifications carry no NewItems, so only additions are decorated. For
        // example, adding one message runs the loop once and sets its viewer name, approval flags,
        // bookmark state and pin state.
        ActiveMessages.CollectionChanged += (_, args) =>
        {
            if (args.NewItems == null)
            {
                return;
            }

            // Read once per notification rather than per item; a null username becomes empty.
            string username = _auth.Username ?? string.Empty;
            // Evaluated once per notification, and the same value is passed for both progress-card
            // permissions.
            bool canApprove = CanCurrentUserApproveFieldProgress;
            foreach (object item in args.NewItems)
            {
                // Objects that are not DiscussMessageItem are skipped.
                if (item is DiscussMessageItem message)
                {
                    message.SetReactionViewerUsername(username);
                    message.SetProgressCardActionPermissions(canApprove, canApprove);
                    ApplyBookmarkStateToMessage(message);
                    ApplyPinStateToMessage(message);
                }
            }
        };
    }
}
