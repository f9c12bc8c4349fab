/*
 * Fetches field progress for the dialog's cloud project and matches each report to a non-summary
 * schedule task, trying its unique ID first, then WBS, then trimmed name. For each report it works
 * out the percent variance and quantity differences, then stores a row in _allRows before
 * ApplyGridFilter runs. It then loads the drawing attachment counts and the per-task drawings into
 * caches and writes the summary into the status label and badge. The _isLoadingCloud and
 * _isMerging flags stop the method from running again while a load or merge is in progress.
 * _heldTaskRcws keeps the task COM objects the rows point to, so it is emptied before the task
 * indexes are rebuilt.
 */
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = Microsoft.Office.Interop.MSProject.Task;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        private async System.Threading.Tasks.Task LoadFieldProgressAsync()
        {
            // The project is copied to a local so that every use after the await refers to the
            // same project, even if the field changes meanwhile.
            var selectedProj = _cloudProject;
            // Returns without doing anything while another load or a merge is running, so two
            // fetches can't interleave their changes to _allRows.
            if (selectedProj == null || _isLoadingCloud || _isMerging) return;

            try
            {
                _isLoadingCloud = true;
                btnFetch.Enabled = false;
                btnAiPhotoScan.Enabled = false;
                cboStatusDate.Enabled = false;
                UpdateButtonStates();

                prgLoading.Visible = true;
                lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                lblStatusMessage.Text = "Fetching field progress for " + (selectedProj.DisplayName ?? selectedProj.FolderName) + "...";

                // 1. Determine the date to fetch
                string filterDate = null;
                // A null filterDate means "Auto" or "Latest", or no selection; the server then
                // picks the date. "all" requests every date. Any other entry is sent as its
                // leading date token.
                if (cboStatusDate != null && cboStatusDate.SelectedItem is string selectedStr)
                {
                    if (selectedStr == "All Dates" || selectedStr.StartsWith("All"))
                    {
                        filterDate = "all";
                    }
                    else if (!selectedStr.StartsWith("Auto") && !selectedStr.StartsWith("Latest"))
                    {
                        // Entries carry suffixes such as " (Latest)" or " (Project Date)", so only
                        // the text before the first space is sent.
                        filterDate = selectedStr.Split(' ')[0].Trim();
                    }
                }

                // 2. Resolve project's actual filename
                string projFileName = null;
                // If the COM property reads fail, the error is swallowed and projFileName stays
                // null, so the fetch is sent without a file name.
                try
                {
                    string path = _project?.FullName ?? _project?.Name;
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        projFileName = Path.GetFileName(path);
                    }
                }
                catch { }

                // 3. Call with project filename and alias matching enabled
                var response = await CloudSyncApiClient.GetFieldProgressAsync(
                    selectedProj.FolderName,
                    statusDate: filterDate,
                    fileName: projFileName);

                // The await can finish after the form has closed, so no controls are touched once
                // it is disposed. The finally block also checks IsDisposed.
                if (IsDisposed) return;

                if (!IsOriginalProjectActive())
                {
                    lblStatusMessage.Text = "The active schedule changed. Reopen this window to fetch its updates.";
                    return;
                }

                // Populate date combo box only when a new project is loaded or list is empty
                if (response.AvailableStatusDates != null && response.AvailableStatusDates.Count > 0 && cboStatusDate != null)
                {
                    // The list is rebuilt only when it is empty or when no specific date was
                    // requested. Choosing a date or "All Dates" keeps the current entries, so the
                    // user's choice isn't reset.
                    if (cboStatusDate.Items.Count == 0 || filterDate == null)
                    {
                        // This flag is raised for the whole rebuild and cleared once SelectedIndex
                        // has been set.
                        _isLoadingDates = true;
                        cboStatusDate.Items.Clear();

                    // Determine current project status date formatted as yyyy-MM-dd
                    string projectStatusDateStr = null;
                    try
                    {
                        if (_project != null && _project.StatusDate != null && !Convert.IsDBNull(_project.StatusDate))
                        {
                            DateTime parsedSD = Convert.ToDateTime(_project.StatusDate);
                            // Only a status date after the year 2000 counts as a project date.
                            // Otherwise, or if conversion throws, projectStatusDateStr stays null
                            // and no entry is marked.
                            if (parsedSD.Year > 2000)
                            {
                                projectStatusDateStr = parsedSD.ToString("yyyy-MM-dd");
                            }
                        }
                    }
                    catch { }

                    // Defaults to index 0, the newest date (labelled " (Latest)"), when nothing
                    // else matches.
                    int selectedIdx = 0;
                    int index = 0;
                    foreach (string d in response.AvailableStatusDates)
                    {
                        string txt = d;
                        if (index == 0)
                        {
                            txt = d + " (Latest)";
                        }
                        // A date that is both first and the project date gets only " (Project
                        // Date)", because this assignment replaces the " (Latest)" text.
                        if (!string.IsNullOrEmpty(projectStatusDateStr) && d == projectStatusDateStr)
                        {
                            txt = d + " (Project Date)";
                        }
                        cboStatusDate.Items.Add(txt);

                        // The loop doesn't stop at the first match, so the last date that
                        // satisfies any condition is selected. A match on the server's
                        // response.StatusDate counts even when a specific filterDate was
                        // requested.
                        if ((!string.IsNullOrEmpty(filterDate) && d == filterDate) ||
                            (string.IsNullOrEmpty(filterDate) && !string.IsNullOrEmpty(projectStatusDateStr) && d == projectStatusDateStr) ||
                            (!string.IsNullOrEmpty(response.StatusDate) && d == response.StatusDate))
                        {
                            selectedIdx = index;
                        }
                        index++;
                    }

                    // "All Dates" is appended after all the dates, so selectedIdx still points at
                    // the same positions as the dates list.
                    cboStatusDate.Items.Add("All Dates");
                    if (cboStatusDate.Items.Count > 0)
                    {
                        cboStatusDate.SelectedIndex = selectedIdx;
                    }
                    _isLoadingDates = false;
                    }
                }

                // 4. Match and Merge
                _allRows.Clear();
                // The previously held task RCWs are released before indexing again, because the
                // rows that referenced them were just cleared.
                ReleaseHeldTaskRcws();

                // Index MS Project tasks by UID, WBS, and Name.
                // The created RCWs are intentionally held for the dialog lifetime because the
                // rows and combo-box paths keep references to task objects after this method returns.
                var tasks = new Dictionary<int, Task>();
                var tasksByWbs = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
                var tasksByName = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
                if (_project != null && _project.Tasks != null)
                {
                    Tasks projectTasks = _project.Tasks;
                    try
                    {
                        // For each index, only the first task with a given UniqueID, WBS or
                        // trimmed name is kept. A later duplicate is reachable only through an
                        // index it won.
                        foreach (Task task in projectTasks)
                        {
                            if (task != null)
                            {
                                bool shouldHoldRcw = false;
                                try
                                {
                                    // The continue still runs the finally block. Summary tasks are
                                    // never added to an index, so they are released there.
                                    if (task.Summary) continue;

                                    int uid = task.UniqueID;
                                    if (uid > 0 && !tasks.ContainsKey(uid))
                                    {
                                        tasks[uid] = task;
                                        shouldHoldRcw = true;
                                    }

                                    string wbs = task.WBS;
                                    if (!string.IsNullOrEmpty(wbs) && !tasksByWbs.ContainsKey(wbs))
                                    {
                                        tasksByWbs[wbs] = task;
                                        shouldHoldRcw = true;
                                    }

                                    string name = task.Name?.Trim();
                                    if (!string.IsNullOrEmpty(name) && !tasksByName.ContainsKey(name))
                                    {
                                        tasksByName[name] = task;
                                        shouldHoldRcw = true;
                                    }

                                    // A task is kept if it was added to at least one index. Tasks
                                    // that never won an index, or whose property reads threw
                                    // first, are released in the finally block.
                                    if (shouldHoldRcw)
                                    {
                                        _heldTaskRcws.Add(task);
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    if (!shouldHoldRcw)
                                        ComReleaseHelper.ReleaseComObject(task);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Only the Tasks collection itself is released here. The individual task
                        // objects kept in _heldTaskRcws stay alive.
                        ComReleaseHelper.ReleaseComObject(projectTasks);
                    }
                }

                int matchedCount = 0;
                int changedCount = 0;

                foreach (var item in response.Items)
                {
                    // Skip summary tasks (defensive – server already filters these)
                    if (!string.IsNullOrWhiteSpace(item.TaskName) &&
                        item.TaskName.Trim().Equals("Summary", StringComparison.OrdinalIgnoreCase))
                        continue;

                    Task matchedTask = null;
                    string matchType = "Unmatched";

                    // item.TaskId is compared against UniqueID, not against the task's row ID. WBS
                    // and name matching are tried only when no earlier rule finds a task.
                    if (item.TaskId > 0 && tasks.TryGetValue(item.TaskId, out matchedTask))
                        matchType = "ID";
                    else if (!string.IsNullOrEmpty(item.Wbs) && tasksByWbs.TryGetValue(item.Wbs, out matchedTask))
                        matchType = "WBS";
                    else if (!string.IsNullOrEmpty(item.TaskName) && tasksByName.TryGetValue(item.TaskName.Trim(), out matchedTask))
                        matchType = "Name";

                    // Skip summary tasks from MPP (defensive – catch WBS/ID-matched summaries)
                    if (matchedTask != null && matchedTask.Summary) continue;

                    double currentPercent = 0.0;
                    if (matchedTask != null)
                    {
                        matchedCount++;
                        try
                        {
                            currentPercent = matchedTask.PercentComplete;
                        }
                        catch { }
                    }
                    else
                    {
                        // For an unmatched report, the field's PreviousPercent stands in for the
                        // schedule value, so the variance is still measured against something.
                        currentPercent = item.PreviousPercent;
                    }

                    // Differences under half a point are treated as no change. For example, field
                    // 62.3 against schedule 62 rounds to 0.3 and becomes 0.0, while field 75
                    // against schedule 60 gives 15.0.
                    double variance = Math.Round(item.FieldPercent - currentPercent, 1);
                    if (Math.Abs(variance) < 0.5) variance = 0.0;

                    bool hasBoqDiff = false;
                    // Quantities are compared only for matched tasks whose report has tracking
                    // enabled, a BOQ total, or a positive actual quantity.
                    if (matchedTask != null && (item.HasQuantityTracking || item.TotalQuantity > 0 || item.ResolvedActualQuantity > 0))
                    {
                        try
                        {
                            double existingActualQty = 0.0;
                            // Number6 holds the actual quantity and Number5 the planned quantity.
                            // A value that won't convert is treated as 0.
                            try { existingActualQty = Convert.ToDouble(matchedTask.Number6); } catch { }
                            double existingPlannedQty = 0.0;
                            try { existingPlannedQty = Convert.ToDouble(matchedTask.Number5); } catch { }
                            string existingUnit = matchedTask.Text7?.Trim() ?? "";

                            double submittedQty = item.ResolvedActualQuantity;
                            double boqQty = item.TotalQuantity ?? 0.0;

                            // A difference is flagged when actual quantities differ by more than
                            // 0.01, when a positive BOQ total differs from the planned quantity by
                            // more than 0.01, or when Text7 has no unit. For example, 10 against
                            // 10.005 is not flagged.
                            if (Math.Abs(existingActualQty - submittedQty) > 0.01 || (boqQty > 0 && Math.Abs(existingPlannedQty - boqQty) > 0.01) || string.IsNullOrEmpty(existingUnit))
                            {
                                hasBoqDiff = true;
                            }
                        }
                        catch
                        {
                            // If a task property can't be read, the row is still treated as having
                            // a quantity difference.
                            hasBoqDiff = true;
                        }
                    }

                    // A row counts as changed if its rounded variance is not zero or it has a
                    // quantity difference. This count drives the status messages below.
                    if (Math.Abs(variance) > 0.001 || hasBoqDiff)
                    {
                        changedCount++;
                    }

                    _allRows.Add(new MergedTaskRow
                    {
                        Submission = item,
                        MatchedTask = matchedTask,
                        MatchType = matchType,
                        CurrentPercent = currentPercent,
                        Variance = variance,
                        HasBOQDiff = hasBoqDiff,
                        IsSelected = FieldProgressMergeGuard.ShouldAutoSelectRow(
                            matchedTask != null,
                            currentPercent,
                            item.FieldPercent,
                            hasBoqDiff)
                    });
                }

                ApplyGridFilter();

                // 5. Pre-load drawing attachment data for the res icon
                string projFilePath = selectedProj.FolderName + "/" + Path.GetFileName(_projectPath);
                try
                {
                    _cachedAttachSummary = await DrawingApiClient.GetAttachmentSummaryAsync(projFilePath, null, null);
                    if (IsDisposed) return;
                    _cachedProjectFilePath = projFilePath;
                    _cachedTaskDrawings = new Dictionary<string, List<DrawingAttachmentDto>>(StringComparer.OrdinalIgnoreCase);

                    // Pre-fetch drawings for tasks that have attachments so hover works instantly
                    if (_cachedAttachSummary != null && _cachedAttachSummary.Count > 0)
                    {
                        // Only keys with a positive attachment count are fetched. The keys are
                        // passed to the drawing service as WBS values.
                        var wbsWithDrawings = _cachedAttachSummary
                            .Where(kvp => kvp.Value > 0)
                            .Select(kvp => kvp.Key)
                            .ToList();
                        // All drawing fetches run at the same time. A failure in one is swallowed,
                        // so only that WBS is missing from the cache.
                        await System.Threading.Tasks.Task.WhenAll(wbsWithDrawings.Select(async wbs =>
                        {
                            try
                            {
                                var drawings = await DrawingApiClient.GetDrawingsForTaskAsync(projFilePath, wbs, null, null);
                                if (drawings != null && drawings.Count > 0)
                                {
                                    // The lock makes writes from the concurrent fetch
                                    // continuations to the shared dictionary happen one at a time.
                                    lock (_cachedTaskDrawings)
                                    {
                                        _cachedTaskDrawings[wbs] = drawings;
                                    }
                                }
                            }
                            catch { }
                        }));
                    }
                }
                catch
                {
                    // If the summary request fails, both caches are replaced with empty
                    // dictionaries, so the code below and anything that reads the caches find no
                    // attachments rather than stale data.
                    _cachedAttachSummary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _cachedTaskDrawings = new Dictionary<string, List<DrawingAttachmentDto>>(StringComparer.OrdinalIgnoreCase);
                }
                if (IsDisposed) return;

                // This sums the attachment counts across all keys. For example, counts of 3 and 2
                // give 5, and the badge would report 2 tasks.
                int freshAttachCount = _cachedAttachSummary != null ? _cachedAttachSummary.Values.Sum() : 0;

                prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                string attachInfo = freshAttachCount > 0
                    ? $" • {freshAttachCount} drawing attachments found ({_cachedAttachSummary.Count} tasks)"
                    : "";
                string statusDateInfo = !string.IsNullOrWhiteSpace(response.StatusDate) ? $" (Status Date: {response.StatusDate})" : "";
                // This hint is added only when tasks matched but no row showed a percent variance
                // or quantity difference.
                string allDatesNoChangesInfo = (changedCount == 0 && matchedCount > 0) ? " (All % variances are +0.0% — check rows or click 'Select All' to merge)" : "";
                lblStatusMessage.Text = $"Loaded {response.Items.Count} field updates{statusDateInfo}{attachInfo}. {matchedCount} matched in MPP.{allDatesNoChangesInfo}";
                // When attachments exist, the badge shows them in place of the changed and matched
                // counts.
                lblSummaryBadge.Text = freshAttachCount > 0
                    ? $"{response.Items.Count} updates{statusDateInfo} • {freshAttachCount} attachments ({_cachedAttachSummary.Count} tasks)"
                    : $"{response.Items.Count} updates{statusDateInfo} ({changedCount} changed • {matchedCount} matched)";
            }
            catch (Exception ex)
            {
                // Errors from the fetch and the indexing end up here. The progress bar and buttons
                // are reset in the finally block.
                if (IsDisposed) return;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Failed to fetch field progress: " + ex.Message;
            }
            finally
            {
                // The flag is cleared even when the form is disposed, so the re-entry guard never
                // stays stuck.
                _isLoadingCloud = false;
                if (!IsDisposed)
                {
                    prgLoading.Visible = false;
                    btnFetch.Enabled = true;
                    btnAiPhotoScan.Enabled = true;
                    // The date list is enabled only when it has entries, which happens only after
                    // a response that included dates.
                    cboStatusDate.Enabled = cboStatusDate.Items.Count > 0;
                    UpdateButtonStates();
                }
            }
        }
    }
}
