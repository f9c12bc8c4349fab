/*
 * Drives two features of the main window: sharing or exporting the selected project's daily task
 * plan to its General Project Discussion, and keeping the personal to-do list in step with local
 * storage, the cloud and due reminders. The two Today Tasks paths read the drawer's evaluated
 * items, may push plan rows to the server, and then post to the general dialog. The to-do paths
 * share _activeTodos, which is rebuilt on the dispatcher under its own lock. _isSyncingTodoCloud
 * and _isCheckingDueTodoReminders keep overlapping syncs and reminder scans from running at once.
 * Reminder alerts go through a key set, so each reminder time is announced once.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        #region Today Tasks Drawer

		/// <summary>
		/// Posts the plan as chat text. When any item is planned for the day, the markdown covers
		/// every evaluated item, but only the planned rows are saved as a "snapshot" export first.
		/// For example, 5 evaluated items with 2 planned give markdown of all 5 and a snapshot of 2
		/// rows. With nothing planned, only the items the active filter leaves visible are shared,
		/// and no snapshot is exported.
		/// </summary>
		private async Task HandleShareTodayTasksToChatAsync(DailyPlanReportPhase phase)
		{
            if (_todayTasksDrawerControl == null || !_session.Auth.HasAnyToken || _allowClose) return;
            DiscussProjectItem? selectedProj = _todayTasksDrawerControl.GetSelectedProject();
            if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile)) {
                ShowChatToast("Select a project first to share Today Tasks.", isError: true);
                return;
            }
            // The effective file key wins, with the trimmed schedule file as fallback; the export
            // path below resolves the project key the same way.
            string projFile = !string.IsNullOrWhiteSpace(selectedProj.EffectiveFileKey) ? selectedProj.EffectiveFileKey : selectedProj.ScheduleFile.Trim();
            string projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
            // The invariant culture keeps the yyyy-MM-dd date the same under any user locale.
            string snapDateStr = _todaySelectedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string modeStr = phase == DailyPlanReportPhase.Evening ? "evening" : "morning";
            var visGridItems = _todayTasksDrawerControl.GetVisibleItems();
            var allEvals = _todayTasksDrawerControl.GetAllEvaluatedItems();
            bool hasPlanned = allEvals.Any(c => c.IsPlannedForDay);
            var targetGridItems = hasPlanned ? allEvals : visGridItems;
            if (targetGridItems.Count == 0) {
                ShowChatToast("No tasks to share for this date.", isError: true);
                return;
            }
            string filterLabel = _todayTasksDrawerControl.ActiveFilter.ToString();
            string md = DailyWorkPlanMarkdownFormatter.FormatShareMarkdown(projName, _todaySelectedDate, phase, _todayDailyPlan, targetGridItems, filterLabel);
            // Empty markdown ends the share quietly, before the busy state is set.
            if (string.IsNullOrWhiteSpace(md)) return;

            _todayTasksDrawerControl.SetExportBusy(true, "snapshot");
            try {
                if (hasPlanned) {
                    var exportRows = targetGridItems.Where(c => c.IsPlannedForDay).Select(c => BuildDailyPlanUpsertRequest(c)).ToList();
                    // A null thread id is passed here, so this call only stores the snapshot; the
                    // document export below passes the general thread instead.
                    var exportRes = await _session.Api.ExportDailyWorkPlanAsync(projFile, snapDateStr, "snapshot", modeStr, null, filterLabel, exportRows, _todayDailyPlan?.SummaryNotes);
                    if (exportRes.Success && exportRes.Plan != null) {
                        _todayDailyPlan = exportRes.Plan;
                        // The plan the server returns replaces the cached one, so the drawer shows
                        // the saved state before the chat message goes out.
                        RefreshTodayTasksEvaluationUi(projFile, projName);
                    }
                }
                DiscussDialogItem? activeGeneral = await EnsureTodayTasksGeneralDialogActiveAsync(selectedProj);
                if (activeGeneral == null || _allowClose) {
                    ShowChatToast("Could not open project's General Project Discussion.", isError: true);
                    return;
                }
                await _session.SendTextMessageToDialogAsync(activeGeneral, md);
                PlaySubtleAcousticCue(DiscussAcousticCue.Send);
                string kind = hasPlanned ? (phase == DailyPlanReportPhase.Evening ? "Evening Close-Out" : "Morning Work Plan") : "Today Tasks summary";
                ShowChatToast($"Shared {kind} to {activeGeneral.DisplayTitle}.");
            } catch (Exception ex) {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "HandleShareTodayTasksToChatAsync", ex);
                ShowChatToast("Could not share Today Tasks to General Project Discussion.", isError: true);
            } finally {
                // The null-conditional covers the drawer field having become null during the
                // awaits.
                _todayTasksDrawerControl?.SetExportBusy(false);
            }
		}

		/// <summary>
		/// Event handler that runs the async export through RunUiAsync and passes its own name as
		/// the label.
		/// </summary>
		private void TodayTasks_ExportDailyPlanRequested(string format, DailyPlanReportPhase phase)
		{
            if (!_session.Auth.HasAnyToken || _allowClose || _todayTasksDrawerControl == null) return;
            RunUiAsync(() => HandleExportDailyPlanDocumentAsync(format, phase), nameof(TodayTasks_ExportDailyPlanRequested));
		}

		private async Task HandleExportDailyPlanDocumentAsync(string format, DailyPlanReportPhase phase)
		{
            if (_todayTasksDrawerControl == null || !_session.Auth.HasAnyToken || _allowClose) return;
            DiscussProjectItem? selectedProj = _todayTasksDrawerControl.GetSelectedProject();
            if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile)) {
                ShowChatToast("Select a project first to export Today Tasks.", isError: true);
                return;
            }
            // Only "excel", in any casing, selects Excel; every other value, such as "csv", falls
            // back to "pdf".
            string cleanFmt = string.Equals(format, "excel", StringComparison.OrdinalIgnoreCase) ? "excel" : "pdf";
            string projFile = !string.IsNullOrWhiteSpace(selectedProj.EffectiveFileKey) ? selectedProj.EffectiveFileKey : selectedProj.ScheduleFile.Trim();
            string projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
            string planDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string modeStr = phase == DailyPlanReportPhase.Evening ? "evening" : "morning";
            string filterLabel = _todayTasksDrawerControl.ActiveFilter.ToString();

            var allEvals = _todayTasksDrawerControl.GetAllEvaluatedItems();
            var visGridItems = _todayTasksDrawerControl.GetVisibleItems();
            bool hasPlanned = allEvals.Any(c => c.IsPlannedForDay);
            // Unlike the chat share, the rows are filtered to planned items whenever any exist.
            // Otherwise the visible grid items are used.
            var targetGridItems = hasPlanned ? allEvals.Where(c => c.IsPlannedForDay) : visGridItems;
            var exportRows = targetGridItems.Select(c => BuildDailyPlanUpsertRequest(c)).ToList();
            if (exportRows.Count == 0) {
                ShowChatToast("No tasks available to export.", isError: true);
                return;
            }
            _todayTasksDrawerControl.SetExportBusy(true, cleanFmt);
            try {
                // The general dialog is resolved before the export because its ThreadId is sent
                // with the request.
                DiscussDialogItem? activeGeneral = await EnsureTodayTasksGeneralDialogActiveAsync(selectedProj);
                if (activeGeneral == null || _allowClose) {
                    ShowChatToast("Could not open project's General Project Discussion.", isError: true);
                    return;
                }
                var exportRes = await _session.Api.ExportDailyWorkPlanAsync(projFile, planDateIso, cleanFmt, modeStr, activeGeneral.ThreadId, filterLabel, exportRows, _todayDailyPlan?.SummaryNotes);
                // Re-checked after the network call because the window may have started closing
                // while it ran.
                if (_allowClose) return;
                if (!exportRes.Success) {
                    ShowChatToast(string.IsNullOrWhiteSpace(exportRes.ErrorMessage) ? "Daily Work Plan export failed." : exportRes.ErrorMessage, isError: true);
                    return;
                }
                if (exportRes.Plan != null) {
                    _todayDailyPlan = exportRes.Plan;
                    RefreshTodayTasksEvaluationUi(projFile, projName);
                }
                if (exportRes.Message != null) {
                    // When the server returns the posted message, it is injected into the local
                    // general dialog view.
                    _session.InjectPostedGeneralMessage(activeGeneral, projFile, activeGeneral.ThreadId, exportRes.Message);
                }
                PlaySubtleAcousticCue(DiscussAcousticCue.Send);
                string kind = cleanFmt == "pdf" ? "PDF" : "Excel";
                ShowChatToast($"Posted {kind} report to {activeGeneral.DisplayTitle}.");
            } catch (Exception ex) {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "HandleExportDailyPlanDocumentAsync", ex);
                ShowChatToast("Could not export Daily Work Plan right now.", isError: true);
            } finally {
                _todayTasksDrawerControl?.SetExportBusy(false);
            }
		}

        #endregion

		#region To-Do

		/// <summary>
		/// Startup order: local to-dos and their reminders come first, so alerts work before the
		/// network answers. Then a cloud sync runs if none is in progress, followed by a second
		/// reminder pass over the merged data and a timer update on the dispatcher.
		/// </summary>
		private async Task InitializeTodosForSessionAsync()
		{
			if (_allowClose || !_session.Auth.HasAnyToken)
			{
				return;
			}

			// Records whether this call set _isSyncingTodoCloud, so the finally block clears only
			// a flag it owns and leaves a concurrent background sync's flag alone.
			var acquiredSync = false;
			try
			{
				await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
				await CheckDueTodoRemindersAsync().ConfigureAwait(false);

				if (!_isSyncingTodoCloud)
				{
					_isSyncingTodoCloud = true;
					acquiredSync = true;
					var syncOk = await _session.SyncTodosWithCloudAsync().ConfigureAwait(false);
					// The timestamp is stamped even when the sync fails, so
					// TriggerBackgroundTodoCloudSyncIfDue still waits its full interval before
					// retrying.
					_lastTodoCloudSyncUtc = DateTimeOffset.UtcNow;
					if (syncOk)
					{
						await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
					}
				}

				await CheckDueTodoRemindersAsync().ConfigureAwait(false);
				await Dispatcher.InvokeAsync(SyncReminderCheckTimerState);
			}
			catch (Exception ex)
			{
				DiscussDiagnosticLogger.Error("TodoUI", "InitializeTodosForSessionAsync failed.", ex);
			}
			finally
			{
				if (acquiredSync)
				{
					_isSyncingTodoCloud = false;
				}
			}
		}

		/// <summary>
		/// Session change events may arrive off the UI thread, so the refresh is queued on the
		/// dispatcher. It reloads, updates the reminder timer, then scans for due reminders.
		/// </summary>
		private void Session_TodosChanged(object? sender, EventArgs e)
		{
			if (_allowClose || !_session.Auth.HasAnyToken)
			{
				return;
			}

			_ = Dispatcher.InvokeAsync(async () =>
			{
				try
				{
					await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
					await Dispatcher.InvokeAsync(SyncReminderCheckTimerState);
					await CheckDueTodoRemindersAsync().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					DiscussDiagnosticLogger.Error("TodoUI", "Session_TodosChanged UI refresh failed.", ex);
				}
			});
		}

		/// <summary>
		/// Loads from storage without the UI context, then rebuilds _activeTodos on the dispatcher.
		/// Null entries and items pending delete are left out, and time-derived properties are
		/// recomputed before each item is added.
		/// </summary>
		private async Task ReloadLocalTodosAndRefreshUiAsync()
		{
			if (_allowClose || !_session.Auth.HasAnyToken)
			{
				return;
			}

			var items = await _session.LoadLocalTodosAsync().ConfigureAwait(false);
			await Dispatcher.InvokeAsync(() =>
			{
				// The window may begin closing while the load is in flight; in that case the list
				// and UI are left as they are.
				if (_allowClose)
				{
					return;
				}
				// The lock matches the one the reminder scan and HasScheduledTodoReminders take,
				// so they never read a half-rebuilt list.
				lock (_activeTodos)
				{
					_activeTodos.Clear();
					if (items != null)
					{
						foreach (var t in items)
						{
							if (t != null && !t.IsPendingDelete)
							{
								t.RefreshTimeComputedProperties();
								_activeTodos.Add(t);
							}
						}
					}
				}
				RefreshTodoUiState();
				SyncReminderCheckTimerState();
			});
		}

		internal bool HasScheduledTodoReminders()
		{
			lock (_activeTodos)
			{
				// The "is > 0" pattern treats a null reminder time as not scheduled.
				return _activeTodos.Any(t =>
					!t.IsCompleted
					&& !t.IsPendingDelete
					&& t.ReminderTimeUtcMs is > 0);
			}
		}

		/// <summary>
		/// Starts a fire-and-forget sync only when none is running and the last sync is at least
		/// minAgeSeconds old. With a sync 30 s ago, OpenTodoWorkspace's 20 lets it run, while the
		/// default 170 skips it. Math.Max turns a negative minimum into 0, so the sync is always
		/// due.
		/// </summary>
		internal void TriggerBackgroundTodoCloudSyncIfDue(int minAgeSeconds = 170)
		{
			if (_allowClose || !_session.Auth.HasAnyToken || _isSyncingTodoCloud)
			{
				return;
			}

			var age = DateTimeOffset.UtcNow - _lastTodoCloudSyncUtc;
			if (age.TotalSeconds < Math.Max(0, minAgeSeconds))
			{
				return;
			}

			_ = RunBackgroundTodoCloudSyncAsync();
		}

		/// <summary>
		/// Checks the guard again because the caller discards this task. It sets the flag itself,
		/// so the finally block always clears it.
		/// </summary>
		private async Task RunBackgroundTodoCloudSyncAsync()
		{
			if (_isSyncingTodoCloud || _allowClose || !_session.Auth.HasAnyToken)
			{
				return;
			}

			_isSyncingTodoCloud = true;
			try
			{
				var syncOk = await _session.SyncTodosWithCloudAsync().ConfigureAwait(false);
				_lastTodoCloudSyncUtc = DateTimeOffset.UtcNow;
				if (syncOk)
				{
					await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
				}

				await CheckDueTodoRemindersAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				DiscussDiagnosticLogger.Error("TodoUI", "RunBackgroundTodoCloudSyncAsync failed.", ex);
			}
			finally
			{
				_isSyncingTodoCloud = false;
			}
		}

		/// <summary>
		/// _isCheckingDueTodoReminders makes overlapping scans return at once. The due list is
		/// taken on the dispatcher under the lock, and each alert is shown before the session
		/// records that it fired.
		/// </summary>
		internal async Task CheckDueTodoRemindersAsync()
		{
			if (_isCheckingDueTodoReminders || _allowClose || !_session.Auth.HasAnyToken)
			{
				return;
			}

			_isCheckingDueTodoReminders = true;
			try
			{
				// A reminder is due when its time is positive, not in the future, and newer than
				// the last notified time. A reminder at 5000 ms with NotifiedReminderUtcMs 0 is
				// due at now = 6000 ms; once the notified time reaches 5000, it no longer matches.
				var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				var dueTodos = await Dispatcher.InvokeAsync(() =>
				{
					lock (_activeTodos)
					{
						return _activeTodos.Where(t =>
							!t.IsCompleted
							&& !t.IsPendingDelete
							&& t.ReminderTimeUtcMs.HasValue
							&& t.ReminderTimeUtcMs.Value > 0
							&& t.ReminderTimeUtcMs.Value <= nowMs
							&& t.NotifiedReminderUtcMs < t.ReminderTimeUtcMs.Value)
							.ToList();
					}
				}).Task.ConfigureAwait(false);

				if (dueTodos.Count == 0)
				{
					return;
				}

				foreach (var todo in dueTodos)
				{
					if (_allowClose || !_session.Auth.HasAnyToken)
					{
						break;
					}

					// The reminder time is re-read from the item so the alert and the fired record
					// use the same value.
					if (todo.ReminderTimeUtcMs is not { } remMs || remMs <= 0)
					{
						continue;
					}

					await Dispatcher.InvokeAsync(() =>
					{
						PresentDueTodoReminderAlertOnce(todo, remMs);
					});

					await _session.HandleDueTodoReminderFiredAsync(todo.LocalId, remMs).ConfigureAwait(false);
				}

				// Reloads so the stored notified times are reflected in _activeTodos for the next
				// scan.
				await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				DiscussDiagnosticLogger.Error("TodoUI", "CheckDueTodoRemindersAsync failed.", ex);
			}
			finally
			{
				_isCheckingDueTodoReminders = false;
			}
		}

		/// <summary>
		/// The key pairs the local id with the reminder time, such as "abc:5000". A snoozed
		/// reminder at a new time gets a new key and alerts again, while repeats of the same time
		/// are dropped.
		/// </summary>
		private void PresentDueTodoReminderAlertOnce(DiscussTodoItem todo, long remMs)
		{
			var toastKey = $"{todo.LocalId}:{remMs}";
			if (!_shownDueTodoToastKeys.Add(toastKey))
			{
				return;
			}

			// While the app is locked, only a generic toast is shown and the to-do title is
			// withheld. Clicking it restores the main window.
			if (ShouldMaskNotificationsForAppLock())
			{
				_onInteractiveNotificationToast?.Invoke("EVTAREL Discuss", "To-Do reminder due (App is locked)", () =>
				{
					_ = base.Dispatcher.BeginInvoke(new Action(() => _restoreMainWindow?.Invoke()));
				});
				return;
			}

			_notifications.ShowTodoReminderNotification(todo, _onInteractiveNotificationToast, _session.Auth.Username);

			// The in-app toast only appears when the window is visible and not minimized; the
			// system notification above is shown either way.
			if (IsVisible && WindowState != WindowState.Minimized)
			{
				ShowChatToast($"To-Do Reminder: {todo.Title}");
			}
		}

		/// <summary>
		/// Snoozes by passing 60 to the session, which the toast reports as one hour.
		/// CanApplyNotificationAction is checked again after the lookup because account state can
		/// change during the await.
		/// </summary>
		internal async Task HandleTodoSnoozeFromNotificationAsync(string todoKey, string accountUsername)
		{
			var cleanKey = (todoKey ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(cleanKey) || !CanApplyNotificationAction(accountUsername))
			{
				return;
			}

			var todo = await ResolveTodoByKeyAsync(cleanKey);
			if (todo == null || !CanApplyNotificationAction(accountUsername))
			{
				return;
			}

			await _session.SnoozeTodoReminderAsync(todo.LocalId, 60).ConfigureAwait(false);
			await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
			await Dispatcher.InvokeAsync(() =>
			{
				if (IsVisible && WindowState != WindowState.Minimized)
				{
					ShowChatToast("To-Do reminder snoozed for 1 hour");
				}
			});
		}

		/// <summary>
		/// Marks the to-do completed, with the same key cleanup, double account check and reload as
		/// the snooze action.
		/// </summary>
		internal async Task HandleTodoCompleteFromNotificationAsync(string todoKey, string accountUsername)
		{
			var cleanKey = (todoKey ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(cleanKey) || !CanApplyNotificationAction(accountUsername))
			{
				return;
			}

			var todo = await ResolveTodoByKeyAsync(cleanKey);
			if (todo == null || !CanApplyNotificationAction(accountUsername))
			{
				return;
			}

			await _session.ToggleTodoCompletedAsync(todo.LocalId, true).ConfigureAwait(false);
			await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
			await Dispatcher.InvokeAsync(() =>
			{
				if (IsVisible && WindowState != WindowState.Minimized)
				{
					ShowChatToast("To-Do marked completed");
				}
			});
		}

		internal async Task OpenTodoWorkspaceFromNotificationAsync(string? todoKey, string? accountUsername)
		{
			if (!_session.Auth.HasAnyToken || _allowClose)
			{
				return;
			}

			// An empty account name is accepted and acts on the current account. A different
			// account name, compared without case, ignores the click.
			if (!string.IsNullOrWhiteSpace(accountUsername)
				&& !string.Equals(_session.Auth.Username, accountUsername, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			DiscussTodoItem? match = null;
			if (!string.IsNullOrWhiteSpace(todoKey))
			{
				match = await ResolveTodoByKeyAsync(todoKey.Trim()).ConfigureAwait(false);
			}
			await Dispatcher.InvokeAsync(() =>
			{
				if (_allowClose || !_session.Auth.HasAnyToken)
				{
					return;
				}
				// The window is restored even when the app lock then blocks opening the workspace.
				_restoreMainWindow?.Invoke();
				if (IsAppLockOverlayOpen)
				{
					return;
				}
				// When the key matched no to-do, null opens the workspace without a project
				// preselected.
				OpenTodoWorkspace(match?.ProjectId);
			});
		}

		/// <summary>
		/// Reads from storage rather than _activeTodos. The key matches the local id without case,
		/// or the server id's string form exactly.
		/// </summary>
		private async Task<DiscussTodoItem?> ResolveTodoByKeyAsync(string cleanKey)
		{
			var items = await _session.LoadLocalTodosAsync().ConfigureAwait(false);
			return items.FirstOrDefault(t =>
				t != null
				&& !t.IsPendingDelete
				&& (string.Equals(t.LocalId, cleanKey, StringComparison.OrdinalIgnoreCase)
					|| (t.ServerId.HasValue && string.Equals(t.ServerId.Value.ToString(), cleanKey, StringComparison.Ordinal))));
		}

		internal void OpenTodoWorkspaceFromGlobalHotkey()
		{
			if (_allowClose || !_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen)
			{
				return;
			}

			OpenTodoWorkspace();
		}

		internal void OpenQuickCreateTodoFromUi()
		{
			if (_allowClose || !_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen)
			{
				return;
			}

			// A project is preselected only when it is a real project with a positive id and
			// appears in the accessible to-do project options. Otherwise the create panel opens
			// with no project.
			int? preselectProjectId = null;
			var selProj = _session.SelectedProject;
			if (selProj != null
				&& !selProj.IsNonProjectScope
				&& selProj.Id > 0)
			{
				var accessible = _session.GetAccessibleTodoProjectOptions();
				if (accessible.Any(p => p.ProjectId == selProj.Id))
				{
					preselectProjectId = selProj.Id;
				}
			}

			TodoWorkspace_NewTodoRequested(preselectProjectId);
		}

		private void BtnToggleTodos_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			ToggleTodoWorkspaceFromUi();
		}

		internal void ToggleTodoWorkspaceFromUi()
		{
			if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen)
			{
				return;
			}

			if (IsTodoWorkspaceOverlayOpen)
			{
				CloseTodoWorkspace();
				return;
			}

			OpenTodoWorkspace();
		}

		/// <summary>
		/// Closes every other drawer and overlay first, so the workspace is the only one open on
		/// the right stage. Project options and a snapshot of the to-dos are pushed on every call,
		/// so calling it while the workspace is open refreshes the content.
		/// </summary>
		internal void OpenTodoWorkspace(int? preselectProjectId = null)
		{
			if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen)
			{
				return;
			}

			var navTrace = DiscussPerfTracer.BeginNavigation("open_todo", Dispatcher);

			HideComposerFormattingPopups();
			if (IsSubThreadDrawerOpen)
			{
				CloseSubThreadDrawer();
			}
			if (IsRemindersDrawerOpen)
			{
				CloseRemindersDrawer();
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
			if (IsTodayTasksDrawerOpen)
			{
				CloseTodayTasksDrawer();
			}
			if (IsWeeklyProgressDrawerOpen)
			{
				CloseWeeklyProgressDrawer();
			}

			// Captured before the overlay is ensured, so the open transition plays only when the
			// workspace was actually closed.
			var wasClosed = !IsTodoWorkspaceOverlayOpen;
			var overlay = EnsureTodoWorkspaceOverlay();
			var projectOptions = _session.GetAccessibleTodoProjectOptions();
			overlay.SetProjectOptions(projectOptions, preselectProjectId, false);
			var snapshot = SnapshotActiveTodos();
			overlay.SetTodos(snapshot);
			overlay.TodoWorkspaceOverlay.Visibility = Visibility.Visible;
			HostTodoWorkspaceOverlay.Visibility = Visibility.Visible;
			SyncRightStageStreamVisibility();

			if (wasClosed)
			{
				overlay.PlayOpenTransition();
			}

			UpdateTodoToggleButtonActiveState(true);
			navTrace?.MarkSyncWorkComplete();
			navTrace?.MarkSettled(snapshot.Count);

			// Uses a short 20-second threshold, so opening the workspace usually pulls fresh cloud
			// data.
			TriggerBackgroundTodoCloudSyncIfDue(20);
		}

		internal void CloseTodoWorkspace()
		{
			// The delete confirmation is force-closed first so it cannot stay open over a hidden
			// workspace.
			CloseDeleteTodoModal(force: true);
			// The overlay control may still be null if the workspace has never been opened.
			if (_todoWorkspaceOverlayControl != null)
			{
				_todoWorkspaceOverlayControl.ResetMotionState();
				_todoWorkspaceOverlayControl.TodoWorkspaceOverlay.Visibility = Visibility.Collapsed;
			}

			if (HostTodoWorkspaceOverlay != null)
			{
				HostTodoWorkspaceOverlay.Visibility = Visibility.Collapsed;
			}

			SyncRightStageStreamVisibility();
			UpdateTodoToggleButtonActiveState(false);
		}

		internal void OpenCreateTodoModal(DiscussTodoDraft? draft)
		{
			if (draft == null || !_session.Auth.HasAnyToken || IsLoginOverlayOpen)
			{
				return;
			}

			var overlay = EnsureCreateTodoOverlay();
			// Options are read fresh each time, so projects that became accessible since the last
			// open show up.
			overlay.OpenForDraft(draft, _session.GetAccessibleTodoProjectOptions());
			overlay.CreateTodoOverlay.Visibility = Visibility.Visible;
			HostCreateTodoOverlay.Visibility = Visibility.Visible;
			overlay.PlayOpenTransition();
		}

		internal void CloseCreateTodoModal()
		{
			if (_createTodoOverlayControl != null)
			{
				_createTodoOverlayControl.ResetMotionState();
				_createTodoOverlayControl.CreateTodoOverlay.Visibility = Visibility.Collapsed;
			}

			if (HostCreateTodoOverlay != null)
			{
				HostCreateTodoOverlay.Visibility = Visibility.Collapsed;
			}
		}

		private void MsgCtxCreateTodo_Click(object sender, RoutedEventArgs e)
		{
			var msg = ResolveMessageFromContextMenuItem(sender);
			// Deleted and call messages cannot become to-dos.
			if (msg == null || msg.IsDeleted || msg.IsCallMessage)
			{
				return;
			}

			// The draft is built from the message together with the selected dialog, the active
			// task context and the project list.
			var draft = DiscussTodoRecurrenceHelper.BuildDraftFromMessage(
				msg,
				_session.SelectedDialog,
				_activeTaskContext,
				_session.Projects);

			OpenCreateTodoModal(draft);
		}

		/// <summary>
		/// A manual sync runs whatever state _isSyncingTodoCloud is in, and it reloads even when
		/// the sync fails. The toast is shown as an error when the sync fails.
		/// </summary>
		private void TodoWorkspace_SyncRequested()
		{
			RunUiAsync(async () =>
			{
				var syncOk = await _session.SyncTodosWithCloudAsync().ConfigureAwait(false);
				_lastTodoCloudSyncUtc = DateTimeOffset.UtcNow;
				await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
				await CheckDueTodoRemindersAsync().ConfigureAwait(false);
				await Dispatcher.InvokeAsync(() =>
				{
					ShowChatToast(syncOk ? "To-Dos synced with cloud" : "Saved offline — will retry sync when online", !syncOk);
				});
			}, nameof(TodoWorkspace_SyncRequested));
		}

		#endregion
    }
}
