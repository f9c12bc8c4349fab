/*
 * Drives the main window through startup, activation, visibility changes and background idle. Both
 * the Loaded handler and the tray start path start the update service once and await one shared
 * session-initialization task. That task does nothing without a token; otherwise it loads the
 * session, header, reminders, to-dos and invites, and hydrates the foreground UI only when the
 * window is visible and unlocked. Activation and becoming visible reset the interaction timestamp,
 * resync presence and the reminder timer, stop the idle-trim timer, and rehydrate thumbnails after
 * a trim. Hiding the window restarts that timer, and CanRunBackgroundIdleMemoryTrim gates the
 * trim.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Models;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Threading;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        private List<DiscussTodoItem> _activeTodos = new();
        /// <summary>
        /// Keys are compared case-insensitively, so keys differing only in letter case count as the
        /// same entry.
        /// </summary>
        private HashSet<string> _shownDueTodoToastKeys = new(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Threading.DispatcherTimer? _todoCloudSyncTimer;
        private DateTimeOffset _lastTodoCloudSyncUtc = DateTimeOffset.MinValue;
        private string _lastConnectionStatusText = "Connecting...";
        private string _connectionStatusAnimBaseText = string.Empty;
        private readonly List<RealizedMessageContainerInfo> _realizedContainerScratch = new(32);
        private readonly Dictionary<string, PopOutChatWindow> _popOutWindows = new Dictionary<string, PopOutChatWindow>(StringComparer.OrdinalIgnoreCase);
        private int _cacheRetentionDaysDraft = 30;
        private double? _pendingScrollRestoreVerticalOffset;
        private bool _isRestoringScrollPosition;
        private bool _suppressUiScaleSliderEvent;
        private string _weeklyProgressLastProjectKey = string.Empty;
        private bool? _lastToolbarInfoButtonAboveMenu;
        private bool _followMsProjectSelection = true;

        private List<DiscussMessageReminder> _activeReminders = new();
        private HashSet<string> _shownDueReminderToastKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created in MainWindow.WorkflowBridgeAndFieldProgress on the UI dispatcher, at background priority.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _reminderCheckTimer;
        private readonly CallRingtoneService _ringtoneService = new();
        private readonly DiscussSoundscapeService _soundscape = new();
        private string _preEditComposerDraft = string.Empty;

        private readonly RangeObservableCollection<CommandPaletteItem> _commandPaletteItems = new();
        private DispatcherTimer? _commandPaletteMouseDebounceTimer;
        private string _commandPaletteCategory = "All";
        private int _commandPaletteSelectedIndex = -1;

        private readonly Dictionary<string, string> _composerDrafts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _activeDraftThreadId = string.Empty;
        private bool _suppressComposerTextSync;
        private string _lastFullScreenCheckedThreadId = string.Empty;

        private string _autocompleteTaskPreloadProjectKey = string.Empty;
        private readonly RangeObservableCollection<ComposerAutocompleteItem> _composerAutocompleteItems = new();
        private DispatcherTimer? _autocompleteMouseDebounceTimer;
        private readonly RangeObservableCollection<ThreadSearchMatch> _threadSearchMatches = new();
        private int _threadSearchIndex = -1;

        private readonly RangeObservableCollection<GlobalSearchResultItem> _globalSearchResults = new();
        private readonly List<GlobalSearchResultItem> _globalSearchAccumulatedItems = new();
        private string? _globalSearchQuery;
        private string? _globalSearchLookupText;
        private int _globalSearchScopeIndex;
        private GlobalSearchDateFilter _globalSearchDateFilter = GlobalSearchDateFilter.Any;
        private bool _globalSearchPinnedOnly;
        private bool _globalSearchSearchInPeopleNames;
        private bool _isSearchPanelOpenDebounce;
        private int _globalSearchUpdateGeneration;
        private int _globalSearchStartupGeneration;
        private CancellationTokenSource? _globalSearchCts;
        private readonly RangeObservableCollection<RecentSearchEntry> _globalRecentSearches = new();
        private readonly RangeObservableCollection<DiscussDialogItem> _globalRecentChats = new();
        /// <summary>
        /// Created with an initial and maximum count of 1, so at most one caller holds it at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _externalAuthSyncGate = new SemaphoreSlim(1, 1);

        private readonly DiscussAudioDeviceService _audioDeviceService = new();
        private IReadOnlyList<AudioDeviceOption> _audioInputOptions = Array.Empty<AudioDeviceOption>();
        private IReadOnlyList<AudioDeviceOption> _audioOutputOptions = Array.Empty<AudioDeviceOption>();
        private double _micTestOpacity;

        private bool _audioSettingsReady;

        private string _voiceRecordingThreadId = string.Empty;

        private bool _appLockStartupNotificationPumpPosted;
        private readonly RangeObservableCollection<SharedVoiceItem> _chatInfoVoices = new();
        private string _lastChatInfoThreadId = string.Empty;

        private readonly List<GroupCallMemberOption> _allGroupPickerMembers = new();
        private readonly RangeObservableCollection<GroupCallMemberOption> _filteredGroupPickerMembers = new();
        private readonly List<ScheduleTaskOption> _allTaskPickerTasks = new();
        private readonly RangeObservableCollection<ScheduleTaskOption> _filteredTaskPickerTasks = new();
        private string _taskPickerProjectKey = string.Empty;

        private string _pendingGroupCallProj = string.Empty;
        /// <summary>
        /// Defaults used for a group call when no task has been chosen.
        /// </summary>
        private string _pendingGroupCallTaskId = "GENERAL";
        private string _pendingGroupCallTaskName = "General Project Discussion";
        private string _pendingGroupCallWbs = "ALL";

        /// <summary>
        /// Called from both the Loaded handler and the tray start path; the flag is set before
        /// Start, so whichever runs first starts the service and later calls return immediately.
        /// </summary>
        private void StartUpdateServiceOnce()
        {
            if (_updateServiceStarted)
            {
                return;
            }

            _updateServiceStarted = true;
            _updateService.Start();
        }

        /// <summary>
        /// Treats showing the window as user activity, so presence and the reminder timer are
        /// resynced from a fresh timestamp. Hydration is started without awaiting and is skipped
        /// while the app is locked.
        /// </summary>
        public void PrepareForForegroundDisplay()
        {
            _lastUserInteractionUtc = DateTime.UtcNow;
            SyncWindowPresenceState(false);
            SyncReminderCheckTimerState();
            if (!_appLockService.IsLocked)
            {
                _ = _session.EnsureForegroundUiHydratedAsync();
            }
            TrySurfaceLastUpdateInstallResult();
        }

        public async Task InitializeForBackgroundTrayAsync()
        {
            // Set before initialization starts, so a hidden or locked start defers UI hydration
            // until the window is actually shown.
            _session.DeferUiHydrationUntilShown = !IsVisible || _appLockService.IsLocked;
            StartUpdateServiceOnce();
            await EnsureSessionInitializedAsync();
        }

        /// <summary>
        /// Memoizes initialization: the first caller creates the task and every later caller awaits
        /// that same task, whether it completed or failed, so the session is never initialized
        /// twice.
        /// </summary>
        private Task EnsureSessionInitializedAsync()
        {
            if (_initializeTask == null)
            {
                _initializeTask = InitializeSessionInternalAsync();
            }
            return _initializeTask;
        }

        private async Task InitializeSessionInternalAsync()
        {
            // Runs before the token check, so the auth UI is updated even when no token exists and
            // the method returns early.
            UpdateAuthUiState();
            if (!_session.Auth.HasAnyToken)
            {
                return;
            }

            await _session.InitializeAsync();
            SyncSelectedProjectCombo();
            UpdateHeaderFromSession();
            // These three loaders are started without awaiting, so they continue in the background
            // while hydration below proceeds.
            RefreshRemindersStateAsync();
            InitializeTodosForSessionAsync();
            CheckPendingWorkspaceInvitesOnStartupAsync();
            // When hidden or locked, hydration is left to PrepareForForegroundDisplay or a later
            // activation.
            if (IsVisible && !_appLockService.IsLocked)
            {
                await _session.EnsureForegroundUiHydratedAsync();
            }
        }

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so anything escaping
        /// RunSafeUiAsync is logged here instead of reaching the dispatcher.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await RunSafeUiAsync(async () =>
                {
                    // A window already visible and unlocked at load clears any deferral set by the
                    // tray path, so initialization hydrates right away.
                    if (IsVisible && !_appLockService.IsLocked)
                    {
                        _session.DeferUiHydrationUntilShown = false;
                    }

                    TryPromptColdStartWindowsHello();
                    StartUpdateServiceOnce();
                    await EnsureSessionInitializedAsync();

                    if (IsVisible && !_appLockService.IsLocked)
                    {
                        await _session.EnsureForegroundUiHydratedAsync();
                        TrySurfaceLastUpdateInstallResult();
                    }
                }, "MainWindow_Loaded");
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow", "MainWindow_Loaded", ex);
            }
        }

        /// <summary>
        /// EvaluateIdleAppLock runs before the interaction timestamp is reset, so idle time
        /// accumulated up to this activation still counts toward locking.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            RefreshWindowForegroundActiveFlag();
            EvaluateIdleAppLock();
            _lastUserInteractionUtc = DateTime.UtcNow;
            // An active window must not be trimmed, so any pending idle-trim countdown is
            // cancelled.
            _backgroundIdleTrimTimer.Stop();
            SyncWindowPresenceState(false);
            // Passing false stops any taskbar flash left by a notification.
            DiscussNotificationService.FlashWindow(this, false);

            // Activation can arrive for a hidden window; the UI work below only runs when it is
            // visible.
            if (!IsVisible)
            {
                return;
            }

            // The trim flag is only cleared when not minimized, so a minimized activation leaves
            // it set and a later activation or show retries the rehydration.
            if (_didBackgroundIdleMemoryTrim && WindowState != WindowState.Minimized)
            {
                _didBackgroundIdleMemoryTrim = false;
                HydrateViewportThumbnailsOnScrollSettle();
                _session.HydrateVisibleDialogThumbnails();
            }

            TryPromptColdStartWindowsHello();
            if (!_appLockService.IsLocked)
            {
                _ = _session.EnsureForegroundUiHydratedAsync();
            }
            HandleWindowBecameActiveOrVisible();
            SyncReminderCheckTimerState();
            // Passes 60 to TriggerBackgroundTodoCloudSyncIfDue, which decides whether a to-do
            // cloud sync is due.
            TriggerBackgroundTodoCloudSyncIfDue(60);
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            // If focus leaves during a move or resize, the in-progress resize is ended here so the
            // flag does not stay set.
            if (_inWindowSizeMove)
            {
                _inWindowSizeMove = false;
                EndInteractiveResize();
            }
            RefreshWindowForegroundActiveFlag();
            HideComposerFormattingPopups();
            SyncWindowPresenceState(false);
        }

        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshWindowForegroundActiveFlag();
            // Hidden branch: presence is synced with true, and the reminder timer is resynced for
            // the hidden state.
            if (!IsVisible)
            {
                UpdateAutoTranslateIconPulse(false);
                SyncWindowPresenceState(true);
                SyncReminderCheckTimerState();
                // Stop then Start restarts the countdown from zero on each hide. It is skipped
                // when closing is allowed, matching CanRunBackgroundIdleMemoryTrim.
                if (!_allowClose)
                {
                    _backgroundIdleTrimTimer.Stop();
                    _backgroundIdleTrimTimer.Start();
                }
                return;
            }

            _backgroundIdleTrimTimer.Stop();
            // Same order as OnActivated: the idle lock is evaluated before the timestamp is
            // refreshed.
            EvaluateIdleAppLock();
            _lastUserInteractionUtc = DateTime.UtcNow;
            SyncWindowPresenceState(false);
            SyncReminderCheckTimerState();
            if (_didBackgroundIdleMemoryTrim && WindowState != WindowState.Minimized)
            {
                _didBackgroundIdleMemoryTrim = false;
                HydrateViewportThumbnailsOnScrollSettle();
                _session.HydrateVisibleDialogThumbnails();
            }
        }

        /// <summary>
        /// Allows a trim only when closing is not allowed, the window is backgrounded, no call is
        /// active or incoming, and the recorder is idle. A visible window on a locked workstation
        /// counts as backgrounded. A minimized window during an active call returns false.
        /// </summary>
        private bool CanRunBackgroundIdleMemoryTrim()
        {
            if (_allowClose)
            {
                return false;
            }

            bool isBackgrounded = !IsVisible || WindowState == WindowState.Minimized || _isWorkstationLocked;
            if (!isBackgrounded)
            {
                return false;
            }

            if (_session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall != null)
            {
                return false;
            }

            return _voiceRecorderService.State == VoiceRecordingState.Idle;
        }

        private void OnUserActivityInput(object sender, InputEventArgs e)
        {
            _lastUserInteractionUtc = DateTime.UtcNow;
            // Presence is resynced only when it is offline or the idle timer has stopped, so
            // ordinary input while tracking is running just updates the timestamp.
            if (_session.IsPresenceOffline || !_presenceIdleTimer.IsEnabled)
            {
                SyncWindowPresenceState(false);
            }

            // Only mouse button input, not keyboard or other input, is passed to sidebar
            // navigation.
            if (e is MouseButtonEventArgs mouseArgs)
            {
                TryHandleSidebarMouseNavigation(mouseArgs);
            }
        }
    }
}
