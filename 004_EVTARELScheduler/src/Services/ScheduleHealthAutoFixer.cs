/*
 * Applies a fixed set of automatic schedule-health fixes to the active project's tasks. Issues are
 * filtered by an allow-list, and one pass over the task collection keeps only the targeted COM
 * tasks, looked up by UID and then by ID. The edits then run inside a batch mutation and one undo
 * record, with screen updating, alerts and automatic calculation turned off. A finally block
 * undoes all of this on every exit path: it closes the undo record, restores the settings,
 * recalculates if anything changed, ends the batch and releases the held COM objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MSProj = Microsoft.Office.Interop.MSProject;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// FixedCount counts only real edits, SkippedInProgressCount counts fixes refused because the
    /// task has progress, and Errors holds one message per issue whose edit threw.
    /// </summary>
    public class ScheduleHealthAutoFixSummary
    {
        public int FixedCount { get; set; }
        public int SkippedInProgressCount { get; set; }
        public int SkippedNotFoundCount { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }

    public static class ScheduleHealthAutoFixer
    {
        /// <summary>
        /// Both patterns are built once from GZTR strings and used only by StripNegativeLags.
        /// </summary>
        private static readonly Regex NegativeLagStripPattern = new Regex(GZTR.HrSj0kn(), RegexOptions.Compiled);
        private static readonly Regex MultiCommaPattern = new Regex(GZTR.HrSea4k(), RegexOptions.Compiled);

        /// <summary>
        /// The five keys accepted here are the same ones ApplyAutoFixes dispatches on, so a new fix
        /// needs a branch in both places or it is silently skipped.
        /// </summary>
        public static bool IsSafeToAutoFix(ScheduleIssue issue)
        {
            if (issue == null || !issue.CanAutoFix)
            {
                return false;
            }

            var key = issue.AutoFixActionKey;
            if (key == GZTR.HrSgr2e()
                || key == GZTR.HrSmwa9()
                || key == GZTR.HrSkqd2()
                || key == GZTR.HrSx6zh()
                || key == GZTR.HrSljvk())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the pattern matches, collapses repeated separators into the GZTR replacement,
        /// then trims whitespace and one layer of leading or trailing commas and semicolons. Null
        /// or whitespace input gives an empty string.
        /// </summary>
        public static string StripNegativeLags(string? predecessors)
        {
            if (string.IsNullOrWhiteSpace(predecessors))
            {
                return string.Empty;
            }

            var stripped = NegativeLagStripPattern.Replace(predecessors!, string.Empty);
            stripped = MultiCommaPattern.Replace(stripped, GZTR.HrSfavg());
            return stripped.Trim().Trim(',', ';').Trim();
        }

        public static string SuggestFixedTaskName(string? rawName)
        {
            return ScheduleHealthChecker.NormalizeEvtarelTaskName(rawName);
        }

        public static ScheduleHealthAutoFixSummary ApplyAutoFixes(MSProj.Application? app, IReadOnlyList<ScheduleIssue> issues)
        {
            var summary = new ScheduleHealthAutoFixSummary();
            // A null app or an empty issue list returns an all-zero summary without touching the
            // project.
            if (app == null || issues == null || issues.Count == 0)
            {
                return summary;
            }

            // Sets remove duplicates, so several issues on one task still give one lookup; zero or
            // negative ids are ignored.
            var uidTargets = new HashSet<int>();
            var idTargets = new HashSet<int>();
            foreach (var issue in issues)
            {
                if (!IsSafeToAutoFix(issue))
                {
                    continue;
                }

                if (issue.TaskUid > 0)
                {
                    uidTargets.Add(issue.TaskUid);
                }

                if (issue.TaskId > 0)
                {
                    idTargets.Add(issue.TaskId);
                }
            }

            // No safe issue means nothing is opened or changed, so the finally block below is
            // never reached.
            if (uidTargets.Count == 0 && idTargets.Count == 0)
            {
                return summary;
            }

            var proj = app.ActiveProject;
            var tasks = proj?.Tasks;
            if (proj == null || tasks == null)
            {
                return summary;
            }

            var byUid = new Dictionary<int, MSProj.Task>();
            var byId = new Dictionary<int, MSProj.Task>();
            var heldTasks = new List<MSProj.Task>();

            // These defaults are what the finally block writes back if reading a setting throws,
            // or if the task pass throws before the settings are read.
            var savedScreenUpdating = true;
            var savedDisplayAlerts = true;
            var savedCalculation = MSProj.PjCalculation.pjAutomatic;
            var setUndoRecord = false;
            var beganBatch = false;

            try
            {
                // Build UID/ID maps with a single full pass, releasing non-targets immediately so
                // we do not hold hundreds of COM references for their whole lifetime.
                foreach (MSProj.Task candidate in tasks)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    var uid = 0;
                    var id = 0;
                    // UniqueID or ID reads that throw leave the value at 0, and such a task can
                    // then match only through the other key.
                    try { uid = candidate.UniqueID; } catch { }
                    try { id = candidate.ID; } catch { }

                    var isTarget = (uid > 0 && uidTargets.Contains(uid)) || (id > 0 && idTargets.Contains(id));
                    if (!isTarget)
                    {
                        ComReleaseHelper.ReleaseComObject(candidate);
                        continue;
                    }

                    heldTasks.Add(candidate);
                    // If two tasks share a key, the first one in collection order wins the map
                    // entry; both stay in heldTasks for release.
                    if (uid > 0 && !byUid.ContainsKey(uid))
                    {
                        byUid[uid] = candidate;
                    }

                    if (id > 0 && !byId.ContainsKey(id))
                    {
                        byId[id] = candidate;
                    }
                }

                // beganBatch stays false if the task pass throws, so EndBatchMutation is called
                // only after a matching BeginBatchMutation.
                AutomationEventService.Instance.BeginBatchMutation();
                beganBatch = true;

                // Batch: ONE undo record for the whole run, so a single undo reverts all fixes.
                // ScreenUpdating/DisplayAlerts/Calculation are restored by the finally block on ALL exit
                // paths.
                try
                {
                    // The late-bound call is made by name; setUndoRecord turns true only if it
                    // succeeded, and it gates the closing call in finally.
                    app.GetType().InvokeMember(GZTR.HrSfrj1(), BindingFlags.InvokeMethod, null, app, new object[] { zl.aox.qR() });
                    setUndoRecord = true;
                }
                catch
                {
                }

                try
                {
                    savedScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                try
                {
                    savedDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
                catch
                {
                }

                try
                {
                    savedCalculation = app.Calculation;
                    // Manual calculation stops the project recalculating after every edit; the
                    // finally block runs one CalculateProject when FixedCount is above zero.
                    app.Calculation = MSProj.PjCalculation.pjManual;
                }
                catch
                {
                }

                var sinceDoEvents = 0;
                for (var i = 0; i < issues.Count; i++)
                {
                    var issue = issues[i];
                    if (!IsSafeToAutoFix(issue))
                    {
                        continue;
                    }

                    MSProj.Task? task = null;
                    // The UID is tried first because it stays stable; the ID is a fallback for
                    // issues that carry no UID or whose UID was not found.
                    if (issue.TaskUid > 0)
                    {
                        byUid.TryGetValue(issue.TaskUid, out task);
                    }

                    if (task == null && issue.TaskId > 0)
                    {
                        byId.TryGetValue(issue.TaskId, out task);
                    }

                    if (task == null)
                    {
                        summary.SkippedNotFoundCount++;
                        continue;
                    }

                    try
                    {
                        var percentComplete = 0;
                        // Progress that cannot be read counts as 0, so the task is treated as not
                        // started.
                        try { percentComplete = Convert.ToInt32(task.PercentComplete); } catch { }

                        var actionKey = issue.AutoFixActionKey;
                        if (actionKey == GZTR.HrSgr2e())
                        {
                            if (percentComplete > 0)
                            {
                                summary.SkippedInProgressCount++;
                            }
                            else if (Convert.ToInt32(task.ConstraintType) != (int)MSProj.PjConstraint.pjASAP)
                            {
                                task.ConstraintType = MSProj.PjConstraint.pjASAP;
                                summary.FixedCount++;
                            }
                        }
                        else if (actionKey == GZTR.HrSmwa9())
                        {
                            if (percentComplete > 0)
                            {
                                summary.SkippedInProgressCount++;
                            }
                            else
                            {
                                var originalPred = task.Predecessors ?? string.Empty;
                                var strippedPred = StripNegativeLags(originalPred);
                                // The ordinal comparison means a task whose string only changes
                                // through trimming is still rewritten and counted.
                                if (!string.Equals(originalPred, strippedPred, StringComparison.Ordinal))
                                {
                                    task.Predecessors = strippedPred;
                                    summary.FixedCount++;
                                }
                            }
                        }
                        else if (actionKey == GZTR.HrSkqd2())
                        {
                            bool isSummary;
                            try { isSummary = Convert.ToBoolean(task.Summary); } catch { isSummary = false; }

                            // This branch ignores percent complete and clears all predecessors of
                            // a summary task.
                            if (isSummary && !string.IsNullOrWhiteSpace(task.Predecessors))
                            {
                                task.Predecessors = string.Empty;
                                summary.FixedCount++;
                            }
                        }
                        else if (actionKey == GZTR.HrSx6zh())
                        {
                            if (percentComplete > 0)
                            {
                                summary.SkippedInProgressCount++;
                            }
                            else
                            {
                                // Duration is compared against 0.01 before it is set to 0, so a
                                // value already at or near zero is left alone.
                                double durationMinutes = Convert.ToDouble(task.Duration);

                                if (durationMinutes > 0.01)
                                {
                                    task.Duration = 0;
                                    summary.FixedCount++;
                                }
                            }
                        }
                        else if (actionKey == GZTR.HrSljvk())
                        {
                            var oldName = task.Name ?? string.Empty;
                            // An issue's own SuggestedFixValue takes priority over the normalized
                            // name; a blank or unchanged result leaves the task as it is.
                            var suggested = !string.IsNullOrWhiteSpace(issue.SuggestedFixValue)
                                ? issue.SuggestedFixValue
                                : SuggestFixedTaskName(oldName);
                            if (!string.IsNullOrWhiteSpace(suggested) && !string.Equals(oldName, suggested, StringComparison.Ordinal))
                            {
                                task.Name = suggested;
                                summary.FixedCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is recorded against the issue's TaskId and the loop goes on,
                        // so one failing task does not stop the rest.
                        summary.Errors.Add(string.Format(GZTR.HrSkfgj(), issue.TaskId, ex.Message));
                    }

                    sinceDoEvents++;
                    // Every 20 found tasks, DoEvents lets the UI pump messages during long runs;
                    // tasks that were not found do not advance the counter.
                    if (sinceDoEvents >= 20)
                    {
                        sinceDoEvents = 0;
                        try { System.Windows.Forms.Application.DoEvents(); } catch { }
                    }
                }
            }
            finally
            {
                if (setUndoRecord)
                {
                    try { app.GetType().InvokeMember(GZTR.HrSeut5(), BindingFlags.InvokeMethod, null, app, null); } catch { }
                }

                // Settings are restored in reverse order of how they were changed, and each in its
                // own try so that one failure does not block the others.
                try { app.Calculation = savedCalculation; } catch { }
                try { app.DisplayAlerts = savedDisplayAlerts; } catch { }
                try { app.ScreenUpdating = savedScreenUpdating; } catch { }

                if (summary.FixedCount > 0)
                {
                    try { app.CalculateProject(); } catch { }
                }

                if (beganBatch)
                {
                    AutomationEventService.Instance.EndBatchMutation();
                }

                // Held tasks, the Tasks collection and the project are released last, after every
                // call that might use them.
                for (var i = 0; i < heldTasks.Count; i++)
                {
                    ComReleaseHelper.ReleaseComObject(heldTasks[i]);
                }

                ComReleaseHelper.ReleaseComObject(tasks);
                ComReleaseHelper.ReleaseComObject(proj);
            }

            return summary;
        }
    }
}
