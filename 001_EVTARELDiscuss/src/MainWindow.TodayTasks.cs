/*
 * Runs the Today Tasks side drawer: it opens and closes the panel, picks which project and day it
 * shows, loads that day's tasks, and keeps the count badges on the toggle buttons current. The
 * shown project follows the active workspace dialog or project until the user picks one in the
 * dropdown; that pin is cleared on close or when the workspace project changes. Loading shows
 * cached schedule tasks at once when they are usable, then fetches fresh tasks, progress
 * submissions and the daily plan in parallel. Before a result is applied, a cancellation token,
 * the session generation and the still-selected project and date decide whether it is stale. The
 * card handlers pass a task on to thread activation, scheduler focus, weekly progress views or the
 * field progress modal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        /// <summary>
        /// Other right-side panels are closed first, so this drawer opens alone next to the chat.
        /// The optional filter and phase preselect the drawer's view. Passing a phase counts as a
        /// user choice, so later loads will not overwrite it with the time-of-day or server phase.
        /// </summary>
        internal void OpenTodayTasksDrawer(TodayTaskFilterKind? initialFilter, DailyPlanReportPhase? initialPhase = null)
        {
            // With no token, or while the login overlay is up, the drawer is not opened at all.
            if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen)
            {
                return;
            }

            var navTrace = DiscussPerfTracer.BeginNavigation("open_today_tasks", Dispatcher);
            HideComposerFormattingPopups();

            if (IsSubThreadDrawerOpen)
            {
                CloseSubThreadDrawer();
            }
            if (IsRemindersDrawerOpen)
            {
                CloseRemindersDrawer();
            }
            if (IsTodoWorkspaceOverlayOpen)
            {
                CloseTodoWorkspace();
            }
            if (IsChecklistOverlayOpen)
            {
                CloseChecklistOverlay();
            }
            if (IsDownloadSettingsOverlayOpen)
            {
                CloseDownloadSettingsModal(false);
            }
            if (IsChatInfoOverlayOpen)
            {
                CloseChatInfoOverlay();
            }
            if (IsWeeklyProgressDrawerOpen)
            {
                CloseWeeklyProgressDrawer();
            }

            // This is read before the drawer is made visible, so the slide-in animation plays only
            // on a real open and not when an open drawer is retargeted.
            bool wasClosed = !IsTodayTasksDrawerOpen;
            TodayTasksDrawerControl drawer = EnsureTodayTasksDrawer();
            drawer.TodayTasksDrawerRoot.Visibility = Visibility.Visible;
            HostTodayTasksDrawer.Visibility = Visibility.Visible;

            if (PnlTaskContextCard != null && PnlTaskContextCard.Visibility == Visibility.Visible)
            {
                UpdateTaskContextCardResponsiveMode(true);
            }
            if (ChatInfoSplitter != null)
            {
                ChatInfoSplitter.Visibility = Visibility.Visible;
            }
            if (RightChatStageHost != null)
            {
                // The right margin is 5 here and 10 after closing, which leaves room for the
                // splitter that is shown beside the drawer.
                RightChatStageHost.Margin = new Thickness(3, 2, 5, 10);
            }

            SyncChatInfoDrawerResponsiveWidth(null);
            RefreshWorkspaceSplitConstraints();
            UpdateTodayTasksToggleButtonActiveState(true);

            // The drawer follows the workspace project unless the user has pinned another one in
            // the dropdown. The followed value is recorded either way, so the sync method can tell
            // when the workspace really changes.
            string workspaceProjectFile = ResolveActiveWorkspaceProjectFile();
            _lastFollowedWorkspaceProjectFile = workspaceProjectFile;
            if (!_todayUserPinnedProject)
            {
                _todaySelectedProjectFile = workspaceProjectFile;
            }

            PopulateTodayTasksProjectDropdown(drawer);
            drawer.SetDateState(_todaySelectedDate);

            // Setting a phase also marks it as user-picked, so neither the hour-based default nor
            // the server plan's phase will replace it during loading.
            if (initialPhase.HasValue)
            {
                _todayPlanPhase = initialPhase.Value;
                _todayUserPickedPhase = true;
                drawer.SetDailyPlanState(_todayDailyPlan, _todayPlanPhase);
            }
            if (initialFilter.HasValue)
            {
                drawer.ApplyActiveFilter(initialFilter.Value);
            }
            if (wasClosed)
            {
                DiscussMotionHelper.AnimateSlideInFromRight(drawer.TodayTasksDrawerRoot, 24, null);
            }

            // The synchronous part of opening is marked done before the async load runs. The
            // settled mark sits in a finally, so it is recorded even when loading fails or returns
            // early.
            navTrace?.MarkSyncWorkComplete();
            RunUiAsync(async () =>
            {
                try
                {
                    await LoadTodayTasksForCurrentSelectionAsync(false);
                }
                finally
                {
                    navTrace?.MarkSettled(_todayRawTasks.Count);
                }
            }, "OpenTodayTasksDrawer");
        }

        /// <summary>
        /// Cancels any in-flight load first, so a late response cannot repaint a hidden drawer. It
        /// then hides the panel and gives up the project pin, which lets the next open follow the
        /// workspace again.
        /// </summary>
        internal void CloseTodayTasksDrawer()
        {
            CancelAndDisposeTodayTasksCts();

            TodayTasksDrawerControl drawer = _todayTasksDrawerControl;
            if (drawer != null && drawer.TodayTasksDrawerRoot.Visibility != Visibility.Collapsed)
            {
                drawer.ResetHeaderScrollToTop();
                DiscussMotionHelper.ResetMotionState(new FrameworkElement[] { drawer.TodayTasksDrawerRoot });
                drawer.TodayTasksDrawerRoot.Visibility = Visibility.Collapsed;
            }
            if (HostTodayTasksDrawer != null)
            {
                HostTodayTasksDrawer.Visibility = Visibility.Collapsed;
            }

            _todayUserPinnedProject = false;
            UpdateTodayTasksToggleButtonActiveState(false);

            if (PnlTaskContextCard != null && PnlTaskContextCard.Visibility == Visibility.Visible)
            {
                UpdateTaskContextCardResponsiveMode(true);
            }

            // The splitter and the right column are reset only when no right inspector drawer
            // still needs that space.
            if (!IsRightInspectorDrawerOpen)
            {
                if (ChatInfoSplitter != null)
                {
                    ChatInfoSplitter.Visibility = Visibility.Collapsed;
                }
                if (ColRightChatInfo != null)
                {
                    ColRightChatInfo.MinWidth = 0;
                    // Clearing the min and max limits and going back to Auto lets the column
                    // shrink to its content once the drawer has gone.
                    ColRightChatInfo.MaxWidth = double.PositiveInfinity;
                    ColRightChatInfo.Width = GridLength.Auto;
                }
                if (RightChatStageHost != null)
                {
                    RightChatStageHost.Margin = new Thickness(3, 2, 10, 10);
                }
            }

            RefreshWorkspaceSplitConstraints();
        }

        /// <summary>
        /// Interlocked.Exchange hands the source to exactly one caller and clears the field, so two
        /// callers cannot cancel or dispose the same source. Cancel and Dispose failures are
        /// swallowed because this runs on close and before every new load, and neither may throw.
        /// </summary>
        private void CancelAndDisposeTodayTasksCts()
        {
            CancellationTokenSource cts = Interlocked.Exchange(ref _todayTasksLoadCts, null);
            if (cts == null)
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch
            {
            }

            try
            {
                cts.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both the header toggle and the rail toggle are styled together, so the two stay in step.
        /// </summary>
        private void UpdateTodayTasksToggleButtonActiveState(bool isActive)
        {
            ApplyTodayTasksToggleStyle(BtnToggleTodayTasks, PathToggleTodayTasksIcon, isActive);
            ApplyTodayTasksToggleStyle(BtnRailToggleTodayTasks, PathRailToggleTodayTasksIcon, isActive);
        }

        /// <summary>
        /// When active, the button uses resource references, which follow theme changes at runtime.
        /// When inactive, the local values are cleared so the button falls back to its style; only
        /// the icon stroke is set again, to the secondary text brush. A null button is skipped.
        /// </summary>
        private static void ApplyTodayTasksToggleStyle(Button btn, System.Windows.Shapes.Path iconPath, bool isActive)
        {
            if (btn == null)
            {
                return;
            }

            if (isActive)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
                btn.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Accent.Blue");
                iconPath?.SetResourceReference(Shape.StrokeProperty, "Evtarel.Accent.Blue");
            }
            else
            {
                btn.ClearValue(Control.BackgroundProperty);
                btn.ClearValue(Control.BorderBrushProperty);
                btn.ClearValue(Control.ForegroundProperty);
                iconPath?.SetResourceReference(Shape.StrokeProperty, "Evtarel.Text.Secondary");
            }
        }

        /// <summary>
        /// Called when the workspace selection changes. It acts only when the resolved project file
        /// differs, ignoring case, from the one last followed, and a real change clears any user
        /// pin. While _isNavigatingFromTodayTasks is set, nothing is followed.
        /// </summary>
        internal void SyncTodayTasksProjectWithActiveSelection()
        {
            if (_isNavigatingFromTodayTasks)
            {
                return;
            }

            string workspaceProj = ResolveActiveWorkspaceProjectFile();
            if (string.Equals(workspaceProj, _lastFollowedWorkspaceProjectFile, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastFollowedWorkspaceProjectFile = workspaceProj;
            _todayUserPinnedProject = false;
            _todaySelectedProjectFile = workspaceProj;

            // When the drawer is open, it reloads for the new project, and that load also updates
            // the badge. When it is closed, only the badge is refreshed, from cache.
            if (IsTodayTasksDrawerOpen && _todayTasksDrawerControl != null)
            {
                PopulateTodayTasksProjectDropdown(_todayTasksDrawerControl);
                RunUiAsync(() => LoadTodayTasksForCurrentSelectionAsync(false), "SyncTodayTasksProjectWithActiveSelection");
                return;
            }

            // A direct message or non-project scope resolves to an empty file, which hides the
            // badge because a count of 0 is not shown.
            if (string.IsNullOrWhiteSpace(workspaceProj))
            {
                UpdateTodayCountBadge(0, 0);
                return;
            }

            RunUiAsync(() => HydrateTodayCountBadgeFromCacheAsync(workspaceProj), "HydrateTodayCountBadgeFromCacheAsync");
        }

        /// <summary>
        /// Works out a badge count from cached tasks alone, with no network call. It evaluates
        /// using no submissions, no plan and the Morning phase, and only the all and overdue totals
        /// are used. It does nothing while the drawer is open, because the drawer's own load owns
        /// the badge then.
        /// </summary>
        private async Task HydrateTodayCountBadgeFromCacheAsync(string projectFile)
        {
            if (_allowClose || !_session.Auth.HasAnyToken || string.IsNullOrWhiteSpace(projectFile) || IsTodayTasksDrawerOpen)
            {
                return;
            }

            try
            {
                List<ScheduleTaskOption> cachedTasks = await _session.GetCachedScheduleTasksAsync(projectFile.Trim());
                // These checks repeat after the await, because the drawer may have opened or the
                // active project may have changed while the cache was being read. Writing the
                // badge then would put an old project's count on it.
                if (_allowClose || IsTodayTasksDrawerOpen ||
                    !string.Equals(projectFile, ResolveActiveWorkspaceProjectFile(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Tasks that still need date hydration cannot be placed on a day, so the badge is
                // hidden rather than showing a wrong count.
                if (cachedTasks == null || cachedTasks.Count == 0 || TodayTasksEngine.NeedsDateHydration(cachedTasks))
                {
                    UpdateTodayCountBadge(0, 0);
                    return;
                }

                TodayTasksEvaluationResult result = TodayTasksEngine.EvaluateForDate(
                    cachedTasks,
                    _todaySelectedDate,
                    projectFile,
                    string.Empty,
                    null,
                    _session.CanCurrentUserApproveFieldProgress,
                    null,
                    null,
                    DailyPlanReportPhase.Morning);
                UpdateTodayCountBadge(result.AllCount, result.OverdueCount);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "HydrateTodayCountBadgeFromCacheAsync", ex, null);
            }
        }

        /// <summary>
        /// The selected dialog wins over the selected project. A project dialog returns its trimmed
        /// file. A direct message or a dialog whose file is "NON_PROJECT" returns empty, and does
        /// not fall back to the selected project. A non-DM dialog with a blank file falls through
        /// to the project's ScheduleFile. The result is always trimmed or empty, never null.
        /// </summary>
        internal static string ResolveWorkspaceProjectFileForTodayTasks(DiscussDialogItem selectedDialog, DiscussProjectItem selectedProject)
        {
            if (selectedDialog != null)
            {
                bool isNonProject = string.Equals(selectedDialog.ProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase);

                if (!selectedDialog.EffectiveIsDirectMessage && !string.IsNullOrWhiteSpace(selectedDialog.ProjectFile) && !isNonProject)
                {
                    return selectedDialog.ProjectFile.Trim();
                }

                if (selectedDialog.EffectiveIsDirectMessage || isNonProject)
                {
                    return string.Empty;
                }
            }

            if (selectedProject != null && !selectedProject.IsNonProjectScope && !string.IsNullOrWhiteSpace(selectedProject.ScheduleFile))
            {
                return selectedProject.ScheduleFile.Trim();
            }

            return string.Empty;
        }

        private string ResolveActiveWorkspaceProjectFile()
        {
            return ResolveWorkspaceProjectFileForTodayTasks(_session.SelectedDialog, _session.SelectedProject);
        }

        /// <summary>
        /// Only real projects with a schedule file appear in the dropdown; non-project scopes and
        /// projects without a schedule are left out.
        /// </summary>
        private List<DiscussProjectItem> GetValidTodayProjectOptions()
        {
            return _session.Projects
                .Where(p => p != null && !p.IsNonProjectScope && !string.IsNullOrWhiteSpace(p.ScheduleFile))
                .ToList();
        }

        /// <summary>
        /// A selected file that no listed project matches, ignoring case, is cleared to empty. This
        /// keeps _todaySelectedProjectFile and the dropdown in agreement, and the load path then
        /// shows the "Select a project" state.
        /// </summary>
        private void PopulateTodayTasksProjectDropdown(TodayTasksDrawerControl drawer)
        {
            List<DiscussProjectItem> projects = GetValidTodayProjectOptions();
            if (projects.Count == 0)
            {
                _todaySelectedProjectFile = string.Empty;
                drawer.SetProjects(projects, null);
                return;
            }

            DiscussProjectItem selected = null;
            if (!string.IsNullOrWhiteSpace(_todaySelectedProjectFile))
            {
                selected = projects.FirstOrDefault(p => string.Equals(p.ScheduleFile, _todaySelectedProjectFile, StringComparison.OrdinalIgnoreCase));
            }

            if (selected == null)
            {
                _todaySelectedProjectFile = string.Empty;
                drawer.SetProjects(projects, null);
                return;
            }

            drawer.SetProjects(projects, selected.ScheduleFile);
        }

        /// <summary>
        /// Loads the drawer for the selected project and date in two stages. Usable cached tasks
        /// are painted right away. Then fresh tasks, submissions and the daily plan are fetched
        /// together and the drawer is repainted. forceRefresh is passed to the task fetch, and so
        /// is the case where the cache needs date hydration.
        /// </summary>
        private async Task LoadTodayTasksForCurrentSelectionAsync(bool forceRefresh)
        {
            if (_allowClose || !_session.Auth.HasAnyToken || _todayTasksDrawerControl == null || !IsTodayTasksDrawerOpen)
            {
                return;
            }

            TodayTasksDrawerControl drawer = _todayTasksDrawerControl;
            // The drawer's current dropdown pick is used first. If the dropdown has no selection
            // yet, the stored file is looked up among the valid projects.
            DiscussProjectItem project = drawer.GetSelectedProject()
                ?? (!string.IsNullOrWhiteSpace(_todaySelectedProjectFile)
                    ? GetValidTodayProjectOptions().FirstOrDefault(p => string.Equals(p.ScheduleFile, _todaySelectedProjectFile, StringComparison.OrdinalIgnoreCase))
                    : null);

            // With no project, the in-flight load is cancelled and all per-day state is cleared.
            // The drawer then shows an empty result, with a message that depends on whether any
            // schedule-backed project exists at all.
            if (project == null || string.IsNullOrWhiteSpace(project.ScheduleFile))
            {
                CancelAndDisposeTodayTasksCts();
                _todayRawTasks = Array.Empty<ScheduleTaskOption>();
                _todaySubmissionsByTaskId.Clear();
                _todayDailyPlan = null;
                drawer.SetLoading(false);
                drawer.SetDailyPlanState(null, _todayPlanPhase);

                bool hasProjects = GetValidTodayProjectOptions().Count > 0;
                drawer.ApplyEvaluatedTasks(
                    new TodayTasksEvaluationResult(new List<TodayTaskCardItem>(), 0, 0, 0, 0, 0, 0),
                    _todayRawTasks,
                    hasProjects
                        ? "Individual chats aren't linked to a project schedule. Choose a project above or open a project chat to view Today Tasks."
                        : "Assign or open a project with an MS Project schedule to view Today Tasks.",
                    hasProjects ? "Select a project" : "No schedule loaded");
                UpdateTodayCountBadge(0, 0);
                return;
            }

            string projectFile = project.ScheduleFile.Trim();
            string projectName = string.IsNullOrWhiteSpace(project.DisplayName) ? project.Name : project.DisplayName;
            DateTime targetDate = _todaySelectedDate.Date;
            string statusDateIso = targetDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // The default phase is Evening for any past date, or for today from 13:00 on;
            // otherwise it is Morning. For example, today at 09:00 gives Morning, today at 14:00
            // gives Evening, and yesterday at 09:00 gives Evening. A phase the user picked is
            // kept.
            if (!_todayUserPickedPhase)
            {
                _todayPlanPhase = targetDate < DateTime.Today || (targetDate == DateTime.Today && DateTime.Now.Hour >= 13)
                    ? DailyPlanReportPhase.Evening
                    : DailyPlanReportPhase.Morning;
            }

            // Each load cancels the previous one and installs its own token. A response that was
            // superseded, or that arrives after the drawer closes, is then dropped at the checks
            // below.
            CancelAndDisposeTodayTasksCts();
            var cts = new CancellationTokenSource();
            _todayTasksLoadCts = cts;
            CancellationToken ct = cts.Token;
            // The session generation is captured so results can be ignored if the session changes
            // while requests are running.
            long startGen = _session.SessionGeneration;
            bool canApprove = _session.CanCurrentUserApproveFieldProgress;

            List<ScheduleTaskOption> cachedTasks = await _session.GetCachedScheduleTasksAsync(projectFile);
            if (ct.IsCancellationRequested || _allowClose || _session.SessionGeneration != startGen || !IsTodayTasksDrawerOpen)
            {
                return;
            }

            bool needsHydration = TodayTasksEngine.NeedsDateHydration(cachedTasks);
            // Cached tasks are shown immediately only when they exist and carry usable dates. The
            // evaluation here uses whatever submissions and plan are already held, and the
            // handlers clear those when the project or date changes.
            if (cachedTasks.Count > 0 && !needsHydration)
            {
                _todayRawTasks = cachedTasks;
                TodayTasksEvaluationResult cachedResult = TodayTasksEngine.EvaluateForDate(
                    cachedTasks,
                    targetDate,
                    projectFile,
                    projectName,
                    _todaySubmissionsByTaskId,
                    canApprove,
                    null,
                    _todayDailyPlan,
                    _todayPlanPhase);
                drawer.ApplyEvaluatedTasks(cachedResult, cachedTasks, "", "");
                drawer.SetDailyPlanState(_todayDailyPlan, _todayPlanPhase);
                UpdateTodayCountBadge(cachedResult.AllCount, cachedResult.OverdueCount);
            }
            else
            {
                drawer.SetLoading(true);
            }

            var loadTrace = DiscussPerfTracer.BeginNavigation("today_tasks_load", Dispatcher);
            try
            {
                drawer.SetLoading(true);

                Task<ScheduleTasksFetchResult> tasksTask = _session.FetchRemoteScheduleTasksAsync(projectFile, ct, forceRefresh || needsHydration);
                Task<List<ScheduleProgressSubmissionSnapshot>> subsTask = _session.Api.GetProgressSubmissionsAsync(projectFile, statusDateIso, ct);
                Task<DailyWorkPlanSnapshot> planTask = _session.Api.GetDailyWorkPlanAsync(projectFile, statusDateIso, ct);
                // The three requests run in parallel. If any one fails, WhenAll throws and the
                // catch blocks below take over.
                await Task.WhenAll(tasksTask, subsTask, planTask);

                if (ct.IsCancellationRequested || _allowClose || _session.SessionGeneration != startGen || !IsTodayTasksDrawerOpen)
                {
                    return;
                }

                ScheduleTasksFetchResult remoteRes = await tasksTask;
                List<ScheduleProgressSubmissionSnapshot> subs = await subsTask;
                DailyWorkPlanSnapshot plan = await planTask;

                // The project or date may have changed during the fetch. Such a result is
                // discarded so it cannot overwrite the newer selection.
                if (!string.Equals(projectFile, _todaySelectedProjectFile, StringComparison.OrdinalIgnoreCase) || targetDate != _todaySelectedDate.Date)
                {
                    return;
                }

                // Submissions are keyed by task id, ignoring case, and the first entry wins. For
                // example, entries for "T1" and then "t1" keep only the "T1" one. Null entries and
                // entries with blank ids are skipped.
                var submissionsByTaskId = new Dictionary<string, ScheduleProgressSubmissionSnapshot>(StringComparer.OrdinalIgnoreCase);
                foreach (ScheduleProgressSubmissionSnapshot sub in subs)
                {
                    if (sub != null && !string.IsNullOrWhiteSpace(sub.TaskId) && !submissionsByTaskId.ContainsKey(sub.TaskId))
                    {
                        submissionsByTaskId[sub.TaskId] = sub;
                    }
                }

                _todaySubmissionsByTaskId = submissionsByTaskId;
                _todayDailyPlan = plan;

                // A plan phase from the server is applied only when the user has not picked one.
                // "evening", in any case, maps to Evening; any other non-blank value maps to
                // Morning.
                if (!_todayUserPickedPhase && plan != null && !string.IsNullOrWhiteSpace(plan.Phase))
                {
                    _todayPlanPhase = string.Equals(plan.Phase, "evening", StringComparison.OrdinalIgnoreCase)
                        ? DailyPlanReportPhase.Evening
                        : DailyPlanReportPhase.Morning;
                }

                // If the remote fetch fails, the cached tasks are kept, so a network failure after
                // a good cache still shows tasks.
                List<ScheduleTaskOption> tasks = remoteRes.Success ? remoteRes.Tasks : cachedTasks;
                _todayRawTasks = tasks;

                // The error state is shown only when nothing usable exists: the fetch failed, the
                // cache was empty, and the plan has no items. A plan with items is still
                // evaluated, even with no tasks.
                if (!remoteRes.Success && cachedTasks.Count == 0 && (plan?.Items == null || plan.Items.Count == 0))
                {
                    drawer.SetDailyPlanState(plan, _todayPlanPhase);
                    drawer.ApplyEvaluatedTasks(
                        new TodayTasksEvaluationResult(new List<TodayTaskCardItem>(), 0, 0, 0, 0, 0, 0),
                        tasks,
                        string.IsNullOrWhiteSpace(remoteRes.ErrorMessage) ? "Could not load project schedule tasks." : remoteRes.ErrorMessage,
                        "");
                    UpdateTodayCountBadge(0, 0);
                    return;
                }

                TodayTasksEvaluationResult result = TodayTasksEngine.EvaluateForDate(
                    tasks,
                    targetDate,
                    projectFile,
                    projectName,
                    submissionsByTaskId,
                    canApprove,
                    null,
                    _todayDailyPlan,
                    _todayPlanPhase);
                drawer.ApplyEvaluatedTasks(result, tasks, "", "");
                drawer.SetDailyPlanState(_todayDailyPlan, _todayPlanPhase);
                UpdateTodayCountBadge(result.AllCount, result.OverdueCount);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                if (!ct.IsCancellationRequested && IsTodayTasksDrawerOpen && _todayRawTasks.Count == 0)
                {
                    drawer.ApplyEvaluatedTasks(
                        new TodayTasksEvaluationResult(new List<TodayTaskCardItem>(), 0, 0, 0, 0, 0, 0),
                        Array.Empty<ScheduleTaskOption>(),
                        "Could not load schedule tasks right now.",
                        "");
                }
            }
            finally
            {
                // A cancelled load leaves the loading flag alone, because the load that replaced
                // it, or the close, manages that flag.
                if (!ct.IsCancellationRequested && _todayTasksDrawerControl != null)
                {
                    _todayTasksDrawerControl.SetLoading(false);
                }
                loadTrace?.MarkSettled(_todayRawTasks.Count);
            }
        }

        /// <summary>
        /// The badge is shown only for a positive count while a token exists. Counts above 99 read
        /// "99+", so 150 shows "99+". Any overdue task turns the badge red; otherwise it is blue.
        /// Both the header badge and the rail badge get the same values.
        /// </summary>
        private void UpdateTodayCountBadge(int totalCount, int overdueCount)
        {
            bool isVisible = totalCount > 0 && _session.Auth.HasAnyToken;
            string text = totalCount > 99 ? "99+" : totalCount.ToString(CultureInfo.InvariantCulture);
            string brushKey = overdueCount > 0 ? "Evtarel.Accent.Red" : "Evtarel.Accent.Blue";

            if (BdrTodayCountBadge != null && TxtTodayCountBadge != null)
            {
                TxtTodayCountBadge.Text = text;
                BdrTodayCountBadge.SetResourceReference(Border.BackgroundProperty, brushKey);
                BdrTodayCountBadge.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BdrRailTodayCountBadge != null && TxtRailTodayCountBadge != null)
            {
                TxtRailTodayCountBadge.Text = text;
                BdrRailTodayCountBadge.SetResourceReference(Border.BackgroundProperty, brushKey);
                BdrRailTodayCountBadge.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A dropdown pick pins the project, so workspace changes stop moving the drawer until it
        /// closes. Submissions and the plan are cleared so the cached first paint does not mix in
        /// the previous project's data.
        /// </summary>
        private void TodayTasks_ProjectChanged(DiscussProjectItem proj)
        {
            if (proj == null || string.IsNullOrWhiteSpace(proj.ScheduleFile))
            {
                return;
            }

            _todaySelectedProjectFile = proj.ScheduleFile.Trim();
            _todayUserPinnedProject = true;
            _todaySubmissionsByTaskId.Clear();
            _todayDailyPlan = null;
            RunUiAsync(() => LoadTodayTasksForCurrentSelectionAsync(false), "TodayTasks_ProjectChanged");
        }

        /// <summary>
        /// A new date clears the user's phase pick, so the phase is worked out again for that date.
        /// For example, choosing yesterday gives Evening.
        /// </summary>
        private void TodayTasks_DateChanged(DateTime selectedDate)
        {
            _todaySelectedDate = selectedDate.Date;
            _todaySubmissionsByTaskId.Clear();
            _todayDailyPlan = null;
            _todayUserPickedPhase = false;
            RunUiAsync(() => LoadTodayTasksForCurrentSelectionAsync(false), "TodayTasks_DateChanged");
        }

        /// <summary>
        /// The in-app weekly progress drawer is used when the project has a general dialog, opened
        /// with the preferred mode and outline level. Otherwise it falls back to the browser sheet.
        /// </summary>
        private void TodayTasks_OpenWeeklySheetRequested(DiscussProjectItem proj)
        {
            if (proj == null || string.IsNullOrWhiteSpace(proj.ScheduleFile))
            {
                return;
            }

            DiscussDialogItem generalDialog = _session.ResolveGeneralDialogForProject(proj, null);
            if (generalDialog != null)
            {
                OpenWeeklyProgressDrawer(generalDialog, _weeklyProgressPreferredMode, _weeklyProgressPreferredOutlineLevel);
                return;
            }

            TodayTasks_OpenWeeklyBrowserSheetRequested(proj);
        }

        private void TodayTasks_OpenWeeklyBrowserSheetRequested(DiscussProjectItem proj)
        {
            if (proj == null || string.IsNullOrWhiteSpace(proj.ScheduleFile))
            {
                return;
            }

            // The browser path gets a dialog built just for this call, with task id "GENERAL" and
            // the project's effective file key. The task name prefers DisplayName, while
            // projectName below prefers Name.
            var dialog = new DiscussDialogItem
            {
                ProjectFile = proj.EffectiveFileKey,
                TaskId = "GENERAL",
                TaskName = string.IsNullOrWhiteSpace(proj.DisplayName) ? proj.Name : proj.DisplayName,
                IsDirectMessage = false
            };
            string projectName = !string.IsNullOrWhiteSpace(proj.Name) ? proj.Name.Trim() : proj.DisplayName?.Trim();
            OpenProjectUpdateProgressInBrowser(dialog, "this-week", false, null, projectName);
        }

        private void TodayTasks_FocusTaskInMsProjectRequested(TodayTaskCardItem item)
        {
            if (item == null || _allowClose || !_session.Auth.HasAnyToken)
            {
                return;
            }

            // RowTaskId is preferred as the scheduler key when present, and Id is used otherwise.
            // The WBS is sent along with it.
            string taskKey = !string.IsNullOrWhiteSpace(item.Task.RowTaskId) ? item.Task.RowTaskId : item.Task.Id;
            RunUiAsync(async () =>
            {
                SchedulerFocusResult result = await SchedulerFocusIpcClient.FocusTaskAsync(item.ProjectFile, taskKey, item.Task.Wbs, 1500, CancellationToken.None);
                if (!result.Success)
                {
                    // On failure, the scheduler's own message is shown when it has one. Otherwise
                    // a default hint is shown, asking the user to open the project in MS Project.
                    ShowChatToast(string.IsNullOrWhiteSpace(result.Message) ? "Open this project in MS Project to focus the task." : result.Message, true);
                }
                else
                {
                    ShowChatToast("Focused WBS " + item.Task.Wbs + " in MS Project", false);
                }
            }, "TodayTasks_FocusTaskInMsProjectRequested");
        }

        private void TodayTasks_OpenTaskThreadRequested(TodayTaskCardItem item)
        {
            if (item == null || !_session.Auth.HasAnyToken || _allowClose)
            {
                return;
            }

            // After the task is activated, the project combo and the header are refreshed so they
            // match the newly selected thread.
            RunUiAsync(async () =>
            {
                await _session.ActivateOrSelectTaskAsync(item.ProjectFile, item.Task.Id, item.Task.Wbs, item.Task.Name, null, true);
                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
                ShowChatToast("Opened task discussion: " + item.Task.Name, false);
            }, "TodayTasks_OpenTaskThreadRequested");
        }

        private void TodayTasks_OpenFullFieldProgressRequested(TodayTaskCardItem item, DateTime selectedDate)
        {
            if (item == null || !_session.Auth.HasAnyToken || _allowClose)
            {
                return;
            }

            // Only editable leaf tasks take field progress. Summary and milestone tasks are
            // refused with a toast.
            if (!TodayTasksEngine.IsEditableLeafTask(item.Task))
            {
                ShowChatToast("Summary or milestone tasks roll up automatically in MS Project.", true);
                return;
            }

            // The card info is built from the item alone. The thread id is "thread_", then the
            // project file, an underscore and the task id. IsDelayed comes from the item's overdue
            // flag.
            var info = new TaskContextCardInfo
            {
                ThreadId = "thread_" + item.ProjectFile + "_" + item.Task.Id,
                ProjectFile = item.ProjectFile,
                TaskId = item.Task.Id,
                RowTaskId = item.Task.RowTaskId,
                Wbs = item.Task.Wbs,
                TaskName = item.Task.Name,
                PlannedPct = item.PlannedPct,
                ActualPct = item.ActualPct,
                DurationDays = item.Task.DurationDays,
                IsCritical = item.Task.IsCritical,
                IsDelayed = item.IsOverdue,
                IsSummary = false
            };

            // A default date means none was given, so the drawer's selected date is used instead.
            // The modal receives the date as an invariant yyyy-MM-dd string.
            DateTime statusDate = (selectedDate == default(DateTime) ? _todaySelectedDate : selectedDate).Date;
            string statusDateIso = statusDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            OpenFieldProgressModal(info, item.ActualPct, null, null, statusDateIso);
        }
    }
}
