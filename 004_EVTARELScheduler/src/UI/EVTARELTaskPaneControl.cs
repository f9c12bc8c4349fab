/*
 * Keeps the header, footer and cloud card in step with the add-in's real-time sync connection and
 * the signed-in user. The constructor builds the controls first and then attaches handlers to the
 * add-in's WebSocketSync events. State changes recolor the footer and the avatar status dot.
 * Incoming messages are sorted by type into footer text, a color, an optional cloud card refresh
 * and, for the recognised types, a tray notification; call events are handed to HandleCallEvent.
 * Work raised from another thread is marshalled onto the control's thread with Invoke. UpdateUserAvatarBadge picks a display name
 * from the suite session or the license, then sizes and right-aligns the badge, and
 * HandleDpiChanged reruns it after a scale change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using SysTY = System.Threading.Tasks;
using SysW = System.Windows;


namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        private CopyIconButton btnCopyOverallProgress;
        // Cloud Publish Card Controls
        private Panel pnlCloudCard;
        private Label lblCloudCardTitle;
        private Panel pnlCloudStatusBadge;
        private Label lblCloudStatusBadge;
        private Label lblCloudRevisionInfo;
        private string _currentSelectedProjectFolder;
        private string _lastActiveProjectFile;
        private PillButton btnCloudPullUpdates;
        private PillButton btnCloudPublish;

        // Header Controls
        private Panel pnlUserAvatarBadge;
        private Panel pnlAvatarCircle;
        private Label lblAvatarStatusDot;
        private Label lblAvatarUsername;

        // Layout Containers & Controls
        private Panel pnlHeader = default!;
        private Label lblAppKicker = default!;
        private Label lblProjectName = default!;
        private Panel pnlStatusDateBadge = default!;
        private Label lblStatusDate = default!;
        private Panel pnlExtractionProgress = default!;
        private PillButton btnProjectSelector = default!;
        private Panel pnlContent = default!;
        private Panel pnlHealthCard = default!;
        private Label lblHealthCardTitle = default!;
        private Panel pnlGradeBadge = default!;
        private Label lblGradeLetter = default!;
        private Label lblHealthScore = default!;
        private Label lblHealthSummary = default!;
        private Panel pnlChipLogic = default!;
        private Label lblChipLogic = default!;
        private Panel pnlChipFloat = default!;
        private Label lblChipFloat = default!;
        private Panel pnlChipLags = default!;
        private Label lblChipLags = default!;
        private PillButton btnOpenHealthAudit = default!;
        private Panel pnlProgressCard = default!;
        private Label lblProgressCardTitle = default!;
        private Label lblPlannedHeader = default!;
        private Label lblActualHeader = default!;
        private Panel pnlVarianceBadge = default!;
        private Label lblVarianceBadge = default!;
        private Panel pnlProgressBarContainer = default!;
        private PillButton btnOpenSCurve = default!;
        private Panel pnlWorkPackagesCard = default!;
        private Label lblWorkPackagesCardTitle = default!;
        private Panel pnlWorkPackageModeToggle = default!;
        private PillButton btnWorkPackageModeTrades = default!;
        private PillButton btnWorkPackageModeOutline = default!;
        private Panel pnlOutlineLevelBar = default!;
        private Label lblOutlineLevelCaption = default!;
        private FlowLayoutPanel flpOutlineLevelPills = default!;
        private Label lblOutlineScopeCount = default!;
        private Panel pnlPackagesContainer = default!;
        private List<WorkPackageScope>? _currentPackages;
        private WorkPackageViewMode _workPackageViewMode = WorkPackageViewMode.Trades;
        private List<OutlineLevelSummary> _availableOutlineLevels = new List<OutlineLevelSummary>();
        private int _selectedOutlineLevel;

        // Cache for work-package progress, plus the primitives that let a
        // package switch cancel the fetch started by the previous one.
        private readonly Dictionary<string, List<WorkPackageScope>> _packageProgressCache =
            new Dictionary<string, List<WorkPackageScope>>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource? _packageSwitchCts;
        private long _packageSwitchGenId;

        private Panel pnlViewsCard = default!;
        private Label lblViewsCardTitle = default!;
        private PillButton btnApplyProgressView = default!;
        private PillButton btnApplyQualityView = default!;
        private Panel pnlFooter = default!;
        private PillButton btnRefresh = default!;
        private Label lblFooterStatus = default!;
        private Panel pnlDrawingsCard = default!;
        private Label lblDrawingsCardTitle = default!;
        private Panel pnlStorageGaugeBar = default!;
        private Label lblStorageGaugeText = default!;
        private Panel pnlDrawingsList = default!;
        private PillButton btnUploadDrawing = default!;
        private PillButton btnOpenDrawingsWeb = default!;
        private Label lblDrawingsEmpty = default!;
        private int? _resolvedProjectId;
        private string? _resolvedProjectFileKey;
        private string? _selectedProjectFile;
        private string? _selectedTaskWbs;
        private Label lblTaskBoqPill = default!;
        private Color _varianceBadgeBorderColor = Color.FromArgb(167, 243, 208);

        // Discussion & Call Card Controls
        private Panel pnlDiscussionCard = default!;
        private Label lblDiscussionCardTitle = default!;
        private PillButton btnVoiceCall = default!;
        private PillButton btnVideoCall = default!;
        private Label lblDiscussionTaskInfo = default!;
        private PillButton btnOpenDiscussApp = default!;
        private PillButton btnAskSiteUpdate = default!;
        private PillButton btnToggleSyncFollow = default!;
        private Label lblDiscussionUnreadBadge = default!;
        private Label lblDiscussionLaunchHint = default!;
        private string? _activeDiscussionTaskId;
        private string? _activeDiscussionTaskName;
        private string? _activeDiscussionTaskWbs;
        private string? _activeDiscussionProjectFile;

        // 1-Click Update Banner Controls
        private Panel pnlUpdateReadyBanner = default!;
        private Label lblUpdateBannerText = default!;
        private PillButton btnRestartToUpdate = default!;
        private PillButton btnCheckUpdate = default!;
        private bool _pendingTaskPaneUpdateCheck = false;
        private Panel pnlIncomingCallBanner = default!;
        private Label lblIncomingCallIcon = default!;
        private Label lblIncomingCallTitle = default!;
        private Label lblIncomingCallSubtitle = default!;
        private PillButton btnIncomingAnswer = default!;
        private PillButton btnIncomingDecline = default!;
        private CallEventArgs? _currentIncomingCall;

        private ProjectSnapshot? _currentSnapshot;
        private ScheduleHealthReport? _currentReport;
        private SCurveResult? _currentSCurve;

        // Overall progress and status date members of the dashboard
        private double _plannedPercent = 0.0;
        private double _actualPercent = 0.0;
        private double? _aheadDelayDays = null;
        private bool _hasOverallProgressData = false;
        private ToolTip? _dashboardToolTip;

        // Cached snapshot to avoid redundant COM read/parse on rapid sidebar toggling.
        private ProjectSnapshot? _cachedSnapshot;
        private string? _cachedProjectKey;
        private bool _isCacheDirty = true;

        // Refresh lifecycle management
        private long _refreshGenerationId = 0;
        private CancellationTokenSource? _refreshCts;
        private ProjectSnapshot? _healthReportSnapshot;
        private ProjectSnapshot? _sCurveSnapshot;
        private string? _dashboardProjectKey;
        private string? _inFlightProjectKey;
        private SysTY.Task<ProjectSnapshot?>? _inFlightSnapshotTask;
        private long _cloudCardGeneration;

        /// <summary>
        /// The "Local\\" prefix places the named mutex in the current Windows session's namespace,
        /// so it is only visible to processes in that session.
        /// </summary>
        private const string DiscussSingleInstanceMutexName = "Local\\EVTAREL_Discuss_SingleInstance_Mutex";

        // Task Photos Card Controls
        private Panel pnlTaskPhotosCard = default!;
        private Label lblTaskPhotosTitle = default!;
        private Label lblTaskPhotosCountBadge = default!;
        private PillButton btnRefreshTaskPhotos = default!;
        private Label lblTaskPhotosContext = default!;
        private Panel pnlTaskPhotosStripHost = default!;
        private FlowLayoutPanel flpTaskPhotosStrip = default!;
        private Label lblTaskPhotosEmpty = default!;
        private CancellationTokenSource? _taskPhotosCts;
        private long _taskPhotosGenId;
        private readonly List<TaskPhotoItemDto> _currentTaskPhotos = new List<TaskPhotoItemDto>();
        private string _lastLoadedPhotoSelectionKey = string.Empty;

        // AI Copilot Card Controls
        private Panel pnlAiCopilotCard = default!;
        private Label lblAiCopilotTitle = default!;
        private Label lblAiCopilotModelBadge = default!;
        private PillButton btnAiCopilotExpand = default!;
        private Panel pnlCopilotAuthBanner = default!;
        private Label lblCopilotAuthNotice = default!;
        private PillButton btnCopilotSignIn = default!;
        private FlowLayoutPanel flpCopilotQuickPills = default!;
        private Panel pnlCopilotTranscriptHost = default!;
        private RichTextBox rtbCopilotTranscript = default!;
        private FlowLayoutPanel flpCopilotSuggestions = default!;
        private Panel pnlCopilotPendingActions = default!;
        private PillButton btnCopilotPreviewApply = default!;
        private Panel pnlCopilotInputHost = default!;
        private TextBox txtCopilotPrompt = default!;
        private PillButton btnCopilotSend = default!;
        private PillButton btnCopilotUndo = default!;
        private PillButton btnCopilotRedo = default!;
        private PillButton btnCopilotHistory = default!;
        private Label lblCopilotStatus = default!;
        private bool _isCopilotBusy;
        private bool _isRelayoutingWave8Cards;
        private CancellationTokenSource? _copilotCts;
        private readonly List<AiChatHistoryItemDto> _copilotMessages = new List<AiChatHistoryItemDto>();
        private readonly List<string> _copilotSuggestions = new List<string>();
        private List<AiScheduleActionDto> _pendingAiActions = new List<AiScheduleActionDto>();
        private string _pendingAiSummary = string.Empty;
        private string _lastCopilotHistoryFile = string.Empty;

        /// <summary>
        /// InitializeComponent must run before the subscription so that an event raised right after
        /// attaching finds the footer and avatar labels already created.
        /// </summary>
        public EVTARELTaskPaneControl()
        {
            InitializeComponent();
            SubscribeToWebSocketState();
        }

        /// <summary>
        /// Returns silently when the add-in or its sync service is absent, so no handlers are
        /// attached and the footer never reacts to sync activity.
        /// </summary>
        private void SubscribeToWebSocketState()
        {
            try
            {
                var addin = Globals.ThisAddIn;
                if (addin == null || addin.WebSocketSync == null) return;

                addin.WebSocketSync.StateChanged += (s, ev) =>
                {
                    // A handler can fire after the control is disposed, or before the footer label
                    // exists, so both cases are ignored rather than touching a dead or missing
                    // control.
                    if (IsDisposed || lblFooterStatus == null) return;
                    try
                    {
                        // Sync events can arrive on a background thread. Invoke runs the update
                        // synchronously on the control's thread and blocks the raising thread
                        // until it finishes.
                        if (InvokeRequired)
                        {
                            Invoke((Action)(() => UpdateFooterForState(ev.State, ev.Message)));
                        }
                        else
                        {
                            UpdateFooterForState(ev.State, ev.Message);
                        }
                    }
                    catch { }
                };

                addin.WebSocketSync.MessageReceived += (s, ev) =>
                {
                    if (IsDisposed || lblFooterStatus == null) return;
                    try
                    {
                        // These are the defaults for message types not matched below: the raw type
                        // name and the local time in green, with no cloud card refresh. Each
                        // recognised type overwrites all three.
                        string statusText = $"● Real-Time Active  •  {ev.Type} at {DateTime.Now:HH:mm:ss}";
                        Color statusColor = Color.FromArgb(34, 197, 94);
                        bool shouldRefreshCloudCard = false;
                        // Each recognised type also names a tray notification; other types show none.
                        string notificationTitle = null;

                        // For example, a payload of submitted_by "Site lead" and count "3" gives
                        // "⚡ Site lead submitted 3 field update(s)!". A count that does not parse
                        // is set to 0 by TryParse, replacing the default of 1.
                        if (ev.Type == "progress_submitted")
                        {
                            string sender = "Field engineer";
                            int count = 1;

                            // The payload is read only when Parsed is a Dictionary<string,
                            // object>. Any other shape leaves the default sender and count, and
                            // null values are skipped key by key.
                            if (ev.Parsed is Dictionary<string, object> dict)
                            {
                                if (dict.ContainsKey("submitted_by") && dict["submitted_by"] != null)
                                    sender = dict["submitted_by"].ToString();
                                if (dict.ContainsKey("count") && dict["count"] != null)
                                    int.TryParse(dict["count"].ToString(), out count);
                            }

                            statusText = $"⚡ {sender} submitted {count} field update(s)!";
                            statusColor = Color.FromArgb(245, 158, 11); // Amber attention color
                            shouldRefreshCloudCard = true;
                            notificationTitle = "Field Progress Submitted";
                        }
                        else if (ev.Type == "progress_reviewed")
                        {
                            statusText = $"● Field progress reviewed at {DateTime.Now:HH:mm:ss}";
                            statusColor = Color.FromArgb(59, 130, 246); // Blue success color
                            shouldRefreshCloudCard = true;
                            notificationTitle = "Field Progress Reviewed";
                        }
                        else if (ev.Type == "discussion_message_new")
                        {
                            string sender = "Team member";
                            string? tid = null;
                            string? taskWbs = null;
                            string? content = null;

                            if (ev.Parsed is Dictionary<string, object> dict2)
                            {
                                if (dict2.ContainsKey("sender_name") && dict2["sender_name"] != null)
                                    sender = dict2["sender_name"].ToString();
                                if (dict2.ContainsKey("task_id") && dict2["task_id"] != null)
                                    tid = dict2["task_id"].ToString();
                                if (dict2.ContainsKey("wbs") && dict2["wbs"] != null)
                                    taskWbs = dict2["wbs"].ToString();
                                if (dict2.ContainsKey("content") && dict2["content"] != null)
                                    content = dict2["content"].ToString();
                            }

                            // Surface the message inside the Task Pane's Discussion card.
                            RecordDiscussionWsMessage(tid, taskWbs, sender, content);

                            statusText = $"💬 Discussion from {sender} at {DateTime.Now:HH:mm:ss}";
                            statusColor = Color.FromArgb(99, 102, 241); // indigo
                            notificationTitle = "New Discussion Message";
                        }
                        else if (ev.Type == "schedule_published" || ev.Type == "schedule_file_written" || ev.Type == "full_sync")
                        {
                            string username = "Team member";
                            string revCode = "Schedule";
                            if (ev.Parsed is Dictionary<string, object> dict)
                            {
                                if (dict.ContainsKey("username") && dict["username"] != null)
                                    username = dict["username"].ToString();
                                if (dict.ContainsKey("rev_code") && dict["rev_code"] != null)
                                    revCode = dict["rev_code"].ToString();
                            }
                            statusText = $"🔄 {username} published {revCode} at {DateTime.Now:HH:mm:ss}";
                            statusColor = Color.FromArgb(16, 185, 129); // vibrant green/teal
                            shouldRefreshCloudCard = true;
                            notificationTitle = "Schedule Published";
                        }

                        // The closure captures the text, color and refresh flag chosen above, so
                        // the footer change and the optional card refresh happen together on the
                        // UI thread.
                        Action statusAction = () =>
                        {
                            lblFooterStatus.ForeColor = statusColor;
                            lblFooterStatus.Text = statusText;

                            // Immediately fetch and refresh the Cloud Publish/Pull Card with updated sync audit
                            // so that newly pulled schedules and publishes are instantly shown.
                            if (shouldRefreshCloudCard)
                            {
                                try
                                {
                                    // ActiveProject is reached through null-conditional access, so
                                    // UpdateCloudSyncCard may receive null when the add-in or
                                    // application is unavailable. A failure inside the refresh
                                    // leaves the footer text already set.
                                    UpdateCloudSyncCard(Globals.ThisAddIn?.Application?.ActiveProject);
                                }
                                catch { }
                            }
                        };

                        if (InvokeRequired)
                        {
                            Invoke(statusAction);
                        }
                        else
                        {
                            statusAction();
                        }

                        // After the footer, so a notification that fails leaves the footer set; a
                        // click on the balloon brings the task pane up.
                        if (notificationTitle != null)
                        {
                            WindowsNotificationService.Instance.ShowNotification(notificationTitle, statusText,
                                onClick: () => Globals.ThisAddIn?.ShowTaskPaneAndRefresh(null));
                        }
                    }
                    catch { }
                };

                // Call events skip the text mapping and go straight to HandleCallEvent through
                // SafeInvoke. Only the disposal check is made here.
                addin.WebSocketSync.CallEventReceived += (s, callEv) =>
                {
                    if (IsDisposed) return;
                    SafeInvoke(() => HandleCallEvent(callEv));
                };
            }
            catch (Exception ex)
            {
                // Subscription errors only reach debug output, and any handlers attached before
                // the failure stay attached.
                System.Diagnostics.Debug.WriteLine("[UI] SubscribeToWebSocketState error: " + ex.Message);
            }
        }

        /// <summary>
        /// This must be called on the UI thread; both callers above ensure that. The avatar dot
        /// always takes the same color as the footer. Only Reconnecting shows the caller's message
        /// text, and a state not listed leaves both labels unchanged.
        /// </summary>
        private void UpdateFooterForState(WebSocketSyncState state, string message)
        {
            switch (state)
            {
                case WebSocketSyncState.Connected:
                    lblFooterStatus.ForeColor = Color.FromArgb(34, 197, 94);
                    lblFooterStatus.Text = $"● Real-Time Active  •  Connected at {DateTime.Now:HH:mm:ss}";
                    if (lblAvatarStatusDot != null)
                    {
                        lblAvatarStatusDot.ForeColor = Color.FromArgb(34, 197, 94); // success green
                    }
                    break;
                case WebSocketSyncState.Connecting:
                    lblFooterStatus.ForeColor = Color.FromArgb(250, 204, 21);
                    lblFooterStatus.Text = "◐ Connecting to real-time server...";
                    if (lblAvatarStatusDot != null)
                    {
                        lblAvatarStatusDot.ForeColor = Color.FromArgb(250, 204, 21); // amber/yellow
                    }
                    break;
                case WebSocketSyncState.Reconnecting:
                    lblFooterStatus.ForeColor = Color.FromArgb(250, 204, 21);
                    lblFooterStatus.Text = "◐ " + message;
                    if (lblAvatarStatusDot != null)
                    {
                        lblAvatarStatusDot.ForeColor = Color.FromArgb(250, 204, 21); // amber/yellow
                    }
                    break;
                case WebSocketSyncState.Disconnected:
                    lblFooterStatus.ForeColor = Color.FromArgb(100, 116, 139);
                    lblFooterStatus.Text = "○ Offline  •  Auto-syncs on save";
                    if (lblAvatarStatusDot != null)
                    {
                        lblAvatarStatusDot.ForeColor = Color.FromArgb(100, 116, 139); // slate gray
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds up to two uppercase letters from a name split on spaces and underscores.
        /// "project_lead" gives "PL", a single word like "Bob" gives "BO", "x" gives "X", and a
        /// blank name gives "U".
        /// </summary>
        private string GetUserInitials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "U";
            string[] parts = name.Trim().Split(new[] { ' ', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return char.ToUpper(parts[0][0]) + "" + char.ToUpper(parts[1][0]);
            }
            if (name.Length >= 2)
            {
                return name.Substring(0, 2).ToUpper();
            }
            return name.ToUpper();
        }

        // Current user state
        private string _currentUserNameDisplay = "";
        private string _currentUserRoleDisplay = "";
        /// <summary>
        /// Resolves the name in priority order. A signed-in suite session with a username wins.
        /// Otherwise the license is tried: its signed-in username, then the payload's u field, then
        /// the developer case, then the signed-out state. Anything still blank falls back to "Sign
        /// In". The badge is then resized, repositioned and given a tooltip.
        /// </summary>
        public void UpdateUserAvatarBadge()
        {
            try
            {
                string displayName = "";
                string roleValue = "";
                string stateSuffix = "";

                // The cached license is used when present. Otherwise ValidateLicense runs without
                // forcing a refresh.
                var licInfo = LicenseService.Instance.CurrentLicense ?? LicenseService.Instance.ValidateLicense(forceRecheck: false);
                var suiteSes = SuiteSessionVault.Read();

                if (suiteSes != null && suiteSes.SignedIn && !string.IsNullOrWhiteSpace(suiteSes.Username))
                {
                    displayName = suiteSes.Username;
                    roleValue = suiteSes.Role ?? "";
                    // The " — No Desktop Seat" suffix is only added on the suite-session path. It
                    // appears only in the tooltip, never in the badge text.
                    if (licInfo != null && licInfo.State == LicenseState.SignedInNoDesktopSeat)
                    {
                        stateSuffix = " — No Desktop Seat";
                    }
                }
                else if (licInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(licInfo.SignedInUsername))
                    {
                        displayName = licInfo.SignedInUsername!;
                        // The role prefers the license's signed-in role and falls back to the
                        // payload's role, then to empty.
                        roleValue = licInfo.SignedInRole ?? licInfo.Payload?.role ?? "";
                    }
                    else if (!string.IsNullOrWhiteSpace(licInfo.Payload?.u))
                    {
                        displayName = licInfo.Payload!.u!;
                        roleValue = licInfo.Payload!.role ?? "";
                    }
                    else if (licInfo.IsDeveloper)
                    {
                        displayName = !string.IsNullOrWhiteSpace("")
                                    ? ""
                                    : "Developer";
                    }
                    else if (licInfo.State == LicenseState.SignedOut)
                    {
                        displayName = "Sign In";
                    }
                }

                // Every branch that sets a role also sets a non-blank name. So when this fallback
                // applies, the role is always left empty.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = "Sign In";
                }

                _currentUserNameDisplay = displayName;
                _currentUserRoleDisplay = roleValue;

                if (lblAvatarUsername != null)
                {
                    lblAvatarUsername.Text = _currentUserNameDisplay;

                    // Dynamically calculate exact text padding so typed letters are never clipped by border/button lines
                    float scale = WinFormsDpiHelper.GetScaleFactor(pnlUserAvatarBadge);
                    Font nameFont = lblAvatarUsername.Font ?? this.Font;
                    Size nameSize = TextRenderer.MeasureText(_currentUserNameDisplay, nameFont);
                    // The 44 scaled pixels of padding added to the measured text width leave room
                    // for the avatar circle and borders, so letters are not clipped.
                    int requiredWidth = nameSize.Width + WinFormsDpiHelper.Scale(scale, 44);
                    // Width is clamped between 90 and 160 scaled pixels. If Scale leaves values
                    // unchanged, a 30px name needs 74 and is raised to 90, while a 140px name
                    // needs 184 and is capped at 160. At the cap, a long name cannot fit in full.
                    pnlUserAvatarBadge.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 90), Math.Min(WinFormsDpiHelper.Scale(scale, 160), requiredWidth));

                    // Right-align badge inside header layout
                    if (pnlHeader != null)
                    {
                        // The badge is placed 14 scaled pixels from the header's right edge, but
                        // never left of 180. For example, a 400px header and a 120px badge give
                        // 266. A 250px header would give 116, which is raised to 180, so the badge
                        // can extend past the right edge.
                        pnlUserAvatarBadge.Left = Math.Max(WinFormsDpiHelper.Scale(scale, 180), pnlHeader.ClientSize.Width - WinFormsDpiHelper.Scale(scale, 14) - pnlUserAvatarBadge.Width);

                        // Adjust project name width so it dynamically truncates instead of overlapping badge
                        lblProjectName.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 140), pnlUserAvatarBadge.Left - WinFormsDpiHelper.Scale(scale, 20));
                    }

                    // Repaints are queued for the label and the avatar circle so they redraw with
                    // the updated name.
                    lblAvatarUsername.Invalidate();
                }

                if (pnlAvatarCircle != null)
                {
                    pnlAvatarCircle.Invalidate();
                }

                // The same tooltip is set on the badge, the circle and the name label, so hovering
                // anywhere on the badge shows it. Nothing is set if the tooltip component has not
                // been created.
                if (_dashboardToolTip != null && pnlUserAvatarBadge != null)
                {
                    string tooltipText = string.Equals(_currentUserNameDisplay, "Sign In", StringComparison.OrdinalIgnoreCase)
                        ? "Signed out of EVTAREL Desktop Suite\nClick to open License & Server Settings"
                        : "Logged in: " + _currentUserNameDisplay + stateSuffix + "\nClick to open License & Server Settings";
                    _dashboardToolTip.SetToolTip(pnlUserAvatarBadge, tooltipText);
                    _dashboardToolTip.SetToolTip(pnlAvatarCircle, tooltipText);
                    _dashboardToolTip.SetToolTip(lblAvatarUsername, tooltipText);
                }
            }
            catch (Exception ex)
            {
                // Errors only reach debug output. Fields and sizes set before the failure keep
                // their new values.
                System.Diagnostics.Debug.WriteLine("[UI] UpdateUserAvatarBadge error: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-applies crisp text rendering, re-measures the user avatar badge
        /// and forces a full relayout and repaint after a DPI change.
        /// </summary>
        internal void HandleDpiChanged()
        {
            // A DPI notice can arrive while the control is being torn down, and touching its
            // handles then would fail, so the work is skipped.
            if (this.IsDisposed || this.Disposing) return;
            WinFormsDpiHelper.ApplyCrispTextRendering(this);
            // Measured text widths change with scale, so the badge width and position from the
            // last measurement are stale.
            UpdateUserAvatarBadge();
            // Layout runs before invalidation so the repaint uses the new bounds. Invalidate(true)
            // also marks the child controls. Update then paints the invalid regions immediately
            // instead of waiting for queued paint messages.
            this.PerformLayout();
            this.Invalidate(true);
            this.Update();
        }
    }
}
