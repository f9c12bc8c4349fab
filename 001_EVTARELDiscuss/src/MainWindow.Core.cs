/*
 * MainWindow's core: the constructor that builds the window's services, loads the markup and the
 * theme, creates the timers and subscribes every window, session and service event the other
 * partials handle; the window's state fields that the partials share; and the constants they read.
 * App builds the window with the three tray delegates (hide-to-tray decision, restore, balloon
 * fallback for interactive notifications).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound in bytes for a PNG clipboard payload. 64 × 1024 × 1024 = 67,108,864 bytes (64
    /// MiB), and the L suffix makes the whole product a long.
    /// </summary>
    internal const long MaxPngClipboardBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Upper bound in bytes for a DIB clipboard stream. 256 × 1024 × 1024 = 268,435,456 bytes (256
    /// MiB), four times the PNG limit above and also computed as a long.
    /// </summary>
    internal const long MaxDibStreamBytes = 256L * 1024 * 1024;
    /// <summary>
    /// The button name and the context menu item name below are constants, so every partial that
    /// refers to these overlay elements uses the same string.
    /// </summary>
    internal const string OverlayAiPhotoScanButtonName = "BtnOverlayAiPhotoScan";
    internal const string OverlayAiPhotoScanMenuItemName = "CtxOverlayAiPhotoScan";
    /// <summary>
    /// Presence idle timeouts in seconds: 300 s is five minutes while the window has focus, and 60
    /// s is one minute while it does not. The focused window gets the longer allowance.
    /// </summary>
    internal const double FocusedPresenceIdleTimeoutSeconds = 300;
    internal const double UnfocusedPresenceIdleTimeoutSeconds = 60;

    /// <summary>The sidebar root list's scroll position, kept while the user is inside a project.</summary>
    private readonly record struct SidebarRootMemento(double ScrollOffset);

    // The voice-recording timers are the started pulse and heartbeat timers under the names
    // InitializeVoiceUi subscribes with.
    private DispatcherTimer _voiceRecordingPulseTimer => _voicePulseTimer;
    /// <summary>
    /// The duration timer and the pulse timer are the same DispatcherTimer with a 450 ms interval.
    /// A handler added under either name runs on the same Tick, and starting or stopping one starts
    /// or stops the other.
    /// </summary>
    private DispatcherTimer _voiceRecordingDurationTimer => _voicePulseTimer;
    /// <summary>
    /// This is the heartbeat timer created in the constructor with a 4-second interval. Its Tick
    /// handler is attached later, not in CreateTimer.
    /// </summary>
    private DispatcherTimer _voiceRecordingActivityNotifyTimer => _voiceActivityHeartbeatTimer;
    private int _interactiveResizeDepth;
    private System.Windows.Interop.HwndSource? _sizeMoveHookSource;

    private string? _activeCallBannerCleanSubtitle;
    private ChatInfoSharedTab _activeChatInfoTab = ChatInfoSharedTab.Media;
    private string? _activeChecklistTaskKey;
    private System.Windows.IDataObject? _activeDragDataObject;
    private Button? _activeFilterButton;
    private string? _activeGlobalSearchHitKey;
    private GlobalSearchTabKind _activeGlobalSearchTab = GlobalSearchTabKind.Chats;
    private SchedulerLiveTaskInfo? _activeLiveMspTask;
    private MediaOverlayWindow? _activeMediaOverlay;
    private StackPanel? _activeMoreReactionCategoriesPanel;
    private long _activePinnedBarMessageId;
    private string? _activePinnedBarThreadId;
    private ContextMenu? _activeReactionMenu;
    private HashSet<string>? _activeReactionMenuActiveEmojis;
    private DiscussMessageItem? _activeReactionMenuMsg;
    private DiscussMessageItem? _activeSubThreadRoot;
    private string? _activeTaskContextThreadId;
    private AiComposerAssistControl? _aiComposerAssistControl;
    private bool _allowClose;
    private AppLockEditorMode _appLockEditorMode;
    private bool _appLockHelloPromptInFlight;
    private AppLockOverlayControl? _appLockOverlayControl;
    private readonly AppLockService _appLockService;
    private readonly ObservableCollection<AppearancePresetOption> _appearancePresetOptions = new();
    private int _audioDeviceRefreshGen;
    private long _autoDownloadMaxBytesDraft;
    private Border? _autoStartMenuSwitchThumb;
    private Border? _autoStartMenuSwitchTrack;
    private bool _autoTranslateBarRefreshPending;
    private readonly DispatcherTimer _autoTranslateDebounceTimer;
    private readonly DispatcherTimer _backdropScrollSettleTimer;
    private readonly DispatcherTimer _backgroundIdleTrimTimer;
    private Button? _btnMenuScaleDown;
    private Button? _btnMenuScaleUp;
    private bool? _cachedAutoStartEnabled;
    private bool _cachedDragHasDialog;
    private DiscussDragPayloadState _cachedDragPayloadState;
    private bool _calendarPopupFromGlobalSearch;
    private bool _calendarPopupFromThreadSearch;
    private CallBannersControl? _callBannersControl;
    private bool _callModalMinimized;
    private CallModalOverlayControl? _callModalOverlayControl;
    private CancellationTokenSource? _catchUpPdfExportCts;
    private DiscussDialogItem? _catchUpTargetDialog;
    private TaskContextCardInfo? _catchUpTargetTaskContext;
    private ChatDragOverlayControl? _chatDragOverlayControl;
    private readonly RangeObservableCollection<SharedDrawingItem> _chatInfoDrawings = new();
    private readonly RangeObservableCollection<SharedFileItem> _chatInfoFiles = new();
    private readonly RangeObservableCollection<SharedLinkItem> _chatInfoLinks = new();
    private readonly RangeObservableCollection<DiscussTeamMember> _chatInfoMembers = new();
    private ChatInfoOverlayControl? _chatInfoOverlayControl;
    private DispatcherTimer? _chatInfoRefreshDebounceTimer;
    private string? _chatInfoServerCacheThreadId;
    private CancellationTokenSource? _chatInfoServerLoadCts;
    private readonly Dictionary<ChatInfoSharedTab, ChatInfoServerTabCache> _chatInfoServerTabs = new();
    /// <summary>
    /// One slot per ChatInfoSharedTab value. The array length is the number of values
    /// Enum.GetValues returns, and it is fixed when the field initializes, before the constructor
    /// body runs.
    /// </summary>
    private readonly int[] _chatInfoTabAppliedVersion = new int[Enum.GetValues<ChatInfoSharedTab>().Length];
    private int _chatInfoTabDataVersion;
    private CancellationTokenSource? _chatToastCts;
    private bool _checkedStartupInstallResult;
    private bool _checkedStartupPendingInvites;
    private CancellationTokenSource? _checklistBadgeCts;
    private InspectionChecklistOverlayControl? _checklistOverlayControl;
    private Viewbox? _chkHamburgerCompactRail;
    private Viewbox? _chkHamburgerSystem;
    private bool _clearForEveryoneChecked;
    private bool _clearSelectionOnForwardSuccess;
    private string? _commandPaletteAppliedCategory;
    private string? _commandPaletteAppliedQuery;
    private CancellationTokenSource? _commandPaletteCts;
    private CommandPaletteOverlayControl? _commandPaletteOverlayControl;
    private DiscussSession.CommandPaletteSnapshot? _commandPaletteSnapshot;
    private TelegramEmojiPicker? _composerEmojiPicker;
    private ConfirmationModalsOverlayControl? _confirmationModalsOverlayControl;
    private Storyboard? _connectionPulseStoryboard;
    private int _connectionStatusAnimDotStep;
    private DispatcherTimer? _connectionStatusAnimTimer;
    private DiscussDialogItem? _contextMenuDialogItem;
    private DiscussProjectItem? _contextMenuProjectItem;
    private CreateTodoOverlayControl? _createTodoOverlayControl;
    private CreateTopicOverlayControl? _createTopicOverlayControl;
    private MenuItem? _ctxHamburgerFocusOff;
    private MenuItem? _ctxHamburgerLockApp;
    /// <summary>
    /// Begins as a summary with a zero count, no value and false, until a thread's summary replaces
    /// it.
    /// </summary>
    private ThreadForeignLanguageSummary _currentThreadForeignSummary = new(0, null, false);
    private readonly ObservableCollection<CustomTintSwatchOption> _customTintSwatches = new();
    private DispatcherTimer? _deferredMsProjectWatchTimer;
    private bool _deferredWatchTickInFlight;
    private bool _deviceTerminationInFlight;
    private DispatcherTimer? _dialogsHoverRestoreTimer;
    private DispatcherTimer? _dialogsScrollHydrateTimer;
    private SmoothScrollController? _dialogsSmoothScroller;
    private bool _didBackgroundIdleMemoryTrim;
    private bool _downloadAskPathDraft;
    private string? _downloadFolderDraft;
    private DownloadSettingsOverlayControl? _downloadSettingsOverlayControl;
    private DispatcherTimer? _dragDialogHoverTimer;
    private DiscussMessageItem? _editingMessage;
    private double _expandedSidebarWidthBeforeCompact;
    private readonly List<Button> _extendedReactionButtons = new();
    private FieldProgressOverlayControl? _fieldProgressOverlayControl;
    private readonly DispatcherTimer _focusModeCountdownTimer;
    private bool _forceFormatBarVisible;
    private ForwardMessageOverlayControl? _forwardMessageOverlayControl;
    private bool _forwardOptionsPopupClosedHooked;
    private long _forwardOptionsPopupClosedTickMs;
    private ForwardOptionsPopupControl? _forwardOptionsPopupControl;
    private long? _globalSearchDateBeforeMs;
    private bool _globalSearchHasMore;
    private CancellationTokenSource? _globalSearchJumpCts;
    private int _globalSearchJumpSeq;
    private long? _globalSearchNextBeforeId;
    private long? _globalSearchNextBeforeMs;
    private string? _globalSearchProjectFilter;
    private string? _globalSearchSenderFilter;
    private SmoothScrollController? _globalSearchSmoothScroller;
    private int _globalSearchTotalEstimate;
    private GroupCallPickerOverlayControl? _groupCallPickerOverlayControl;
    private DispatcherTimer? _groupPickerSearchDebounceTimer;
    private bool _hamburgerMenuPopulated;
    private bool _hasDeferredUpdatePrompt;
    private bool _hasPendingSidebarTransition;
    private readonly Func<bool> _hideToTrayOnClose;
    private DiscussMessageItem? _highlightedJumpMessage;
    private DiscussDialogItem? _hoveredDragDialog;
    private DiscussMessageItem? _hoveredMessageItem;
    private bool _inWindowSizeMove;
    private IncomingCallPopupWindow? _incomingCallPopup;
    private Task? _initializeTask;
    private bool _isAppLockVerifying;
    private bool _isApplyingPendingSchedulerUpdate;
    private bool _isApplyingProgrammaticScroll;
    private bool _isAutoTranslateIconPulsing;
    private bool _isChatInfoMuteBusy;
    private bool _isChatInfoSplitterDragging;
    private bool _isCheckingDueReminders;
    private bool _isCheckingDueTodoReminders;
    private bool _isClearHistoryBusy;
    private bool _isComposerFullScreen;
    private bool _isConnectionStatusAnimating;
    private bool _isDeleteBusy;
    private bool _isDeleteChatBusy;
    private bool _isDeleteTodoBusy;
    private bool _isDockThumbDragging;
    private bool _isDraggingUiScaleSlider;
    private bool _isGlobalSearchOpen;
    private bool _isHoldVoiceRecording;
    private bool _isInteractiveResizeActive;
    private bool _isLoadingMoreGlobalSearch;
    private bool _isLoadingMoreThreadSearch;
    private bool _isLoadingOlderMessages;
    private bool _isManualSyncInProgress;
    private bool _isNavigatingFromTodayTasks;
    private bool _isNavigatingFromWeeklyProgress;
    private bool _isOpeningCallDeviceMenu;
    private bool _isPasswordVisible;
    private bool _isPendingClearCompletedTodos;
    private bool _isPinActionBusy;
    private bool _isPointerHoldingVoiceBtn;
    private bool _isPreparingPhotoScan;
    private bool _isQuickPeopleMode;
    private bool _isSavingPhotoMarkup;
    private bool _isSendFilesCardDropHighlighted;
    private bool _isSendingForwardDraft;
    private bool _isSendingStagedFiles;
    private bool _isSidebarSplitterDragging;
    private bool _isSigningIn;
    private bool _isSlashCmdBannerAnimating;
    private bool _isSlideCancelArmed;
    private bool _isStartingVoiceRecording;
    private bool _isSyncingDialogSelection;
    private bool _isSyncingFilterPillIndicator;
    private bool _isSyncingProgressOutbox;
    private bool _isSyncingTodoCloud;
    private bool? _isTaskContextCompactActions;
    private bool _isTaskPickerLoading;
    private bool _isTestingSpeakerSound;
    private bool _isTgSessionBusy;
    private bool _isWindowForegroundActive;
    private bool _isWorkstationLocked;
    private CancellationTokenSource? _jumpHighlightCts;
    private int _jumpScrollSettleDepth;
    private KeyboardShortcutsOverlayControl? _keyboardShortcutsOverlayControl;
    private string? _lastActiveCallModalId;
    private Button? _lastActiveFilterPillButton;
    private double _lastAnimatedSlashCmdTrackWidth;
    private long _lastAutoTranslateScheduleTick;
    private int _lastAutocompleteCaret;
    private long _lastAutocompleteDocVersion;
    private long _lastDialogsHoverSuspendTick;
    private double _lastFilterPillW;
    private bool _lastFilterPillWasSlide;
    private double _lastFilterPillX;
    private string? _lastFollowedWorkspaceProjectFile;
    private long _lastHandledSuiteAuthGen;
    /// <summary>
    /// A five-part key (four strings and two flags in the order string, string, bool, bool,
    /// string). It stays null until the first header status is recorded, so the first comparison
    /// against it can never match.
    /// </summary>
    private (string, string, bool, bool, string)? _lastHeaderStatusKey;
    private string? _lastIncomingCallModalId;
    private long _lastLinkPreviewScheduleTick;
    private string? _lastMicMeterColorKey;
    private int _lastMicMeterPct;
    private string? _lastRevealedSlashCmdKey;
    private DesktopUpdateStatusEventArgs? _lastUpdateStatusEvent;
    /// <summary>
    /// Starts at the moment the window object is created, in UTC. Any elapsed-time check made
    /// before the first user input measures from construction.
    /// </summary>
    private DateTime _lastUserInteractionUtc = DateTime.UtcNow;
    private double _lastVoicePlayerDockHeight;
    private readonly DispatcherTimer _linkPreviewDebounceTimer;
    private LinkToDrawingOverlayControl? _linkToDrawingOverlayControl;
    private LoginOverlayControl? _loginOverlayControl;
    private long _maxMediaCacheBytesDraft;
    private SmoothScrollController? _membersSmoothScroller;
    private VirtualizingStackPanel? _messagesItemsPanel;
    private ScrollContentPresenter? _messagesScrollContentPresenter;
    private ScrollViewer? _messagesScrollViewer;
    private bool _moreReactionCategoriesBuilt;
    private bool _moreReactionHighlightsDirty;
    private DiscussDialogItem? _mouseDownDialogItem;
    private GlobalSearchResultItem? _mouseDownGlobalSearchItem;
    private Point _mouseDownGlobalSearchPoint;
    private DiscussProjectItem? _mouseDownProjectItem;
    private DispatcherTimer? _msProjectModalWatchTimer;
    private Border? _nightMenuSwitchThumb;
    private Border? _nightMenuSwitchTrack;
    private readonly DiscussNotificationService _notifications;
    private CancellationTokenSource? _oauthCts;
    private readonly Action<string, string, Action> _onInteractiveNotificationToast;
    private System.Windows.Shapes.Path? _pathHamburgerFocusIcon;
    private System.Windows.Shapes.Path? _pathHamburgerNightIcon;
    private bool _pendingAutoTranslateSchedule;
    private DesktopUpdateManifest? _pendingBlockedUpdateManifest;
    private bool _pendingCancelVoiceAfterStart;
    private List<SharedDrawingItem>? _pendingChatInfoDrawings;
    private List<DiscussTeamMember>? _pendingChatInfoMembers;
    private IReadOnlyList<DiscussMessageItem>? _pendingChatInfoMergedMessages;
    private ChatInfoSharedSnapshot? _pendingChatInfoSnapshot;
    private int _pendingClearCompletedCount;
    private DiscussDialogItem? _pendingClearDialog;
    private bool _pendingColdStartWindowsHello;
    private DiscussDialogItem? _pendingDeleteChatDialog;
    /// <summary>
    /// Starts as an empty list rather than null, so code that reads it before any delete is staged
    /// sees zero messages.
    /// </summary>
    private List<DiscussMessageItem> _pendingDeleteMessages = new();
    private DiscussTodoItem? _pendingDeleteTodoItem;
    private Action? _pendingGenericConfirmAction;
    private string? _pendingGroupExistingCallId;
    private DiscussMessageItem? _pendingPinLimitCandidate;
    private bool _pendingRestoreRootScrollOffset;
    private DiscussMessageItem? _pendingRevisionMessage;
    private bool _pendingRiskyOpenIsExternal;
    private string? _pendingRiskyOpenPath;
    private string? _pendingRiskyOpenSourceUrl;
    private bool _pendingSendVoiceAfterStart;
    private RenderTargetBitmap? _pendingSidebarTransitionBitmap;
    private double _pendingSidebarTransitionHeight;
    private double _pendingSidebarTransitionWidth;
    private int _photoMarkupLoadGen;
    private PhotoMarkupOverlayControl? _photoMarkupOverlayControl;
    private PinPhotoToDrawingOverlayControl? _pinPhotoToDrawingOverlayControl;
    private DiscussMessageItem? _pinnedBarTrackedMessage;
    private bool _prefAutoStartDraft;
    private string? _prefCustomHexDraft;
    private bool _prefCustomHexInputDirty;
    /// <summary>
    /// Case-insensitive set, so "EN" and "en" count as one entry and adding both keeps only one.
    /// </summary>
    private HashSet<string> _prefDoNotTranslateLangsDraft = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<TranslateLangPillOption> _prefDoNotTranslateOptions = new();
    private DiscussBackgroundPreset _prefPresetDraft;
    private DiscussSendShortcutMode _prefSendShortcutMode;
    private bool _prefShowChatWallpaperDraft;
    private bool _prefSubtleSoundscapeDraft;
    private DiscussThemeMode _prefThemeModeDraft;
    private bool _prefTranslateEnabledDraft;
    private string? _prefTranslateTargetLangDraft;
    private readonly ObservableCollection<TranslateLangPillOption> _prefTranslateTargetOptions = new();
    /// <summary>
    /// The UI scale draft starts at 100 percent, meaning no scaling, until preferences load a
    /// stored value.
    /// </summary>
    private int _prefUiScalePercentDraft = 100;
    private bool _prefUseWindowsNotificationsDraft;
    private DiscussWallpaperStyle _prefWallpaperStyleDraft;
    private int _preferencesOpenVersion;
    private bool _preferencesOptionCollectionsInitialized;
    /// <summary>
    /// A default of 360 only. The constructor overwrites it with the saved width from
    /// DiscussAuthService.LoadChatInfoWidth before the window is shown.
    /// </summary>
    private double _preferredChatInfoWidth = 360;
    private readonly DispatcherTimer _presenceIdleTimer;
    private Point _pressedSelectionDownPoint;
    private FrameworkElement? _pressedSelectionRowHost;
    private bool _pressedSelectionTargetIsGroupItem;
    private DiscussMessageItem? _pressedSelectionTargetMsg;
    private int _previousPinnedBarCount;
    private DiscussMessageItem? _receivedPhotoMarkupSourceMsg;
    private RemindersDrawerControl? _remindersDrawerControl;
    private DiscussMessageItem? _replyToMessage;
    private readonly Action _restoreMainWindow;
    private RevokeDrawingOverlayControl? _revokeDrawingOverlayControl;
    private RfiPollComposerOverlayControl? _rfiPollOverlayControl;
    private DiscussDialogItem? _rfiPollTargetDialog;
    private string? _rfiPollTargetThreadId;
    private SidebarRootMemento _savedRootMemento;
    private DateTime? _selectedGlobalSearchDate;
    private DateTime? _selectedThreadSearchDate;
    private CancellationTokenSource? _sendFilesHydrateCts;
    private SendFilesOverlayControl? _sendFilesOverlayControl;
    private DiscussMessageItem? _sendFilesReplyToMessage;
    private SendFilesBoxState? _sendFilesState;
    private DispatcherTimer? _slashCmdElapsedTimer;
    private readonly SlashCommandRunTracker _slashCommandRuns = new();
    private DateTime? _stickyDateCurrentLocalDate;
    private readonly DispatcherTimer _stickyDateHideTimer;
    private SubThreadDrawerControl? _subThreadDrawerControl;
    private CancellationTokenSource? _subThreadLoadCts;
    private IDisposable? _suiteAuthWatcher;
    private bool _suppressAudioDeviceComboEvents;
    private long _suppressAutoLoadOlderUntilTick;
    private bool _suppressComposerDraftTyping;
    private bool _suppressCustomHexTextChanged;
    private bool _suppressGlobalSearchSelectionJump;
    private bool _suppressGroupPickerSearchTextChanged;
    private bool _suppressNextGlobalSearchSelectionFromMouse;
    private bool _suppressNextLostVoiceCapture;
    private bool _suppressProjectSelectionEvent;
    private bool _suppressTaskPickerSearchTextChanged;
    private bool _suppressThreadSearchMemberSelection;
    private bool _taskAutocompleteDebounceBypassOnce;
    private DispatcherTimer? _taskAutocompleteDebounceTimer;
    private CancellationTokenSource? _taskContextCts;
    private string? _taskPickerError;
    private ScheduleTaskFilterKind _taskPickerFilter;
    private CancellationTokenSource? _taskPickerFilterCts;
    private CancellationTokenSource? _taskPickerLoadCts;
    private TaskPickerOverlayControl? _taskPickerOverlayControl;
    private DispatcherTimer? _taskPickerSearchDebounceTimer;
    private TelegramCalendarControl? _telegramCalendarControl;
    private CancellationTokenSource? _telegramSessionFetchCts;
    private TelegramSessionOverlayControl? _telegramSessionOverlayControl;
    private TelegramSessionStatusInfo? _tgSessionStatus;
    private ThreadCatchUpOverlayControl? _threadCatchUpOverlayControl;
    private CancellationTokenSource? _threadSearchCts;
    private long? _threadSearchDateBeforeMs;
    private ThreadMessageFilterKind _threadSearchFilter;
    private bool _threadSearchHasMore;
    private long? _threadSearchNextBeforeId;
    private long? _threadSearchNextBeforeMs;
    private string? _threadSearchSenderFilter;
    private int _threadSearchTotalEstimate;
    private ThreadShimmerControl? _threadShimmerControl;
    private DailyWorkPlanSnapshot? _todayDailyPlan;
    private DailyPlanReportPhase _todayPlanPhase;
    /// <summary>
    /// Starts as an empty array rather than null, so enumerating today's tasks before the first
    /// load yields nothing instead of throwing.
    /// </summary>
    private IReadOnlyList<ScheduleTaskOption> _todayRawTasks = Array.Empty<ScheduleTaskOption>();
    /// <summary>
    /// The local date at construction time. It does not advance on its own at midnight, so a window
    /// left open keeps the earlier date until code assigns a new one.
    /// </summary>
    private DateTime _todaySelectedDate = DateTime.Today;
    private string? _todaySelectedProjectFile;
    /// <summary>
    /// Keys are task ids compared case-insensitively, so "T1" and "t1" find the same submission.
    /// </summary>
    private Dictionary<string, ScheduleProgressSubmissionSnapshot> _todaySubmissionsByTaskId = new(StringComparer.OrdinalIgnoreCase);
    private TodayTasksDrawerControl? _todayTasksDrawerControl;
    private CancellationTokenSource? _todayTasksLoadCts;
    private bool _todayUserPickedPhase;
    private bool _todayUserPinnedProject;
    private TodoWorkspaceOverlayControl? _todoWorkspaceOverlayControl;
    private TranslateUpgradeOverlayControl? _translateUpgradeOverlayControl;
    private TextBlock? _txtHamburgerFocusStatus;
    private TextBlock? _txtMenuScaleLabel;
    private readonly DiscussDesktopUpdateService _updateService;
    private bool _updateServiceStarted;
    private bool _userPinnedCompactRail;
    private VideoRecorderOverlayControl? _videoRecorderOverlayControl;
    private readonly DispatcherTimer _voiceActivityHeartbeatTimer;
    private readonly DispatcherTimer _voiceHoldThresholdTimer;
    private VoicePlayerDockContentControl? _voicePlayerDockContentControl;
    private readonly DiscussVoicePlayerService _voicePlayerService;
    private DateTime _voicePressDownUtc;
    private Point _voicePressOrigin;
    private readonly DispatcherTimer _voicePulseTimer;
    private bool _voiceRecPulseHigh;
    private readonly DiscussVoiceRecorderService _voiceRecorderService;
    private DiscussDialogItem? _voiceRecordingDialog;
    private bool _weeklyProgressAutoExpandSCurveOnLoad;
    private WeeklyProgressDrawerControl? _weeklyProgressDrawerControl;
    private CancellationTokenSource? _weeklyProgressLoadCts;
    private Border? _weeklyProgressMenuSwitchThumb;
    private Border? _weeklyProgressMenuSwitchTrack;
    private WeeklyProgressViewMode _weeklyProgressPreferredMode;
    private int _weeklyProgressPreferredOutlineLevel;
    private WeeklyProgressSCurveOverlayControl? _weeklyProgressSCurveOverlayControl;
    private string? _weeklyProgressSelectedAsOfDate;
    private int? _weeklyProgressSelectedRevId;
    private WeeklyProgressSnapshot? _weeklyProgressSnapshot;
    private DiscussDialogItem? _weeklyProgressTargetDialog;
    private WhoReactedOverlayControl? _whoReactedOverlayControl;
    private bool? _windowsHelloAvailableCache;
    private bool _workspaceSwitchInFlight;

    /// <summary>
    /// The order of steps matters here. Services exist before the markup loads, theme resources
    /// load before InitializeComponent, and timers exist before InitializeVoiceUi subscribes to
    /// them. Event subscriptions come after every field they touch is assigned, and the app-lock
    /// check runs last, once everything else is wired.
    /// </summary>
    public MainWindow(Func<bool> hideToTrayOnClose, Action restoreMainWindow, Action<string, string, Action> onInteractiveNotificationToast)
    {
        // The three tray delegates come from the caller and are only ever assigned here, since the
        // fields are readonly. The restore delegate is reused later as the click action for
        // fallback toasts.
        _hideToTrayOnClose = hideToTrayOnClose;
        _restoreMainWindow = restoreMainWindow;
        _onInteractiveNotificationToast = onInteractiveNotificationToast;

        // The voice player and voice recorder services receive this window's Dispatcher. The
        // session, lock, notification and update services take no arguments.
        _session = new DiscussSession();
        _appLockService = new AppLockService();
        _voicePlayerService = new DiscussVoicePlayerService(Dispatcher);
        _voiceRecorderService = new DiscussVoiceRecorderService(Dispatcher);
        _notifications = new DiscussNotificationService();
        _updateService = new DiscussDesktopUpdateService();

        // Theme resources are ensured before InitializeComponent, so they already exist when the
        // markup is parsed. The window registers with ThemeManager only after its visual tree
        // exists.
        ThemeManager.EnsureResourcesLoaded();
        InitializeComponent();
        ThemeManager.RegisterWindow(this);

        // Making the session the DataContext lets bindings in the markup resolve against it.
        DataContext = _session;
        // The session asks the window three questions through these delegates: may the opened
        // thread be auto-marked read, may it be marked read while scrolling, and should an
        // incoming notification be suppressed because that thread is in view.
        _session.ShouldAutoMarkThreadRead = IsInboxForegroundForReadReceipts;
        _session.CanMarkOpenedThreadRead = IsMessageStreamScrollActive;
        _session.ShouldSuppressIncomingNotification = IsForegroundViewingThread;
        _voicePlayerService.TrackPlaybackStarted += VoiceListenUi_VoiceMessageTransportListened;
        // The voice player dock binds to the player service rather than to the session DataContext
        // set above.
        PnlVoicePlayerDock.DataContext = _voicePlayerService;
        // The four lists are bound to collections owned by other partials. Those collections must
        // already be initialized by their field initializers, because this runs in the
        // constructor.
        LstGlobalSearchResults.ItemsSource = _globalSearchResults;
        LstComposerAutocomplete.ItemsSource = _composerAutocompleteItems;
        LstGlobalRecentSearches.ItemsSource = _globalRecentSearches;
        LstGlobalRecentChats.ItemsSource = _globalRecentChats;

        // Debounce timers of 180, 160 and 140 ms. CreateTimer does not start them, so nothing
        // ticks until another part of the window calls Start.
        _autoTranslateDebounceTimer = CreateTimer(TimeSpan.FromMilliseconds(180), AutoTranslateDebounceTimer_Tick);
        _linkPreviewDebounceTimer = CreateTimer(TimeSpan.FromMilliseconds(160), LinkPreviewDebounceTimer_Tick);
        _backdropScrollSettleTimer = CreateTimer(TimeSpan.FromMilliseconds(140), BackdropScrollSettleTimer_Tick);
        // Runs every two minutes once started, firing the background idle trim handler.
        _backgroundIdleTrimTimer = CreateTimer(TimeSpan.FromMinutes(2), BackgroundIdleTrimTimer_Tick);
        // Every 15 seconds once started, the idle app-lock check runs first and presence sync
        // (with false) second. A 60-second idle timeout can therefore be acted on up to one
        // interval late.
        _presenceIdleTimer = CreateTimer(TimeSpan.FromSeconds(15), (_, _) =>
        {
            EvaluateIdleAppLock();
            SyncWindowPresenceState(false);
        });
        // 1.2 s after the timer starts, the sticky date pill is hidden.
        _stickyDateHideTimer = CreateTimer(TimeSpan.FromMilliseconds(1200), (_, _) => HideStickyDatePill());
        // Every 15 seconds, the focus-mode UI is refreshed so its countdown stays roughly current.
        _focusModeCountdownTimer = CreateTimer(TimeSpan.FromSeconds(15), (_, _) => SyncFocusModeUi());
        // These three timers are created with no Tick handler: a 450 ms pulse, a 4 s heartbeat and
        // a 300 ms hold threshold. Their handlers are attached afterwards, which is why
        // InitializeVoiceUi must come after this block.
        _voicePulseTimer = CreateTimer(TimeSpan.FromMilliseconds(450), null);
        _voiceActivityHeartbeatTimer = CreateTimer(TimeSpan.FromSeconds(4), null);
        _voiceHoldThresholdTimer = CreateTimer(TimeSpan.FromMilliseconds(300), null);

        // If InitializeVoiceUi ran before the timers were created, it would find the readonly
        // timer fields still null.
        InitializeVoiceUi();
        InitializeWorkflowBridge();

        // The saved layout, focus mode, notification, send-key and soundscape preferences come
        // back at start (the preferences write them).
        _preferredChatInfoWidth = DiscussAuthService.LoadChatInfoWidth();
        ApplySidebarWidth(DiscussAuthService.LoadSidebarWidth(), false);
        _userPinnedCompactRail = DiscussAuthService.LoadCompactSidebarRail();
        // The compact rail is applied only when the user pinned it. Otherwise the width applied
        // just above stands.
        if (_userPinnedCompactRail) ApplyCompactSidebarRailState(true);
        // The focus-mode end time is loaded first, so that SyncFocusModeUi reads the restored
        // value.
        _notifications.FocusModeUntilUtcMs = DiscussAuthService.LoadFocusModeUntilUtcMs();
        SyncFocusModeUi();
        _notifications.UseWindowsNotifications = DiscussAuthService.LoadUseWindowsNotifications();
        _prefSendShortcutMode = DiscussAuthService.LoadSendShortcutMode();
        // Runs after the stored send shortcut mode is loaded, so the UI reflects it rather than
        // the default.
        ApplySendShortcutPreferenceToUi();
        _soundscape.IsEnabled = DiscussAuthService.LoadSubtleSoundscapeEnabled();

        // Deactivated has two handlers, which run in the order they are subscribed here.
        Activated += MainWindow_Activated;
        Deactivated += MainWindow_Deactivated;
        Deactivated += OnFormDeactivated;
        Closed += OnFormClosed;
        IsVisibleChanged += MainWindow_IsVisibleChanged;
        SizeChanged += MainWindow_SizeChanged;
        StateChanged += WindowRoot_StateChanged;
        // Preview events tunnel from the window down, so every mouse press and key press reaches
        // OnUserActivityInput before any child control handles it.
        PreviewMouseDown += OnUserActivityInput;
        PreviewKeyDown += OnUserActivityInput;
        // Smooth scrollers are set up on Loaded rather than in the constructor, so the visual tree
        // is fully built when they look for their scroll hosts.
        Loaded += (_, _) => InitializeMainSmoothScrollers();
        // SystemEvents.SessionSwitch is a static event, so it holds a reference to this window for
        // as long as the subscription lasts. The ThemeManager, DiscussNotificationService and
        // SlashTemplateService events are raised through the type name and are subscribed the same
        // way.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSystemSessionSwitch;
        ThemeManager.ThemeChanged += OnAppThemeChanged;
        ThemeManager.ScaleChanged += OnAppScaleChanged;
        DiscussNotificationService.AutoStartChanged += OnAutoStartChanged;
        SlashTemplateService.CannedRepliesChanged += OnCannedRepliesChanged;

        _session.StatusChanged += OnSessionStatusChanged;
        _session.OlderMessagesAvailabilityChanged += OnSessionHasMoreOlderMessagesChanged;
        _session.HistoricalSliceDetachedChanged += OnSessionHistoricalSliceDetachedChanged;
        _session.ScrollToBottomRequested += OnSessionRequestScroll;
        _session.AuthenticationRequired += OnSessionRequiresReAuthentication;
        _session.SoftReauthStateChanged += OnSessionSoftReauthChanged;
        _session.ForwardDraftChanged += OnForwardDraftStateChanged;
        // MessageSelectionChanged has two handlers. UnreadMentionsChanged reuses
        // OnMessageSelectionChanged, so a change in unread mentions refreshes whatever that
        // handler updates.
        _session.MessageSelectionChanged += OnMessageSelectionChanged;
        _session.MessageSelectionChanged += OnMessageSelectionUiChanged;
        _session.UnreadMentionsChanged += OnMessageSelectionChanged;
        _session.PinnedMessageChanged += OnPinnedMessagesChanged;
        _session.ActiveGroupCallChanged += OnSessionActiveGroupCallChanged;
        _session.DailyPlanSynced += SessionOnDailyPlanSynced;
        _session.ThreadMuteStateChanged += SessionOnSelectedThreadMuteChanged;
        _session.ActiveDialogChanged += SessionOnThreadSelectionChanged;
        // Two different session events, a filtered-dialogs update and a projects sync, both lead
        // to the same root-dialogs handler.
        _session.FilteredDialogsUpdated += SessionOnRootDialogsChanged;
        _session.ProjectsSynced += SessionOnRootDialogsChanged;
        _session.HeaderStatusChanged += SessionOnMessagePresenceChanged;
        _session.InboxBadgeTotalsChanged += SessionOnInboxBadgeTotalsChanged;
        _session.RedmineContextChanged += SessionOnRedmineContextChanged;
        _session.FloatingScrollBadgeRefreshRequested += OnSessionDialogUnreadChanged;
        _session.ActiveThreadMessagesDeleted += OnSessionMessagesRemovedFromStore;
        _session.RemoteThreadReadDismissedDivider += OnSessionUnreadCountsCleared;
        _session.IncomingNotificationRequested += OnSessionIncomingNotification;
        _session.PlanTierUpdated += OnSessionPlanTierUpdated;
        _session.AutoTranslateStateChanged += OnSessionAutoTranslateStateChanged;
        _session.RemoteDraftSynced += OnSessionRemoteDraftSynced;
        _session.ScheduleTasksRefreshed += OnSessionScheduleTasksRefreshed;
        _session.Calls.IncomingCallChanged += OnSessionIncomingCallChanged;
        _session.Calls.ActiveCallServiceChanged += OnSessionActiveCallServiceChanged;
        _session.Calls.ActiveCallDurationTick += OnSessionActiveCallDurationTick;
        // These are collection-level subscriptions on session collections. They see adds, removes
        // and resets of messages and members, but not changes inside an item.
        _session.ActiveMessages.CollectionChanged += ActiveMessages_CollectionChanged;
        _session.ProjectMembers.CollectionChanged += Members_CollectionChanged;
        _voicePlayerService.PropertyChanged += VoicePlayerService_PropertyChanged;
        // The update service only reports state and prompt readiness through these events.
        // _updateServiceStarted stays false here, because nothing in the constructor starts the
        // service.
        _updateService.StateChanged += UpdateServiceOnStateChanged;
        _updateService.UpdateReadyForPrompt += OnDesktopUpdateReadyForPrompt;
        _notifications.Activated += OnNotificationActivated;

        // The suite auth watcher starts before the cold-start app-lock check, which is the final
        // step of construction.
        StartSuiteAuthWatcher();
        HandleColdStartAppLock();
    }

    /// <summary>
    /// A click on a Windows notification, one of its buttons or its reply box: mark-read and
    /// quick-reply act in the background; snooze and complete act on the reminder or to-do it
    /// names; anything else brings the window forward at the call, to-do or thread it points at.
    /// </summary>
    private void OnNotificationActivated(object? sender, ToastActivationTarget target)
    {
        // The work is queued on the window's dispatcher, so it runs on the UI thread whichever
        // thread raised the event. The returned operation is discarded with _, so this handler
        // returns at once. RunUiAsync receives the method name along with the async body.
        _ = Dispatcher.InvokeAsync(() => RunUiAsync(async () =>
        {
            // A null reminder id becomes an empty string, so the StartsWith check below cannot
            // throw and yields no to-do key.
            var reminderId = target.ReminderId ?? string.Empty;
            var todoKey = reminderId.StartsWith("todo:", StringComparison.OrdinalIgnoreCase) ? reminderId.Substring(5) : null;
            // Lowercasing with the invariant culture lets "Mark-Read" and "mark-read" take the
            // same branch. Unknown actions leave the switch and fall through to the
            // restore-and-navigate path below.
            switch (target.Action.ToLowerInvariant())
            {
                // Mark-read and quick-reply return without restoring the window, so they act while
                // it stays hidden or in the background.
                case "mark-read":
                    HandleMarkReadFromNotification(target);
                    return;
                case "quick-reply":
                    // When the reply is not sent, the interactive toast delegate shows a fallback
                    // message whose click action restores the main window.
                    if (!await HandleQuickReplyFromNotificationAsync(target, target.QuickReplyText))
                        _onInteractiveNotificationToast("EVTAREL Discuss", "The reply could not be sent.", _restoreMainWindow);
                    return;
                case "snooze":
                    if (todoKey != null)
                        await HandleTodoSnoozeFromNotificationAsync(todoKey, target.AccountUsername);
                    else
                        await HandleReminderSnoozeFromNotificationAsync(reminderId, target.AccountUsername);
                    return;
                case "complete":
                    if (todoKey != null)
                        await HandleTodoCompleteFromNotificationAsync(todoKey, target.AccountUsername);
                    else
                        await HandleReminderCompleteFromNotificationAsync(reminderId, target.AccountUsername);
                    return;
                case "todo":
                    await OpenTodoWorkspaceFromNotificationAsync(todoKey, target.AccountUsername);
                    return;
            }

            // Every other action, including an empty one, restores the window before any
            // navigation, so the target opens in a visible window.
            _restoreMainWindow();
            // A call id takes priority. When one is present, the thread and task ids are ignored
            // and only the pending incoming call is focused.
            if (!string.IsNullOrWhiteSpace(target.CallId))
            {
                FocusIncomingCallIfPending(target.CallId, target.AccountUsername);
                return;
            }

            // Either a thread id or a task id is enough to navigate. The launch target carries the
            // project file, task id, thread id and account, with the two middle fields left empty.
            // When neither id is present, the only effect is the restore above.
            if (!string.IsNullOrWhiteSpace(target.ThreadId) || !string.IsNullOrWhiteSpace(target.TaskId))
            {
                await HandleExternalTaskTargetAsync(
                    new LaunchTarget(target.ProjectFile, target.TaskId, string.Empty, string.Empty, ShouldActivate: true,
                        AccountUsername: target.AccountUsername, ThreadId: target.ThreadId),
                    bringToFront: true);
            }
        }, nameof(OnNotificationActivated)));
    }

    /// <summary>
    /// Builds a timer bound to this window's dispatcher without starting it. A null handler leaves
    /// Tick unsubscribed, for callers that attach handlers later.
    /// </summary>
    private DispatcherTimer CreateTimer(TimeSpan interval, EventHandler? tick)
    {
        // Background priority is below Input and Render, so each tick runs only after pending
        // input and rendering work on the dispatcher. A tick can therefore arrive somewhat later
        // than its interval under load.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = interval };
        if (tick != null)
            timer.Tick += tick;
        return timer;
    }
}
