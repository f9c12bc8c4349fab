/*
 * Drives the weekly progress side drawer and its S-curve overlay from the main window. The open
 * paths close competing panels, show and size the drawer, drop cached state when the project key
 * changes, show a loading state and then call LoadWeeklyProgressAsync. That method fetches a
 * snapshot through the session and renders either the snapshot or an error. State shared by these
 * methods lives in the _weeklyProgress fields: the target dialog, the last snapshot, the chosen
 * revision or as-of date, the preferred view mode and outline level, and one cancellation source
 * so that only the newest load can render. Drawer events update that state and then start another
 * load or act on the cached snapshot.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Shows the drawer with a prompt and no data, and clears every cached selection so that a
    /// later open starts fresh.
    /// </summary>
    private void OpenWeeklyProgressDrawerEmptyPrompt()
    {
        // Only one right-side panel is shown at a time, so every competing drawer and overlay is
        // closed before this one appears.
        HideComposerFormattingPopups();
        if (IsSubThreadDrawerOpen) { CloseSubThreadDrawer(); }
        if (IsRemindersDrawerOpen) { CloseRemindersDrawer(); }
        if (IsTodoWorkspaceOverlayOpen) { CloseTodoWorkspace(); }
        if (IsChecklistOverlayOpen) { CloseChecklistOverlay(); }
        if (IsDownloadSettingsOverlayOpen) { CloseDownloadSettingsModal(false); }
        if (IsChatInfoOverlayOpen) { CloseChatInfoOverlay(); }
        if (IsTodayTasksDrawerOpen) { CloseTodayTasksDrawer(); }

        // Captured before the visibility changes below, so the slide-in animation runs only on a
        // move from closed to open.
        var openingFromClosed = !IsWeeklyProgressDrawerOpen;
        var drawer = EnsureWeeklyProgressDrawer();
        drawer.WeeklyProgressDrawerRoot.Visibility = Visibility.Visible;
        HostWeeklyProgressDrawer.Visibility = Visibility.Visible;

        if (PnlTaskContextCard is { Visibility: Visibility.Visible }) { UpdateTaskContextCardResponsiveMode(force: true); }
        if (ChatInfoSplitter != null) { ChatInfoSplitter.Visibility = Visibility.Visible; }
        // The right margin is 5 here and 10 in CloseWeeklyProgressDrawer, which narrows the gap
        // beside the splitter while the drawer column is shown.
        if (RightChatStageHost != null) { RightChatStageHost.Margin = new Thickness(3, 2, 5, 10); }
        SyncChatInfoDrawerResponsiveWidth();
        RefreshWorkspaceSplitConstraints();

        if (openingFromClosed)
        {
            DiscussMotionHelper.AnimateSlideInFromRight(drawer.WeeklyProgressDrawerRoot, 24);
        }

        // The last project key is also cleared, so the next OpenWeeklyProgressDrawer call sees a
        // key change and resets, unless that project's key is also empty.
        _weeklyProgressTargetDialog = null;
        _weeklyProgressSnapshot = null;
        _weeklyProgressSelectedRevId = null;
        _weeklyProgressSelectedAsOfDate = null;
        _weeklyProgressLastProjectKey = string.Empty;
        drawer.SetError("Select a project chat", "Open any project chat or General Project Discussion to inspect live & historical weekly progress.", showRetry: false);
        SyncHamburgerMenuThemeUi();
    }

    /// <summary>
    /// Returns silently when the user is signed out or a login or lock overlay is up. Shows an
    /// error toast unless the dialog is a general thread that is neither a direct message nor saved
    /// messages.
    /// </summary>
    internal void OpenWeeklyProgressDrawer(
        DiscussDialogItem dialog,
        WeeklyProgressViewMode initialMode = WeeklyProgressViewMode.WorkPackages,
        int preferredOutlineLevel = 0)
    {
        if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen) { return; }
        if (dialog == null
            || !dialog.IsGeneralThread
            || dialog.EffectiveIsDirectMessage
            || DiscussDialogItem.IsSavedMessagesThreadKey(dialog.ThreadId, dialog.TaskId))
        {
            ShowChatToast("Run /progress inside a project's General Project Discussion.", isError: true);
            return;
        }

        HideComposerFormattingPopups();
        if (IsSubThreadDrawerOpen) { CloseSubThreadDrawer(); }
        if (IsRemindersDrawerOpen) { CloseRemindersDrawer(); }
        if (IsTodoWorkspaceOverlayOpen) { CloseTodoWorkspace(); }
        if (IsChecklistOverlayOpen) { CloseChecklistOverlay(); }
        if (IsDownloadSettingsOverlayOpen) { CloseDownloadSettingsModal(false); }
        if (IsChatInfoOverlayOpen) { CloseChatInfoOverlay(); }
        if (IsTodayTasksDrawerOpen) { CloseTodayTasksDrawer(); }

        var openingFromClosed = !IsWeeklyProgressDrawerOpen;
        var drawer = EnsureWeeklyProgressDrawer();
        drawer.WeeklyProgressDrawerRoot.Visibility = Visibility.Visible;
        HostWeeklyProgressDrawer.Visibility = Visibility.Visible;

        if (PnlTaskContextCard is { Visibility: Visibility.Visible }) { UpdateTaskContextCardResponsiveMode(force: true); }
        if (ChatInfoSplitter != null) { ChatInfoSplitter.Visibility = Visibility.Visible; }
        if (RightChatStageHost != null) { RightChatStageHost.Margin = new Thickness(3, 2, 5, 10); }
        SyncChatInfoDrawerResponsiveWidth();
        RefreshWorkspaceSplitConstraints();

        // Mode and outline level are stored here so that LoadWeeklyProgressAsync can apply them
        // when the snapshot arrives.
        _weeklyProgressTargetDialog = dialog;
        _weeklyProgressPreferredMode = initialMode;
        _weeklyProgressPreferredOutlineLevel = preferredOutlineLevel;

        // The cached snapshot and the revision or date choice survive a reopen only for the same
        // project key, compared ignoring case. For example, "A1" followed by "a1" keeps the
        // choice, while any other key resets to latest.
        var projectKey = ResolveProjectKeyForWeeklyProgress(dialog);
        if (!string.Equals(projectKey, _weeklyProgressLastProjectKey, StringComparison.OrdinalIgnoreCase))
        {
            _weeklyProgressSnapshot = null;
            _weeklyProgressSelectedRevId = null;
            _weeklyProgressSelectedAsOfDate = null;
            _weeklyProgressLastProjectKey = projectKey;
        }

        if (openingFromClosed)
        {
            DiscussMotionHelper.AnimateSlideInFromRight(drawer.WeeklyProgressDrawerRoot, 24);
        }

        var project = _session.ResolveProjectForDialog(dialog);
        // The heading falls back from DisplayName to Name to the dialog title, and the revision
        // label falls back to "REV 0" when RevCode is blank.
        var heading = !string.IsNullOrWhiteSpace(project?.DisplayName) ? project!.DisplayName
            : !string.IsNullOrWhiteSpace(project?.Name) ? project!.Name!
            : dialog.DisplayTitle;
        var revLabel = !string.IsNullOrWhiteSpace(project?.RevCode) ? project!.RevCode : "REV 0";
        // The loading state shows at once; LoadWeeklyProgressAsync sets it again from the same
        // sources before fetching.
        drawer.SetLoading(heading, revLabel);
        SyncHamburgerMenuThemeUi();

        // The kept revision and date are passed on, so reopening the same project restores a
        // historical view instead of the latest one.
        RunUiAsync(() => LoadWeeklyProgressAsync(dialog, forceRefresh: false, revId: _weeklyProgressSelectedRevId, asOfDate: _weeklyProgressSelectedAsOfDate), "OpenWeeklyProgressDrawer");
    }

    /// <summary>
    /// Closes the S-curve overlay first, since it is fed from this drawer's snapshot, then cancels
    /// any load in progress so its result cannot render into a hidden drawer.
    /// </summary>
    internal void CloseWeeklyProgressDrawer()
    {
        if (IsWeeklyProgressSCurveOverlayOpen) { CloseWeeklyProgressSCurveModal(); }
        CancelAndDisposeWeeklyProgressCts();

        var drawer = _weeklyProgressDrawerControl;
        if (drawer != null && drawer.WeeklyProgressDrawerRoot.Visibility != Visibility.Collapsed)
        {
            DiscussMotionHelper.ResetMotionState(drawer.WeeklyProgressDrawerRoot);
            drawer.WeeklyProgressDrawerRoot.Visibility = Visibility.Collapsed;
        }

        if (HostWeeklyProgressDrawer != null)
        {
            HostWeeklyProgressDrawer.Visibility = Visibility.Collapsed;
        }

        // The snapshot and last project key are kept, so OpenSCurveStudioFromUi can reuse the
        // snapshot. Clearing revision and date makes a reopen load the latest data.
        _weeklyProgressTargetDialog = null;
        _weeklyProgressSelectedRevId = null;
        _weeklyProgressSelectedAsOfDate = null;

        if (PnlTaskContextCard is { Visibility: Visibility.Visible })
        {
            UpdateTaskContextCardResponsiveMode(force: true);
        }

        // The splitter and right column are shared with the right inspector drawer, so they return
        // to auto-sized defaults only when that drawer is not open too.
        if (!IsRightInspectorDrawerOpen)
        {
            if (ChatInfoSplitter != null)
            {
                ChatInfoSplitter.Visibility = Visibility.Collapsed;
            }

            if (ColRightChatInfo != null)
            {
                ColRightChatInfo.MinWidth = 0;
                ColRightChatInfo.MaxWidth = double.PositiveInfinity;
                ColRightChatInfo.Width = GridLength.Auto;
            }

            if (RightChatStageHost != null)
            {
                RightChatStageHost.Margin = new Thickness(3, 2, 10, 10);
            }
        }

        RefreshWorkspaceSplitConstraints();
        SyncHamburgerMenuThemeUi();
    }

    /// <summary>
    /// Keeps an open drawer pointed at the project of the selected chat. It is skipped while
    /// EnsureWeeklyProgressTargetDialogActiveAsync navigates, because that navigation changes the
    /// selection on the drawer's behalf.
    /// </summary>
    internal void SyncWeeklyProgressWithActiveSelection()
    {
        if (_isNavigatingFromWeeklyProgress || !IsWeeklyProgressDrawerOpen || _weeklyProgressDrawerControl is null)
        {
            return;
        }

        var active = _session.SelectedDialog;
        // Direct messages, saved messages and the "NON_PROJECT" scope have no schedule, so all
        // cached state is cleared and the prompt is shown.
        if (active is null
            || active.EffectiveIsDirectMessage
            || DiscussDialogItem.IsSavedMessagesThreadKey(active.ThreadId, active.TaskId)
            || string.Equals(active.ProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
        {
            _weeklyProgressTargetDialog = null;
            _weeklyProgressSnapshot = null;
            _weeklyProgressSelectedRevId = null;
            _weeklyProgressSelectedAsOfDate = null;
            _weeklyProgressLastProjectKey = string.Empty;
            _weeklyProgressDrawerControl.SetError(
                title: "Select a project chat",
                subtitle: "Open a project's General Project Discussion to inspect live weekly progress.",
                showRetry: false);
            return;
        }

        var projectKey = ResolveProjectKeyForWeeklyProgress(active);
        // An unchanged project key reloads nothing, so moving between threads of one project keeps
        // the snapshot and any historical selection.
        if (!string.Equals(projectKey, _weeklyProgressLastProjectKey, StringComparison.OrdinalIgnoreCase))
        {
            // A non-general thread is mapped to its project's general dialog, the only kind of
            // dialog that OpenWeeklyProgressDrawer and sharing accept.
            var target = active.IsGeneralThread
                ? active
                : FindGeneralDialogForProjectKey(projectKey);

            // When no general dialog is found, the drawer keeps the previous project and the key
            // is not updated, so the next selection change tries the lookup again.
            if (target != null)
            {
                _weeklyProgressTargetDialog = target;
                _weeklyProgressLastProjectKey = projectKey;
                _weeklyProgressSnapshot = null;
                _weeklyProgressSelectedRevId = null;
                _weeklyProgressSelectedAsOfDate = null;

                var project = _session.ResolveProjectForDialog(target);
                _weeklyProgressDrawerControl.SetLoading(
                    !string.IsNullOrWhiteSpace(project?.DisplayName) ? project!.DisplayName :
                    !string.IsNullOrWhiteSpace(project?.Name) ? project!.Name! :
                    target.DisplayTitle,
                    !string.IsNullOrWhiteSpace(project?.RevCode) ? project!.RevCode : "REV 0");

                RunUiAsync(() => LoadWeeklyProgressAsync(target, forceRefresh: false, revId: null, asOfDate: null), "SyncWeeklyProgressWithActiveSelection");
            }
        }
    }

    /// <summary>
    /// Prefers the resolved project's EffectiveFileKey, then the dialog's ProjectFile, then an
    /// empty string. The result is trimmed so that padded keys still compare equal.
    /// </summary>
    private string ResolveProjectKeyForWeeklyProgress(DiscussDialogItem dialog)
    {
        var project = _session.ResolveProjectForDialog(dialog);
        return (!string.IsNullOrWhiteSpace(project?.EffectiveFileKey)
                ? project!.EffectiveFileKey!
                : dialog.ProjectFile ?? string.Empty)
            .Trim();
    }

    /// <summary>
    /// Returns null for a blank key. Otherwise it passes the first non-project-scope project whose
    /// EffectiveFileKey or ScheduleFile matches the key, ignoring case, to the session, or passes
    /// null when nothing matches.
    /// </summary>
    private DiscussDialogItem? FindGeneralDialogForProjectKey(string projectKey)
    {
        if (string.IsNullOrWhiteSpace(projectKey))
        {
            return null;
        }

        var project = _session.Projects.FirstOrDefault(p =>
            p is { IsNonProjectScope: false } &&
            (string.Equals(p.EffectiveFileKey, projectKey, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(p.ScheduleFile, projectKey, StringComparison.OrdinalIgnoreCase)));

        return _session.ResolveGeneralDialogForProject(project);
    }

    /// <summary>
    /// Interlocked.Exchange takes the source out of the field before cancelling, so only one caller
    /// ever gets each instance to cancel and dispose. Errors from Cancel and Dispose are ignored.
    /// </summary>
    private void CancelAndDisposeWeeklyProgressCts()
    {
        var previous = Interlocked.Exchange(ref _weeklyProgressLoadCts, null);
        if (previous != null)
        {
            try { previous.Cancel(); } catch { }
            try { previous.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Fetches a snapshot for the dialog, optionally at a revision or an as-of date, then renders
    /// it or an error. It does nothing when the window is closing, the user is signed out, or the
    /// drawer is closed or not yet created.
    /// </summary>
    private async Task LoadWeeklyProgressAsync(
        DiscussDialogItem targetDialog,
        bool forceRefresh,
        int? revId = null,
        string? asOfDate = null)
    {
        if (_allowClose || !_session.Auth.HasAnyToken || _weeklyProgressDrawerControl is null || !IsWeeklyProgressDrawerOpen) { return; }

        // Closing the overlay stops it from showing the previous snapshot while another loads. It
        // is updated in place later only if it was reopened during the fetch.
        if (IsWeeklyProgressSCurveOverlayOpen) { CloseWeeklyProgressSCurveModal(); }

        CancelAndDisposeWeeklyProgressCts();
        var newCts = new CancellationTokenSource();
        // The stored source is the one the next load or CloseWeeklyProgressDrawer cancels.
        // Anything found in the field is cancelled and disposed the same way as in
        // CancelAndDisposeWeeklyProgressCts.
        var oldCts = Interlocked.Exchange(ref _weeklyProgressLoadCts, newCts);
        if (oldCts != null)
        {
            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }

        var ct = newCts.Token;
        // Compared after the await, so that a result started under an earlier session generation
        // is discarded.
        var startGen = _session.SessionGeneration;
        var project = _session.ResolveProjectForDialog(targetDialog);
        var heading = !string.IsNullOrWhiteSpace(project?.DisplayName) ? project!.DisplayName
            : !string.IsNullOrWhiteSpace(project?.Name) ? project!.Name!
            : targetDialog.DisplayTitle;
        var revLabel = !string.IsNullOrWhiteSpace(project?.RevCode) ? project!.RevCode : "REV 0";
        _weeklyProgressDrawerControl.SetLoading(heading, revLabel);

        try
        {
            var result = await _session.FetchWeeklyProgressAsync(
                targetDialog, forceRefresh, ct,
                revId, asOfDate);

            // After the await, any of these means a newer load, a close or a session change has
            // happened, so the result is dropped without touching the UI.
            if (ct.IsCancellationRequested || _allowClose || _session.SessionGeneration != startGen || !IsWeeklyProgressDrawerOpen)
            {
                return;
            }

            // Applied only if the drawer still targets this dialog, by reference or by ThreadId
            // ignoring case. A new instance of the same thread still counts as a match.
            if (!ReferenceEquals(_weeklyProgressTargetDialog, targetDialog)
                && !string.Equals(_weeklyProgressTargetDialog?.ThreadId, targetDialog.ThreadId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (result.Success && result.Snapshot is not null)
            {
                // The cached snapshot is what OpenWeeklyProgressSCurveStudio and
                // OpenSCurveStudioFromUi read, so they can open without fetching again.
                _weeklyProgressSnapshot = result.Snapshot;
                _weeklyProgressDrawerControl.SetSnapshot(
                    result.Snapshot,
                    _weeklyProgressPreferredMode,
                    _weeklyProgressPreferredOutlineLevel,
                    _session.CanCurrentUserRunProjectExportCommands);

                if (IsWeeklyProgressSCurveOverlayOpen && _weeklyProgressSCurveOverlayControl != null)
                {
                    _weeklyProgressSCurveOverlayControl.SetSnapshot(
                        result.Snapshot,
                        _session.CanCurrentUserRunProjectExportCommands,
                        null,
                        0,
                        null);
                }
                else if (_weeklyProgressAutoExpandSCurveOnLoad)
                {
                    // The auto-expand request set by OpenSCurveStudioFromUi is used once, so only
                    // the first successful load after it opens the studio.
                    _weeklyProgressAutoExpandSCurveOnLoad = false;
                    OpenWeeklyProgressSCurveStudio(null);
                }
            }
            else
            {
                // A failed load also clears the auto-expand request, so a later successful load
                // does not open the studio by itself.
                _weeklyProgressAutoExpandSCurveOnLoad = false;
                _weeklyProgressSnapshot = null;

                // Not-found shows without a retry button, while other failures offer one. When the
                // result carries no message, the publish hint is shown in both cases.
                _weeklyProgressDrawerControl.SetError(
                    result.IsNotFound ? "No schedule published yet" : "Unable to load progress",
                    string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? "Publish a project schedule from EVTAREL.Scheduler first."
                        : result.ErrorMessage,
                    showRetry: !result.IsNotFound);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancelling this load is silent. Any other exception is logged and, unless the load
            // was cancelled or the drawer closed meanwhile, shown as a connection error that can
            // be retried.
            DiscussDiagnosticLogger.TraceSwallowed("MainWindow.WeeklyProgress", "LoadWeeklyProgressAsync", ex);
            if (!ct.IsCancellationRequested && IsWeeklyProgressDrawerOpen && _weeklyProgressDrawerControl != null)
            {
                _weeklyProgressDrawerControl.SetError(
                    "Unable to load progress",
                    "Could not reach the server. Check your connection and try again.",
                    showRetry: true);
            }
        }
    }

    private void WeeklyProgress_RefreshRequested()
    {
        if (!IsWeeklyProgressDrawerOpen)
        {
            return;
        }

        // Falls back to the general dialog of the active selection when the drawer has no target,
        // for example after the empty prompt.
        var target = _weeklyProgressTargetDialog ?? ResolveGeneralDialogForActiveSelection();
        if (target is null)
        {
            ShowChatToast("Open a project's General Project Discussion first.", isError: true);
            return;
        }

        _weeklyProgressTargetDialog = target;
        // Reading the drawer's current mode and outline level keeps the user's view when the
        // reload renders again.
        _weeklyProgressPreferredMode = _weeklyProgressDrawerControl?.ActiveMode ?? _weeklyProgressPreferredMode;
        _weeklyProgressPreferredOutlineLevel = _weeklyProgressDrawerControl?.SelectedOutlineLevel ?? _weeklyProgressPreferredOutlineLevel;
        // Only this path forces a refresh; the revision and date are kept, so a refresh reloads
        // the same historical view.
        RunUiAsync(() => LoadWeeklyProgressAsync(target, forceRefresh: true, revId: _weeklyProgressSelectedRevId, asOfDate: _weeklyProgressSelectedAsOfDate), "WeeklyProgress_RefreshRequested");
    }

    private void WeeklyProgress_RevisionSelected(int revId)
    {
        // Revision ids of zero or less are ignored.
        if (!IsWeeklyProgressDrawerOpen || revId <= 0) { return; }

        var target = _weeklyProgressTargetDialog ?? ResolveGeneralDialogForActiveSelection();
        if (target is null) { return; }

        _weeklyProgressTargetDialog = target;
        _weeklyProgressPreferredMode = _weeklyProgressDrawerControl?.ActiveMode ?? _weeklyProgressPreferredMode;
        _weeklyProgressPreferredOutlineLevel = _weeklyProgressDrawerControl?.SelectedOutlineLevel ?? _weeklyProgressPreferredOutlineLevel;
        _weeklyProgressSelectedRevId = revId;
        // Picking a revision clears the date, while picking a date keeps the revision and is sent
        // together with it.
        _weeklyProgressSelectedAsOfDate = null;

        RunUiAsync(() => LoadWeeklyProgressAsync(target, forceRefresh: false, revId: _weeklyProgressSelectedRevId, asOfDate: null), "WeeklyProgress_RevisionSelected");
    }

    private void WeeklyProgress_HistoryDateSelected(string isoDate)
    {
        if (!IsWeeklyProgressDrawerOpen || string.IsNullOrWhiteSpace(isoDate)) { return; }

        var target = _weeklyProgressTargetDialog ?? ResolveGeneralDialogForActiveSelection();
        if (target is null) { return; }

        _weeklyProgressTargetDialog = target;
        _weeklyProgressPreferredMode = _weeklyProgressDrawerControl?.ActiveMode ?? _weeklyProgressPreferredMode;
        _weeklyProgressPreferredOutlineLevel = _weeklyProgressDrawerControl?.SelectedOutlineLevel ?? _weeklyProgressPreferredOutlineLevel;
        // The date is only trimmed; its format is left to the session fetch.
        _weeklyProgressSelectedAsOfDate = isoDate.Trim();

        RunUiAsync(() => LoadWeeklyProgressAsync(target, forceRefresh: false, revId: _weeklyProgressSelectedRevId, asOfDate: _weeklyProgressSelectedAsOfDate), "WeeklyProgress_HistoryDateSelected");
    }

    private void WeeklyProgress_ResetToLatestRequested()
    {
        if (!IsWeeklyProgressDrawerOpen) { return; }

        var target = _weeklyProgressTargetDialog ?? ResolveGeneralDialogForActiveSelection();
        if (target is null) { return; }

        _weeklyProgressTargetDialog = target;
        _weeklyProgressPreferredMode = _weeklyProgressDrawerControl?.ActiveMode ?? _weeklyProgressPreferredMode;
        _weeklyProgressPreferredOutlineLevel = _weeklyProgressDrawerControl?.SelectedOutlineLevel ?? _weeklyProgressPreferredOutlineLevel;
        // Clearing both selections returns to the live schedule, and unlike Refresh it does not
        // force a refresh.
        _weeklyProgressSelectedRevId = null;
        _weeklyProgressSelectedAsOfDate = null;

        RunUiAsync(() => LoadWeeklyProgressAsync(target, forceRefresh: false, revId: null, asOfDate: null), "WeeklyProgress_ResetToLatestRequested");
    }

    private void WeeklyProgress_ShareToChatRequested(
        WeeklyProgressSnapshot snapshot,
        WeeklyProgressViewMode mode,
        int outlineLevel)
    {
        // The snapshot, mode and outline level come from the drawer's event arguments, not from
        // the cached fields.
        RunUiAsync(() => HandleShareWeeklyProgressToChatAsync(snapshot, mode, outlineLevel), "WeeklyProgress_ShareToChatRequested");
    }

    private async Task<DiscussDialogItem?> EnsureWeeklyProgressTargetDialogActiveAsync(DiscussDialogItem targetDialog)
    {
        // Makes the target's general dialog the active chat. Returns it, or null when the window
        // is closing, the user is signed out or navigation yields nothing.
        if (_allowClose || !_session.Auth.HasAnyToken || targetDialog is null) { return null; }

        // Set for the whole navigation and cleared in finally, so
        // SyncWeeklyProgressWithActiveSelection ignores the selection changes made here even if
        // navigation throws.
        _isNavigatingFromWeeklyProgress = true;
        try
        {
            if (_isGlobalSearchOpen) { CloseGlobalSearchPanel(); }

            // The sidebar filter and search state is read before the await and acted on after
            // navigation completes.
            var needsSidebarReset = _isQuickPeopleMode
                || _activeFilterButton == BtnFilterPeople
                || _session.ActiveFilter != DialogFilterKind.All
                || !string.IsNullOrWhiteSpace(TxtSearchQuery?.Text);

            var dialog = await _session.NavigateToGeneralProjectDialogAsync(targetDialog);
            if (dialog is null || _allowClose) { return null; }
            // The dialog returned by navigation replaces the target, so later shares and loads use
            // that instance.
            _weeklyProgressTargetDialog = dialog;

            if (needsSidebarReset)
            {
                if (_isQuickPeopleMode || _activeFilterButton == BtnFilterPeople || _session.ActiveFilter == DialogFilterKind.All)
                {
                    _isQuickPeopleMode = false;
                    if (TxtSearchQuery != null && !string.IsNullOrEmpty(TxtSearchQuery.Text))
                    {
                        TxtSearchQuery.Text = string.Empty;
                    }
                    _activeFilterButton = BtnFilterAll;
                    ApplyFilterUi(DialogFilterKind.All);
                }
            }

            // The project combo, list selection and header sync last, after any filter reset, so
            // they reflect the navigated dialog.
            SyncSelectedProjectCombo();
            SyncDialogListSelection();
            UpdateHeaderFromSession();
            return dialog;
        }
        finally
        {
            _isNavigatingFromWeeklyProgress = false;
        }
    }

    /// <summary>
    /// Checks that the target is a general project thread and that the snapshot belongs to its
    /// project. It then formats markdown, switches to that chat and sends the message, keeping the
    /// drawer busy while it does.
    /// </summary>
    private async Task HandleShareWeeklyProgressToChatAsync(
        WeeklyProgressSnapshot snapshot,
        WeeklyProgressViewMode mode,
        int outlineLevel)
    {
        if (_weeklyProgressDrawerControl is null || !_session.Auth.HasAnyToken)
        {
            return;
        }

        var target = _weeklyProgressTargetDialog;
        if (target is null || !target.IsGeneralThread || target.EffectiveIsDirectMessage
            || DiscussDialogItem.IsSavedMessagesThreadKey(target.ThreadId, target.TaskId))
        {
            ShowChatToast("Open the project's General Project Discussion before sharing.", isError: true);
            return;
        }

        var projectKey = ResolveProjectKeyForWeeklyProgress(target);
        // The mismatch check runs only when both keys are non-blank. On a mismatch a refresh
        // starts instead of a share, and the user shares again once the right project's data
        // loads.
        if (!string.IsNullOrWhiteSpace(snapshot.ProjectFile)
            && !string.IsNullOrWhiteSpace(projectKey)
            && !string.Equals(snapshot.ProjectFile, projectKey, StringComparison.OrdinalIgnoreCase))
        {
            ShowChatToast("Snapshot does not match the active project chat. Refreshing...", isError: true);
            WeeklyProgress_RefreshRequested();
            return;
        }

        var markdown = WeeklyProgressMarkdownFormatter.FormatShareMarkdown(snapshot, mode, outlineLevel);
        // Blank markdown means there is nothing to share, and the method returns before the busy
        // state is set.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        // Busy is cleared in finally with a null-conditional call, since the control field is read
        // again after the awaits.
        _weeklyProgressDrawerControl.SetShareBusy(true);
        try
        {
            var activeGeneral = await EnsureWeeklyProgressTargetDialogActiveAsync(target);
            if (activeGeneral is null || _allowClose)
            {
                return;
            }

            await _session.SendTextMessageToDialogAsync(activeGeneral, markdown);
            PlaySubtleAcousticCue(DiscussAcousticCue.Send);
            ShowChatToast($"Shared weekly progress to {activeGeneral.DisplayTitle}.");
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("MainWindow.WeeklyProgress", "HandleShareWeeklyProgressToChatAsync", ex);
            ShowChatToast("Could not share weekly progress to chat.", isError: true);
        }
        finally
        {
            _weeklyProgressDrawerControl?.SetShareBusy(false);
        }
    }

    private void WeeklyProgress_ExportCommandRequested(string commandName)
    {
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return;
        }

        var target = _weeklyProgressTargetDialog;
        if (target is null || !target.IsGeneralThread || target.EffectiveIsDirectMessage)
        {
            ShowChatToast("Open a project's General Project Discussion to run exports.", isError: true);
            return;
        }

        if (!_session.CanCurrentUserRunProjectExportCommands)
        {
            ShowChatToast("Only Tenant Admins, Project Managers, and Planners can run this command.", isError: true);
            return;
        }

        if (!DiscussSlashCommandService.TryParseCommand($"/{commandName.Trim().TrimStart('/')}", out var invocation) || invocation is null)
        {
            // A command that fails to parse is dropped without a toast.
            return;
        }

        if (IsWeeklyProgressSCurveOverlayOpen)
        {
            CloseWeeklyProgressSCurveModal();
        }

        RunUiAsync(() => HandleWeeklyProgressExportCommandAsync(target, invocation), "WeeklyProgress_ExportCommandRequested");
    }

    private void WeeklyProgress_ExpandSCurveRequested()
    {
        OpenWeeklyProgressSCurveStudio(null);
    }

    private void WeeklyProgress_ScopeSCurveRequested(WeeklyProgressScopeItem? scopeItem)
    {
        if (scopeItem is null)
        {
            OpenWeeklyProgressSCurveStudio(null);
            return;
        }

        // The scope is identified by Key, then Wbs, then Name, whichever is first non-blank. A
        // null item opens the studio with no preferred scope.
        var key = !string.IsNullOrWhiteSpace(scopeItem.Key)
            ? scopeItem.Key
            : !string.IsNullOrWhiteSpace(scopeItem.Wbs)
                ? scopeItem.Wbs
                : scopeItem.Name;
        OpenWeeklyProgressSCurveStudio(key);
    }

    private void WeeklyProgress_OpenTodayOverdueRequested()
    {
        OpenTodayTasksDrawer(TodayTaskFilterKind.Overdue);
    }

    /// <summary>
    /// Opens the studio directly when the cached snapshot belongs to the active project and has an
    /// effective S-curve. Otherwise it sets auto-expand and opens the drawer, whose load opens the
    /// studio when a snapshot arrives.
    /// </summary>
    internal void OpenSCurveStudioFromUi()
    {
        var target = ResolveGeneralDialogForActiveSelection();
        if (target is null)
        {
            ShowChatToast("Open any project chat first to inspect its S-Curve Studio.", isError: true);
            return;
        }

        var targetProjectKey = ResolveProjectKeyForWeeklyProgress(target);
        var snapshotBelongsToTarget = _weeklyProgressSnapshot is not null &&
                                      string.Equals(_weeklyProgressSnapshot.ProjectFile, targetProjectKey, StringComparison.OrdinalIgnoreCase);

        if (snapshotBelongsToTarget && _weeklyProgressSnapshot!.GetEffectiveSCurve() is not null)
        {
            _weeklyProgressTargetDialog = target;
            OpenWeeklyProgressSCurveStudio(null);
            return;
        }

        // If OpenWeeklyProgressDrawer returns early, this flag stays set until the next load uses
        // it or clears it.
        _weeklyProgressAutoExpandSCurveOnLoad = true;
        OpenWeeklyProgressDrawer(target, _weeklyProgressPreferredMode, _weeklyProgressPreferredOutlineLevel);
    }

    private void OpenWeeklyProgressSCurveStudio(string? preferredScopeKey)
    {
        // Needs a cached snapshot; a null GetEffectiveSCurve result is reported as too few weekly
        // checkpoints.
        if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen || _weeklyProgressSnapshot is null)
        {
            return;
        }

        if (_weeklyProgressSnapshot.GetEffectiveSCurve() is null)
        {
            ShowChatToast("At least 2 weekly checkpoints are required for the S-Curve Studio.", isError: true);
            return;
        }

        var overlay = EnsureWeeklyProgressSCurveOverlay();
        var activeMode = _weeklyProgressDrawerControl?.ActiveMode ?? WeeklyProgressViewMode.WorkPackages;
        var optionalOutlineLevel = _weeklyProgressDrawerControl?.SelectedOutlineLevel ?? 0;

        // The Outline tab is chosen only in outline-level mode when the snapshot's SCurve has
        // outline scopes; otherwise the Baseline tab is chosen.
        var preferTab = activeMode == WeeklyProgressViewMode.OutlineLevels
            && _weeklyProgressSnapshot.SCurve?.HasOutlineScopes == true
            ? SCurveStudioScopeTab.OutlineLevels
            : SCurveStudioScopeTab.WorkPackages;

        overlay.SetSnapshot(_weeklyProgressSnapshot, _session.CanCurrentUserRunProjectExportCommands, preferTab, optionalOutlineLevel, preferredScopeKey);
        overlay.SCurveOverlay.Visibility = Visibility.Visible;
        HostWeeklyProgressSCurveOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(overlay.SCurveCard, overlay.SCurveOverlay, offsetY: 8);
    }
}
