/*
 * Runs an AI site-photo scan against the open Microsoft Project schedule and turns the results
 * into selectable progress-update rows. The user picks up to three photos. The code reads every
 * active leaf task through COM into a task list and three lookup maps, then prepares the photos
 * off the UI thread and sends them with the task list to the scan service. Each returned match is
 * resolved to a schedule task by unique ID, then WBS, then name. Each one becomes a row that is
 * prepended to _allRows. COM task wrappers that back a row move into _heldTaskRcws, and every
 * other wrapper read during the scan is released in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using MSProject = Microsoft.Office.Interop.MSProject;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        /// <summary>
        /// Runs on the UI thread; every COM read happens before the first await, and each await
        /// resumes on the form's context, so the later control and _allRows updates also stay on
        /// the UI thread.
        /// </summary>
        private async Task OnAiPhotoScanClickedAsync()
        {
            // Returns silently while either flag is set, so a scan never overlaps a cloud load or
            // a merge.
            if (_isLoadingCloud || _isMerging) return;

            // Checked before the file dialog so the user is not asked for photos that cannot be
            // scanned.
            var tasksProbe = _project == null ? null : _project.Tasks;
            if (tasksProbe == null)
            {
                EvtarelLuxuryDialog.Show(this,
                    "Open a Microsoft Project schedule before running AI Photo Scan.",
                    "AI Site-Photo Scan",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            ComReleaseHelper.ReleaseComObject(tasksProbe);

            List<string> selectedPaths = null;
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Select Site Progress Photo(s) for AI Scan (up to 3)";
                ofd.Filter = "Site Photos (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp|All Files (*.*)|*.*";
                ofd.Multiselect = true;
                ofd.CheckFileExists = true;

                // Cancelling returns before any control is disabled, so there is nothing to
                // restore.
                if (ofd.ShowDialog(this) != DialogResult.OK || ofd.FileNames == null || ofd.FileNames.Length == 0)
                    return;

                // Limit to 3 images max to preserve API payload limits
                selectedPaths = ofd.FileNames.Take(3).ToList();
            }

            // Both buttons stay disabled until the finally block, which also runs after each early
            // return inside the try.
            btnAiPhotoScan.Enabled = false;
            btnFetch.Enabled = false;
            prgLoading.Visible = true;
            lblStatusMessage.ForeColor = Color.FromArgb(2, 132, 199); // sky-600
            lblStatusMessage.Text = "Reading active MS Project leaf tasks and scanning " + selectedPaths.Count + " site photo(s) with Vision AI...";

            // newlyAcquiredRcws holds every task wrapper stored in a lookup map, and keptForRows
            // holds those a new row references; the finally block releases the first set minus the
            // second.
            var newlyAcquiredRcws = new List<MSProject.Task>();
            var keptForRows = new HashSet<MSProject.Task>();

            try
            {
                // STEP 1: Read leaf tasks from active Microsoft Project COM instance on main UI thread
                var leafTasksContext = new List<SchedulerPhotoScanTaskDto>();
                // On a duplicate key the first task read wins. If two tasks are both named "Pour
                // slab", a name match always resolves to the earlier one.
                var taskUniqueIdMap = new Dictionary<int, MSProject.Task>();
                var taskWbsMap = new Dictionary<string, MSProject.Task>(StringComparer.OrdinalIgnoreCase);
                var taskNameMap = new Dictionary<string, MSProject.Task>(StringComparer.OrdinalIgnoreCase);

                var tasks = _project.Tasks;
                try
                {
                    int readCount = 0;
                    // retained records whether t went into any map; a task skipped by continue or
                    // by an exception is released in the inner finally, since continue inside a
                    // try still runs it.
                    foreach (MSProject.Task t in tasks)
                    {
                        if (t == null) continue;
                        bool retained = false;
                        try
                        {
                            if (t.Summary || t.Milestone) continue;
                            bool isActive = true;
                            // If reading Active throws, the task is treated as active rather than
                            // skipped.
                            try { isActive = t.Active; } catch { }
                            if (!isActive) continue;
                            double durationHours = 1;
                            // A failed Duration read leaves 1, so the task is kept; only a
                            // readable duration of zero or less excludes it.
                            try { durationHours = Convert.ToDouble(t.Duration); } catch { }
                            if (durationHours <= 0) continue;

                            int uid = t.UniqueID;
                            if (uid <= 0) continue;

                            string wbs = (t.WBS ?? string.Empty).Trim();
                            string name = (t.Name ?? string.Empty).Trim();
                            double pctDone = 0;
                            try { pctDone = Convert.ToDouble(t.PercentComplete); } catch { }

                            // The DTO Id is the UniqueID written with the invariant culture, which
                            // is the form the matching loop parses back with int.TryParse.
                            leafTasksContext.Add(new SchedulerPhotoScanTaskDto
                            {
                                Id = uid.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                Wbs = wbs,
                                Name = name,
                                PercentComplete = pctDone,
                                IsSummary = false,
                                IsMilestone = false,
                                IsActive = true
                            });

                            if (!taskUniqueIdMap.ContainsKey(uid))
                            {
                                taskUniqueIdMap[uid] = t;
                                retained = true;
                            }
                            if (!string.IsNullOrEmpty(wbs) && !taskWbsMap.ContainsKey(wbs))
                            {
                                taskWbsMap[wbs] = t;
                                retained = true;
                            }
                            if (!string.IsNullOrEmpty(name) && !taskNameMap.ContainsKey(name))
                            {
                                taskNameMap[name] = t;
                                retained = true;
                            }

                            if (retained)
                                newlyAcquiredRcws.Add(t);

                            readCount++;
                            // The COM loop is synchronous, so pumping messages every 20 tasks
                            // keeps the dialog painting during large schedules; the disabled
                            // buttons keep this from starting a second scan.
                            if (readCount % 20 == 0)
                                Application.DoEvents();
                        }
                        catch { }
                        finally
                        {
                            if (!retained)
                                ComReleaseHelper.ReleaseComObject(t);
                        }
                    }
                }
                finally
                {
                    // The collection wrapper is released whether or not the loop finished.
                    ComReleaseHelper.ReleaseComObject(tasks);
                }

                // Returning here still runs the outer finally, which releases all acquired
                // wrappers because none are kept yet.
                if (leafTasksContext.Count == 0)
                {
                    lblStatusMessage.ForeColor = Color.FromArgb(217, 119, 6);
                    lblStatusMessage.Text = "No active leaf tasks found in the current Microsoft Project schedule.";
                    EvtarelCornerToast.ShowInfo("AI Site-Photo Scan", "No active leaf tasks (non-summary, non-milestone) were found in the active schedule.", this, 3200);
                    return;
                }

                // STEP 2: Prepare image attachments on background thread
                var attachments = await Task.Run(() =>
                {
                    var atts = new List<SchedulerPhotoAttachmentDto>();
                    for (int i = 0; i < selectedPaths.Count; i++)
                    {
                        var att = PhotoScanApiClient.PrepareImageAttachmentFromFile(selectedPaths[i], 1600, 82L);
                        if (att != null) atts.Add(att);
                    }
                    return atts;
                });

                // The first photo's thumbnail is made once and reused for the first evidence entry
                // and for the session metadata.
                string primaryThumbDataUrl = await Task.Run(() =>
                {
                    return PhotoScanApiClient.CreateThumbnailDataUrlFromFile(selectedPaths[0], 160, 120, 75L);
                });

                // Only an all-unreadable selection stops the scan here; a partial one goes on with
                // the photos that could be read.
                if (attachments.Count == 0)
                {
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = "Selected site photo file(s) could not be read.";
                    return;
                }

                // The as-cast yields null when no cloud project is selected, and that null is
                // passed on to the filename resolver.
                var selectedProject = cboProjects.SelectedItem as CloudProjectDto;
                string scheduleFilename = ResolveActiveScheduleFilenameForPhotoScan(selectedProject);
                string statusDate = ResolveStatusDateForPhotoScan();

                // STEP 3: Execute Multimodal AI Scan
                var scanResult = await PhotoScanApiClient.ScanSitePhotoProgressAsync(
                    scheduleFilename,
                    attachments,
                    leafTasksContext,
                    statusDate,
                    null,
                    null,
                    true);

                // A null result and an unsuccessful result share one path, and generic text is
                // used when the service gives no error message.
                if (scanResult == null || !scanResult.Success)
                {
                    string errorMsg = scanResult != null && !string.IsNullOrWhiteSpace(scanResult.ErrorMessage) ? scanResult.ErrorMessage : "AI site-photo scan failed.";
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = "AI Photo Scan failed: " + errorMsg;
                    EvtarelLuxuryDialog.Show(this, errorMsg, "AI Site-Photo Scan Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // An empty match list is reported as a warning with the service's photo summary,
                // and no rows are added.
                if (scanResult.Matches == null || scanResult.Matches.Count == 0)
                {
                    string summary = !string.IsNullOrWhiteSpace(scanResult.PhotoSummary)
                        ? scanResult.PhotoSummary
                        : "No active schedule tasks were visibly matched in the selected photo(s).";

                    lblStatusMessage.ForeColor = Color.FromArgb(217, 119, 6);
                    lblStatusMessage.Text = "AI Photo Scan complete — 0 matching tasks. " + summary;
                    EvtarelLuxuryDialog.Show(this, "AI Site Summary:\n" + summary + "\n\nNo active leaf schedule tasks matched these photos.", "AI Site-Photo Scan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Build photo evidence metadata list
                var photoEvidenceList = new List<FieldProgressPhotoDto>();
                // Evidence entries get negative Ids of -1, -2 and -3 by photo index. Each later
                // thumbnail is awaited before i advances, so the lambda reads the intended index.
                for (int i = 0; i < selectedPaths.Count; i++)
                {
                    string thumbUrl = (i == 0) ? primaryThumbDataUrl : await Task.Run(() => PhotoScanApiClient.CreateThumbnailDataUrlFromFile(selectedPaths[i], 160, 120, 75L));
                    photoEvidenceList.Add(new FieldProgressPhotoDto
                    {
                        Id = -(i + 1),
                        Source = "ai_photo_scan",
                        ThumbnailBase64 = thumbUrl,
                        Caption = Path.GetFileName(selectedPaths[i]) + (string.IsNullOrWhiteSpace(scanResult.PhotoSummary) ? "" : " — " + scanResult.PhotoSummary),
                        Sender = "AI Photo Scan",
                        CapturedAt = statusDate
                    });
                }

                // totalMatched counts rows backed by a schedule task, while newlyMatchedItems also
                // includes unmatched suggestions.
                var newlyMatchedItems = new List<MergedTaskRow>();
                int totalMatched = 0;
                int totalDownwardRegressions = 0;

                for (int i = 0; i < scanResult.Matches.Count; i++)
                {
                    var match = scanResult.Matches[i];
                    if (match == null) continue;

                    MSProject.Task matchedMspTask = null;
                    string matchMode = "Unmatched";

                    int taskIdInt;
                    // TaskId is tried as a UniqueID, then as a WBS code, and only then is TaskName
                    // tried. For example, "1.2.3" fails to parse and is then found in the WBS map
                    // as "AI-WBS". When parsing fails, taskIdInt is 0, and an unmatched row
                    // carries that value.
                    if (int.TryParse((match.TaskId ?? string.Empty).Trim(), out taskIdInt) && taskIdInt > 0 && taskUniqueIdMap.TryGetValue(taskIdInt, out matchedMspTask))
                    {
                        matchMode = "AI-ID";
                    }
                    else if (!string.IsNullOrWhiteSpace(match.TaskId) && taskWbsMap.TryGetValue(match.TaskId.Trim(), out matchedMspTask))
                    {
                        matchMode = "AI-WBS";
                    }
                    else if (!string.IsNullOrWhiteSpace(match.TaskName) && taskNameMap.TryGetValue(match.TaskName.Trim(), out matchedMspTask))
                    {
                        matchMode = "AI-Name";
                    }

                    // A match that resolves to a summary or milestone is dropped entirely, with no
                    // unmatched row; an unreadable flag leaves it included.
                    bool isParentOrMilestone = false;
                    if (matchedMspTask != null)
                    {
                        try
                        {
                            isParentOrMilestone = matchedMspTask.Summary || matchedMspTask.Milestone;
                        }
                        catch { }
                        if (isParentOrMilestone) continue;
                    }

                    // Unmatched rows keep the service's current percent, while matched rows use
                    // the schedule's live values, and each failed read keeps the earlier value.
                    double currentPct = match.CurrentProgressPct;
                    int resolvedTaskId = taskIdInt;
                    string resolvedWbs = string.Empty;
                    string resolvedName = match.TaskName;

                    if (matchedMspTask != null)
                    {
                        totalMatched++;
                        keptForRows.Add(matchedMspTask);

                        try { currentPct = Convert.ToDouble(matchedMspTask.PercentComplete); } catch { }
                        try { resolvedTaskId = matchedMspTask.UniqueID; } catch { }
                        try { resolvedWbs = matchedMspTask.WBS ?? string.Empty; } catch { }
                        try { resolvedName = matchedMspTask.Name ?? match.TaskName; } catch { }
                    }

                    // The estimate is clamped to 0–100 and the variance is rounded to one decimal,
                    // with anything under 0.5 treated as no change. For example, current 40 and
                    // estimate 40.3 give 0.3, which becomes 0.0; an estimate of 112 becomes 100,
                    // for a variance of 60.0.
                    double newPct = Math.Max(0.0, Math.Min(100.0, (double)match.EstimatedProgressPct));
                    double variance = Math.Round(newPct - currentPct, 1);
                    if (Math.Abs(variance) < 0.5) variance = 0.0;

                    if (FieldProgressMergeGuard.IsDownwardRegression(currentPct, newPct))
                        totalDownwardRegressions++;

                    // A missing confidence becomes MEDIUM, and the value is upper-cased so the
                    // notes and role text are consistent.
                    string confidenceSafe = string.IsNullOrWhiteSpace(match.Confidence) ? "MEDIUM" : match.Confidence.Trim().ToUpperInvariant();
                    string syntheticNotes = "[AI Photo Scan • " + confidenceSafe + "] " + (string.IsNullOrWhiteSpace(match.VisualReason) ? "Visual evidence matched in site photo." : match.VisualReason.Trim());
                    
                    if (!string.IsNullOrWhiteSpace(scanResult.PhotoSummary))
                    {
                        syntheticNotes += " | Site Summary: " + scanResult.PhotoSummary.Trim();
                    }

                    // Id 0 and the "ai_photo_scan" status mark the row as a scan suggestion; the
                    // duplicate removal below relies on that status. Each row gets its own copy of
                    // the evidence list.
                    var syntheticItem = new FieldProgressItemDto
                    {
                        Id = 0,
                        TaskId = resolvedTaskId,
                        TaskName = resolvedName,
                        Wbs = resolvedWbs,
                        FieldPercent = newPct,
                        PreviousPercent = currentPct,
                        Variance = variance,
                        StatusDate = statusDate,
                        SubmittedBy = "AI Photo Scan",
                        SubmitterRole = "AI • " + confidenceSafe,
                        Notes = syntheticNotes,
                        Status = "ai_photo_scan",
                        Photos = new List<FieldProgressPhotoDto>(photoEvidenceList),
                        PhotosCount = photoEvidenceList.Count
                    };

                    bool autoSelected = FieldProgressMergeGuard.ShouldAutoSelectRow(matchedMspTask != null, currentPct, newPct, false);

                    // Prevent duplicates on rapid rescans for the same Task ID
                    _allRows.RemoveAll(existing => existing != null && existing.Submission != null
                        && string.Equals(existing.Submission.Status, "ai_photo_scan", StringComparison.OrdinalIgnoreCase)
                        && existing.Submission.TaskId == resolvedTaskId
                        && resolvedTaskId > 0);

                    // MatchedTask may be null for an unmatched suggestion, and the wrapper it
                    // holds is now owned through keptForRows.
                    newlyMatchedItems.Add(new MergedTaskRow
                    {
                        Submission = syntheticItem,
                        MatchedTask = matchedMspTask,
                        MatchType = matchMode,
                        CurrentPercent = currentPct,
                        Variance = variance,
                        HasBOQDiff = false,
                        IsSelected = autoSelected
                    });
                }

                // Transfer ownership of retained RCWs to _heldTaskRcws tracker
                foreach (var rcw in keptForRows)
                {
                    // The Contains check keeps a wrapper from entering the held list twice across
                    // repeated scans.
                    if (!_heldTaskRcws.Contains(rcw))
                        _heldTaskRcws.Add(rcw);
                }

                // Prepend new rows to the top of the working master list
                for (int i = newlyMatchedItems.Count - 1; i >= 0; i--)
                {
                    _allRows.Insert(0, newlyMatchedItems[i]);
                }

                // Store session metadata
                _lastAiPhotoScanMeta = new AiPhotoScanSessionMeta
                {
                    ScheduleFilename = scheduleFilename,
                    PhotoThumbDataUrl = primaryThumbDataUrl,
                    AiSummary = scanResult.PhotoSummary ?? string.Empty,
                    StatusDate = statusDate
                };

                // Applied after the rows and the held wrappers are in place, so the grid and the
                // button states reflect the new suggestions.
                ApplyGridFilter();
                UpdateButtonStates();

                // Amber signals that at least one downward regression was found; green means none
                // were.
                lblStatusMessage.ForeColor = totalDownwardRegressions > 0 ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74);
                string regressionBanner = totalDownwardRegressions > 0 ? " • ⚠ " + totalDownwardRegressions + " downward regression(s) unchecked by default" : string.Empty;

                lblStatusMessage.Text = "AI Photo Scan added " + newlyMatchedItems.Count + " suggestion(s) (" + totalMatched + " matched in MPP)" + regressionBanner + ".";

                // The badge count covers all rows, including earlier scans and fetched
                // submissions, not just this scan's rows.
                if (lblSummaryBadge != null)
                {
                    lblSummaryBadge.Text = _allRows.Count + " row(s) • " + newlyMatchedItems.Count + " from AI Photo Scan";
                }
            }
            catch (Exception ex)
            {
                // Any exception after the photos were chosen ends here. The outer finally still
                // releases wrappers, including those already in keptForRows that never reached
                // _heldTaskRcws if the failure came before the transfer.
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "AI Photo Scan failed: " + ex.Message;
                EvtarelLuxuryDialog.Show(this, "AI Site-Photo Scan error:\n\n" + ex.Message, "AI Site-Photo Scan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Releases every acquired wrapper that no new row references, on every exit path,
                // including the early returns.
                for (int i = 0; i < newlyAcquiredRcws.Count; i++)
                {
                    var t = newlyAcquiredRcws[i];
                    if (t != null && !keptForRows.Contains(t))
                        ComReleaseHelper.ReleaseComObject(t);
                }

                prgLoading.Visible = false;
                // The null checks let cleanup finish even if the controls are gone.
                if (btnAiPhotoScan != null) btnAiPhotoScan.Enabled = true;
                if (btnFetch != null) btnFetch.Enabled = true;
            }
        }
    }
}
