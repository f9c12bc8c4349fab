/*
 * Keeps an in-memory list of active message reminders in step with the session, and handles the
 * progress-card, batch-card and revision actions raised from the chat. Every reminder change,
 * whether from the context menu, the drawer or a notification, goes to the session first and then
 * calls RefreshRemindersStateAsync. That method reloads the list, redraws the badge and drawer,
 * syncs the check timer and raises any due alerts. Field-progress actions call the session or the
 * scheduler IPC client and report the result in a chat toast, marked as an error on failure. The
 * revision modal holds its card's message in _pendingRevisionMessage from opening until confirm or
 * close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        private void FieldProgressOverlay_OpenPullProgressRequested(string projectFile, string taskId)
        {
            RunUiAsync(async () =>
            {
                var result = await SchedulerFocusIpcClient.OpenPullProgressAsync(projectFile, taskId);
                // The field progress modal closes only on success, so after a failure the user
                // stays in it; the toast is shown either way and is flagged as an error when
                // Success is false.
                if (result.Success)
                {
                    CloseFieldProgressModal();
                }

                ShowChatToast(result.Message, !result.Success);
            }, "FieldProgressOverlay_OpenPullProgressRequested");
        }

        private async Task RefreshRemindersStateAsync()
        {
            // Returns at once when signed out or when _allowClose is set, so no session call is
            // made in that state.
            if (!_session.Auth.HasAnyToken || _allowClose) return;

            // Loads at most 200 reminders, so the badge count never goes above 200, though it
            // prints 99+ from 100 up.
            var loaded = await _session.LoadActiveRemindersAsync(200).ConfigureAwait(true);
            // Clear, AddRange, the badge update and the timer sync run in one dispatcher action,
            // so no other UI work runs between emptying and refilling the list.
            await Dispatcher.InvokeAsync(() =>
            {
                _activeReminders.Clear();
                _activeReminders.AddRange(loaded);
                UpdateRemindersBadgeAndDrawerUi();
                SyncReminderCheckTimerState();
            });
            // The due check runs after the list is replaced, so it sees the freshly loaded
            // NotifiedUtcMs values.
            await CheckDueRemindersAsync();
        }

        private void UpdateRemindersBadgeAndDrawerUi()
        {
            var count = _activeReminders.Count;
            if (BdrRemindersBadge != null && TxtRemindersBadge != null)
            {
                // Example: 7 reminders shows "7" and 150 shows "99+"; the invariant culture keeps
                // the digits plain in every locale, and a count of zero collapses the badge.
                TxtRemindersBadge.Text = count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture);
                BdrRemindersBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // The drawer is re-bound only while it is open; OpenRemindersDrawer binds the list
            // itself when it opens.
            if (IsRemindersDrawerOpen && _remindersDrawerControl != null)
            {
                _remindersDrawerControl.SetReminders(_activeReminders);
            }
        }

        private async Task CheckDueRemindersAsync()
        {
            // _isCheckingDueReminders stops overlapping runs: a call that arrives while an earlier
            // check is still awaiting the session returns at once.
            if (_isCheckingDueReminders || _allowClose || !_session.Auth.HasAnyToken) return;

            _isCheckingDueReminders = true;
            try
            {
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A reminder is due when its due time is positive, at or before now, and it was
                // never notified. For example, one due 1000 ms ago with NotifiedUtcMs 0 qualifies,
                // and once stamped it is skipped on later passes. ToList copies the matches
                // because the awaits below can let a refresh replace _activeReminders.
                var dueItems = _activeReminders.Where(r => r.DueUtcMs > 0 && r.DueUtcMs <= nowMs && r.NotifiedUtcMs == 0).ToList();
                if (dueItems.Count > 0)
                {
                    foreach (var rem in dueItems)
                    {
                        // The local stamp is set before the session save, so this reminder stays
                        // out of later passes even if that save throws.
                        rem.NotifiedUtcMs = nowMs;
                        // A failed save still lets this alert show and the rest of the batch run.
                        try
                        {
                            await _session.MarkReminderNotifiedAsync(rem.Id, nowMs).ConfigureAwait(true);
                        }
                        catch { }
                        PresentDueReminderAlertOnce(rem);
                    }
                }

                // Refresh relative timings on cards in the drawer
                if (IsRemindersDrawerOpen && _remindersDrawerControl != null)
                {
                    // Each card recomputes its time-derived properties against the current clock,
                    // so relative labels stay current between reloads.
                    foreach (var rem in _activeReminders)
                    {
                        rem.RefreshTimeComputedProperties();
                    }
                }
            }
            catch { }
            finally
            {
                // Reset in finally so a failed session call never leaves later checks blocked.
                _isCheckingDueReminders = false;
            }
        }

        private DiscussMessageReminder BuildReminderDraftFromMessage(DiscussMessageItem msg, DateTimeOffset dueUtc)
        {
            var dialog = _session.SelectedDialog;
            // Uses the message's plain text when it has any; a blank text, such as on a message
            // with no words, falls back to the reply-preview snippet.
            var snippet = !string.IsNullOrWhiteSpace(msg.GetTranslatablePlainText())
                ? msg.GetTranslatablePlainText()
                : DiscussMessageItem.BuildReplyPreviewSnippet(msg);

            // Example: a 300-character snippet keeps its first 240 characters and gains "...",
            // giving 243; a snippet of exactly 240 is left as is.
            if (snippet.Length > 240) snippet = snippet.Substring(0, 240) + "...";

            // Thread, project, task and WBS fall back from the message (thread only), to the
            // selected dialog, to the active task context, and finally to empty strings. The N
            // format gives a 32-character id with no hyphens. Status pending and NotifiedUtcMs 0
            // mean CheckDueRemindersAsync will alert once the due time passes.
            return new DiscussMessageReminder
            {
                Id = Guid.NewGuid().ToString("N"),
                ThreadId = !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId : (dialog?.ThreadId ?? string.Empty),
                MessageId = msg.Id,
                ProjectFile = dialog?.ProjectFile ?? _activeTaskContext?.ProjectFile ?? string.Empty,
                TaskId = dialog?.TaskId ?? _activeTaskContext?.TaskId ?? string.Empty,
                Wbs = dialog?.Wbs ?? _activeTaskContext?.Wbs ?? string.Empty,
                ThreadTitle = dialog?.DisplayTitle ?? "Discussion",
                SenderName = msg.Sender ?? string.Empty,
                PreviewText = snippet,
                DueUtcMs = dueUtc.ToUnixTimeMilliseconds(),
                Status = "pending",
                CreatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                NotifiedUtcMs = 0
            };
        }

        private void MsgCtxRemindPreset_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;

            // The menu item's Tag holds the preset code; a missing Tag and an unknown code both
            // fall back to two hours.
            var preset = (sender as FrameworkElement)?.Tag as string ?? "2h";
            var presetEnum = preset switch
            {
                "30m" => ReminderPreset.In30Minutes,
                "2h" => ReminderPreset.In2Hours,
                "tom8" => ReminderPreset.Tomorrow8Am,
                "thu16" => ReminderPreset.BeforeWeeklyCutoff,
                _ => ReminderPreset.In2Hours
            };

            ScheduleReminderPresetForMessage(msg, presetEnum);
        }

        private void ScheduleReminderPresetForMessage(DiscussMessageItem msg, ReminderPreset preset)
        {
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;

            // Local now is passed with its offset, so the helper has the user's zone for day-based
            // presets; the draft builder then converts the result to Unix milliseconds.
            var dueUtc = FieldProgressHelpers.ComputeReminderPresetDueUtc(preset, DateTimeOffset.Now);
            var rem = BuildReminderDraftFromMessage(msg, dueUtc);

            RunUiAsync(() => SaveNewReminderAsync(rem), "ScheduleReminderPresetForMessage");
        }

        private void MsgCtxRemindCustom_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            OpenCustomReminderForMessage(msg);
        }

        private void OpenCustomReminderForMessage(DiscussMessageItem msg)
        {
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;

            // The composer starts from the same two-hour preset; this draft is saved only if the
            // drawer later raises CustomReminderSaveRequested.
            var defaultDue = FieldProgressHelpers.ComputeReminderPresetDueUtc(ReminderPreset.In2Hours, DateTimeOffset.Now);
            var rem = BuildReminderDraftFromMessage(msg, defaultDue);

            OpenRemindersDrawer(rem, defaultDue);
        }

        private async Task SaveNewReminderAsync(DiscussMessageReminder rem)
        {
            // The upsert is awaited before the reload so the refreshed list includes the new
            // reminder; the toast reads DueLocalText from the draft, not from the reloaded copy.
            await _session.UpsertReminderAsync(rem).ConfigureAwait(true);
            await RefreshRemindersStateAsync();
            ShowChatToast($"Reminder set for {rem.DueLocalText}");
        }

        private void BtnToggleRemindersDrawer_Click(object sender, RoutedEventArgs e)
        {
            ToggleRemindersDrawerFromUi();
        }

        internal void ToggleRemindersDrawerFromUi()
        {
            // The drawer cannot be toggled while signed out or while the login or app-lock overlay
            // is showing.
            if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen) return;

            if (IsRemindersDrawerOpen)
            {
                CloseRemindersDrawer();
            }
            else
            {
                OpenRemindersDrawer();
            }
        }

        private void OpenRemindersDrawer(DiscussMessageReminder customDraft = null, DateTimeOffset? defaultLocalDue = null)
        {
            // Other side panels are closed first, so the reminders drawer is the only one showing.
            if (IsChatInfoOverlayOpen) CloseChatInfoOverlay();
            if (IsTodayTasksDrawerOpen) CloseTodayTasksDrawer();
            if (IsWeeklyProgressDrawerOpen) CloseWeeklyProgressDrawer();
            CloseSubThreadDrawer();

            // Captured before EnsureRemindersDrawer so the open transition plays only on a real
            // closed-to-open change, not when a custom draft is pushed into a drawer that is
            // already open.
            var wasClosed = !IsRemindersDrawerOpen;
            var drawer = EnsureRemindersDrawer();
            drawer.SetReminders(_activeReminders);

            if (customDraft != null)
            {
                // Without a default due time, the composer starts two hours from local now.
                drawer.OpenCustomReminderComposer(customDraft, defaultLocalDue ?? DateTimeOffset.Now.AddHours(2));
            }
            else
            {
                drawer.HideCustomReminderComposer();
            }

            drawer.RemindersDrawerRoot.Visibility = Visibility.Visible;
            HostRemindersDrawer.Visibility = Visibility.Visible;

            if (wasClosed)
            {
                drawer.PlayOpenTransition();
            }
            // The refresh is not awaited: the drawer shows the cached list at once and is re-bound
            // by UpdateRemindersBadgeAndDrawerUi when the reload finishes.
            _ = RefreshRemindersStateAsync();
        }

        private void CloseRemindersDrawer()
        {
            if (_remindersDrawerControl != null)
            {
                _remindersDrawerControl.ResetMotionState();
                // The custom composer is hidden on close, so an unsaved draft is dropped and does
                // not come back when the drawer is reopened.
                _remindersDrawerControl.HideCustomReminderComposer();
                _remindersDrawerControl.RemindersDrawerRoot.Visibility = Visibility.Collapsed;
            }
            if (HostRemindersDrawer != null)
            {
                HostRemindersDrawer.Visibility = Visibility.Collapsed;
            }
        }

        private void RemindersDrawer_CustomReminderSaveRequested(DiscussMessageReminder rem)
        {
            RunUiAsync(() => SaveNewReminderAsync(rem), "RemindersDrawer_CustomReminderSaveRequested");
        }

        private void RemindersDrawer_OpenReminderRequested(DiscussMessageReminder rem)
        {
            if (rem == null) return;
            // The drawer closes before navigation. The current username is passed, so the account
            // check in JumpToReminderTargetAsync never blocks this path.
            CloseRemindersDrawer();
            RunUiAsync(() => JumpToReminderTargetAsync(rem.ProjectFile, rem.TaskId, rem.ThreadId, rem.MessageId, _session.Auth.Username), "RemindersDrawer_OpenReminderRequested");
        }

        internal async Task JumpToReminderTargetAsync(string projectFile, string taskId, string threadId, long messageId, string accountUsername)
        {
            if (!_session.Auth.HasAnyToken) return;
            // A username that differs from the signed-in one (case-insensitive) makes the jump do
            // nothing; a blank username skips this check.
            if (!string.IsNullOrWhiteSpace(accountUsername) && !string.Equals(_session.Auth.Username, accountUsername, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A task switch is tried only when at least one location field is set; with all three
            // blank, only the message jump, if any, runs in the current dialog.
            if (!string.IsNullOrWhiteSpace(threadId) || !string.IsNullOrWhiteSpace(taskId) || !string.IsNullOrWhiteSpace(projectFile))
            {
                await _session.ActivateOrSelectTaskAsync(
                    projectFile ?? string.Empty,
                    taskId ?? string.Empty,
                    string.Empty, string.Empty, threadId ?? string.Empty, false);
                // Combo and header are synced after the session switches task, so they show the
                // new selection.
                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
            }

            // A message id of zero or less means there is no target message, so navigation stops
            // at the thread.
            if (messageId > 0)
            {
                await JumpToMessageByIdAsync(messageId, threadId);
            }
        }

        private void RemindersDrawer_SnoozeReminderRequested(DiscussMessageReminder rem)
        {
            if (rem == null) return;
            // The snooze time is computed once, before the async work, as one hour from UTC now; a
            // click at 14:00 gives a due time of 15:00.
            var nextDue = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            RunUiAsync(async () =>
            {
                await _session.SnoozeReminderAsync(rem.Id, nextDue).ConfigureAwait(true);
                await RefreshRemindersStateAsync();
                ShowChatToast("Reminder snoozed for 1 hour");
            }, "RemindersDrawer_SnoozeReminderRequested");
        }

        private void RemindersDrawer_CompleteReminderRequested(DiscussMessageReminder rem)
        {
            if (rem == null) return;
            RunUiAsync(async () =>
            {
                await _session.CompleteReminderAsync(rem.Id).ConfigureAwait(true);
                await RefreshRemindersStateAsync();
                ShowChatToast("Reminder marked done");
            }, "RemindersDrawer_CompleteReminderRequested");
        }

        private void RemindersDrawer_DeleteReminderRequested(DiscussMessageReminder rem)
        {
            if (rem == null) return;
            RunUiAsync(async () =>
            {
                await _session.DeleteReminderAsync(rem.Id).ConfigureAwait(true);
                await RefreshRemindersStateAsync();
            }, "RemindersDrawer_DeleteReminderRequested");
        }

        internal async Task HandleReminderSnoozeFromNotificationAsync(string reminderId, string accountUsername)
        {
            var normalizedReminderId = (reminderId ?? string.Empty).Trim();
            // Trimming first means an id made only of spaces is rejected.
            // CanApplyNotificationAction decides whether the notification's account may act in
            // this window.
            if (string.IsNullOrWhiteSpace(normalizedReminderId) || !CanApplyNotificationAction(accountUsername)) return;

            var nextDue = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            await _session.SnoozeReminderAsync(normalizedReminderId, nextDue).ConfigureAwait(true);
            await RefreshRemindersStateAsync();

            // No toast is shown when the window is hidden or minimized, because the action came
            // from a notification outside the window.
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                ShowChatToast("Reminder snoozed for 1 hour");
            }
        }

        internal async Task HandleReminderCompleteFromNotificationAsync(string reminderId, string accountUsername)
        {
            var normalizedReminderId = (reminderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedReminderId) || !CanApplyNotificationAction(accountUsername)) return;

            await _session.CompleteReminderAsync(normalizedReminderId).ConfigureAwait(true);
            await RefreshRemindersStateAsync();

            if (IsVisible && WindowState != WindowState.Minimized)
            {
                ShowChatToast("Reminder marked done");
            }
        }

        // Progress Cards & Revision Modal Handlers
        internal void BtnProgressCardApprove_Click(object sender, RoutedEventArgs e)
        {
            // Card buttons carry their message in Tag; a button without one does nothing.
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg == null) return;
            RunUiAsync(async () =>
            {
                var (success, message) = await _session.ApproveProgressCardAsync(msg);
                ShowChatToast(message, !success);
            }, "BtnProgressCardApprove_Click");
        }

        internal void BtnProgressCardApplyMpp_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg == null) return;
            RunUiAsync(async () =>
            {
                var (success, message) = await _session.ApplyProgressCardToMsProjectAsync(msg);
                ShowChatToast(message, !success);
            }, "BtnProgressCardApplyMpp_Click");
        }

        /// <summary>
        /// False when the overlay control or its revision overlay is null; true only while that
        /// overlay is visible.
        /// </summary>
        internal bool IsProgressRevisionOverlayOpen => _confirmationModalsOverlayControl?.ProgressRevisionOverlay?.Visibility == Visibility.Visible;

        internal void BtnProgressCardReject_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressCard == null) return;
            // Reject does not call the session here; it opens the revision modal so a reason is
            // entered first.
            OpenProgressRevisionModal(msg);
        }

        internal void BtnProgressCardFocusMpp_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressCard == null) return;

            var card = msg.ProgressCard;
            // The card's schedule file and task id win over the message's own values whenever they
            // are not blank.
            var schedFile = !string.IsNullOrWhiteSpace(card.ScheduleFile) ? card.ScheduleFile : msg.ProjectFile;
            var taskId = !string.IsNullOrWhiteSpace(card.TaskId) ? card.TaskId : msg.TaskId;

            RunUiAsync(async () =>
            {
                var result = await SchedulerFocusIpcClient.FocusTaskAsync(schedFile, taskId, card.Wbs);
                ShowChatToast(result.Message, !result.Success);
            }, "BtnProgressCardFocusMpp_Click");
        }

        internal void OpenProjectUpdateProgressInBrowser(DiscussDialogItem dialog, string filter = "this-week", bool openApprovals = false, string batchKey = null, string explicitProjectName = null)
        {
            if (!_session.Auth.HasAnyToken)
            {
                ShowChatToast("Please sign in first.", true);
                return;
            }

            RunUiAsync(async () =>
            {
                var url = await _session.ResolveUpdateProgressLaunchUrlAsync(dialog, filter, openApprovals, batchKey, default, explicitProjectName);
                // The URL must be non-blank, absolute, accepted by the session's trusted-launch
                // check and pass the formatter's safe-URL check, tested in that order; only the
                // sanitized form is opened.
                if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var parsedUri) || !_session.IsTrustedLaunchUrl(parsedUri) || !TelegramMessageFormatter.TryValidateSafeExternalUrl(url, out var sanitized))
                {
                    ShowChatToast("Could not build Update Progress URL for this workspace.", true);
                    return;
                }

                // When the unelevated launcher returns false, the shell's default handler opens
                // the URL instead.
                if (!UnelevatedShellLauncher.TryOpenUrl(sanitized))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sanitized) { UseShellExecute = true });
                }

                ShowChatToast(openApprovals ? "Opened Pending Approvals in browser." : "Opened Weekly Update Progress in browser.");
            }, "OpenProjectUpdateProgressInBrowser");
        }

        internal void BtnBatchCardReview_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressBatchCard == null) return;
            // Review opens the approvals view for this batch id; Open Grid below uses the
            // defaults: the this-week filter, no approvals and no batch.
            OpenProjectUpdateProgressInBrowser(_session.SelectedDialog, openApprovals: true, batchKey: msg.ProgressBatchCard.BatchId);
        }

        internal void BtnBatchCardOpenGrid_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressBatchCard == null) return;
            OpenProjectUpdateProgressInBrowser(_session.SelectedDialog);
        }

        internal void BtnBatchCardApproveAll_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressBatchCard is not { } batch) return;

            // The role check comes before the pending check, so a user without approval rights
            // sees the role message even for an empty batch.
            if (!_session.CanCurrentUserApproveFieldProgress)
            {
                ShowChatToast("Only PM, Planner, Admin, or Owner roles can approve progress.", true);
                return;
            }

            // Both the count and the id list must be non-empty; for example, PendingCount 3 with
            // an empty id list still stops here.
            if (batch.PendingCount <= 0 || batch.PendingSubmissionIds == null || batch.PendingSubmissionIds.Count == 0)
            {
                ShowChatToast("No pending submissions left in this batch.", true);
                return;
            }

            // A blank status date gives "current week"; otherwise the label is "cutoff" followed
            // by the date text.
            var labelWeek = string.IsNullOrWhiteSpace(batch.StatusDate) ? "current week" : $"cutoff {batch.StatusDate}";
            // The approval runs only from the confirm action; Cancel does nothing further.
            ShowLuxuryConfirmModal(
                "Approve Weekly Progress Batch?",
                $"Approve {batch.PendingCount} pending task update(s) submitted by {batch.SubmittedBy} ({labelWeek})?",
                batch.ApproveAllButtonText,
                () => RunUiAsync(async () =>
                {
                    var (success, message) = await _session.ApproveProgressBatchCardAsync(msg);
                    ShowChatToast(message, !success);
                }, "BtnBatchCardApproveAll_Click"),
                "Cancel",
                false);
        }

        internal void BtnBatchCardPullMpp_Click(object sender, RoutedEventArgs e)
        {
            var msg = (sender as FrameworkElement)?.Tag as DiscussMessageItem;
            if (msg?.ProgressBatchCard == null) return;

            var batch = msg.ProgressBatchCard;
            var schedFile = !string.IsNullOrWhiteSpace(batch.ScheduleFile) ? batch.ScheduleFile : msg.ProjectFile;

            RunUiAsync(async () =>
            {
                // The busy flag is set inside the async body and cleared in finally, so it is
                // reset even when the IPC call throws.
                msg.IsProgressCardActionBusy = true;
                try
                {
                    // No task id is sent for a batch, and unlike the single-task path, no modal is
                    // closed on success.
                    var result = await SchedulerFocusIpcClient.OpenPullProgressAsync(schedFile, null);
                    ShowChatToast(result.Message, !result.Success);
                }
                finally
                {
                    msg.IsProgressCardActionBusy = false;
                }
            }, "BtnBatchCardPullMpp_Click");
        }

        internal void OpenProgressRevisionModal(DiscussMessageItem msg)
        {
            if (msg.ProgressCard == null) return;

            var ov = EnsureConfirmationModalsOverlay();
            // The message is stored so the confirm handler knows which card to reject;
            // CloseProgressRevisionModal clears it.
            _pendingRevisionMessage = msg;
            var card = msg.ProgressCard;

            ov.TxtProgressRevisionSubtitle.Text = $"Send {card.HeaderTitle} ({card.TransitionText}) back for revision";
            // The reason box is filled with the default text on every open, replacing whatever was
            // typed last time.
            ov.TxtProgressRevisionReason.Text = "Please verify quantities and upload clearer site photo.";

            ov.ProgressRevisionOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(ov.ProgressRevisionCard, ov.ProgressRevisionOverlay, 8);
            SyncConfirmationModalsHostVisibility();

            // Focus and select-all are queued at Input priority so they run after the overlay is
            // made visible; selecting everything lets typing replace the default reason.
            _ = ov.TxtProgressRevisionReason.Dispatcher.BeginInvoke(new Action(() =>
            {
                ov.TxtProgressRevisionReason.SelectAll();
                ov.TxtProgressRevisionReason.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        internal void CloseProgressRevisionModal()
        {
            _pendingRevisionMessage = null;
            // The motion reset and collapse run only when the overlay exists and is not already
            // collapsed; the host visibility sync always runs.
            if (_confirmationModalsOverlayControl != null && _confirmationModalsOverlayControl.ProgressRevisionOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(_confirmationModalsOverlayControl.ProgressRevisionCard, _confirmationModalsOverlayControl.ProgressRevisionOverlay);
                _confirmationModalsOverlayControl.ProgressRevisionOverlay.Visibility = Visibility.Collapsed;
            }
            SyncConfirmationModalsHostVisibility();
        }

        internal void ProgressRevisionBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseProgressRevisionModal();
        }

        internal void BtnProgressRevisionCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseProgressRevisionModal();
        }

        internal void BtnProgressRevisionConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Message and reason are read before the modal closes, because closing clears
            // _pendingRevisionMessage.
            var msg = _pendingRevisionMessage;
            var reason = (_confirmationModalsOverlayControl?.TxtProgressRevisionReason?.Text ?? string.Empty).Trim();
            CloseProgressRevisionModal();
            if (msg == null) return;

            RunUiAsync(async () =>
            {
                var (success, message) = await _session.RejectProgressCardAsync(msg, reason);
                ShowChatToast(message, !success);
            }, "BtnProgressRevisionConfirm_Click");
        }

        private async Task RefreshWorkspacesAndDevicesAsync()
        {
            if (!_session.Auth.HasAnyToken || _downloadSettingsOverlayControl == null) return;
            try
            {
                // The three requests start together and are awaited with WhenAll, so the wait is
                // roughly that of the slowest one; if any of them fails, the catch writes the
                // error to both status lines.
                var wsTask = _session.Api.GetWorkspacesAsync();
                var invitesTask = _session.Api.GetMyPendingInvitesAsync();
                var sessionsTask = _session.Api.GetActiveSessionsAsync();

                await Task.WhenAll(wsTask, invitesTask, sessionsTask);

                var ov = _downloadSettingsOverlayControl;
                // Results are dropped if the overlay was hidden or removed while the requests were
                // running.
                if (ov == null || ov.DownloadSettingsOverlay.Visibility != Visibility.Visible)
                {
                    return;
                }

                ApplyWorkspaceAndInviteUi(ov, wsTask.Result, invitesTask.Result);
                ApplyActiveDevicesUi(ov, sessionsTask.Result);
            }
            catch (Exception ex)
            {
                var ov = _downloadSettingsOverlayControl;
                if (ov != null)
                {
                    ov.TxtPrefWorkspacesStatus.Text = $"Could not load workspaces: {ex.Message}";
                    ov.TxtPrefActiveDevicesCount.Text = $"Could not load active devices: {ex.Message}";
                }
            }
        }
    }
}
