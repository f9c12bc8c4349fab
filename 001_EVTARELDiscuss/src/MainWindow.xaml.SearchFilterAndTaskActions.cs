/*
 * Handles sender filters for message search, the Today task actions, to-do deletion, media cache
 * clearing and weekly progress loading. A sender filter menu item writes the shared search sender
 * filter, refreshes the filter bar and starts a new search. Progress submission and approval first
 * call the session. They then stop if the window is closing or the session generation changed;
 * otherwise they update the card, the per-task submission map and, when the drawer is open and the
 * task is planned for the day, the daily plan. Both handlers clear item.IsBusy in finally, so the
 * card always leaves its busy state. The last methods delete a to-do and reload, clear a media
 * cache category off the UI thread, and load weekly progress with the stored revision and date.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
#if STALE_REPEAT // Stale closure of BtnGlobalFilterSender_Click (MainWindow.SidebarAndDialogs), which builds these sender items inline; kept out of the build.
    private sealed partial class fi
    {
        /// <summary>Adds one checkable sender entry to the global search sender filter menu.</summary>
        internal void AddSenderFilterMenuItem(string label, string? val)
        {
            // A null value is the entry for any sender and is checked only while the filter is
            // blank. Any other value is checked on a case-insensitive match, so a filter of "Bob"
            // checks the entry whose value is "bob".
            var item = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = val is null
                    ? string.IsNullOrWhiteSpace(eet._globalSearchSenderFilter)
                    : string.Equals(val, eet._globalSearchSenderFilter, StringComparison.OrdinalIgnoreCase),
            };
            // The style is optional; when it is null, the item keeps the menu's default look.
            if (itemStyle is not null)
            {
                item.Style = itemStyle;
            }

            // The click writes the filter before refreshing the bar and results, so both read the
            // new value. The refresh task is discarded rather than awaited, so the handler returns
            // at once.
            item.Click += (_, _) =>
            {
                eet._globalSearchSenderFilter = val;
                eet.UpdateGlobalSearchFilterBarUi();
                _ = eet.RefreshGlobalSearchResultsAsync(0);
            };
            menu.Items.Add(item);
        }
    }
#endif

    /// <summary>
    /// The finally block reports the trace as settled with the current task count even when the
    /// load throws.
    /// </summary>
    private async Task LoadTodayTasksForCurrentSelectionTracedAsync(DiscussPerfTracer.NavigationTraceScope? navTrace)
    {
        try
        {
            await LoadTodayTasksForCurrentSelectionAsync(false);
        }
        finally
        {
            navTrace?.MarkSettled(_todayRawTasks.Count);
        }
    }

    /// <summary>Submits a progress change from a Today card, then updates the card, the daily plan and the open drawer.</summary>
    private async Task SubmitTodayTaskProgressAsync(DateTime statusDate, TodayTaskCardItem item, int startPct, int clampedPct, string? note, bool postToChat)
    {
        // The generation is captured before any await so that later checks can tell whether the
        // session was replaced while the request was in flight.
        var sessionGeneration = _session.SessionGeneration;
        try
        {
            // The invariant yyyy-MM-dd format keeps the sent date independent of the user's
            // culture settings.
            var statusDateIso = statusDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var request = new FieldProgressSubmitRequestModel
            {
                ProjectFile = item.ProjectFile,
                TaskId = item.Task.Id,
                RowTaskId = item.Task.RowTaskId,
                Wbs = item.Task.Wbs,
                TaskName = item.Task.Name,
                StatusDateIso = statusDateIso,
                CurrentPercent = startPct,
                NewPercent = clampedPct,
                PlannedPercent = item.PlannedPct,
                Notes = note ?? string.Empty,
                ApplyToMsProject = true,
                PostSummaryToChat = postToChat,
            };
            var dialog = _session.SelectedDialog;
            // The summary is posted to the selected dialog's thread only if that dialog is neither
            // a direct message nor saved messages and belongs to the same project as the task;
            // otherwise the thread id is empty.
            var threadId = dialog is not null
                && !dialog.EffectiveIsDirectMessage
                && !dialog.EffectiveIsSavedMessages
                && DiscussSession.AreProjectKeysEquivalent(dialog.ProjectFile, item.ProjectFile)
                    ? dialog.ThreadId
                    : string.Empty;

            var outcome = await _session.SubmitFieldProgressFromDiscussAsync(request, default, null, threadId, true, false);
            // After the await, the result is dropped if the window is closing or the session
            // changed, so a stale result never touches the card.
            if (_allowClose || _session.SessionGeneration != sessionGeneration)
            {
                return;
            }

            // The submission counts as failed only when it was neither saved to the cloud nor
            // queued offline; a queued result continues as a success.
            if (!outcome.CloudSaved && !outcome.QueuedOffline)
            {
                ShowChatToast(string.IsNullOrWhiteSpace(outcome.SummaryMessage) ? "Could not save task progress." : outcome.SummaryMessage, true);
                return;
            }

            item.IsEditorExpanded = false;
            item.DraftNote = string.Empty;
            item.ActualPct = clampedPct;
            item.DraftPercent = clampedPct;
            // Task progress is stored as a fraction, so 75 becomes 0.75; the clamp holds it to the
            // range 0 to 1 even if the percent falls outside 0 to 100.
            item.Task.Progress = Math.Clamp(clampedPct / 100d, 0d, 1d);
            item.Task.VariancePercent = null;
            item.Task.NumDays = null;
            item.IsQueuedOffline = outcome.QueuedOffline;
            // A pending snapshot is built only for a save with a positive id that was neither
            // approved nor queued. It is stored on the card and in the map keyed by task id, so
            // the approval path can find it later.
            if (!outcome.CloudApproved && !outcome.QueuedOffline && outcome.SubmissionId > 0)
            {
                var pending = new ScheduleProgressSubmissionSnapshot
                {
                    Id = outcome.SubmissionId,
                    TaskId = item.Task.Id,
                    TaskName = item.Task.Name,
                    Wbs = item.Task.Wbs,
                    StatusDate = statusDateIso,
                    Progress = Math.Clamp(clampedPct / 100d, 0d, 1d),
                    CurrentProgress = Math.Clamp(startPct / 100d, 0d, 1d),
                    PlannedProgress = Math.Clamp(item.PlannedPct / 100d, 0d, 1d),
                    Status = string.IsNullOrWhiteSpace(outcome.FinalStatus) ? "pending" : outcome.FinalStatus,
                    Notes = note ?? string.Empty,
                    SubmittedBy = _session.Auth.Username ?? string.Empty,
                };
                item.PendingSubmission = pending;
                _todaySubmissionsByTaskId[item.Task.Id] = pending;
            }
            else if (outcome.CloudApproved)
            {
                // An approved submission leaves nothing pending, so it is removed from both the
                // card and the map.
                item.PendingSubmission = null;
                _todaySubmissionsByTaskId.Remove(item.Task.Id);
            }

            // Plan and evaluation updates are skipped unless the drawer exists and is open.
            if (_todayTasksDrawerControl is not null && IsTodayTasksDrawerOpen)
            {
                if (item.IsPlannedForDay)
                {
                    // Only items planned for the day are upserted, in the phase given by
                    // _todayPlanPhase. A null plan from the API keeps the previous
                    // _todayDailyPlan.
                    var upsert = BuildDailyPlanUpsertRequest(item, null, clampedPct, null, null, null, true);
                    var plan = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                        item.ProjectFile,
                        statusDateIso,
                        new[] { upsert },
                        _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning",
                        null,
                        default);
                    if (plan is not null)
                    {
                        _todayDailyPlan = plan;
                    }
                }

                RefreshTodayTasksEvaluationUi(item.ProjectFile, item.ProjectName);
                // The undo banner appears only when the task crosses to complete, for example from
                // 80 to 100, and not when it was already at 100.
                if (startPct < 100 && clampedPct == 100)
                {
                    _todayTasksDrawerControl.ShowUndoCompletionBanner(item.Task.Id, item.Task.Name, startPct, null);
                }
            }

            // A warning is appended to the summary and shown with the same flag as a failure;
            // otherwise the flag follows whether the result was queued offline.
            if (!string.IsNullOrWhiteSpace(outcome.WarningMessage))
            {
                ShowChatToast(string.Concat(outcome.SummaryMessage, " — ", outcome.WarningMessage), true);
            }
            else
            {
                ShowChatToast(outcome.SummaryMessage, outcome.QueuedOffline);
            }
        }
        finally
        {
            // Runs on every path, including the early returns and exceptions.
            item.IsBusy = false;
        }
    }

    /// <summary>Approves a pending submission from the Today panel and merges the approved progress into MS Project.</summary>
    private async Task ApproveTodayTaskSubmissionAsync(TodayTaskCardItem item, ScheduleProgressSubmissionSnapshot sub)
    {
        var sessionGeneration = _session.SessionGeneration;
        try
        {
            // An empty submission date falls back to the selected Today date in the same invariant
            // format.
            var statusDate = string.IsNullOrWhiteSpace(sub.StatusDate)
                ? _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : sub.StatusDate;
            // A new Guid in "N" format is generated on each call, so every approval attempt sends
            // a distinct key.
            var (approved, error) = await _session.Api.ApproveFieldProgressAsync(
                item.ProjectFile,
                statusDate,
                sub.Id,
                "Approved from Today Tasks panel",
                $"today_app_{Guid.NewGuid():N}",
                default);
            if (_allowClose || _session.SessionGeneration != sessionGeneration)
            {
                return;
            }

            if (!approved)
            {
                ShowChatToast(string.IsNullOrWhiteSpace(error) ? "Approval failed." : error, true);
                return;
            }

            // The card shows the submission's proposed percent, while the task takes the
            // submission's fractional Progress, clamped to the range 0 to 1.
            var approvedPct = sub.ProposedPercent;
            item.ActualPct = approvedPct;
            item.DraftPercent = approvedPct;
            item.Task.Progress = Math.Clamp(sub.Progress, 0d, 1d);
            item.Task.VariancePercent = null;
            item.Task.NumDays = null;
            // The pending state is cleared before the merge, so the card stops showing it even if
            // the MS Project merge fails.
            item.PendingSubmission = null;
            _todaySubmissionsByTaskId.Remove(item.Task.Id);

            var (synced, _, mergeMessage) = await _session.MergeApprovedProgressAsync(item.ProjectFile, sub.Id, CancellationToken.None);
            // The session is checked again because the merge is a second await during which the
            // window may close or the session may change.
            if (_allowClose || _session.SessionGeneration != sessionGeneration)
            {
                return;
            }

            if (_todayTasksDrawerControl is not null && IsTodayTasksDrawerOpen)
            {
                if (item.IsPlannedForDay)
                {
                    // The plan date comes from _todaySelectedDate, not from the submission's
                    // status date.
                    var dateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var upsert = BuildDailyPlanUpsertRequest(item, null, approvedPct, null, null, null, true);
                    var plan = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                        item.ProjectFile,
                        dateIso,
                        new[] { upsert },
                        _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning",
                        null,
                        default);
                    if (plan is not null)
                    {
                        _todayDailyPlan = plan;
                    }
                }

                RefreshTodayTasksEvaluationUi(item.ProjectFile, item.ProjectName);
            }

            // The toast reports either the sync or the merge message, and the flag is set when the
            // sync did not happen.
            ShowChatToast(
                synced
                    ? $"Approved {approvedPct}% & synced to MS Project ({item.Task.Name})"
                    : $"Approved {approvedPct}% in cloud — {mergeMessage}",
                !synced);
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    private async Task DeleteTodoAndRefreshAsync(DiscussTodoItem todo)
    {
        // ConfigureAwait(false) lets the continuations run off the UI thread, which is why the
        // toast is marshalled through the Dispatcher.
        await _session.DeleteTodoAsync(todo.LocalId).ConfigureAwait(false);
        await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
        await Dispatcher.InvokeAsync(() => ShowChatToast("To-Do deleted", false));
    }

    private async Task ClearMediaCacheCategoryAsync(FrameworkElement fe, MediaCacheManager.MediaCacheCategory cat)
    {
        // The element is disabled while clearing runs. The usage refresh in finally runs even if
        // clearing throws.
        fe.IsEnabled = false;
        try
        {
            // Task.Run keeps the file clearing off the UI thread; the number of bytes freed is
            // returned for the toast.
            var freed = await Task.Run(() => _session.Media.ClearCurrentAccountCacheCategory(cat));
            ShowChatToast($"Cleared {cat}: freed {FormatByteSizeCompact(freed)}", false);
        }
        finally
        {
            fe.IsEnabled = true;
            await RefreshDownloadCacheUsageAsync();
        }
    }

    private Task LoadWeeklyProgressForDialogAsync(DiscussDialogItem dialog)
    {
        // The weekly progress load reuses the stored revision id and as-of date, so the previous
        // selection is kept.
        return LoadWeeklyProgressAsync(dialog, false, _weeklyProgressSelectedRevId, _weeklyProgressSelectedAsOfDate);
    }
}
