/*
 * Keeps the main workspace columns in proportion when the window resizes or a splitter is dragged,
 * runs the title-bar buttons, and sends closing either to a hide-to-tray path or to a full
 * teardown. The resize logic reads the theme scale and the docked info drawer width, then caps the
 * left sidebar so the chat column keeps its minimum width. DisposeAndClose sets _allowClose first,
 * so its final Close() passes through OnClosing instead of hiding again. It then stops timers,
 * cancels token sources, unhooks static and session events and disposes services, with the session
 * disposed last. The header refresh reads the selected dialog and project from the session and
 * sets each header, composer and call control. Both of its branches end with the same chain of
 * composer and banner refreshes.
 */
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Formatting popups close on every size change, including height-only changes. The column
    /// logic below runs only when the width changed and the sidebar column exists.
    /// </summary>
    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        HideComposerFormattingPopups();

        if (e.WidthChanged && ColLeftSidebar != null)
        {
            // A non-positive, NaN or infinite scale falls back to 1, so the division below can't
            // give NaN or infinity.
            double scale = ThemeManager.CurrentScaleFactor;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                scale = 1;

            // This margin is taken off the raw window width before scaling: 14 when maximized, 2
            // otherwise. It matters only when the workspace grid has not been measured yet.
            double leftMargin = WindowState == System.Windows.WindowState.Maximized ? 14 : 2;
            // The grid's measured width is preferred; otherwise the width is derived. For example,
            // a 1200-wide normal window at scale 1.25 gives (1200 − 2) / 1.25 = 958.4. A zero
            // result ends all layout work for this event.
            double effectiveWidth = MainWorkspaceGrid?.ActualWidth > 0
                ? MainWorkspaceGrid.ActualWidth
                : Math.Max(0, (e.NewSize.Width - leftMargin) / scale);
            if (effectiveWidth <= 0)
                return;

            // The rail decision takes the effective width, the current rail state and the user's
            // pin. The state is reapplied only when the answer differs from the current one, so
            // repeated resizes of the same kind don't reapply it.
            bool shouldCollapseRail = DiscussAuthService.ComputeShouldUseCompactRail(
                effectiveWidth,
                IsCompactSidebarRail,
                _userPinnedCompactRail);
            if (shouldCollapseRail != IsCompactSidebarRail)
                ApplyCompactSidebarRailState(shouldCollapseRail);

            // An open drawer is resized against the same effective width that the rail decision
            // used.
            if (IsRightInspectorDrawerOpen)
                SyncChatInfoDrawerResponsiveWidth(effectiveWidth);

            // This runs before ColRightChat.MinWidth is read below, and it is given the raw window
            // width rather than the effective width.
            UpdateRightChatPaneMinWidth(scale, e.NewSize.Width);

            // In compact-rail mode the sidebar width clamp is skipped entirely.
            if (IsCompactSidebarRail)
                return;

            double chatInfoDockedWidth = GetDockedChatInfoDrawerWidth();
            double availableWorkspaceWidth = Math.Max(0, effectiveWidth - chatInfoDockedWidth);
            double rightMin = ColRightChat?.MinWidth > 0 ? ColRightChat.MinWidth : 420;
            // The sidebar cap is the workspace minus the docked drawer, minus the chat minimum
            // (420 when unset), minus 4, held between 250 and 560. For example, 1200 − 344 − 420 −
            // 4 = 432, while a 900 width gives a negative value that is raised to 250.
            double maxSidebarWidth = Math.Min(560, Math.Max(250, availableWorkspaceWidth - rightMin - 4));
            // MaxWidth is written only when it moves by half a unit or more, so sub-pixel
            // differences leave the column untouched.
            if (Math.Abs(ColLeftSidebar.MaxWidth - maxSidebarWidth) >= 0.5)
                ColLeftSidebar.MaxWidth = maxSidebarWidth;

            // ActualWidth is 0 before the first layout pass, so the declared width stands in for
            // it.
            double currentSidebarWidth = ColLeftSidebar.ActualWidth > 0
                ? ColLeftSidebar.ActualWidth
                : ColLeftSidebar.Width.Value;
            // This only ever shrinks the sidebar; a sidebar already narrower than the new cap
            // keeps its width.
            if (currentSidebarWidth > maxSidebarWidth)
                ApplySidebarWidth(maxSidebarWidth, false);
        }
    }

    /// <summary>
    /// The flag stops a second DragStarted from beginning another interactive resize that would
    /// have no matching end.
    /// </summary>
    private void SidebarSplitter_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (!_isSidebarSplitterDragging)
        {
            _isSidebarSplitterDragging = true;
            BeginInteractiveResize();
        }
    }

    /// <summary>
    /// The resize is ended only if this splitter began one, which keeps the Begin/End calls paired.
    /// The width is stored even if no drag was in progress.
    /// </summary>
    private void SidebarSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_isSidebarSplitterDragging)
        {
            _isSidebarSplitterDragging = false;
            EndInteractiveResize();
        }

        if (ColLeftSidebar == null)
            return;

        double currentWidth = ColLeftSidebar.ActualWidth > 0
            ? ColLeftSidebar.ActualWidth
            : ColLeftSidebar.Width.Value;
        // The dragged width is persisted. Then the open drawer is resized, because the sidebar
        // width changes the room left for it.
        ApplySidebarWidth(currentWidth, saveToSettings: true);
        if (IsRightInspectorDrawerOpen)
            SyncChatInfoDrawerResponsiveWidth();
    }

    private void SidebarSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only the left button resets the width; other buttons fall through unhandled.
        if (e.ChangedButton != MouseButton.Left)
            return;

        // Marking the event handled stops the double-click from reaching other handlers.
        e.Handled = true;
        // Reset to the standard sidebar width.
        ApplySidebarWidth(316, saveToSettings: true);
        if (IsRightInspectorDrawerOpen)
            SyncChatInfoDrawerResponsiveWidth();
    }

    /// <summary>
    /// This mirrors the sidebar splitter, using its own flag so the two drags are tracked
    /// separately.
    /// </summary>
    private void ChatInfoSplitter_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (!_isChatInfoSplitterDragging)
        {
            _isChatInfoSplitterDragging = true;
            BeginInteractiveResize();
        }
    }

    private void ChatInfoSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_isChatInfoSplitterDragging)
        {
            _isChatInfoSplitterDragging = false;
            EndInteractiveResize();
        }

        // The drawer width is stored only while the drawer is open. A drag that ends on a closed
        // drawer still ends its resize above.
        if (ColRightChatInfo == null || !IsRightInspectorDrawerOpen)
            return;

        // Width source order: the measured width first, then an absolute declared width, then the
        // remembered preferred width, since a star or auto width has no usable Value.
        double currentWidth = ColRightChatInfo.ActualWidth > 0
            ? ColRightChatInfo.ActualWidth
            : (ColRightChatInfo.Width.IsAbsolute ? ColRightChatInfo.Width.Value : _preferredChatInfoWidth);
        // The width is kept as the user's choice, then the split limits are recomputed, because
        // the docked drawer width feeds the sidebar cap.
        ApplyChatInfoDrawerWidth(currentWidth, saveToSettings: true);
        RefreshWorkspaceSplitConstraints();
    }

    private void ChatInfoSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || !IsRightInspectorDrawerOpen)
            return;

        e.Handled = true;
        // 344 is the drawer's reset width, the counterpart of the sidebar's 316.
        ApplyChatInfoDrawerWidth(344, saveToSettings: true);
        RefreshWorkspaceSplitConstraints();
    }
    private void BtnTitleMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = System.Windows.WindowState.Minimized;
    }

    private void BtnTitleMaximize_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and normal; a minimized window becomes maximized.
        WindowState = WindowState == System.Windows.WindowState.Maximized
            ? System.Windows.WindowState.Normal
            : System.Windows.WindowState.Maximized;
    }

    private void BtnTitleClose_Click(object sender, RoutedEventArgs e)
    {
        // Close goes through OnClosing, which may hide the window to the tray instead of closing
        // it.
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The tray path applies only while DisposeAndClose has not allowed a real close and the
        // tray preference returns true; otherwise the normal close runs.
        if (!_allowClose && _hideToTrayOnClose())
        {
            HideComposerFormattingPopups();
            // A running voice recording is not left going while the window is hidden. Under 250 ms
            // it is discarded; longer recordings are paused into a preview.
            if (_voiceRecorderService.State == VoiceRecordingState.Recording)
            {
                if (_voiceRecorderService.ElapsedMilliseconds < 250)
                    CancelVoiceRecordingUi(silent: true);
                else
                    PauseVoiceRecordingToPreviewUi();
            }
            // Cancelling the close keeps the window alive so it can be shown again from the tray.
            e.Cancel = true;
            _session.DismissUnreadDividerIfConsumed();
            SyncWindowPresenceState(true);
            Hide();
            // Stop followed by Start restarts the idle-trim timer, so its interval counts from
            // this hide rather than from an earlier start.
            _backgroundIdleTrimTimer.Stop();
            _backgroundIdleTrimTimer.Start();
            return;
        }
        base.OnClosing(e);
    }

    public void DisposeAndClose()
    {
        // This is the normal exit, so a staged update may still be applied during teardown.
        DisposeAndClose(isApplyingUpdate: false);
    }

    /// <summary>
    /// Full app teardown. Pass <paramref name="isApplyingUpdate"/> = true only when an
    /// update is already being applied; otherwise any staged update is applied on exit
    /// unless a call is active or incoming.
    /// </summary>
    public void DisposeAndClose(bool isApplyingUpdate)
    {
        // This is set first so the Close() at the end skips the tray path, and queued error toasts
        // see the window as closing and stay silent.
        _allowClose = true;
        // Open interactive resizes are force-ended before the resize window hook is detached.
        ForceEndAllInteractiveResizes();
        DetachInteractiveResizeWndProcHook();
        // Each stop has its own guard, so one failure can't skip the rest of the teardown.
        try { _presenceIdleTimer.Stop(); } catch { /* ignore */ }
        try { _stickyDateHideTimer.Stop(); } catch { /* ignore */ }
        try { _autoTranslateDebounceTimer.Stop(); } catch { /* ignore */ }
        try { _linkPreviewDebounceTimer.Stop(); } catch { /* ignore */ }
        try { _backdropScrollSettleTimer.Stop(); } catch { /* ignore */ }
        try { _backgroundIdleTrimTimer.Stop(); } catch { /* ignore */ }
        StopDialogsScrollHydrateTimer();
        DisposeAllMainSmoothScrollers();
        try { ClearSidebarNavigationTransitionState(); } catch { /* ignore */ }
        try { _voicePulseTimer.Stop(); } catch { /* ignore */ }
        try { _voiceActivityHeartbeatTimer.Stop(); } catch { /* ignore */ }
        try { _voiceHoldThresholdTimer.Stop(); } catch { /* ignore */ }
        try { _focusModeCountdownTimer.Stop(); } catch { /* ignore */ }
        StopConnectionStatusAnimation();
        StopAllUpdateWatchTimers();
        DisposeWorkflowBridge();
        // SessionSwitch is a static system event; without this unsubscribe it would keep a
        // reference to the window.
        try { Microsoft.Win32.SystemEvents.SessionSwitch -= OnSystemSessionSwitch; } catch { /* ignore */ }
        // The offline presence call is started with force and not awaited, so teardown continues
        // at once.
        try { _session.SetPresenceOfflineAsync(true); } catch { /* ignore */ }
        CancelDragDialogHoverTimer();
        HideDragOverlay(clearCache: true);
        // The flags together ask for an unconditional close of the send-files modal, cancelling
        // any loading still in flight.
        CloseSendFilesModal(cleanupTempFiles: true, force: true, synchronousTempCleanup: true);
        ClearIncomingCallAlerts();
        try
        {
            // Each token source is cancelled before it is disposed, so pending work sees the
            // cancellation.
            _jumpHighlightCts?.Cancel();
            _jumpHighlightCts?.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _taskContextCts?.Cancel();
            _taskContextCts?.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _chatToastCts?.Cancel();
            _chatToastCts?.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            // The search and palette sources are also set to null after disposal, so later code
            // finds no disposed source.
            _globalSearchCts?.Cancel();
            _globalSearchCts?.Dispose();
            _globalSearchCts = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _threadSearchCts?.Cancel();
            _threadSearchCts?.Dispose();
            _threadSearchCts = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _commandPaletteCts?.Cancel();
            _commandPaletteCts?.Dispose();
            _commandPaletteCts = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            // Debounce timers are stopped and dropped; the null-conditional calls cover timers
            // that were never created.
            _taskAutocompleteDebounceTimer?.Stop();
            _taskAutocompleteDebounceTimer = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _groupPickerSearchDebounceTimer?.Stop();
            _groupPickerSearchDebounceTimer = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _taskPickerSearchDebounceTimer?.Stop();
            _taskPickerSearchDebounceTimer = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _chatInfoRefreshDebounceTimer?.Stop();
            _chatInfoRefreshDebounceTimer = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            // The media overlay releases its resources and closes, then the reference is cleared.
            _activeMediaOverlay?.ReleaseAndClose();
            _activeMediaOverlay = null;
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _ringtoneService.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        // A staged update is applied only on a normal exit with no active call and no pending
        // incoming call. An exit during a ringing call skips it.
        if (!isApplyingUpdate && !_session.Calls.HasActiveCall && _session.Calls.PendingIncomingCall == null)
        {
            try
            {
                _updateService.TryApplyStagedUpdateOnExit();
            }
            catch
            {
                // Ignore teardown errors.
            }
        }
        try
        {
            // The update service is disposed after the apply attempt, in every case.
            _updateService.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            // The picture-in-picture and pop-out chat windows are closed so they don't stay open
            // after the main window.
            VideoPipWindow.CloseActivePip();
        }
        catch
        {
            // Ignore teardown errors.
        }
        CloseAllPopOutChatWindows();
        CancelAndDisposeOauthCts();
        CancelTelegramSessionFetch();
        StopSuiteAuthWatcher();
        ClearPasswordInputs();
        try
        {
            _voicePlayerService.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            // Opened temp media files are wiped while the session still exists, before
            // _session.Dispose below.
            _session.Media.WipeOpenedTempFiles();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _voiceRecorderService.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        try
        {
            _audioDeviceService.Dispose();
        }
        catch
        {
            // Ignore teardown errors.
        }
        CancelAndDisposeTaskPickerLoadCts();
        // Static handlers are removed so ThemeManager and the notification service no longer
        // reference this window. Session events are removed before the session is disposed.
        ThemeManager.ThemeChanged -= OnAppThemeChanged;
        ThemeManager.ScaleChanged -= OnAppScaleChanged;
        DiscussNotificationService.AutoStartChanged -= OnAutoStartChanged;
        SlashTemplateService.CannedRepliesChanged -= OnCannedRepliesChanged;
        _session.IncomingNotificationRequested -= OnSessionIncomingNotification;
        _session.PlanTierUpdated -= OnSessionPlanTierUpdated;
        _session.AutoTranslateStateChanged -= OnSessionAutoTranslateStateChanged;
        _session.RemoteDraftSynced -= OnSessionRemoteDraftSynced;
        _session.ScheduleTasksRefreshed -= OnSessionScheduleTasksRefreshed;
        // The session is disposed after every step that still calls into it.
        _session.Dispose();
        ClearSharedHamburgerPlacementTarget();
        // With _allowClose set, this Close reaches base.OnClosing rather than the tray path.
        Close();
    }

    /// <summary>
    /// StopAllUpdateWatchTimers and the hamburger cleanup also run in DisposeAndClose. On that path
    /// they run twice, so both must tolerate being repeated.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        StopAllUpdateWatchTimers();
        StopSlashCommandBannerResources();
        ClearSharedHamburgerPlacementTarget();
        base.OnClosed(e);
    }

    /// <summary>
    /// The placement target is cleared only while it still points at this button, so a target set
    /// elsewhere on the shared menu is left alone.
    /// </summary>
    private void ClearSharedHamburgerPlacementTarget()
    {
        ContextMenu? hamburgerMenu = this.BtnHamburgerMenu?.ContextMenu;
        if (hamburgerMenu != null && ReferenceEquals(hamburgerMenu.PlacementTarget, this.BtnHamburgerMenu))
        {
            hamburgerMenu.PlacementTarget = null;
        }
    }

    /// <summary>
    /// Gives tests access to the scrollers. They are null until InitializeMainSmoothScrollers
    /// attaches them and again after disposal.
    /// </summary>
    internal SmoothScrollController? MessagesSmoothScrollerForTests => _messagesSmoothScroller;

    internal SmoothScrollController? DialogsSmoothScrollerForTests => _dialogsSmoothScroller;

    /// <summary>
    /// Idempotent — attaches the custom smooth scrollers to whichever big lists
    /// currently exist and have no scroller yet. Safe to call multiple times.
    /// </summary>
    private void InitializeMainSmoothScrollers()
    {
        if (LstMessages != null && _messagesSmoothScroller == null)
        {
            // The row hooks are set before the scroller attaches. Message thumbnails are filled
            // from the session's memory cache through this callback.
            MessageBubbleRowHost.SetMemoryThumbnailHydrator(
                LstMessages,
                msg => _session.TryHydrateThumbnailFromMemoryCache(msg, 720));
            // The shared bubble menu is attached only when the resource exists and is a
            // ContextMenu; otherwise no menu is set here.
            if (TryFindResource("MessageBubbleContextMenu") is ContextMenu sharedMenu)
                MessageBubbleRowHost.SetBubbleContextMenu(LstMessages, sharedMenu);
            // The messages list alone gets a custom ScrollViewer lookup, 34 per line and a damping
            // of 14. The other three lists share 28 and 18 with no lookup.
            _messagesSmoothScroller = new SmoothScrollController(
                LstMessages,
                scrollViewerResolver: EnsureMessagesScrollViewer,
                isActiveGuard: () => IsVisible && WindowState != WindowState.Minimized,
                onScrollActivity: SuspendChatStreamBackdropsForScroll,
                pixelsPerLine: 34,
                dampingRate: 14);
            _messagesSmoothScroller.Attach();
        }

        if (LstDialogs != null && _dialogsSmoothScroller == null)
        {
            DialogRowHost.SetMemoryThumbnailHydrator(
                LstDialogs,
                dlg => _session.TryHydrateDialogThumbnailFromMemoryCache(dlg));
            // The current compact-rail state is pushed to the dialog rows when this scroller is
            // set up.
            DialogRowHost.SetIsCompactRail(LstDialogs, IsCompactSidebarRail);
            _dialogsSmoothScroller = new SmoothScrollController(
                LstDialogs,
                scrollViewerResolver: null,
                isActiveGuard: () => IsVisible && WindowState != WindowState.Minimized,
                onScrollActivity: SuspendDialogsHoverForScroll,
                pixelsPerLine: 28,
                dampingRate: 18);
            _dialogsSmoothScroller.Attach();
        }

        if (LstMembers != null && _membersSmoothScroller == null)
        {
            _membersSmoothScroller = new SmoothScrollController(
                LstMembers,
                scrollViewerResolver: null,
                isActiveGuard: () => IsVisible && WindowState != WindowState.Minimized,
                onScrollActivity: SuspendSidebarSecondaryHoverForScroll,
                pixelsPerLine: 28,
                dampingRate: 18);
            _membersSmoothScroller.Attach();
        }

        if (LstGlobalSearchResults != null && _globalSearchSmoothScroller == null)
        {
            _globalSearchSmoothScroller = new SmoothScrollController(
                LstGlobalSearchResults,
                scrollViewerResolver: null,
                isActiveGuard: () => IsVisible && WindowState != WindowState.Minimized,
                onScrollActivity: SuspendSidebarSecondaryHoverForScroll,
                pixelsPerLine: 28,
                dampingRate: 18);
            _globalSearchSmoothScroller.Attach();
        }
    }

    /// <summary>
    /// Stop halts any scroll in progress but keeps the controllers for reuse.
    /// </summary>
    private void StopAllMainSmoothScrollers()
    {
        _messagesSmoothScroller?.Stop();
        _dialogsSmoothScroller?.Stop();
        _membersSmoothScroller?.Stop();
        _globalSearchSmoothScroller?.Stop();
    }

    /// <summary>
    /// Disposal also sets each field to null, so a later InitializeMainSmoothScrollers call
    /// attaches fresh controllers.
    /// </summary>
    private void DisposeAllMainSmoothScrollers()
    {
        _messagesSmoothScroller?.Dispose();
        _messagesSmoothScroller = null;
        _dialogsSmoothScroller?.Dispose();
        _dialogsSmoothScroller = null;
        _membersSmoothScroller?.Dispose();
        _membersSmoothScroller = null;
        _globalSearchSmoothScroller?.Dispose();
        _globalSearchSmoothScroller = null;
    }

    /// <summary>
    /// Null or whitespace-only names fall back to the fixed default; others are trimmed, so "  x  "
    /// becomes "x".
    /// </summary>
    internal static string FormatSignedInHeaderText(string? username)
    {
        return !string.IsNullOrWhiteSpace(username) ? username.Trim() : "EVTAREL User";
    }

    /// <summary>
    /// Callers may discard the task: RunSafeUiAsync catches every exception, so none goes unobserved.
    /// </summary>
    private Task RunUiAsync(Func<Task> action, [System.Runtime.CompilerServices.CallerMemberName] string context = "")
    {
        return RunSafeUiAsync(action, context);
    }

    private async Task RunSafeUiAsync(Func<Task> action, string context)
    {
        try
        {
            // Cancellation is swallowed silently; any other exception is logged, reported and
            // shown as a toast.
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected for cleanup/refresh flows.
        }
        catch (Exception ex)
        {
            try
            {
                DiscussDiagnosticLogger.Error("ui", $"Unhandled async UI error ({context})", ex);
                // The capture runs without flushing, and the toast text depends on whether the
                // exception was reported.
                bool reported = DiscussSentinelService.Shared.CaptureException(ex, $"ui:{context}", flush: false);
                // The toast is queued on the dispatcher and checks _allowClose and IsLoaded again
                // when it runs, since teardown may have begun in the meantime.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_allowClose && IsLoaded)
                    {
                        ShowChatToast(reported
                            ? $"Action failed ({context}). Reported to EVTAREL Sentinel."
                            : $"Action failed: {ex.Message}", isError: true);
                    }
                });
            }
            catch
            {
                // Last-resort guard: never let UI error reporting throw.
            }
        }
    }

    /// <summary>
    /// Called when a managed exception is captured and reported to EVTAREL Sentinel.
    /// Surfaces a brief, non-blocking note in the existing chat toast area so the
    /// user knows something unexpected happened (it has already been reported).
    /// </summary>
    internal void ShowSentinelRecoveryToast()
    {
        // The early exit avoids queuing work while closing; the same check runs again inside the
        // queued callback.
        if (!IsLoaded || _allowClose)
            return;

        Dispatcher.BeginInvoke(() =>
        {
            if (!_allowClose && IsLoaded)
            {
                ShowChatToast("An unexpected error occurred and was reported to EVTAREL Sentinel.", isError: true);
            }
        });
    }

    private void SyncSelectedProjectCombo()
    {
        // A null project leaves the combo unchanged.
        if (_session.SelectedProject == null)
            return;

        // The flag is raised while SelectedItem is set, so the change can be told apart from a
        // user pick. The finally block lowers it even if the set throws.
        _suppressProjectSelectionEvent = true;
        try
        {
            CmbProjects.SelectedItem = _session.SelectedProject;
        }
        finally
        {
            _suppressProjectSelectionEvent = false;
        }
    }

    private void UpdateFilterScopeUi()
    {
        UpdateSidebarScopeUi();
    }

    /// <summary>
    /// Rebuilds the header, composer and call controls from the session's selected dialog and
    /// project. It first syncs the scope, today-tasks and weekly-progress views to the same
    /// selection.
    /// </summary>
    private void UpdateHeaderFromSession()
    {
        UpdateFilterScopeUi();
        SyncTodayTasksProjectWithActiveSelection();
        SyncWeeklyProgressWithActiveSelection();
        var dialog = _session.SelectedDialog;
        // A project scope is a selected project that isn't the non-project scope. It drives the
        // group-call button in both branches.
        bool hasProjectScope = _session.SelectedProject is not null && !_session.SelectedProject.IsNonProjectScope;
        // With no dialog selected, thread controls are hidden or disabled and pending modals are
        // closed. The tail calls match the selected branch's, so both leave the composer and
        // banners consistent.
        if (dialog == null)
        {
            // Clearing the remembered id makes the next selection always count as a thread change
            // below.
            _lastFullScreenCheckedThreadId = string.Empty;
            if (_isComposerFullScreen)
                SetComposerFullScreen(false);
            if (PnlMessageSelectionBar is not null)
                PnlMessageSelectionBar.Visibility = Visibility.Collapsed;
            if (PnlAutoTranslateBar is not null)
                PnlAutoTranslateBar.Visibility = Visibility.Collapsed;
            UpdateAutoTranslateIconPulse(active: false);
            if (PnlThreadHeader is not null)
                PnlThreadHeader.Visibility = Visibility.Collapsed;
            if (PnlComposerBar is not null)
                PnlComposerBar.Visibility = Visibility.Collapsed;
            HeaderDmAvatarGrid.Visibility = Visibility.Collapsed;
            BadgeThreadWbs.Visibility = Visibility.Visible;
            TxtHeaderBadge.Text = "EVTAREL";
            TxtHeaderTitle.Text = "Select a task or teammate";
            BadgeHeaderMuted.Visibility = Visibility.Collapsed;
            BtnHeaderChatInfo.Cursor = Cursors.Arrow;
            CloseChatInfoOverlay();
            CloseThreadCatchUpModal();
            this.UpdateHeaderStatusOnly();
            if (BtnHeaderProjectPill is not null)
                BtnHeaderProjectPill.Visibility = Visibility.Collapsed;
            if (BtnHeaderAiCatchUp is not null)
            {
                BtnHeaderAiCatchUp.IsEnabled = false;
                BtnHeaderAiCatchUp.Visibility = Visibility.Collapsed;
            }
            BtnToggleThreadSearch.IsEnabled = false;
            BtnHeaderCall.IsEnabled = false;
            BtnHeaderCall.Visibility = Visibility.Collapsed;
            BtnHeaderVideo.IsEnabled = false;
            BtnHeaderVideo.Visibility = Visibility.Collapsed;
            BtnHeaderMore.IsEnabled = false;
            // With no dialog, the group call stays available only in a project scope.
            BtnHeaderGroupCall.IsEnabled = hasProjectScope;
            BtnHeaderGroupCall.Visibility = hasProjectScope ? Visibility.Visible : Visibility.Collapsed;
            BtnHeaderGroupCall.ToolTip = hasProjectScope
                ? "Start or join project group call"
                : "Group calls are disabled on Individual scope — select a project first";
            CloseDeleteMessageModal(force: true);
            // The clear-history and delete-chat modals stay open only if their dialog can remain
            // open in the current project scope.
            if (_pendingClearDialog != null && !_session.CanKeepDialogOpenInScope(_pendingClearDialog, _session.SelectedProject))
                CloseClearHistoryModal(force: true);
            if (_pendingDeleteChatDialog != null && !_session.CanKeepDialogOpenInScope(_pendingDeleteChatDialog, _session.SelectedProject))
                CloseDeleteChatModal(force: true);
            ClosePinnedMessagesModal();
            ClosePinLimitModal();
            UpdateGroupCallBanner(_session.ActiveGroupCall);
            UpdateThreadEmptyAndLoadingUi();
            RefreshTaskContextCardForActiveDialog(forceRefresh: false);
            UpdateLoadOlderButtonVisibility(null);
            UpdateComposerPrimaryActionUi();
            UpdateComposerExpandButtonVisibility();
            UpdateComposerAiButtonVisibility();
            UpdateComposerRfiPollButtonVisibility();
            RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
            return;
        }

        // Thread ids are compared case-insensitively, so "ABC" then "abc" counts as the same
        // thread. A real switch leaves full screen and closes catch-up; the same thread only
        // refreshes the full-screen title, with a default when the title is blank.
        if (!string.Equals(_lastFullScreenCheckedThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
        {
            _lastFullScreenCheckedThreadId = dialog.ThreadId ?? string.Empty;
            if (_isComposerFullScreen)
                SetComposerFullScreen(false);
            CloseThreadCatchUpModal();
        }
        else
        {
            if (_isComposerFullScreen && TxtFsComposerTitle != null)
                TxtFsComposerTitle.Text = string.IsNullOrWhiteSpace(dialog.DisplayTitle) ? "Write a message" : dialog.DisplayTitle;
        }

        // Selection mode needs the flag and at least one selected message. It swaps the thread
        // header for the selection bar.
        bool selectionMode = _session.IsMessageSelectionMode && _session.SelectedMessageCount > 0;
        if (PnlMessageSelectionBar != null)
            PnlMessageSelectionBar.Visibility = selectionMode ? Visibility.Visible : Visibility.Collapsed;
        if (PnlThreadHeader != null)
            PnlThreadHeader.Visibility = selectionMode ? Visibility.Collapsed : Visibility.Visible;
        if (PnlComposerBar != null)
            PnlComposerBar.Visibility = Visibility.Visible;
        if (PnlNoChatSelected != null)
            PnlNoChatSelected.Visibility = Visibility.Collapsed;

        if (BtnHeaderAiCatchUp != null)
        {
            BtnHeaderAiCatchUp.IsEnabled = true;
            BtnHeaderAiCatchUp.Visibility = Visibility.Visible;
        }

        BtnToggleThreadSearch.IsEnabled = true;

        if (selectionMode)
            UpdateMessageSelectionUi();

        // Direct messages show the avatar with initials or the saved icon and hide the badge.
        // Other threads reuse the avatar with general or task icons, hide the online dot, and show
        // the badge except in the general thread.
        if (dialog.IsDirectMessage)
        {
            BadgeThreadWbs.Visibility = Visibility.Collapsed;
            HeaderDmAvatarGrid.Visibility = Visibility.Visible;
            EllipseHeaderDmAvatar.Fill = dialog.AvatarBackgroundBrush;
            TxtHeaderInitials.Text = dialog.AvatarInitials;
            TxtHeaderInitials.Visibility = dialog.ShowTextAvatarInitials ? Visibility.Visible : Visibility.Collapsed;
            IconHeaderSaved.Visibility = dialog.ShowSavedAvatarIcon ? Visibility.Visible : Visibility.Collapsed;
            IconHeaderGeneral.Visibility = Visibility.Collapsed;
            IconHeaderTask.Visibility = Visibility.Collapsed;
        }
        else
        {
            HeaderDmAvatarGrid.Visibility = Visibility.Visible;
            EllipseHeaderDmAvatar.Fill = dialog.AvatarBackgroundBrush;
            HeaderDmOnlineDot.Visibility = Visibility.Collapsed;
            TxtHeaderInitials.Visibility = Visibility.Collapsed;
            IconHeaderSaved.Visibility = Visibility.Collapsed;
            IconHeaderGeneral.Visibility = dialog.ShowGeneralAvatarIcon ? Visibility.Visible : Visibility.Collapsed;
            IconHeaderTask.Visibility = dialog.ShowTaskAvatarIcon ? Visibility.Visible : Visibility.Collapsed;
            BadgeThreadWbs.Visibility = dialog.IsGeneralThread ? Visibility.Collapsed : Visibility.Visible;
            TxtHeaderBadge.Text = dialog.BadgeTitle;
        }
        TxtHeaderTitle.Text = dialog.DisplayTitle;
        this.UpdateHeaderStatusOnly();
        BadgeHeaderMuted.Visibility = _session.IsThreadMuted(dialog.ThreadId) ? Visibility.Visible : Visibility.Collapsed;
        BtnHeaderChatInfo.Cursor = Cursors.Hand;

        // Voice and video calls need a direct message that isn't saved messages.
        bool isDirectCallable = dialog.IsDirectMessage && !dialog.EffectiveIsSavedMessages;
        var dialogProject = _session.ResolveProjectForDialog(dialog);

        // Show the project pill only when the topbar is in individual scope and the
        // selected dialog is project-scoped — otherwise there's nothing meaningful to
        // navigate to. Saved Messages and DMs are intentionally excluded.
        bool showProjectPill = !hasProjectScope
            && dialogProject is not null
            && !dialogProject.IsNonProjectScope
            && !dialog.EffectiveIsDirectMessage
            && !dialog.EffectiveIsSavedMessages;
        if (BtnHeaderProjectPill is not null)
        {
            BtnHeaderProjectPill.Visibility = showProjectPill ? Visibility.Visible : Visibility.Collapsed;
            if (showProjectPill && dialogProject is not null)
            {
                if (TxtHeaderProjectPillLabel is not null)
                    TxtHeaderProjectPillLabel.Text = dialogProject.DisplayTitle;
                BtnHeaderProjectPill.ToolTip = $"Open {dialogProject.DisplayTitle} topics in sidebar";
            }
        }

        // && binds tighter than ||, so this is true for a project scope OR a dialog whose project
        // is a real project. For example, individual scope with a dialog in a project gives true.
        bool hasGroupScope = hasProjectScope
            || dialogProject is not null
            && !dialogProject.IsNonProjectScope;
        // A group call also needs a dialog that is neither a DM nor saved messages. The tooltip
        // below uses hasGroupScope alone.
        bool canStartGroupCall = hasGroupScope && !dialog.EffectiveIsSavedMessages && !dialog.IsDirectMessage;

        BtnHeaderCall.IsEnabled = isDirectCallable;
        BtnHeaderCall.Visibility = isDirectCallable ? Visibility.Visible : Visibility.Collapsed;
        BtnHeaderVideo.IsEnabled = isDirectCallable;
        BtnHeaderVideo.Visibility = isDirectCallable ? Visibility.Visible : Visibility.Collapsed;

        BtnHeaderMore.IsEnabled = true;
        BtnHeaderGroupCall.IsEnabled = canStartGroupCall;
        BtnHeaderGroupCall.Visibility = canStartGroupCall ? Visibility.Visible : Visibility.Collapsed;

        // Pending deletes are checked against the first message's thread; moving to another thread
        // closes the delete modal.
        if (_pendingDeleteMessages.Count > 0 && !string.Equals(_pendingDeleteMessages[0].ThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
            CloseDeleteMessageModal(force: true);

        if (_pendingClearDialog != null && !_session.CanKeepDialogOpenInScope(_pendingClearDialog, _session.SelectedProject))
            CloseClearHistoryModal(force: true);

        if (_pendingDeleteChatDialog != null && !_session.CanKeepDialogOpenInScope(_pendingDeleteChatDialog, _session.SelectedProject))
            CloseDeleteChatModal(force: true);

        BtnHeaderGroupCall.ToolTip = hasGroupScope
            ? "Call teammates or start a project group call"
            : "Group calls are disabled on Individual scope — select a project first";

        UpdateGroupCallBanner(_session.ActiveGroupCall);
        UpdateThreadEmptyAndLoadingUi();
        RefreshTaskContextCardForActiveDialog(forceRefresh: false);
        UpdateLoadOlderButtonVisibility(null);
        UpdateComposerPrimaryActionUi();
        UpdateComposerExpandButtonVisibility();
        UpdateComposerAiButtonVisibility();
        UpdateComposerRfiPollButtonVisibility();
        RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
    }

    /// <summary>
    /// For a selected thread with no messages, the loading flag picks either the shimmer or the
    /// empty hint; once there are messages, neither shows. With no thread, only the no-chat panel
    /// shows.
    /// </summary>
    private void UpdateThreadEmptyAndLoadingUi()
    {
        bool hasThread = _session.SelectedDialog != null;
        bool hasMessages = _session.ActiveMessages.Count > 0;
        bool isLoading = hasThread && !hasMessages && _session.IsLoadingActiveThreadMessages;
        bool showEmpty = hasThread && !hasMessages && !_session.IsLoadingActiveThreadMessages;

        SetThreadShimmerVisible(isLoading);

        if (PnlEmptyThreadHint != null)
            PnlEmptyThreadHint.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;

        if (PnlNoChatSelected != null)
            PnlNoChatSelected.Visibility = hasThread ? Visibility.Collapsed : Visibility.Visible;
    }
}
