using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Control = System.Windows.Controls.Control;
using Shape = System.Windows.Shapes.Shape;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // Weekly Progress + SCurve Modal Handlers
    // ------------------------------------------------------------------

    internal void CloseWeeklyProgressSCurveModal()
    {
        // The control is read once into a local. It may be null, in which case only the host panel
        // is collapsed.
        var control = _weeklyProgressSCurveOverlayControl;
        if (control != null && control.SCurveOverlay.Visibility != Visibility.Collapsed)
        {
            // The card's motion state is reset only when the inner overlay is not already
            // collapsed, so repeated close calls leave the card alone.
            DiscussMotionHelper.ResetMotionState(control.SCurveCard);
            control.SCurveOverlay.Visibility = Visibility.Collapsed;
        }

        // The host panel is collapsed on every call, so the modal is hidden even when the control
        // was never created.
        if (HostWeeklyProgressSCurveOverlay != null)
        {
            HostWeeklyProgressSCurveOverlay.Visibility = Visibility.Collapsed;
        }
    }


    private void WeeklyProgress_ShareChartImageRequested(byte[] pngBytes, string scopeName, string caption)
    {
        // This event handler cannot await, so the share work is handed to RunUiAsync as a task.
        RunUiAsync(() => HandleShareSCurveChartToChatAsync(pngBytes, scopeName, caption));
    }

    private async Task HandleShareSCurveChartToChatAsync(byte[] pngBytes, string scopeName, string caption)
    {
        // An empty image or a session without any auth token returns silently, before anything is
        // written to disk.
        if (pngBytes == null || pngBytes.Length == 0 || !_session.Auth.HasAnyToken) return;

        // Sharing is allowed only into the weekly-progress target dialog. It must be a general
        // thread, must not be a direct message and must not be the saved-messages thread;
        // otherwise an error toast is shown.
        var generalDialog = _weeklyProgressTargetDialog;
        if (generalDialog == null || !generalDialog.IsGeneralThread || generalDialog.EffectiveIsDirectMessage ||
            DiscussDialogItem.IsSavedMessagesThreadKey(generalDialog.ThreadId, generalDialog.TaskId))
        {
            ShowChatToast("Open the project's General Project Discussion before sharing.", true);
            return;
        }

        // Stops a chart built from another project's snapshot from being shared. When both the
        // snapshot's ProjectFile and the chat's project key are set and differ, ignoring case, a
        // refresh is requested and this share is abandoned. If either side is blank, the check is
        // skipped.
        string? activeProjectKey = ResolveProjectKeyForWeeklyProgress(generalDialog);
        if (_weeklyProgressSnapshot != null && !string.IsNullOrWhiteSpace(_weeklyProgressSnapshot.ProjectFile) &&
            !string.IsNullOrWhiteSpace(activeProjectKey) &&
            !string.Equals(_weeklyProgressSnapshot.ProjectFile, activeProjectKey, StringComparison.OrdinalIgnoreCase))
        {
            ShowChatToast("Snapshot does not match the active project chat. Refreshing...", true);
            WeeklyProgress_RefreshRequested();
            return;
        }

        // The overlay's share action is marked busy here, and the finally block always clears it,
        // including on the early return after activation.
        _weeklyProgressSCurveOverlayControl?.SetShareBusy(true);

        string? tempPath = null;
        try
        {
            // The bytes are written to a uniquely named PNG in a temp folder under local
            // application data, because the session sends files by path. A new GUID per call keeps
            // concurrent shares from using the same file.
            string tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVTAREL.Scheduler", "temp");
            Directory.CreateDirectory(tempDir);
            tempPath = Path.Combine(tempDir, $"evtarel_scurve_{Guid.NewGuid():N}.png");
            await File.WriteAllBytesAsync(tempPath, pngBytes);

            // The chart modal is closed before the target dialog is activated.
            if (IsWeeklyProgressSCurveOverlayOpen)
            {
                CloseWeeklyProgressSCurveModal();
            }

            // Activation can return null, or the window can start closing during the await. In
            // either case nothing is sent, and the temp file is still deleted in finally.
            var activeGeneral = await EnsureWeeklyProgressTargetDialogActiveAsync(generalDialog);
            if (activeGeneral == null || _allowClose) return;

            // The file is sent as an IMAGE message to the dialog returned by activation, which may
            // be a different instance from generalDialog.
            await _session.SendFileMessageAsync(tempPath, caption, null, "IMAGE", null, activeGeneral);
            PlaySubtleAcousticCue(DiscussAcousticCue.Send);

            // Example: scopeName "Level 3" gives "Level 3 S-Curve"; a blank scopeName gives plain
            // "S-Curve".
            string chartName = string.IsNullOrWhiteSpace(scopeName) ? "S-Curve" : scopeName + " S-Curve";
            ShowChatToast($"Shared {chartName} chart to {activeGeneral.DisplayTitle}.");
        }
        catch (Exception ex)
        {
            // Any failure during the write, activation or send is logged as swallowed and shown as
            // a toast, so nothing propagates to RunUiAsync.
            DiscussDiagnosticLogger.TraceSwallowed("MainWindow.WeeklyProgress", "HandleShareSCurveChartToChatAsync", ex);
            ShowChatToast("Could not share S-Curve chart image to chat.", true);
        }
        finally
        {
            _weeklyProgressSCurveOverlayControl?.SetShareBusy(false);

            // Deletion runs on every path. tempPath is still null if the failure came before the
            // name was built, and errors while deleting are ignored.
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* temp cleanup best-effort */ }
            }
        }
    }

    private async Task HandleWeeklyProgressExportCommandAsync(DiscussDialogItem? targetDialog, DiscussSlashCommandInvocation invocation)
    {
        // The target general dialog is activated first, and the export slash command runs against
        // it. Nothing runs if activation returns null or the window is closing.
        var generalDialog = await EnsureWeeklyProgressTargetDialogActiveAsync(targetDialog);
        if (generalDialog == null || _allowClose) return;

        await ExecuteProjectExportSlashCommandAsync(generalDialog, invocation, clearComposer: false);
    }


    private void InitializeWorkflowBridge()
    {
        // The persisted follow-selection flag is restored and shown on the toolbar button.
        _followMsProjectSelection = DiscussAuthService.LoadFollowMsProjectSelection();
        UpdateFollowMsProjectButtonUi();

        // Each subscription here has a matching unsubscribe in DisposeWorkflowBridge. Without
        // both, the session's events would keep holding this window.
        _session.RemindersChanged += Session_RemindersChanged;
        _session.CloudReminderDue += Session_CloudReminderDue;
        _session.FieldProgressOutboxChanged += Session_FieldProgressOutboxChanged;
        _session.TodosChanged += Session_TodosChanged;
        _session.ChecklistSynced += Session_ChecklistSynced;
        _reminderCheckTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _reminderCheckTimer.Tick += (_, _) =>
        {
            // The checks are fire-and-forget, so a slow check can still be running when the next
            // tick fires. The drain passes false here, unlike Sync Now, which passes true.
            _ = CheckDueRemindersAsync();
            _ = CheckDueTodoRemindersAsync();
            if (_session.PendingFieldProgressCount > 0)
            {
                _ = _session.DrainFieldProgressOutboxAsync(false, CancellationToken.None);
            }
            // Re-evaluating after each tick lets the timer stop itself once no reminders or queued
            // items remain.
            SyncReminderCheckTimerState();
        };
        _todoCloudSyncTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMinutes(3)
        };
        _todoCloudSyncTimer.Tick += (_, _) =>
        {
            // The conditions are rechecked on every tick. When they fail,
            // SyncReminderCheckTimerState is called, and it stops this timer.
            if (ComputeShouldRunTodoCloudSyncTimer(
                    _allowClose,
                    _session?.Auth.HasAnyToken ?? false,
                    IsVisible,
                    WindowState,
                    _isWorkstationLocked,
                    _appLockService.IsLocked))
            {
                TriggerBackgroundTodoCloudSyncIfDue(170);
            }
            else
            {
                SyncReminderCheckTimerState();
            }
        };
        // The first evaluation starts whichever timers already have work, and the banner is loaded
        // once so any items already queued are shown.
        SyncReminderCheckTimerState();
        _ = RefreshProgressOutboxBannerAsync();
    }

    internal bool IsTodoCloudSyncTimerEnabledForTests => _todoCloudSyncTimer?.IsEnabled == true;

    internal static bool ComputeShouldRunTodoCloudSyncTimer(
        bool allowClose,
        bool hasAnyToken,
        bool isVisible,
        WindowState windowState,
        bool isWorkstationLocked,
        bool isAppLocked)
    {
        return !allowClose &&
               hasAnyToken &&
               isVisible &&
               windowState != WindowState.Minimized &&
               !isWorkstationLocked &&
               !isAppLocked;
    }

    /// <summary>
    /// Each timer is started or stopped only when IsEnabled differs from the wanted state, so
    /// repeated calls from ticks, banner refreshes and event handlers do nothing extra.
    /// </summary>
    internal void SyncReminderCheckTimerState()
    {
        if (_reminderCheckTimer != null)
        {
            bool inChatReminderWork = !_allowClose
                && (_activeReminders.Count > 0
                    || HasScheduledTodoReminders()
                    || (_session?.PendingFieldProgressCount ?? 0) > 0);

            if (inChatReminderWork)
            {
                if (!_reminderCheckTimer.IsEnabled)
                {
                    _reminderCheckTimer.Start();
                }
            }
            else if (_reminderCheckTimer.IsEnabled)
            {
                _reminderCheckTimer.Stop();
            }
        }

        if (_todoCloudSyncTimer != null)
        {
            if (ComputeShouldRunTodoCloudSyncTimer(
                    _allowClose,
                    _session?.Auth.HasAnyToken ?? false,
                    IsVisible,
                    WindowState,
                    _isWorkstationLocked,
                    _appLockService.IsLocked))
            {
                if (!_todoCloudSyncTimer.IsEnabled)
                {
                    _todoCloudSyncTimer.Start();
                }
            }
            else if (_todoCloudSyncTimer.IsEnabled)
            {
                _todoCloudSyncTimer.Stop();
            }
        }
    }

    /// <summary>
    /// Undoes InitializeWorkflowBridge. The timers are nulled, so later SyncReminderCheckTimerState
    /// calls skip them and the test property reports false.
    /// </summary>
    private void DisposeWorkflowBridge()
    {
        _session.RemindersChanged -= Session_RemindersChanged;
        _session.CloudReminderDue -= Session_CloudReminderDue;
        _session.FieldProgressOutboxChanged -= Session_FieldProgressOutboxChanged;
        _session.TodosChanged -= Session_TodosChanged;
        _session.ChecklistSynced -= Session_ChecklistSynced;
        try { _reminderCheckTimer?.Stop(); } catch { }
        _reminderCheckTimer = null;
        try { _todoCloudSyncTimer?.Stop(); } catch { }
        _todoCloudSyncTimer = null;
    }
    /// <summary>
    /// The count argument is unused. The banner reloads the full pending list so it can separate
    /// failed items from queued ones.
    /// </summary>
    private void Session_FieldProgressOutboxChanged(object? sender, int count)
    {
        if (_allowClose) return;
        _ = RefreshProgressOutboxBannerAsync();
    }
    /// <summary>
    /// The pending outbox is loaded, and the banner is updated inside Dispatcher.InvokeAsync.
    /// _allowClose and the panel are rechecked there because the window may start closing during
    /// the load.
    /// </summary>
    private async Task RefreshProgressOutboxBannerAsync()
    {
        if (_allowClose || PnlProgressOutboxBanner == null) return;
        var items = await _session.LoadPendingFieldProgressOutboxAsync();
        await Dispatcher.InvokeAsync(() =>
        {
            if (_allowClose || PnlProgressOutboxBanner == null) return;
            // An empty outbox hides the banner and the discard button, then re-syncs the timers,
            // which can stop the reminder timer if nothing else needs it.
            if (items.Count == 0)
            {
                PnlProgressOutboxBanner.Visibility = Visibility.Collapsed;
                if (BtnDiscardFailedProgressOutbox != null)
                    BtnDiscardFailedProgressOutbox.Visibility = Visibility.Collapsed;
                SyncReminderCheckTimerState();
                return;
            }

            // Items whose status is "failed", in any case, are counted separately; every other
            // status counts as queued.
            int failedCount = items.Count(i => string.Equals(i.Status, "failed", StringComparison.OrdinalIgnoreCase));
            int queuedCount = items.Count - failedCount;
            if (TxtProgressOutboxTitle != null)
            {
                // Example: 2 failed and 0 queued shows "2 field progress updates need attention".
                // 1 failed and 2 queued shows "3 field progress updates queued offline", because
                // any queued item switches the title to the total count.
                TxtProgressOutboxTitle.Text = failedCount > 0 && queuedCount == 0
                    ? $"{failedCount} field progress {(failedCount == 1 ? "update" : "updates")} need attention"
                    : $"{items.Count} field progress {(items.Count == 1 ? "update" : "updates")} queued offline";
            }
            if (TxtProgressOutboxSubtitle != null)
            {
                // The subtitle shows the first failed item's LastError. It falls back to the
                // generic text when there is no failed item or that item's error is blank.
                var failed = items.FirstOrDefault(i => string.Equals(i.Status, "failed", StringComparison.OrdinalIgnoreCase));
                TxtProgressOutboxSubtitle.Text = failed != null && !string.IsNullOrWhiteSpace(failed.LastError)
                    ? failed.LastError
                    : "Encrypted locally — auto-syncs when reconnected or click Sync Now.";
            }
            if (BtnDiscardFailedProgressOutbox != null)
            {
                // Discard is offered only when at least one item has failed.
                BtnDiscardFailedProgressOutbox.Visibility = failedCount > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            PnlProgressOutboxBanner.Visibility = Visibility.Visible;
            SyncReminderCheckTimerState();
        });
    }
    private void BtnSyncProgressOutbox_Click(object? sender, RoutedEventArgs e)
    {
        // _isSyncingProgressOutbox blocks overlapping drains from repeated clicks. It is checked
        // here and again inside the queued work, and it is reset in finally even if the drain
        // throws.
        if (_isSyncingProgressOutbox || _allowClose)
            return;

        RunUiAsync(async () =>
        {
            if (_isSyncingProgressOutbox) return;
            _isSyncingProgressOutbox = true;
            if (BtnSyncProgressOutbox != null)
            {
                BtnSyncProgressOutbox.IsEnabled = false;
                BtnSyncProgressOutbox.Content = "Syncing...";
            }

            try
            {
                // Drains with true, unlike the timer tick; the result is the number of items
                // synced.
                int synced = await _session.DrainFieldProgressOutboxAsync(true);
                await RefreshProgressOutboxBannerAsync();
                // After anything syncs, the selected dialog's task context is reloaded so the card
                // reflects the new progress. A null context leaves the current card in place.
                if (synced > 0 && _session.SelectedDialog != null)
                {
                    var ctx = await _session.ResolveTaskContextForDialogAsync(_session.SelectedDialog);
                    if (ctx != null)
                    {
                        _activeTaskContext = ctx;
                        ApplyTaskContextCardUi(ctx);
                    }
                    ShowChatToast($"Synced {synced} queued field progress {(synced == 1 ? "update" : "updates")} to Cloud", isError: false);
                }
                else if (_session.PendingFieldProgressCount > 0)
                {
                    ShowChatToast("Still unable to reach Cloud — queued items remain safely saved.", isError: true);
                }
            }
            finally
            {
                _isSyncingProgressOutbox = false;
                if (BtnSyncProgressOutbox != null)
                {
                    BtnSyncProgressOutbox.IsEnabled = true;
                    BtnSyncProgressOutbox.Content = "Sync Now";
                }
            }
        });
    }
    private void BtnDiscardFailedProgressOutbox_Click(object? sender, RoutedEventArgs e)
    {
        RunUiAsync(async () =>
        {
            // Only failed items are removed. The banner is then refreshed, and a toast appears
            // only when at least one item was removed.
            int removed = await _session.DiscardFailedFieldProgressOutboxItemsAsync();
            await RefreshProgressOutboxBannerAsync();
            if (removed > 0)
            {
                ShowChatToast(
                    $"Discarded {removed} failed progress {(removed == 1 ? "item" : "items")}",
                    isError: false);
            }
        });
    }
    private void Session_RemindersChanged(object? sender, EventArgs e)
    {
        // Ignored while closing or signed out; otherwise reminder state reloads without being
        // awaited.
        if (_allowClose || !_session.Auth.HasAnyToken) return;
        _ = RefreshRemindersStateAsync();
    }

    private void Session_CloudReminderDue(object? sender, DiscussMessageReminder rem)
    {
        // A null reminder, a closing window or a session without a token drops the event.
        if (rem == null || _allowClose || !_session.Auth.HasAnyToken) return;
        PresentDueReminderAlertOnce(rem);
    }

    private void PresentDueReminderAlertOnce(DiscussMessageReminder rem)
    {
        // Alerts are deduplicated by reminder Id plus DueUtcMs, so a reminder alerts once per due
        // time, and a changed due time alerts again. The key is recorded before the lock check, so
        // an alert masked by the lock is not repeated after unlocking.
        string key = $"{rem.Id}:{rem.DueUtcMs}";
        if (!_shownDueReminderToastKeys.Add(key))
            return;

        // While the app is locked, the notification carries no reminder content, and clicking it
        // restores the main window through the dispatcher.
        if (ShouldMaskNotificationsForAppLock())
        {
            _onInteractiveNotificationToast("EVTAREL Discuss", "Reminder due (App is locked)", () =>
            {
                Dispatcher.BeginInvoke(new Action(() => _restoreMainWindow?.Invoke()));
            });
            return;
        }

        // When unlocked, the notification is always shown. The in-window toast is added only when
        // the window is visible and not minimized.
        _notifications.ShowReminderNotification(rem, _onInteractiveNotificationToast, _session.Auth.Username);

        if (IsVisible && WindowState != WindowState.Minimized)
        {
            // A blank ThreadTitle falls back to "Reminder Due", and a blank Note falls back to
            // PreviewText.
            string headerTitle = string.IsNullOrWhiteSpace(rem.ThreadTitle) ? "Reminder Due" : rem.ThreadTitle;
            string body = string.IsNullOrWhiteSpace(rem.Note) ? rem.PreviewText : rem.Note;
            ShowChatToast($"Reminder: {headerTitle} — {body}");
        }
    }


    private void UpdateFollowMsProjectButtonUi()
    {
        // Nothing happens until both the button and its icon exist. A missing geometry resource
        // leaves the current icon in place.
        if (BtnToggleFollowMsProject == null || PathFollowMsProjectIcon == null) return;

        if (_followMsProjectSelection)
        {
            // Active / following mode is ON
            if (TryFindResource("GeoLink") is System.Windows.Media.Geometry geoLink)
                PathFollowMsProjectIcon.Data = geoLink;
            BtnToggleFollowMsProject.BorderThickness = new Thickness(1.0);
            // SetResourceReference ties these colors to resource keys, so they follow resource
            // changes instead of being fixed brushes.
            BtnToggleFollowMsProject.SetResourceReference(Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
            BtnToggleFollowMsProject.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Border.BlueSoft");
            PathFollowMsProjectIcon.SetResourceReference(Shape.StrokeProperty, "Evtarel.Accent.Blue");
            BtnToggleFollowMsProject.ToolTip = "Follow MS Project selection: ON (click to pause sync mode)";
        }
        else
        {
            // Standby / following mode is OFF
            if (TryFindResource("GeoLinkOff") is System.Windows.Media.Geometry geoLinkOff)
                PathFollowMsProjectIcon.Data = geoLinkOff;
            BtnToggleFollowMsProject.BorderThickness = new Thickness(0.0);
            // The off state assigns transparent brushes directly, replacing the resource
            // references set by the on state.
            BtnToggleFollowMsProject.Background = System.Windows.Media.Brushes.Transparent;
            BtnToggleFollowMsProject.BorderBrush = System.Windows.Media.Brushes.Transparent;
            PathFollowMsProjectIcon.SetResourceReference(Shape.StrokeProperty, "Evtarel.Text.Muted");
            BtnToggleFollowMsProject.ToolTip = "Follow MS Project selection: OFF (click to sync active MS Project row)";
        }
    }

    private void BtnToggleFollowMsProject_Click(object? sender, RoutedEventArgs e)
    {
        _followMsProjectSelection = !_followMsProjectSelection;
        // The new value is persisted before the UI updates, so LoadFollowMsProjectSelection
        // restores it at the next start.
        DiscussAuthService.SaveFollowMsProjectSelection(_followMsProjectSelection);
        UpdateFollowMsProjectButtonUi();
        ShowChatToast(
            _followMsProjectSelection
                ? "Following MS Project task selection (Sync Mode ON)"
                : "Paused automatic MS Project task following");
    }


    internal bool ShouldAcceptBackgroundMsProjectSync()
    {
        // Background selection sync from the scheduling tool is refused when following is off, the
        // window is closing, the user is signed out, a call is active or ringing, or a blocking
        // overlay is open.
        if (!_followMsProjectSelection || _allowClose || !_session.Auth.HasAnyToken) return false;
        if (_session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall != null) return false;
        if (!HasNoBlockingOverlay()) return false;
        // Do not switch chat while user is actively composing (preserve draft / thread flow)
        if (TxtComposer != null && !string.IsNullOrWhiteSpace(TxtComposer.Text)) return false;
        return true;
    }

    private void ApplyIncomingDraftPromptToComposer(string? draftPrompt)
    {
        // The prompt is appended on a new line after the existing text, with that text's trailing
        // whitespace trimmed, and the caret moves to the end. Example: existing "Hi  " and prompt
        // "Log rebar" give "Hi", a newline, then "Log rebar".
        string prompt = (draftPrompt ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(prompt) || TxtComposer == null) return;

        // The flag is raised only for this programmatic edit and always cleared in finally. The
        // draft is then saved explicitly below with isTyping false.
        _suppressComposerDraftTyping = true;
        try
        {
            string existing = TxtComposer.Text ?? string.Empty;
            TxtComposer.Text = string.IsNullOrWhiteSpace(existing)
                ? prompt
                : existing.TrimEnd() + "\n" + prompt;
            TxtComposer.CaretIndex = TxtComposer.Text.Length;
        }
        finally
        {
            _suppressComposerDraftTyping = false;
        }

        // The draft is stored only when the selected thread has an id.
        string? tid = _session.SelectedDialog?.ThreadId;
        if (!string.IsNullOrWhiteSpace(tid))
            _session.SetThreadDraft(tid, TxtComposer.Text);

        UpdateComposerPrimaryActionUi();
        TxtComposer.Focus();
        ShowChatToast(DiscussSendShortcutHelper.GetWorkflowPromptToast(_prefSendShortcutMode));
    }

    private async Task ProbeLiveMsProjectForTaskContextAsync(
        TaskContextCardInfo info, CancellationToken ct)
    {
        // Requires a ProjectFile. The task is keyed by RowTaskId when present, else by TaskId,
        // together with the WBS.
        if (info == null || string.IsNullOrWhiteSpace(info.ProjectFile)) return;
        try
        {
            string taskKey = !string.IsNullOrWhiteSpace(info.RowTaskId) ? info.RowTaskId : info.TaskId;
            var live = await SchedulerFocusIpcClient.PingTaskAsync(info.ProjectFile, taskKey, info.Wbs, 900, ct);
            // The result is dropped if the probe was cancelled, the window is closing, or the
            // active context moved to another thread during the ping. Cancellation is silent;
            // other failures are logged as warnings.
            if (ct.IsCancellationRequested || _allowClose) return;
            if (_activeTaskContext == null || !string.Equals(
                    _activeTaskContext.ThreadId, info.ThreadId, StringComparison.OrdinalIgnoreCase)) return;

            ApplyLiveMsProjectTaskStatus(info, live);
        }
        catch (OperationCanceledException) { /* ignore */ }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("workflow_bridge", $"Live MS Project task probe failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal void ApplyLiveMsProjectTaskStatus(TaskContextCardInfo info, SchedulerLiveTaskInfo? live)
    {
        if (info == null || live == null) return;
        // The live task is stored even when unsuccessful, so OpenFieldProgressModal sees Success
        // false and pings again.
        _activeLiveMspTask = live;
        // Without the dot and the focus button, only the stored value changes.
        if (DotTaskCtxMspLink == null || BtnFocusTaskInMsProject == null) return;

        if (!live.Success)
        {
            // A failed probe resets the link indicator instead of leaving stale percentages on
            // screen.
            ResetLiveMsProjectLinkIndicator();
            UpdateTaskContextCardResponsiveMode(force: true);
            return;
        }

        // The cloud actual is clamped to 0–100 and rounded to one decimal, then compared with the
        // live percent using a 0.15-point threshold. Example: cloud 42.34 becomes 42.3. Live 42.4
        // differs by 0.1 and shows green; live 42.5 differs by 0.2 and shows amber.
        double cloudActual = Math.Round(Math.Clamp(info.ActualPct, 0d, 100d), 1, MidpointRounding.AwayFromZero);
        double liveActual = live.ActualPercent;
        string livePctText = live.FormattedActualPercent;
        
        bool diverged = Math.Abs(liveActual - cloudActual) >= 0.15d;

        DotTaskCtxMspLink.SetResourceReference(Shape.FillProperty,
            diverged ? "Evtarel.Accent.Amber" : "Evtarel.Accent.Green");
        DotTaskCtxMspLink.Visibility = Visibility.Visible;

        // Show live percentage on the toolbar button
        if (TxtBtnFocusMsProjectLivePct != null)
        {
            TxtBtnFocusMsProjectLivePct.Text = livePctText;
            TxtBtnFocusMsProjectLivePct.SetResourceReference(TextBlock.ForegroundProperty,
                diverged ? "Evtarel.Soft.AmberFg" : "Evtarel.Soft.GreenFg");
            TxtBtnFocusMsProjectLivePct.Visibility = Visibility.Visible;
        }

        if (diverged)
        {
            // The diverged tooltip shows both values, with the cloud one formatted with one
            // decimal in invariant culture. Otherwise the tooltip names the linked project.
            BtnFocusTaskInMsProject.ToolTip =
                $"Open MS Project task is at {livePctText} (Cloud Actual: {cloudActual.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%) — click to focus";
        }
        else
        {
            BtnFocusTaskInMsProject.ToolTip =
                $"MS Project linked ({live.ProjectName}) · {livePctText} — click to focus this task";
        }
        UpdateTaskContextCardResponsiveMode(force: true);
    }


    private void BtnUpdateTaskProgress_Click(object? sender, RoutedEventArgs e)
    {
        // Opens the modal with no prefill for the active task. Summary tasks are refused.
        if (_activeTaskContext == null)
        {
            ShowChatToast("Select a schedule task thread first.", true);
            return;
        }
        if (_activeTaskContext.IsSummary)
        {
            ShowChatToast("Summary tasks roll up from leaf tasks in MS Project.", true);
            return;
        }

        OpenFieldProgressModal(_activeTaskContext, null, null, null);
    }

    private void MsgCtxLogFieldProgress_Click(object? sender, RoutedEventArgs e)
    {
        var msg = ResolveMessageFromContextMenuItem(sender);
        OpenFieldProgressForMessage(msg);
    }

    private void OpenFieldProgressForMessage(DiscussMessageItem? msg)
    {
        // Deleted messages and call messages are ignored without a toast.
        if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;

        if (_activeTaskContext == null)
        {
            ShowChatToast("Open a task discussion thread to log field progress.", true);
            return;
        }
        if (_activeTaskContext.IsSummary)
        {
            ShowChatToast("Summary tasks roll up from leaf tasks in MS Project.", true);
            return;
        }

        // Uses the message's plain text, falls back to its transcription, and otherwise uses
        // empty. Example: sender "Crew A" with text " Slab 60% poured " gives notes "[Crew A]:
        // Slab 60% poured". Blank text gives "Logged from Crew A message", and a blank sender
        // becomes "Site Team".
        string rawMessageText = !string.IsNullOrWhiteSpace(msg.GetTranslatablePlainText())
            ? msg.GetTranslatablePlainText()!
            : (msg.HasTranscription ? msg.Transcription : string.Empty);

        string senderName = string.IsNullOrWhiteSpace(msg.Sender) ? "Site Team" : msg.Sender.Trim();
        string prefillNotes = string.IsNullOrWhiteSpace(rawMessageText)
            ? $"Logged from {senderName} message"
            : $"[{senderName}]: {rawMessageText.Trim()}";

        // The suggested percent is taken from the same raw text before trimming.
        int? suggestedPercent = FieldProgressHelpers.TryExtractSuggestedPercentFromText(rawMessageText);

        // Photo evidence uses the full media URL for image messages, else any thumbnail URL;
        // otherwise no photo is attached.
        string? photoUri = null;
        if (msg.IsImageMedia && !string.IsNullOrWhiteSpace(msg.MediaUrl))
        {
            photoUri = msg.MediaUrl!.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(msg.ImageThumbUrl))
        {
            photoUri = msg.ImageThumbUrl!.Trim();
        }

        OpenFieldProgressModal(
            _activeTaskContext,
            suggestedPercent,
            prefillNotes,
            photoUri);
    }

    private void OpenFieldProgressModal(
        TaskContextCardInfo context,
        int? suggestedPercent,
        string? prefillNotes,
        string? photoEvidenceUri,
        string? preferredStatusDateIso = null)
    {
        // The overlay opens at once using whatever live task is cached.
        var ov = EnsureFieldProgressOverlay();
        ov.OpenForTask(
            context,
            _activeLiveMspTask,
            suggestedPercent,
            prefillNotes,
            photoEvidenceUri,
            preferredStatusDateIso);

        HostFieldProgressOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(ov.FieldProgressCard, ov.FieldProgressOverlay);

        // When there is no cached live task or the last probe failed, the scheduler is pinged
        // again. The result is applied only if the overlay is still open for the same thread. A
        // failed ping is still cached but is not applied to the overlay.
        if (_activeLiveMspTask == null || !_activeLiveMspTask.Success)
        {
            string taskKey = !string.IsNullOrWhiteSpace(context.RowTaskId) ? context.RowTaskId : context.TaskId;
            RunUiAsync(async () =>
            {
                var live = await SchedulerFocusIpcClient.PingTaskAsync(context.ProjectFile, taskKey, context.Wbs, 900);
                if (!IsFieldProgressOverlayOpen) return;
                if (_activeTaskContext?.ThreadId != context.ThreadId) return;

                _activeLiveMspTask = live;
                if (live.Success)
                {
                    ov.ApplyLiveMspTask(context, live, suggestedPercent);
                }
            });
        }
    }

    private void CloseFieldProgressModal()
    {
        // Also works when the control is null; the host panel is collapsed either way.
        var control = _fieldProgressOverlayControl;
        if (control != null)
        {
            DiscussMotionHelper.ResetMotionState(control.FieldProgressCard, control.FieldProgressOverlay);
            control.FieldProgressOverlay.Visibility = Visibility.Collapsed;
        }

        if (HostFieldProgressOverlay != null)
        {
            HostFieldProgressOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async Task<bool> FieldProgressOverlay_SubmitRequestedAsync(FieldProgressSubmitRequestModel req)
    {
        // The selected dialog and the session generation are captured before awaiting. If the
        // generation changes during submit, the handler ends with false and leaves the UI
        // untouched.
        var targetDialog = _session.SelectedDialog;
        int startGen = _session.SessionGeneration;

        var outcome = await _session.SubmitFieldProgressFromDiscussAsync(req);
        if (_allowClose || _session.SessionGeneration != startGen) return false;
        // When the progress was neither saved nor queued, the modal stays open and false is
        // returned.
        if (!outcome.CloudSaved && !outcome.QueuedOffline)
        {
            ShowChatToast(string.IsNullOrWhiteSpace(outcome.SummaryMessage) ? "Could not submit field progress." : outcome.SummaryMessage, true);
            return false;
        }

        // Update Task Context Card UI
        if (_activeTaskContext != null &&
            string.Equals(_activeTaskContext.TaskId, req.TaskId, StringComparison.OrdinalIgnoreCase))
        {
            // The card is refreshed only when the submitted task is the active one and the same
            // thread is still selected. The thread is checked again after the context resolves.
            if (string.Equals(_session.SelectedDialog?.ThreadId, targetDialog?.ThreadId, StringComparison.Ordinal))
            {
                // Refresh context card data directly
                var ctx = await _session.ResolveTaskContextForDialogAsync(targetDialog);
                // The submit has already succeeded at this point, so a generation change returns
                // true without further UI work.
                if (_allowClose || _session.SessionGeneration != startGen) return true;

                if (ctx != null &&
                    string.Equals(_session.SelectedDialog?.ThreadId, targetDialog?.ThreadId, StringComparison.Ordinal))
                {
                    _activeTaskContext = ctx;
                    ApplyTaskContextCardUi(ctx);
                }
            }
        }

        // Keep Today tasks pane actual % in sync.
        await SyncTodayTasksAfterExternalProgressSubmitAsync(req, outcome);

        // The modal closes only after success. Any warning is appended to the summary in an error
        // toast.
        CloseFieldProgressModal();
        if (!string.IsNullOrWhiteSpace(outcome.WarningMessage))
        {
            ShowChatToast(outcome.SummaryMessage + " — " + outcome.WarningMessage, true);
        }
        else
        {
            ShowChatToast(outcome.SummaryMessage, outcome.QueuedOffline);
        }
        return true;
    }


}
