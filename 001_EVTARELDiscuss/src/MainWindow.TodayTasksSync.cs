/*
 * Drives the actions of the today's tasks drawer: quick progress submissions, approvals, pinning
 * and unpinning tasks on the dated daily work plan, saving plan details and the site briefing
 * note, carrying over yesterday's tasks, and following realtime plan changes. All of these paths
 * share cached window state: `_todayRawTasks` holds the schedule tasks,
 * `_todaySubmissionsByTaskId` holds pending submissions by task id, and `_todayDailyPlan` holds
 * the latest plan snapshot, alongside the selected date, project file and morning or evening
 * phase. A typical action checks the token and `_allowClose`, marks the card or the drawer busy,
 * and does its network work inside `RunUiAsync`. It then stores any returned plan snapshot in
 * `_todayDailyPlan` and calls `RefreshTodayTasksEvaluationUi`, which rebuilds the whole drawer
 * from those caches. Plan edits are built by `BuildDailyPlanUpsertRequest` and sent with a phase
 * string chosen from `_todayPlanPhase`.
 */
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Globalization;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Quick progress submit from a card: sends the new percent, patches the cached raw tasks,
    /// updates the pending-submission map by outcome, sets the plan item's actual if the task is
    /// planned, then refreshes the drawer. Returns silently when the item is null or already busy,
    /// when there is no token, or while the window is closing.
    /// </summary>
    private void TodayTasks_QuickProgressSubmitRequested(TodayTaskCardItem item, int newPercent, string note, DateTime statusDate, bool postToChat)
    {
        if (item == null || item.IsBusy || !_session.Auth.HasAnyToken || _allowClose)
        {
            return;
        }

        // Only editable leaf tasks can be submitted; summary or excluded tasks get an error toast
        // and no network call.
        if (!TodayTasksEngine.IsEditableLeafTask(item.Task))
        {
            ShowChatToast("Summary or excluded tasks cannot be updated directly.", isError: true);
            return;
        }

        // Out-of-range input is clamped, so 120 becomes 100 and -5 becomes 0. `startPct` is read
        // before the async work begins, so the request's previous and start percent reflect the
        // card value at the moment of the click.
        var clampedPct = Math.Clamp(newPercent, 0, 100);
        var startPct = item.ActualPct;
        // Set before the async lambda starts so a second click hits the `IsBusy` guard above; it
        // is cleared in the finally block below.
        item.IsBusy = true;

        RunUiAsync(async () =>
        {
            try
            {
                // `CurrentPercent`, `PreviousPercent` and `StartPct` all carry the card value at
                // click time. The status date is formatted with the invariant culture so the
                // user's locale cannot change it. A blank note is replaced by a default chosen by
                // whether the percent moved: 40 to 40 gives the status-update text, and 40 to 55
                // gives the submission text.
                var req = new FieldProgressSubmitRequestModel
                {
                    ProjectFile = item.ProjectFile,
                    TaskId = item.Task.Id,
                    RowTaskId = item.Task.RowTaskId,
                    StatusDateIso = statusDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    TaskName = item.Task.Name,
                    Wbs = item.Task.Wbs,
                    CurrentPercent = item.ActualPct,
                    PreviousPercent = startPct,
                    NewPercent = clampedPct,
                    StartPct = startPct,
                    SubmittedBy = _session.Auth.Username ?? string.Empty,
                    PlannedStartDate = item.Task.StartDate,
                    PlannedFinishDate = item.Task.EndDate,
                    IsAutomaticMonthlyUpdate = false,
                    Notes = !string.IsNullOrWhiteSpace(note) ? note.Trim() : (startPct == clampedPct ? "Status update (no progress change)" : "Progress submission")
                };

                // Everything below runs after this await, whatever the outcome, so the local
                // optimistic update is applied even when the submission was only queued.
                var outcome = await _session.SubmitFieldProgressWithOutcomeAsync(req);

                // Instantly set optimistic bar data in the local cached TaskOption objects AND the TodayTaskCardItem Task object
                IReadOnlyList<ScheduleTaskOption> tasksToSync = _todayRawTasks;
                
                // Matches by Id, or by RowTaskId when the request has one, both case-insensitive,
                // so more than one cached task can be patched. Progress is stored as a fraction,
                // for example 65 becomes 0.65. VariancePercent and NumDays are reset to null
                // together with it.
                foreach (var t in tasksToSync)
                {
                    if (t != null && (string.Equals(t.Id, req.TaskId, StringComparison.OrdinalIgnoreCase) ||
                                     (!string.IsNullOrWhiteSpace(req.RowTaskId) && string.Equals(t.RowTaskId, req.RowTaskId, StringComparison.OrdinalIgnoreCase))))
                    {
                        t.Progress = Math.Clamp(clampedPct / 100.0, 0.0, 1.0);
                        t.VariancePercent = null;
                        t.NumDays = null;
                    }
                }

                // There are three cases. If the submission is saved but not approved and has a
                // positive id, a pending snapshot replaces any earlier entry for the same task id.
                // If it is approved, the pending entry is dropped. If it is queued offline or has
                // no id, the map stays as it was.
                if (!outcome.CloudApproved && !outcome.QueuedOffline && outcome.SubmissionId > 0)
                {
                    _todaySubmissionsByTaskId[req.TaskId] = new ScheduleProgressSubmissionSnapshot
                    {
                        Id = outcome.SubmissionId,
                        TaskId = req.TaskId,
                        TaskName = req.TaskName,
                        Wbs = req.Wbs,
                        StatusDate = req.StatusDateIso,
                        Progress = Math.Clamp(clampedPct / 100.0, 0.0, 1.0),
                        CurrentProgress = Math.Clamp(req.CurrentPercent / 100.0, 0.0, 1.0),
                        PlannedProgress = Math.Clamp(req.PlannedPercent / 100.0, 0.0, 1.0),
                        Status = string.IsNullOrWhiteSpace(outcome.FinalStatus) ? "pending" : outcome.FinalStatus,
                        Notes = req.Notes ?? string.Empty,
                        SubmittedBy = _session.Auth.Username ?? string.Empty
                    };
                }
                else if (outcome.CloudApproved)
                {
                    _todaySubmissionsByTaskId.Remove(req.TaskId);
                }

                // Re-evaluate tasks in the drawer with updated data
                var existingCard = _todayTasksDrawerControl.GetAllEvaluatedItems()
                    .FirstOrDefault(c => string.Equals(c.Task.Id, req.TaskId, StringComparison.OrdinalIgnoreCase));

                // The card is found in the evaluation from before this refresh. Only a card
                // already planned for the day has its plan item rewritten, and here the item keeps
                // its target while the submitted percent becomes its current actual. For example,
                // a plan of 20→60 followed by a submit of 70 keeps target 60 with a current actual
                // of 70. A null result leaves the previous
                // `_todayDailyPlan` in place.
                if (existingCard != null && existingCard.IsPlannedForDay)
                {
                    var upsertRequest = BuildDailyPlanUpsertRequest(existingCard, currentActualOverride: clampedPct);
                    var updatedPlan = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                        req.ProjectFile,
                        _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        new[] { upsertRequest },
                        _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning",
                        ct: default);
                    if (updatedPlan != null)
                    {
                        _todayDailyPlan = updatedPlan;
                    }
                }

                // The project name falls back from the drawer's selected DisplayName to its Name,
                // then to the card's ProjectName, then to an empty string.
                var resolvedProjectName = _todayTasksDrawerControl.GetSelectedProject()?.DisplayName
                    ?? _todayTasksDrawerControl.GetSelectedProject()?.Name
                    ?? existingCard?.ProjectName
                    ?? string.Empty;
                // Refreshes using `_todaySelectedProjectFile` rather than `item.ProjectFile`, so
                // the drawer keeps showing whichever project is currently selected.
                RefreshTodayTasksEvaluationUi(_todaySelectedProjectFile, resolvedProjectName);
            }
            finally
            {
                // In a finally block so the card is released even when one of the awaits above
                // throws.
                item.IsBusy = false;
            }
        }, nameof(TodayTasks_QuickProgressSubmitRequested));
    }

    /// <summary>
    /// One-click approval of a card's pending submission. It needs a pending submission with a
    /// positive id, and the role check runs before the busy flag is set, so a user without rights
    /// gets a toast and the card is left untouched.
    /// </summary>
    private void TodayTasks_QuickApproveRequested(TodayTaskCardItem item)
    {
        if (item == null || item.IsBusy || item.PendingSubmission == null || item.PendingSubmission.Id <= 0)
        {
            return;
        }

        if (!_session.CanCurrentUserApproveFieldProgress)
        {
            ShowChatToast("Only PM, Planner, or Admin roles can approve submissions.", isError: true);
            return;
        }

        var sub = item.PendingSubmission;
        item.IsBusy = true;

        RunUiAsync(async () =>
        {
            try
            {
                // Approves by project file and submission id, and sends the task name as the
                // review notes.
                await _session.ReviewProgressSubmissionByProjectFileAsync(
                    item.ProjectFile,
                    sub.Id,
                    is_approved: true,
                    review_notes: sub.TaskName);
                // If the window started closing during the await, no UI work is done; the finally
                // block still clears the busy flag.
                if (_allowClose)
                {
                    return;
                }
                // The pending entry is removed and the drawer re-evaluated only while the drawer
                // is still open. The success toast below is shown either way.
                if (_todayTasksDrawerControl != null && IsTodayTasksDrawerOpen)
                {
                    _todaySubmissionsByTaskId.Remove(sub.TaskId);
                    RefreshTodayTasksEvaluationUi(
                        _todaySelectedProjectFile,
                        _todayTasksDrawerControl.GetSelectedProject()?.DisplayName
                            ?? _todayTasksDrawerControl.GetSelectedProject()?.Name
                            ?? string.Empty);
                }
                ShowChatToast($"Approved progress update by {sub.SubmittedBy}.", isError: false);
            }
            finally
            {
                item.IsBusy = false;
            }
        }, nameof(TodayTasks_QuickApproveRequested));
    }

    /// <summary>
    /// Mirrors the quick-submit cache updates for a progress submission made somewhere else in the
    /// window, using that submission's request and outcome. It does nothing unless the submission
    /// was saved to the cloud or queued offline, the drawer is open with a project selected, and
    /// the request's project key matches that project.
    /// </summary>
    internal async Task SyncTodayTasksAfterExternalProgressSubmitAsync(FieldProgressSubmitRequestModel req, FieldProgressSubmitOutcome outcome)
    {
        if (req == null ||
            (!outcome.CloudSaved && !outcome.QueuedOffline) ||
            _todayTasksDrawerControl == null ||
            !IsTodayTasksDrawerOpen ||
            string.IsNullOrWhiteSpace(_todaySelectedProjectFile) ||
            !DiscussSession.AreProjectKeysEquivalent(req.ProjectFile, _todaySelectedProjectFile))
        {
            return;
        }

        var optimisticPercent = Math.Clamp(req.NewPercent, 0, 100);
        // Falls back to the drawer's selected date when the request has no status date, so the
        // pending snapshot always carries a date.
        var statusIso = !string.IsNullOrWhiteSpace(req.StatusDateIso)
            ? req.StatusDateIso.Trim()
            : _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Uses the same Id-or-RowTaskId matching as the quick submit; null entries are skipped.
        foreach (var task in _todayRawTasks)
        {
            if (task == null)
            {
                continue;
            }

            var sameTask = string.Equals(task.Id, req.TaskId, StringComparison.OrdinalIgnoreCase) ||
                           (!string.IsNullOrWhiteSpace(req.RowTaskId) &&
                            string.Equals(task.RowTaskId, req.RowTaskId, StringComparison.OrdinalIgnoreCase));
            if (!sameTask)
            {
                continue;
            }

            task.Progress = Math.Clamp(optimisticPercent / 100.0, 0d, 1d);
            task.VariancePercent = null;
            task.NumDays = null;
        }

        // Uses the same three-way update of the pending-submission map as the quick submit, except
        // that the status date comes from `statusIso`.
        if (!outcome.CloudApproved && !outcome.QueuedOffline && outcome.SubmissionId > 0)
        {
            _todaySubmissionsByTaskId[req.TaskId] = new ScheduleProgressSubmissionSnapshot
            {
                Id = outcome.SubmissionId,
                TaskId = req.TaskId,
                TaskName = req.TaskName,
                Wbs = req.Wbs,
                StatusDate = statusIso,
                Progress = Math.Clamp(optimisticPercent / 100.0, 0d, 1d),
                CurrentProgress = Math.Clamp(req.CurrentPercent / 100.0, 0d, 1d),
                PlannedProgress = Math.Clamp(req.PlannedPercent / 100.0, 0d, 1d),
                Status = string.IsNullOrWhiteSpace(outcome.FinalStatus) ? "pending" : outcome.FinalStatus,
                Notes = req.Notes ?? string.Empty,
                SubmittedBy = _session.Auth.Username ?? string.Empty
            };
        }
        else if (outcome.CloudApproved)
        {
            _todaySubmissionsByTaskId.Remove(req.TaskId);
        }

        var existingCard = _todayTasksDrawerControl.GetAllEvaluatedItems()
            .FirstOrDefault(c => string.Equals(c.Task.Id, req.TaskId, StringComparison.OrdinalIgnoreCase));

        // As with the quick submit, the plan item keeps its target and the new percent goes into
        // CurrentActualPct. For example, a plan of 20→60 followed by an external submit of 45
        // stays at target 60 with a current actual of 45.
        if (existingCard != null && existingCard.IsPlannedForDay)
        {
            var upsertRequest = BuildDailyPlanUpsertRequest(existingCard, currentActualOverride: optimisticPercent);
            var updatedPlan = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                req.ProjectFile,
                _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                new[] { upsertRequest },
                _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning",
                ct: default);
            if (updatedPlan != null)
            {
                _todayDailyPlan = updatedPlan;
            }
        }

        var resolvedProjectName = _todayTasksDrawerControl.GetSelectedProject()?.DisplayName
            ?? _todayTasksDrawerControl.GetSelectedProject()?.Name
            ?? existingCard?.ProjectName
            ?? string.Empty;
        // Runs without a try block; an exception from the upsert propagates to the caller of this
        // method.
        RefreshTodayTasksEvaluationUi(_todaySelectedProjectFile, resolvedProjectName);
    }

    /// <summary>
    /// Rebuilds the drawer from the caches and nothing else. It evaluates the raw tasks for the
    /// selected date against the pending submissions, the approver flag, the plan snapshot and the
    /// phase, with no explicit current time, then pushes the result, the plan state and the badge
    /// counts. Callers must update the caches first, because this method fetches nothing itself. It
    /// is a no-op while the drawer is closed.
    /// </summary>
    private void RefreshTodayTasksEvaluationUi(string projectFile, string projectName)
    {
        if (_todayTasksDrawerControl == null || !IsTodayTasksDrawerOpen)
        {
            return;
        }

        var evaluation = TodayTasksEngine.EvaluateForDate(
            _todayRawTasks,
            _todaySelectedDate,
            projectFile,
            projectName,
            _todaySubmissionsByTaskId,
            _session.CanCurrentUserApproveFieldProgress,
            referenceToday: null,
            dailyPlan: _todayDailyPlan,
            reportPhase: _todayPlanPhase);
        _todayTasksDrawerControl.ApplyEvaluatedTasks(evaluation, _todayRawTasks);
        _todayTasksDrawerControl.SetDailyPlanState(_todayDailyPlan, _todayPlanPhase);
        UpdateTodayCountBadge(evaluation.AllCount, evaluation.OverdueCount);
    }

    /// <summary>
    /// Turns a card into one plan upsert item. StartPct is the plan's start when the card is
    /// already planned, otherwise its current actual, so a newly pinned task starts from where it
    /// stands. TargetPct is the override if given, else the plan target if planned, else 100. For
    /// example, an unplanned card at 35% with no overrides gives start 35, target 100, current 35.
    /// An override note wins even when it is an empty string, while blank card notes are sent as
    /// null.
    /// </summary>
    private static DailyPlanUpsertItemRequest BuildDailyPlanUpsertRequest(
        TodayTaskCardItem item,
        int? targetPctOverride = null,
        int? currentActualOverride = null,
        string? plannedNoteOverride = null,
        string? eveningNoteOverride = null,
        string? varianceReasonOverride = null,
        bool preserveStartPct = true)
    {
        return new DailyPlanUpsertItemRequest
        {
            TaskId = item.Task.Id,
            RowTaskId = item.Task.RowTaskId,
            Wbs = item.Task.Wbs,
            TaskName = item.Task.Name,
            ParentSummaryName = item.Task.ParentSummaryName,
            StartPct = item.IsPlannedForDay ? item.PlanStartPct : item.ActualPct,
            TargetPct = targetPctOverride ?? (item.IsPlannedForDay ? item.PlanTargetPct : 100),
            SchedulePlannedPct = item.PlannedPct,
            CurrentActualPct = currentActualOverride ?? item.ActualPct,
            IsOverdue = item.IsOverdue,
            DaysOverdue = item.DaysOverdue,
            PlannedNote = plannedNoteOverride ?? (string.IsNullOrWhiteSpace(item.PlanNote) ? null : item.PlanNote),
            EveningNote = eveningNoteOverride ?? (string.IsNullOrWhiteSpace(item.PlanEveningNote) ? null : item.PlanEveningNote),
            VarianceReason = varianceReasonOverride ?? (string.IsNullOrWhiteSpace(item.PlanVarianceReason) ? null : item.PlanVarianceReason),
            DateRange = item.DateRangeText,
            PreserveStartPct = preserveStartPct
        };
    }
    /// <summary>
    /// Only records the phase and that the user chose it; nothing is refreshed here. Later plan
    /// calls read `_todayPlanPhase` to pick the morning or evening string.
    /// </summary>
    private void TodayTasks_ReportPhaseChanged(DailyPlanReportPhase phase)
    {
        _todayPlanPhase = phase;
        _todayUserPickedPhase = true;
    }

    /// <summary>
    /// Pins or unpins one card on the plan for the selected date. The direction comes from
    /// `IsPlannedForDay` at click time and is captured before the async work. Removing goes by task
    /// id. Adding sends target 100 with `preserveStartPct` false.
    /// </summary>
    private void TodayTasks_ToggleTaskPlanRequested(TodayTaskCardItem item)
    {
        if (item == null || item.IsBusy || !_session.Auth.HasAnyToken || _allowClose)
        {
            return;
        }

        var projFile = item.ProjectFile;
        var projName = item.ProjectName;
        var planDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var removing = item.IsPlannedForDay;

        item.IsBusy = true;
        RunUiAsync(async () =>
        {
            // The session generation is captured so that a result arriving after a session change
            // is dropped by the check after the await.
            var startGen = _session.SessionGeneration;
            try
            {
                DailyWorkPlanSnapshot? snap;
                if (removing)
                {
                    snap = await _session.Api.RemoveDailyWorkPlanItemAsync(projFile, planDateIso, item.Task.Id);
                }
                else
                {
                    var reqBody = BuildDailyPlanUpsertRequest(item, targetPctOverride: 100, preserveStartPct: false);
                    snap = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                        projFile,
                        planDateIso,
                        new[] { reqBody },
                        _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning");
                }
                if (_allowClose || _session.SessionGeneration != startGen)
                {
                    return;
                }
                // A null snapshot means the update failed: the cached plan is kept and an error
                // toast is shown.
                if (snap == null)
                {
                    ShowChatToast("Could not update Today's Work Plan.", isError: true);
                    return;
                }
                _todayDailyPlan = snap;
                RefreshTodayTasksEvaluationUi(projFile, projName);

                // The pin toast shows the card's actual percent as the start and 100 as the
                // target, matching the request built above.
                ShowChatToast(
                    removing
                        ? $"Removed {item.Task.Name} from Daily Plan."
                        : $"Pinned {item.Task.Name} to Daily Plan (Start {item.ActualPct}% → 100%).",
                    isError: false);
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into a toast; the card's busy flag is still
                // cleared in the finally block.
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "TodayTasks_ToggleTaskPlanRequested", ex);
                ShowChatToast("Could not update Daily Plan right now.", isError: true);
            }
            finally
            {
                item.IsBusy = false;
            }
        }, nameof(TodayTasks_ToggleTaskPlanRequested));
    }

    /// <summary>
    /// Saves the plan editor's target and notes for one card. Null editor values become empty
    /// strings, so they always take the place of the card's stored notes rather than falling back
    /// to them.
    /// </summary>
    private void TodayTasks_SaveTaskPlanDetailsRequested(TodayTaskCardItem item, int targetPct, string planNote, string eveningNote, string varianceReason)
    {
        if (item == null || item.IsBusy || !_session.Auth.HasAnyToken || _allowClose)
        {
            return;
        }

        var projFile = item.ProjectFile;
        var projName = item.ProjectName;
        var planDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        item.IsBusy = true;
        RunUiAsync(async () =>
        {
            var startGen = _session.SessionGeneration;
            try
            {
                var reqBody = BuildDailyPlanUpsertRequest(
                    item,
                    targetPctOverride: targetPct,
                    plannedNoteOverride: planNote ?? string.Empty,
                    eveningNoteOverride: eveningNote ?? string.Empty,
                    varianceReasonOverride: varianceReason ?? string.Empty,
                    preserveStartPct: item.IsPlannedForDay); // If not planned, it inherits current pct as StartPct

                // Sent as a single-item upsert for the selected date in the current phase; success
                // replaces the cached plan, as in the other plan actions.
                var snap = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                    projFile,
                    planDateIso,
                    new[] { reqBody },
                    _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning");

                if (_allowClose || _session.SessionGeneration != startGen)
                {
                    return;
                }

                if (snap == null)
                {
                    ShowChatToast("Could not save Daily Plan details.", isError: true);
                    return;
                }

                // The editor is collapsed only after a successful save, so after a failure it
                // stays open with its values.
                item.IsPlanEditorExpanded = false;
                _todayDailyPlan = snap;
                RefreshTodayTasksEvaluationUi(projFile, projName);
                ShowChatToast($"Saved Daily Plan target ({targetPct}%) for {item.Task.Name}.", isError: false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "TodayTasks_SaveTaskPlanDetailsRequested", ex);
                ShowChatToast("Could not save Daily Plan details.", isError: true);
            }
            finally
            {
                item.IsBusy = false;
            }
        }, nameof(TodayTasks_SaveTaskPlanDetailsRequested));
    }

    /// <summary>
    /// Pins many cards in one upsert under the drawer's selected project file rather than each
    /// card's own project. Null cards, cards already planned and cards that are not editable leaves
    /// are filtered out, and each remaining card gets target 100 from its current actual. If
    /// nothing is left after filtering, it returns before setting the busy state.
    /// </summary>
    private void TodayTasks_BatchPlanTasksRequested(IReadOnlyList<TodayTaskCardItem> candidates, string label)
    {
        if (candidates == null || candidates.Count == 0 || !_session.Auth.HasAnyToken || _allowClose || _todayTasksDrawerControl == null)
        {
            return;
        }

        var selectedProj = _todayTasksDrawerControl.GetSelectedProject();
        if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile))
        {
            return;
        }

        var projFile = selectedProj.ScheduleFile.Trim();
        var projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
        var planDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var requests = candidates
            .Where(c => c != null && !c.IsPlannedForDay && TodayTasksEngine.IsEditableLeafTask(c.Task))
            .Select(c => BuildDailyPlanUpsertRequest(c, targetPctOverride: 100, preserveStartPct: false))
            .ToList();

        if (requests.Count == 0)
        {
            return;
        }

        // The busy state is set drawer-wide through `SetExportBusy` instead of per card, and
        // cleared in the finally block.
        _todayTasksDrawerControl.SetExportBusy(true);
        RunUiAsync(async () =>
        {
            var startGen = _session.SessionGeneration;
            try
            {
                var snap = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                    projFile,
                    planDateIso,
                    requests,
                    _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning");

                if (_allowClose || _session.SessionGeneration != startGen)
                {
                    return;
                }

                if (snap == null)
                {
                    ShowChatToast("Could not batch-pin tasks to Daily Plan.", isError: true);
                    return;
                }

                _todayDailyPlan = snap;
                RefreshTodayTasksEvaluationUi(projFile, projName);
                // The count is the number of requests sent, not a count read back from the
                // returned snapshot.
                ShowChatToast($"Pinned {requests.Count} task(s) via {label}.", isError: false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "TodayTasks_BatchPlanTasksRequested", ex);
                ShowChatToast("Could not batch-pin tasks right now.", isError: true);
            }
            finally
            {
                _todayTasksDrawerControl?.SetExportBusy(false);
            }
        }, nameof(TodayTasks_BatchPlanTasksRequested));
    }

    /// <summary>
    /// Saves the site briefing note by sending an upsert with no items and the note as the last
    /// argument. A null note is sent as empty, and a blank note produces the "cleared" toast.
    /// </summary>
    private void TodayTasks_SaveBriefingNotesRequested(string briefingNote)
    {
        if (!_session.Auth.HasAnyToken || _allowClose || _todayTasksDrawerControl == null)
        {
            return;
        }

        var selectedProj = _todayTasksDrawerControl.GetSelectedProject();
        if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile))
        {
            return;
        }

        var projFile = selectedProj.ScheduleFile.Trim();
        var projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
        var planDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        _todayTasksDrawerControl.SetExportBusy(true);
        RunUiAsync(async () =>
        {
            var startGen = _session.SessionGeneration;
            try
            {
                var safeNote = briefingNote ?? string.Empty;
                var snap = await _session.Api.UpsertDailyWorkPlanItemsAsync(
                    projFile,
                    planDateIso,
                    new DailyPlanUpsertItemRequest[0],
                    _todayPlanPhase == DailyPlanReportPhase.Evening ? "evening" : "morning",
                    safeNote);

                if (_allowClose || _session.SessionGeneration != startGen)
                {
                    return;
                }

                if (snap == null)
                {
                    ShowChatToast("Could not save Site Briefing note.", isError: true);
                    return;
                }

                _todayDailyPlan = snap;
                RefreshTodayTasksEvaluationUi(projFile, projName);
                var hasText = !string.IsNullOrWhiteSpace(safeNote);
                ShowChatToast(hasText ? "Saved Site Briefing note." : "Cleared Site Briefing note.", isError: false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "TodayTasks_SaveBriefingNotesRequested", ex);
                ShowChatToast("Could not save Site Briefing note.", isError: true);
            }
            finally
            {
                _todayTasksDrawerControl?.SetExportBusy(false);
            }
        }, nameof(TodayTasks_SaveBriefingNotesRequested));
    }

    /// <summary>
    /// Handles a realtime plan change. Events for another project, or with a plan date other than
    /// the selected one, are ignored; a blank plan date is treated as a match. The whole plan is
    /// fetched again instead of reading it from the event.
    /// </summary>
    private void OnSessionDailyPlanSynced(RealtimeDailyPlanSyncEventArgs ev)
    {
        if (_allowClose || ev == null || !IsTodayTasksDrawerOpen || _todayTasksDrawerControl == null)
        {
            return;
        }

        var selectedProj = _todayTasksDrawerControl.GetSelectedProject();
        if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile))
        {
            return;
        }

        if (!DiscussSession.AreProjectKeysEquivalent(ev.ProjectFile, selectedProj.ScheduleFile))
        {
            return;
        }

        var currentIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(ev.PlanDate) &&
            !string.Equals(ev.PlanDate, currentIso, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var projFile = selectedProj.ScheduleFile.Trim();
        var projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
        RunUiAsync(async () =>
        {
            var plan = await _session.Api.GetDailyWorkPlanAsync(projFile, currentIso);
            // Checked again after the fetch because the user may have closed the drawer or
            // switched project or date while it ran; an out-of-date result is thrown away.
            if (_allowClose || !IsTodayTasksDrawerOpen ||
                !string.Equals(projFile, _todaySelectedProjectFile, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(currentIso, _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                return;
            }

            _todayDailyPlan = plan;
            RefreshTodayTasksEvaluationUi(projFile, projName);
        }, nameof(OnSessionDailyPlanSynced));
    }

    /// <summary>
    /// Asks the server to copy yesterday's unfinished plan items into the selected date, sending
    /// the current task percentages. The map is built on the UI thread before the await, so it
    /// reflects the cache at the click.
    /// </summary>
    private void TodayTasks_CarryOverYesterdayRequested()
    {
        if (!_session.Auth.HasAnyToken || _allowClose || _todayTasksDrawerControl == null)
        {
            return;
        }

        var selectedProj = _todayTasksDrawerControl.GetSelectedProject();
        if (selectedProj == null || string.IsNullOrWhiteSpace(selectedProj.ScheduleFile))
        {
            return;
        }

        var projFile = selectedProj.ScheduleFile.Trim();
        var projName = string.IsNullOrWhiteSpace(selectedProj.DisplayName) ? selectedProj.Name : selectedProj.DisplayName;
        var targetDateIso = _todaySelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Build live-actuals map (current task % from shadow register)
        var liveActuals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in _todayRawTasks)
        {
            if (t != null && !string.IsNullOrWhiteSpace(t.Id))
            {
                // Fractions are rounded to whole percents with Math.Round's default rounding to
                // even: 0.456 becomes 46 and 0.125 becomes 12. Ids are trimmed and
                // case-insensitive, and a repeated id keeps the last value.
                liveActuals[t.Id.Trim()] = (int)Math.Round(Math.Clamp(t.Progress, 0d, 1d) * 100d);
            }
        }

        _todayTasksDrawerControl.SetExportBusy(true);
        RunUiAsync(async () =>
        {
            var startGen = _session.SessionGeneration;
            try
            {
                // Returns a success flag, the number of items copied and the resulting plan
                // snapshot.
                var (success, copied, snap) = await _session.Api.CarryOverDailyWorkPlanAsync(
                    projFile, targetDateIso, liveActuals);

                if (_allowClose || _session.SessionGeneration != startGen)
                {
                    return;
                }

                if (!success || snap == null)
                {
                    ShowChatToast("Could not carry over unfinished tasks.", isError: true);
                    return;
                }

                _todayDailyPlan = snap;
                RefreshTodayTasksEvaluationUi(projFile, projName);
                // A successful call that copied 0 items is reported as "already in today's plan",
                // not as an error.
                var msg = copied > 0
                    ? $"Carried over {copied} unfinished task(s) from yesterday."
                    : "All unfinished tasks from yesterday are already in today's plan.";
                ShowChatToast(msg, isError: false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.TodayTasks", "TodayTasks_CarryOverYesterdayRequested", ex);
                ShowChatToast("Carry-over failed right now.", isError: true);
            }
            finally
            {
                _todayTasksDrawerControl?.SetExportBusy(false);
            }
        }, nameof(TodayTasks_CarryOverYesterdayRequested));
    }

    /// <summary>
    /// Opens the selected project's general chat dialog from the drawer and returns it, or null
    /// when the window is closing, there is no token, the project is null or has non-project scope,
    /// or no general dialog is found.
    /// </summary>
    private async Task<DiscussDialogItem?> EnsureTodayTasksGeneralDialogActiveAsync(DiscussProjectItem selectedProject)
    {
        if (_allowClose || !_session.Auth.HasAnyToken || selectedProject == null || selectedProject.IsNonProjectScope)
        {
            return null;
        }

        var generalDialog = _session.ResolveGeneralDialogForProject(selectedProject);
        if (generalDialog == null)
        {
            return null;
        }

        // Held true for the whole navigation and reset in finally, so it is cleared even when
        // navigation throws.
        _isNavigatingFromTodayTasks = true;
        try
        {
            if (_isGlobalSearchOpen)
                CloseGlobalSearchPanel();
            // Computed before navigating because navigation can change the filter state. Any
            // people mode, people filter, non-All filter or search text marks the sidebar for a
            // reset.
            var needsSidebarReset =
                _isQuickPeopleMode ||
                _activeFilterButton == BtnFilterPeople ||
                _session.ActiveFilter != DialogFilterKind.All ||
                !string.IsNullOrWhiteSpace(TxtSearchQuery?.Text);

            var dialog = await _session.NavigateToGeneralProjectDialogAsync(generalDialog);
            if (dialog == null || _allowClose)
            {
                return null;
            }

            // After navigating, the reset runs when it was needed and the sidebar is still in
            // people mode, still on the people filter, or the session filter is now All. It clears
            // the search text and applies the All filter.
            if (needsSidebarReset &&
                (_isQuickPeopleMode ||
                 _activeFilterButton == BtnFilterPeople ||
                 _session.ActiveFilter == DialogFilterKind.All))
            {
                _isQuickPeopleMode = false;
                if (TxtSearchQuery != null && !string.IsNullOrEmpty(TxtSearchQuery.Text))
                {
                    TxtSearchQuery.Text = string.Empty;
                }
                _activeFilterButton = BtnFilterAll;
                ApplyFilterUi(DialogFilterKind.All);
            }

            // Brings the project combo, the dialog list selection and the header in line with the
            // session after the navigation.
            SyncSelectedProjectCombo();
            SyncDialogListSelection();
            UpdateHeaderFromSession();
            return dialog;
        }
        finally
        {
            _isNavigatingFromTodayTasks = false;
        }
    }

    /// <summary>
    /// Shares the plan for the given phase to chat by handing off to
    /// `HandleShareTodayTasksToChatAsync` through `RunUiAsync`, behind the same token, closing and
    /// drawer guards.
    /// </summary>
    private void TodayTasks_ShareDailyPlanToChatRequested(DailyPlanReportPhase phase)
    {
        if (!_session.Auth.HasAnyToken || _allowClose || _todayTasksDrawerControl == null)
        {
            return;
        }

        RunUiAsync(() => HandleShareTodayTasksToChatAsync(phase), nameof(TodayTasks_ShareDailyPlanToChatRequested));
    }

}
