/*
 * Produces a short-horizon progress forecast for a task list, writes it into a live Microsoft
 * Project schedule and exports it as a printable ClosedXML workbook. CalculateLookahead runs over
 * the task list in schedule order, with parents before their children. It works in passes over
 * parallel arrays: filter and resolve inputs, mark the parents of visible rows, forecast detail
 * tasks, roll summaries up from the bottom, then emit one LookaheadTaskItem per task and an
 * overall figure. ApplyLookaheadToProject matches those items to live tasks by ID, then UniqueID,
 * and writes formatted percentages into a Text field. ExportToExcel turns the same result into the
 * report; the static helpers resolve durations, effective starts and file names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Office.Interop.MSProject;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Service for generating schedule lookahead ratio reports (Current vs. +7 Day Lookahead).
    /// Automatically identifies active tasks, calculates current vs. future percent complete ratios,
    /// writes them to project fields, and exports print-ready Excel files.
    /// </summary>
    public class LookaheadService
    {
        /// <summary>
        /// Fallback working minutes per day, used whenever a calendar is missing or reports no
        /// positive MinutesPerDay. For example, 2400 duration minutes divide to 5 working days.
        /// </summary>
        private const double MinutesPerWorkingDay = 480.0;

        /// <summary>
        /// Calculates current and lookahead progress ratios for each task. Detail tasks are forecast
        /// from the working capacity available up to the lookahead finish date; summary tasks are
        /// rolled up from their direct children weighted by duration.
        /// </summary>
        public LookaheadCalculationResult CalculateLookahead(
            ProjectSnapshot snapshot,
            DateTime statusDate,
            DateTime lookaheadFinishDate,
            List<TaskData> tasks = null,
            double efficiencyRate = 1.0)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            // With no explicit list, the snapshot's tasks are copied in their stored order. Every
            // later pass assumes that order, with a summary directly above its descendants,
            // because parents and children are found by scanning up and down the list by outline
            // level.
            if (tasks == null)
            {
                tasks = snapshot.Tasks != null 
                    ? new List<TaskData>(snapshot.Tasks) 
                    : new List<TaskData>();
            }

            string projectName = ResolveProjectName(snapshot);
            // Tasks without their own calendar resolve against this one, so a snapshot with no
            // calendar still gets a standard calendar from CalendarData.
            CalendarData defaultCalendar = snapshot.Calendar ?? CalendarData.CreateDefaultStandard();

            // Initialize result
            LookaheadCalculationResult result = new LookaheadCalculationResult
            {
                StatusDate = statusDate.Date,
                LookaheadFinishDate = lookaheadFinishDate.Date,
                ProjectName = projectName,
                EfficiencyRate = Math.Max(0.1, Math.Min(1.0, efficiencyRate))
            };

            // With no tasks the result keeps its empty Items and default overall ratios; the
            // clamped efficiency and the two dates are still set.
            if (tasks.Count == 0)
            {
                return result; // Return empty result if no tasks require calculation
            }

            // Build lookup dictionaries for quick task references if needed
            Dictionary<int, TaskData> tasksById = new Dictionary<int, TaskData>();
            // These lookups resolve predecessor references in ResolveEffectiveStart. The first
            // task seen with a given ID or UID wins, and zero or negative keys are never indexed.
            Dictionary<int, TaskData> tasksByUid = new Dictionary<int, TaskData>();
            foreach (TaskData t in tasks)
            {
                if (t.Id > 0 && !tasksById.ContainsKey(t.Id))
                {
                    tasksById[t.Id] = t;
                }
                if (t.Uid > 0 && !tasksByUid.ContainsKey(t.Uid))
                {
                    tasksByUid[t.Uid] = t;
                }
            }

            // Step 1: Identify tasks included & Pre-calculate actual ratios / durations
            int taskCount = tasks.Count;
            // All arrays are parallel to tasks by index, so index i in any of them always
            // describes tasks[i].
            bool[] isIncluded = new bool[taskCount];
            bool[] isInLookaheadScope = new bool[taskCount];
            bool[] isDirectlyVisible = new bool[taskCount];
            DateTime?[] effectiveStarts = new DateTime?[taskCount];
            double[] actualRatios = new double[taskCount];
            // Despite its name, this array stores ResolveTaskDurationDays output, which is working
            // days, and that value is what items report as DurationDays.
            double[] durationMinutesArr = new double[taskCount];
            double[] workDaysArr = new double[taskCount];

            for (int i = 0; i < taskCount; i++)
            {
                TaskData task = tasks[i];
                // A task takes part only if it has a non-blank name, is active and has Flag1
                // unset. Excluded tasks keep zero actual ratio, zero duration and no effective
                // start, because the rest of this loop is skipped.
                bool included = !string.IsNullOrWhiteSpace(task.Name) && task.IsActive && !task.Flag1;
                isIncluded[i] = included;
                if (!included) continue;

                // Resolve calendar for this task
                CalendarData taskCal = SCurveCalculator.GetTaskCalendar(task, defaultCalendar, snapshot.Calendars);

                actualRatios[i] = ResolveTaskActualRatio(task);
                durationMinutesArr[i] = ResolveTaskDurationDays(task, taskCal);
                // The effective start may be pulled forward to the status date when every
                // predecessor is already done. That decides both the scope test below and the
                // forecast window start in Step 3.
                effectiveStarts[i] = ResolveEffectiveStart(task, tasksById, tasksByUid, statusDate, lookaheadFinishDate);

                // Only detail tasks get a weight here: their working days, or 0 for milestones and
                // zero-length tasks, so those add nothing to a parent's weighted average. Summary
                // weights are filled in later by Step 4 from their children.
                if (!task.IsSummary)
                {
                    if (durationMinutesArr[i] > 0 && !task.IsMilestone)
                    {
                        workDaysArr[i] = durationMinutesArr[i];
                    }
                    else
                    {
                        workDaysArr[i] = 0.0;
                    }
                }

                // Lookahead scope: incomplete tasks whose effective start is not after the lookahead horizon.
                // Tasks starting after the horizon are excluded from the lookahead scope.
                bool isIncompleteTask = actualRatios[i] < 0.9995;
                DateTime? effectiveStart = effectiveStarts[i];

                // A task counts as complete at 0.9995 or above, and complete tasks never enter the
                // lookahead scope. Incomplete tasks with no start date, or starting on or before
                // the horizon date, are in scope and directly visible. Those starting later are
                // left out.
                if (isIncompleteTask)
                {
                    // Check if it starts within horizon
                    if (effectiveStart.HasValue && effectiveStart.Value.Date > lookaheadFinishDate.Date)
                    {
                        continue;
                    }
                    else
                    {
                        isDirectlyVisible[i] = true;
                        isInLookaheadScope[i] = true;
                    }
                }
            }

            // Step 2: Secondary Filter - Parent Group ancestors
            bool[] isVisible = new bool[taskCount];
            // Makes the report keep its hierarchy: every directly visible row also makes its
            // ancestor summaries visible, so a shown detail is never orphaned from its group
            // headings.
            for (int i = 0; i < taskCount; i++)
            {
                if (isIncluded[i] && isDirectlyVisible[i])
                {
                    isVisible[i] = true;
                    int directLevel = tasks[i].OutlineLevel;

                    // Backwards scan to display parent Summary Groups (for level >= 2)
                    for (int j = i - 1; j >= 0; j--)
                    {
                        // Each match lowers the level sought, so the scan climbs one ancestor at a
                        // time. For example, a level-3 detail marks the nearest level-2 summary
                        // above it, then the nearest level-1 summary above that, then stops.
                        // Excluded summaries are skipped, so the next included summary with a
                        // lower level takes their place.
                        if (isIncluded[j] && tasks[j].IsSummary && tasks[j].OutlineLevel < directLevel)
                        {
                            isVisible[j] = true;
                            directLevel = tasks[j].OutlineLevel;
                            if (directLevel <= 1) break;
                        }
                    }
                }
            }

            // isCapCapped records the out flag from CalculateDynamicLookaheadRatio for detail
            // tasks and is copied to IsCapacityCapped on each item.
            double[] lookaheadRatios = new double[taskCount];
            bool[] isCapCapped = new bool[taskCount];

            // Step 3: Forward Pass for Detail Tasks
            for (int i = 0; i < taskCount; i++)
            {
                TaskData task = tasks[i];

                // actualRatios was never filled for excluded tasks, so both of their ratios stay
                // 0.
                if (!isIncluded[i])
                {
                    lookaheadRatios[i] = actualRatios[i];
                    continue;
                }

                // Summaries are skipped here because their lookahead depends on their children's
                // values, and those are only final after this forward pass.
                if (task.IsSummary)
                {
                    continue; // Process in backward pass so children are already calculated
                }

                double actualRatio = actualRatios[i];

                // If task actual progress is already 100%, lookahead is also 100%
                if (actualRatio >= 0.9995 || task.PercentComplete >= 100)
                {
                    lookaheadRatios[i] = 1.0;
                    continue;
                }

                // Resolve calendar for this task
                CalendarData taskCal = SCurveCalculator.GetTaskCalendar(task, defaultCalendar, snapshot.Calendars);

                // Use the resolved effective start, or the scheduled start when none was resolved
                DateTime? effectiveStart = effectiveStarts[i];
                // Without a resolved effective start, the task's own start is used, and the status
                // date if the task has no start at all.
                DateTime start = effectiveStart ?? task.Start.GetValueOrDefault(statusDate);

                bool capped = false;
                // The result is forced to at least the actual ratio so a forecast never goes
                // backwards, and it snaps to exactly 1.0 at the completion threshold.
                double ratio = CalculateDynamicLookaheadRatio(task, actualRatio, statusDate, lookaheadFinishDate, taskCal, start, result.EfficiencyRate, out capped);
                
                lookaheadRatios[i] = Math.Max(actualRatio, ratio);
                if (lookaheadRatios[i] >= 0.9995)
                {
                    lookaheadRatios[i] = 1.0;
                }
                isCapCapped[i] = capped;
            }

            // Step 4: Backward Pass for Summary ancestors
            for (int i = taskCount - 1; i >= 0; i--)
            {
                // Walking from the end means every child summary, which always sits below its
                // parent, is rolled up before its parent reads its ratios.
                TaskData task = tasks[i];
                if (!task.IsSummary || !isIncluded[i])
                {
                    continue;
                }

                double actualRatio = actualRatios[i];
                int levelOfThis = task.OutlineLevel;

                // Search for direct children
                int directChildLevel = -1;
                // This first scan finds the shallowest outline level among included descendants
                // and stops early on level+1. If an intermediate summary level is excluded, deeper
                // rows take its place. For example, at level 1 with only level-3 rows included,
                // those level-3 rows count as the direct children.
                for (int j = i + 1; j < taskCount; j++)
                {
                    TaskData child = tasks[j];
                    if (!isIncluded[j]) continue;

                    if (child.OutlineLevel <= levelOfThis)
                    {
                        break; // Exit descendant group
                    }

                    // The search stops at the first included row at or above this summary's level,
                    // because that row starts a sibling or a higher group.
                    if (directChildLevel == -1 || child.OutlineLevel < directChildLevel)
                    {
                        directChildLevel = child.OutlineLevel;
                        if (directChildLevel == levelOfThis + 1)
                        {
                            break; // Found lowest level
                        }
                    }
                }

                double weightedLookaheadRatioSum = 0;
                double weightedActualRatioSum = 0;
                double sumWeights = 0;
                double sumLookaheadRatios = 0;
                double sumActualRatios = 0;
                int directChildrenCount = 0;
                bool hasIncompleteChild = false;

                // If no included descendants exist, directChildLevel stays -1, so this block is
                // skipped and the summary falls back to its own figures below.
                if (directChildLevel > levelOfThis)
                {
                    for (int j = i + 1; j < taskCount; j++)
                    {
                        TaskData child = tasks[j];
                        if (!isIncluded[j]) continue;

                        if (child.OutlineLevel <= levelOfThis)
                        {
                            break;
                        }

                        if (child.OutlineLevel == directChildLevel)
                        {
                            directChildrenCount++;
                            // Children are weighted by working days, which for a child summary is
                            // the weight Step 4 already gave it. Plain sums are also kept for when
                            // every weight is zero. For example, children of 2 and 6 days with
                            // lookahead 1.0 and 0.5 roll up to (2×1.0 + 6×0.5) / 8 = 0.625.
                            double w = workDaysArr[j];
                            sumWeights += w;
                            weightedLookaheadRatioSum += w * lookaheadRatios[j];
                            weightedActualRatioSum += w * actualRatios[j];
                            sumLookaheadRatios += lookaheadRatios[j];
                            sumActualRatios += actualRatios[j];

                            // One unfinished child, by either ratio, is enough to stop the
                            // parent's lookahead from showing 100% further down.
                            if (lookaheadRatios[j] < 0.9995 || actualRatios[j] < 0.9995)
                            {
                                hasIncompleteChild = true;
                            }
                        }
                    }
                }

                // Set duration
                workDaysArr[i] = sumWeights;

                // Compute Actual Ancestor Ratio
                double parentActualRatio = actualRatio;
                // The weighted mean is used when weights exist. Otherwise the parent uses a simple
                // mean of its children's ratios, for example when all of them are milestones. A
                // parent with no included children keeps its own snapshot ratio.
                if (sumWeights > 0)
                {
                    parentActualRatio = weightedActualRatioSum / sumWeights;
                }
                else if (directChildrenCount > 0)
                {
                    parentActualRatio = sumActualRatios / directChildrenCount;
                }
                // A summary's actual ratio never drops below its own recorded progress. The
                // rolled-up value is written back so its ancestors and the final item both see it.
                parentActualRatio = Math.Max(actualRatio, parentActualRatio);
                actualRatios[i] = parentActualRatio;

                // A complete summary skips the lookahead rollup entirely and reports 1.0.
                if (parentActualRatio >= 0.9995)
                {
                    lookaheadRatios[i] = 1.0;
                    continue;
                }

                // Compute Lookahead Ancestor Ratio
                double parentLookaheadRaw = parentActualRatio;
                // The lookahead rollup follows the same weighted, then unweighted, choice as the
                // actual ratio above.
                if (sumWeights > 0)
                {
                    parentLookaheadRaw = weightedLookaheadRatioSum / sumWeights;
                }
                else if (directChildrenCount > 0)
                {
                    parentLookaheadRaw = sumLookaheadRatios / directChildrenCount;
                }
                else
                {
                    // A summary with no included children is forecast as if it were a detail task,
                    // from its own dates and calendar. Its capacity flag is discarded, so
                    // summaries are never marked as capped.
                    CalendarData taskCal = SCurveCalculator.GetTaskCalendar(tasks[i], defaultCalendar, snapshot.Calendars);
                    DateTime? effStart = effectiveStarts[i];
                    DateTime start = effStart.HasValue ? effStart.Value : tasks[i].Start.GetValueOrDefault(statusDate);
                    bool isCapacityCapped = false;
                    parentLookaheadRaw = CalculateDynamicLookaheadRatio(tasks[i], parentActualRatio, statusDate, lookaheadFinishDate, taskCal, start, result.EfficiencyRate, out isCapacityCapped);
                }

                double parentLookahead = Math.Max(parentActualRatio, parentLookaheadRaw);
                // Caps the parent at 99.9% so a group with any unfinished child is not shown as
                // finished. For example, a rounded 0.9997 becomes 0.999.
                if (hasIncompleteChild && parentLookahead >= 0.9995)
                {
                    parentLookahead = 0.999;
                }
                lookaheadRatios[i] = parentLookahead;
            }

            // Step 5: Create final items
            for (int i = 0; i < taskCount; i++)
            {
                TaskData task = tasks[i];

                bool wilStart = false;
                // StartsWithin3Days covers detail tasks whose scheduled start falls on the status
                // date or either of the next two days, counted in calendar days.
                if (!task.IsSummary && task.Start.HasValue && task.Start.Value.Date >= statusDate.Date && task.Start.Value.Date <= statusDate.Date.AddDays(2))
                {
                    wilStart = true;
                }

                // The WBS code falls back to OutlineNumber and then to an empty string. Items are
                // emitted for every task, including excluded ones, so the item list stays aligned
                // with the input list.
                LookaheadTaskItem item = new LookaheadTaskItem
                {
                    Task = task,
                    Id = task.Id,
                    Uid = task.Uid,
                    Wbs = !string.IsNullOrWhiteSpace(task.Wbs) 
                        ? task.Wbs.Trim() 
                        : (!string.IsNullOrWhiteSpace(task.OutlineNumber) ? task.OutlineNumber.Trim() : string.Empty),
                    Name = task.Name ?? string.Empty,
                    OutlineLevel = task.OutlineLevel,
                    IsSummary = task.IsSummary,
                    DurationDays = durationMinutesArr[i],
                    Start = task.Start,
                    Finish = task.Finish,
                    EffectiveStart = effectiveStarts[i],
                    ActualRatio = actualRatios[i],
                    LookaheadRatio = lookaheadRatios[i],
                    IsInLookaheadScope = isInLookaheadScope[i],
                    IsDirectlyVisible = isDirectlyVisible[i],
                    IsVisible = isVisible[i],
                    StartsWithin3Days = wilStart, // true if start >= statusDate, and start <= statusDate+2 (inclusive boundaries only)
                    IsCapacityCapped = isCapCapped[i]
                };

                result.Items.Add(item);
            }

            // Step 6: Calculate and set the overall project-level ratios.
            // Prefer the project summary item (ID 0, WBS "0.0" or outline level 0); otherwise a single
            // active Level 1 task; otherwise a weighted average of the top-level items.
            if (result.Items.Count > 0)
            {
                // The first active, unflagged item with ID 0, WBS "0.0" or outline level 0 counts
                // as the project summary, and its ratios become the overall ratios.
                LookaheadTaskItem projectLevelTask = result.Items.FirstOrDefault(IsProjectSummaryItem);
                if (projectLevelTask == null)
                {
                    // If no project summary row exists, a schedule with exactly one active level-1
                    // item uses that item as the whole-project figure.
                    int level1TasksCount = result.Items.Count(IsActiveLevelOneItem);
                    if (level1TasksCount == 1)
                    {
                        projectLevelTask = result.Items.FirstOrDefault(IsSingleLevelOneItem);
                    }
                }

                if (projectLevelTask != null)
                {
                    // Found project-level task
                    result.OverallActualRatio = projectLevelTask.ActualRatio;
                    result.OverallLookaheadRatio = projectLevelTask.LookaheadRatio;
                }
                else
                {
                    // Fallback: compute from minimum outline level
                    List<LookaheadTaskItem> rootSummaryItems = result.Items.Where(IsNamedActiveItem).ToList();
                    // Otherwise the shallowest outline level among named, active, unflagged items
                    // is treated as the root level. With no such items the level defaults to 1,
                    // which leaves the overall ratios at their defaults.
                    int minLevel = rootSummaryItems.Count > 0 
                        ? rootSummaryItems.Min(OutlineLevelSelector) : 1;
                    List<LookaheadTaskItem> rootLevelItems = rootSummaryItems.Where(t => t.OutlineLevel == minLevel).ToList();
                    
                    if (rootLevelItems.Count == 1)
                    {
                        result.OverallActualRatio = rootLevelItems[0].ActualRatio;
                        result.OverallLookaheadRatio = rootLevelItems[0].LookaheadRatio;
                    }
                    else if (rootLevelItems.Count > 1)
                    {
                        double totalWeight = 0;
                        double weightedActualSum = 0;
                        double weightedLookaheadSum = 0;
                        bool hasIncomplete = false;

                        foreach (LookaheadTaskItem rootTask in rootLevelItems)
                        {
                            // Root items are weighted by the rolled-up working days held at their
                            // list index. The item's DurationDays is used only if the task cannot
                            // be located in the list.
                            int originalIndex = tasks.IndexOf(rootTask.Task);
                            double weight = originalIndex >= 0 
                                ? workDaysArr[originalIndex] 
                                : (rootTask.DurationDays > 0 ? rootTask.DurationDays : 0.0);
                            
                            totalWeight += weight;
                            weightedActualSum += weight * rootTask.ActualRatio;
                            weightedLookaheadSum += weight * rootTask.LookaheadRatio;

                            if (rootTask.LookaheadRatio < 0.9995 || rootTask.ActualRatio < 0.9995)
                            {
                                hasIncomplete = true;
                            }
                        }

                        if (totalWeight > 0)
                        {
                            result.OverallActualRatio = weightedActualSum / totalWeight;
                            // As with summaries, the overall lookahead never falls below the
                            // overall actual ratio and is held to 0.999 while any root item is
                            // unfinished. If every root weight is zero, the overall ratios stay
                            // unset.
                            double overallLA = Math.Max(result.OverallActualRatio, weightedLookaheadSum / totalWeight);
                            if (hasIncomplete && overallLA >= 0.9995) overallLA = 0.999;
                            result.OverallLookaheadRatio = overallLA;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies calculated Lookahead ratios directly to standard Microsoft Project fields in the live project.
        /// </summary>
        /// <param name="project">The active Microsoft Project instance.</param>
        /// <param name="result">The lookahead calculation results.</param>
        /// <param name="targetField">The target field to write to ("Text1"..."Text8"; defaults to "Text5").</param>
        /// <param name="setZeroForOutOfScope">If true, writes the actual ratio (or 0%) to the target field for incomplete tasks outside the lookahead scope.</param>
        /// <returns>Number of tasks successfully updated.</returns>
        public int ApplyLookaheadToProject(Project project, LookaheadCalculationResult result, 
            string targetField = "Text5", bool setZeroForOutOfScope = true, Action<int, int> progressCallback = null)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Build lookup dictionaries from calculation result
            Dictionary<int, LookaheadTaskItem> itemsById = new Dictionary<int, LookaheadTaskItem>();
            Dictionary<int, LookaheadTaskItem> itemsByUid = new Dictionary<int, LookaheadTaskItem>();
            // Items with ID 0, such as a project summary row, are never indexed by ID and can only
            // be matched through their UniqueID.
            foreach (LookaheadTaskItem item in result.Items)
            {
                if (item.Id > 0 && !itemsById.ContainsKey(item.Id))
                {
                    itemsById[item.Id] = item;
                }
                if (item.Uid > 0 && !itemsByUid.ContainsKey(item.Uid))
                {
                    itemsByUid[item.Uid] = item;
                }
            }

            // The application settings are saved before they are changed, and each one has its own
            // Changed flag. The finally block then restores only the settings that were actually
            // switched, even if reading or setting another one failed.
            Application app = null;
            bool originalScreenUpdating = true;
            PjCalculation originalCalculation = PjCalculation.pjAutomatic;
            bool originalDisplayAlerts = true;

            bool isScreenUpdatingChanged = false;
            bool isCalculationChanged = false;
            bool isDisplayAlertsChanged = false;

            try
            {
                app = project.Application;
                if (app != null)
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                        app.ScreenUpdating = false;
                        isScreenUpdatingChanged = true;
                    }
                    catch { }

                    try
                    {
                        originalCalculation = app.Calculation;
                        // Manual calculation and no screen updates stop Project from recalculating
                        // and redrawing after every Text field write. A single CalculateProject
                        // runs after restoration instead.
                        app.Calculation = PjCalculation.pjManual;
                        isCalculationChanged = true;
                    }
                    catch { }

                    try
                    {
                        originalDisplayAlerts = app.DisplayAlerts;
                        app.DisplayAlerts = false;
                        isDisplayAlertsChanged = true;
                    }
                    catch { }
                }
            }
            catch { }

            // updatedCount counts only actual writes. processedCount counts every enumerated task
            // and drives the progress reports.
            int updatedCount = 0;
            int processedCount = 0;
            Tasks tasksCol = null;

            try
            {
                tasksCol = project.Tasks;
                if (tasksCol != null)
                {
                    int totalCount = 0;
                    // If the task count cannot be read, progress is reported against a total of 0.
                    try { totalCount = tasksCol.Count; } catch { }

                    System.Collections.IEnumerator tasksEnumerator = null;
                    try
                    {
                        tasksEnumerator = tasksCol.GetEnumerator();
                        // Tasks are walked with an explicit enumerator so each task COM object,
                        // and the enumerator itself, can be released right after use.
                        while (tasksEnumerator != null && tasksEnumerator.MoveNext())
                        {
                            object taskObj = tasksEnumerator.Current;
                            processedCount++;

                            // Every 20 tasks the caller gets a progress update and the UI message
                            // queue is pumped so the form stays responsive. Errors from the
                            // callback are swallowed, so they never stop the update.
                            if (processedCount % 20 == 0)
                            {
                                try
                                {
                                    if (progressCallback != null) progressCallback(processedCount, totalCount);
                                    System.Windows.Forms.Application.DoEvents();
                                }
                                catch { }
                            }

                            // Blank rows in a Project task list enumerate as entries that are not
                            // Tasks. They are released and skipped.
                            Task task = taskObj as Task;
                            if (task == null)
                            {
                                ComReleaseHelper.ReleaseComObject(taskObj);
                                continue;
                            }

                            try
                            {
                                int taskId = task.ID;
                                int taskUid = task.UniqueID;

                                LookaheadTaskItem item = null;
                                // Matching by ID first and UniqueID second mirrors how the item
                                // dictionaries were built. A task with no matching item is left
                                // untouched.
                                if (!itemsById.TryGetValue(taskId, out item))
                                {
                                    itemsByUid.TryGetValue(taskUid, out item);
                                }

                                if (item != null)
                                {
                                    // Format ratio as percentage string (e.g. "85.50%")
                                    string formattedValue = null;
                                    // Ratios are written with the invariant culture so the decimal
                                    // separator is always a dot, for example 0.855 becomes
                                    // "85.50%".
                                    string percentString = (item.LookaheadRatio * 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";

                                    if (item.IsSummary)
                                    {
                                        formattedValue = percentString;
                                    }
                                    else
                                    {
                                        // Summaries always get their lookahead percentage.
                                        // Completed detail tasks get "N/A", and in-scope
                                        // incomplete tasks get their lookahead.
                                        if (item.ActualRatio >= 0.9995 || (item.Task != null && item.Task.PercentComplete >= 100))
                                        {
                                            formattedValue = "N/A";
                                        }
                                        else if (item.IsInLookaheadScope)
                                        {
                                            formattedValue = percentString;
                                        }
                                        else
                                        {
                                            // Incomplete tasks outside the scope get their current
                                            // ratio, or "0.00%" for progress of 0.1% or less, only
                                            // when setZeroForOutOfScope is set. Otherwise
                                            // formattedValue stays null and the field keeps its
                                            // old content.
                                            if (setZeroForOutOfScope)
                                            {
                                                if (item.ActualRatio > 0.001)
                                                {
                                                    formattedValue = (item.ActualRatio * 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
                                                }
                                                else
                                                {
                                                    formattedValue = "0.00%";
                                                }
                                            }
                                        }
                                    }

                                    // Write only if it's different from current value
                                    if (formattedValue != null)
                                    {
                                        // The existing value is read from the snapshot's copy of
                                        // the task, not from the live task. The comparison is
                                        // trimmed and case-insensitive, so "85.50%" and " 85.50% "
                                        // count as equal and cause no write.
                                        string currentValue = GetFieldValue(item.Task, targetField);
                                        bool isDifferent = currentValue == null || !string.Equals(currentValue.Trim(), formattedValue.Trim(), StringComparison.OrdinalIgnoreCase);
                                        
                                        if (isDifferent)
                                        {
                                            SetFieldValue(task, targetField, formattedValue);
                                            updatedCount++;
                                        }
                                    }
                                }
                            }
                            catch { }
                            finally
                            {
                                // Every live task is released in finally, whether it was written,
                                // skipped or threw, and any write error is swallowed so one bad
                                // task does not stop the loop.
                                ComReleaseHelper.ReleaseComObject(task);
                            }
                        }
                    }
                    finally
                    {
                        ComReleaseHelper.ReleaseComObject(tasksEnumerator);
                    }
                }
            }
            finally
            {
                // Settings are restored in reverse order of change, and a failed restore is
                // swallowed so the remaining ones still run.
                if (isDisplayAlertsChanged && app != null)
                {
                    try { app.DisplayAlerts = originalDisplayAlerts; } catch { }
                }
                if (isCalculationChanged && app != null)
                {
                    try { app.Calculation = originalCalculation; } catch { }
                }
                if (isScreenUpdatingChanged && app != null)
                {
                    try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                }

                try
                {
                    // Recalculation runs once here, after calculation mode has been restored, so
                    // rollups reflect all the Text field writes.
                    if (app != null) app.CalculateProject();
                }
                catch { }

                ComReleaseHelper.ReleaseComObject(tasksCol);
            }

            try
            {
                // A final report of processed-of-processed tells the caller the run reached 100%,
                // even when the total count could not be read earlier.
                if (progressCallback != null) progressCallback(processedCount, processedCount);
                System.Windows.Forms.Application.DoEvents();
            }
            catch { }

            return updatedCount;
        }

        /// <summary>
        /// Reads the value of a specified Text field ("Text1".."Text8") from a task snapshot.
        /// </summary>
        private static string GetFieldValue(TaskData task, string targetField)
        {
            // Lets ApplyLookaheadToProject skip writes whose value is unchanged. It reads from the
            // snapshot copy, not from the live Project task.
            if (task == null) return null;

            // Field names are matched after trimming and upper-casing, so " text3 " resolves to
            // Text3, and null means Text5.
            string rawFieldId = (targetField ?? "Text5").Trim().ToUpperInvariant();
            switch (rawFieldId)
            {
                case "TEXT1":
                    return task.Text1;
                case "TEXT2":
                    return task.Text2;
                case "TEXT3":
                    return task.Text3;
                case "TEXT4":
                    return task.Text4;
                case "TEXT5":
                    return task.Text5;
                case "TEXT6":
                    return task.Text6;
                case "TEXT7":
                    return task.Text7;
                case "TEXT8":
                    return task.Text8;
                // An unrecognised field name returns null. The caller then treats every value as
                // different, and SetFieldValue writes it to Text5.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes a formatted string value to a specified Text field in Project.
        /// </summary>
        private static void SetFieldValue(Task t, string targetField, string value)
        {
            if (t == null) return;

            // Uses the same name normalisation as GetFieldValue so a read and its write address
            // the same field.
            string rawFieldId = (targetField ?? "Text5").Trim().ToUpperInvariant();
            try
            {
                switch (rawFieldId)
                {
                    case "TEXT1":
                        t.Text1 = value;
                        break;
                    case "TEXT2":
                        t.Text2 = value;
                        break;
                    case "TEXT3":
                        t.Text3 = value;
                        break;
                    case "TEXT4":
                        t.Text4 = value;
                        break;
                    case "TEXT5":
                        t.Text5 = value;
                        break;
                    case "TEXT6":
                        t.Text6 = value;
                        break;
                    case "TEXT7":
                        t.Text7 = value;
                        break;
                    case "TEXT8":
                        t.Text8 = value;
                        break;
                    // Unknown names fall back to Text5, and a failed COM write is swallowed, so
                    // the caller still counts that task as updated.
                    default:
                        t.Text5 = value; // Defaults to Task.Text5
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Exports the print table (one page wide) with title, status/lookahead dates, footer, and 10 columns:
        /// SR, WBS, TASK Name, Duration, Start, Finish, Current Ratio, +7 Day Ratio, Ratio Delta, Fix Need.
        /// </summary>
        public void ExportToExcel(LookaheadCalculationResult result, ProjectSnapshot snapshot, string filePath)
        {
            // The snapshot is needed only for the project name; result.ProjectName is used first
            // when it is present.
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path is required for export.", "filePath");
            }

            string projectName = !string.IsNullOrWhiteSpace(result.ProjectName) 
                ? result.ProjectName 
                : (snapshot != null ? ResolveProjectName(snapshot) : "Master Schedule");

            // The workbook is built in memory and written once by SaveAs at the end. Disposing it
            // in using frees it even if styling or saving throws.
            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.Worksheets.Add("Schedule Lookahead");

                // Apply base font settings for entire worksheet
                ws.Style.Font.FontName = "Arial Narrow";
                ws.Style.Font.FontSize = 9.5;
                ws.Style.Font.FontColor = XLColor.FromHtml("#000000");

                // Row 1: Main Header (Office Banner)
                IXLRange bannerRange = ws.Range("A1:J1");
                IXLCell bannerCell = ws.Cell("A1");
                bannerCell.Value = "LOOKAHEAD SCHEDULE - " + projectName.ToUpperInvariant();
                bannerRange.Merge();
                bannerCell.Style.Font.Bold = true;
                bannerCell.Style.Font.FontSize = 16;
                bannerCell.Style.Font.FontName = "Arial Black";
                bannerCell.Style.Font.FontColor = XLColor.Black;
                bannerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                bannerCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Row(1).Height = 55;

                // Row 2: Date Bar
                ws.Row(2).Height = 20;
                IXLCell dateRangeCell = ws.Cell("A2");
                // The format string renders the status date as two-digit day, abbreviated month
                // and four-digit year, in the current culture.
                dateRangeCell.Value = string.Format("Dates: {0:dd-MMM-yyyy}", result.StatusDate);
                dateRangeCell.Style.Font.Bold = true;
                dateRangeCell.Style.Font.FontSize = 11;
                dateRangeCell.Style.Font.FontColor = XLColor.FromHtml("#666666");
                dateRangeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                dateRangeCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                IXLRange statusLabelRange = ws.Range("A3:D3");
                statusLabelRange.Merge();
                IXLCell statusLabelCell = ws.Cell("A3");
                statusLabelCell.Value = "STATUS DATE:";
                statusLabelCell.Style.Font.Bold = true;
                statusLabelCell.Style.Font.FontSize = 9;
                statusLabelCell.Style.Font.FontColor = XLColor.FromHtml("#666666");
                statusLabelCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                statusLabelCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                IXLCell statusCell = ws.Cell("E3");
                // Writing a DateTime with a number format keeps the value a real date. That lets
                // the conditional format on the start column compare against this cell as $E$3.
                statusCell.Value = result.StatusDate.Date;
                statusCell.Style.DateFormat.Format = "dd-MMM-yyyy";
                statusCell.Style.Font.Bold = true;
                statusCell.Style.Font.FontSize = 9;
                statusCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                statusCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                IXLCell lookaheadLabelCell = ws.Cell("F3");
                lookaheadLabelCell.Value = "LOOKAHEAD FINISH DATE:";
                lookaheadLabelCell.Style.Font.Bold = true;
                lookaheadLabelCell.Style.Font.FontSize = 9;
                lookaheadLabelCell.Style.Font.FontColor = XLColor.FromHtml("#666666");
                lookaheadLabelCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                lookaheadLabelCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                IXLCell lookaheadCell = ws.Cell("G3");
                lookaheadCell.Value = result.LookaheadFinishDate.Date;
                lookaheadCell.Style.DateFormat.Format = "dd-MMM-yyyy";
                lookaheadCell.Style.Font.Bold = true;
                lookaheadCell.Style.Font.FontSize = 9;
                lookaheadCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                lookaheadCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                IXLRange spacerRange = ws.Range("H3:J3");
                spacerRange.Merge();
                IXLCell spacerCell = ws.Cell("H3");
                spacerCell.Value = "LOOKAHEAD SCHEDULE";
                spacerCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#404040");
                spacerCell.Style.Font.FontColor = XLColor.White;
                spacerCell.Style.Font.Bold = true;
                spacerCell.Style.Font.FontSize = 9;
                spacerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                spacerCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                // Row 3: Compact height
                ws.Row(3).Height = 7;

                // Row 4: Headers, one over each data column below (C stays hidden)
                string[] headers = new string[]
                {
                    "TASK Name", "DUR", "", "START", "FINISH", 
                    "Baseline Ratio%", "Look Ahead Ratio%", "Ratio Delta%", "FIX NEEDED", ""
                };

                XLColor darkGray = XLColor.FromHtml("#808080");
                XLColor whiteText = XLColor.FromHtml("#000000");

                // The header row styles each of the ten columns separately, with wrapped text in a
                // taller row so two-word labels fit.
                ws.Row(4).Height = 30;
                for (int h = 0; h < headers.Length; h++)
                {
                    IXLCell hCell = ws.Cell(4, h + 1);
                    hCell.Value = headers[h];
                    hCell.Style.Font.Bold = true;
                    hCell.Style.Font.FontColor = whiteText;
                    hCell.Style.Fill.BackgroundColor = darkGray;
                    hCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    hCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    hCell.Style.Alignment.WrapText = true;
                    hCell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                    hCell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#000000");
                    hCell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                    hCell.Style.Border.BottomBorderColor = XLColor.FromHtml("#404040");
                }

                // Outline summary rows above their details
                ws.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;

                // Hide column 3 by default in the export
                ws.Column(3).Hide();

                // Write data rows starting at row 5
                int row = 5;

                // The first item is always exported, and every other item only if Step 2 marked it
                // visible. That keeps the opening project or summary row even when none of its
                // tasks are in scope.
                List<LookaheadTaskItem> visibleItems = result.Items != null
                    ? result.Items.Where(IsExportedItem).ToList()
                    : new List<LookaheadTaskItem>();

                // With nothing to export, a single italic note fills row 5 so the bordered table
                // and print area still have one data row.
                if (visibleItems.Count == 0)
                {
                    ws.Row(5).Height = 20;
                    ws.Row(5).OutlineLevel = 0;
                    IXLCell noDataCell = ws.Cell(5, 1);
                    noDataCell.Value = "No active eligible project tasks found.";
                    noDataCell.Style.Font.Italic = true;
                    noDataCell.Style.Font.FontColor = XLColor.FromHtml("#D1D5DB");
                    row = 6;
                }
                else
                {
                    for (int i = 0; i < visibleItems.Count; i++)
                    {
                        LookaheadTaskItem item = visibleItems[i];

                        // Column A: Task name, indented by outline level
                        IXLCell colA = ws.Cell(row, 1);
                        colA.Value = item.Name ?? string.Empty;
                        // Names are indented one step per level below 1, so a level-3 task gets an
                        // indent of 2.
                        if (item.OutlineLevel > 1)
                        {
                            colA.Style.Alignment.Indent = item.OutlineLevel - 1;
                        }

                        // Column B: Duration text (e.g. "1d", "2d", "3d") from Text1, or computed days
                        string durText = item.Task != null && !string.IsNullOrWhiteSpace(item.Task.Text1)
                            ? item.Task.Text1.Trim()
                            : string.Format("{0:0.#}d", item.DurationDays);
                        // Text1 overrides the computed duration text when present. Otherwise days
                        // are shown with at most one decimal, for example 2.5 as "2.5d" and 3 as
                        // "3d".
                        ws.Cell(row, 2).Value = durText;

                        // Column D: Start
                        if (item.Start.HasValue)
                        {
                            ws.Cell(row, 4).Value = item.Start.Value.Date;
                        }

                        // Column E: Finish
                        if (item.Finish.HasValue)
                        {
                            ws.Cell(row, 5).Value = item.Finish.Value.Date;
                        }

                        // Column F: Current Ratio
                        ws.Cell(row, 6).Value = item.ActualRatio;

                        // Column G: +7 Day Ratio
                        ws.Cell(row, 7).Value = item.LookaheadRatio;

                        // Column H: Ratio Delta (look-ahead minus current)
                        ws.Cell(row, 8).FormulaA1 = string.Format("=IF($E{0}=0,\"-\",$G{1}-$F{2})", row, row, row, row);

                        // Bold summary rows and add gray background
                        if (item.IsSummary)
                        {
                            ws.Row(row).Style.Font.Bold = true;
                            ws.Range(row, 1, row, 10).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
                        }

                        // Outline grouping starts one level below the top. Level-1 rows and the
                        // first data row are never grouped, and Excel's limit of 7 grouping levels
                        // is enforced.
                        int outlineLevel = item.OutlineLevel <= 1 || row == 5 ? 0 : Math.Min(7, Math.Max(0, item.OutlineLevel - 1));
                        ws.Row(row).OutlineLevel = outlineLevel;
                        ws.Row(row).Height = 14.4;
                        row++;
                    }
                }

                // Apply borders to the data table
                int lastDataRow = row - 1;
                // Borders, alignment, formats, the filter and conditional highlights are applied
                // only when at least one data row was written.
                if (lastDataRow >= 5)
                {
                    IXLRange dataRange = ws.Range(5, 1, lastDataRow, 10);
                    dataRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                    dataRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                    dataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#000000");
                    dataRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#EFEFEF");
                    dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                    // Column B: Center Align
                    ws.Range(5, 2, lastDataRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // D, E: Date Format and Center Align
                    ws.Range(5, 4, lastDataRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Range(5, 4, lastDataRow, 5).Style.DateFormat.Format = "dd-MMM-yyyy";

                    // F, G, H: Number Format and Center Align
                    ws.Range(5, 6, lastDataRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Range(5, 6, lastDataRow, 8).Style.NumberFormat.Format = "0.00%";

                    // I: Center Align
                    ws.Range(5, 9, lastDataRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // The autofilter covers the header row and all data rows across the ten
                    // columns.
                    ws.Range(4, 1, lastDataRow, 10).SetAutoFilter();

                    // Positive values in column 8 get one highlight style and negative values
                    // another, so readers can tell the sign at a glance.
                    ws.Range(5, 8, lastDataRow, 8).AddConditionalFormat().WhenGreaterThan(0)
                        .Fill.SetBackgroundColor(XLColor.FromHtml("#FFE6E6"))
                        .Font.SetFontColor(XLColor.FromHtml("#990000"))
                        .Font.SetBold(true);
                    ws.Range(5, 8, lastDataRow, 8).AddConditionalFormat().WhenLessThan(0)
                        .Fill.SetBackgroundColor(XLColor.FromHtml("#E2F0D9"))
                        .Font.SetFontColor(XLColor.FromHtml("#386641"))
                        .Font.SetBold(true);

                    // Start dates from the status date in E3 up to two days after it are
                    // highlighted, the same three-day window as StartsWithin3Days.
                    ws.Range(5, 4, lastDataRow, 4).AddConditionalFormat().WhenBetween("=$E$3", "=$E$3+2")
                        .Fill.SetBackgroundColor(XLColor.FromHtml("#FFF2CC"))
                        .Font.SetFontColor(XLColor.FromHtml("#F58220"))
                        .Font.SetBold(true);
                }

                // Column Widths
                ws.Column(1).Width = 52.0;  // TASK Name
                ws.Column(2).Width = 11.0;   // Duration
                ws.Column(3).Width = 0.0;    // hidden
                ws.Column(4).Width = 12.0;   // Start
                ws.Column(5).Width = 12.0;   // Finish
                ws.Column(6).Width = 13.0;   // Current Ratio
                ws.Column(7).Width = 14.0;   // +7 Ratio
                ws.Column(8).Width = 12.0;   // Delta
                ws.Column(9).Width = 13.0;   // Fix Need
                ws.Column(10).Width = 16.0;

                // Print settings: Portrait, A4, 1 page wide (Fit to 1 page wide)
                ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
                // A page height of 0 lets the table run over as many pages as needed while it is
                // scaled to one page wide.
                ws.PageSetup.FitToPages(1, 0); // 1 page wide, unlimited height
                ws.PageSetup.CenterHorizontally = true;

                // Repeat rows: 1 to 4
                ws.PageSetup.SetRowsToRepeatAtTop(1, 4);

                // Thin margins
                ws.PageSetup.Margins.Top = 0.45;
                ws.PageSetup.Margins.Left = 0.35;
                ws.PageSetup.Margins.Right = 0.35;
                ws.PageSetup.Margins.Bottom = 0.5;
                ws.PageSetup.Margins.Header = 0.2;
                ws.PageSetup.Margins.Footer = 0.25;

                // Set Print Area to A1:J{lastRow}
                ws.PageSetup.PrintAreas.Clear();
                // The print area runs from A1 to the last data row, so it always includes the four
                // repeating header rows.
                ws.PageSetup.PrintAreas.Add(1, 1, lastDataRow, 10);

                // Setup Footer with Calculation Date details
                ws.PageSetup.Footer.Left.Clear(XLHFOccurrence.AllPages);
                ws.PageSetup.Footer.Center.Clear(XLHFOccurrence.AllPages);
                ws.PageSetup.Footer.Right.Clear(XLHFOccurrence.AllPages);
                // &D is an Excel header and footer code that prints the date on which the sheet is
                // printed.
                ws.PageSetup.Footer.Right.AddText("Calculation Date: &D");

                // Save file
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Resolves the project name from the snapshot.
        /// </summary>
        private static string ResolveProjectName(ProjectSnapshot snapshot)
        {
            // The name is chosen in this order: the snapshot name, then the task with ID 1, then
            // the task with ID 0, then a fixed default. Blank names are skipped at each step.
            if (snapshot == null) return "Master Schedule";
            if (!string.IsNullOrWhiteSpace(snapshot.Name)) return snapshot.Name;
            if (snapshot.Tasks != null && snapshot.Tasks.Count > 0)
            {
                TaskData idOne = snapshot.Tasks.FirstOrDefault(IsFirstTask);
                if (idOne != null && !string.IsNullOrWhiteSpace(idOne.Name)) return idOne.Name;

                TaskData idZero = snapshot.Tasks.FirstOrDefault(IsProjectSummaryTask);
                if (idZero != null && !string.IsNullOrWhiteSpace(idZero.Name)) return idZero.Name;
            }
            return "Master Schedule";
        }

        /// <summary>
        /// Builds the export filename: yyyy-MM-dd-ABBR-LA-ANALYSIS.xlsx.
        /// </summary>
        public static string BuildDefaultExportFileName(string projectName, DateTime? statusDate = null)
        {
            // When no status date is given, the file carries today's date as a yyyy-MM-dd stamp,
            // so names sort chronologically.
            DateTime date = statusDate ?? DateTime.Today;
            string dateStamp = date.ToString("yyyy-MM-dd");

            // The abbreviation comes from ResolveProjectAbbreviation, so the file name always ends
            // in "-LA-ANALYSIS.xlsx".
            string abbreviation = ResolveProjectAbbreviation(projectName);
            return dateStamp + "-" + abbreviation + "-LA-ANALYSIS.xlsx";
        }

        /// <summary>
        /// Derives an uppercase project abbreviation from the project name.
        /// Strips a ".mpp" extension, recognises numbered prefixes, and otherwise picks
        /// the first meaningful part separated by dashes, underscores or spaces.
        /// </summary>
        public static string ResolveProjectAbbreviation(string projectName)
        {
            // A null or blank name yields "PROJECT", so the file name never has an empty part.
            if (string.IsNullOrWhiteSpace(projectName))
                return "PROJECT";

            string abbrev = projectName.Trim();

            // Only a trailing ".mpp" is stripped. Any other extension stays in the text and takes
            // part in the splitting below.
            if (abbrev.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase))
            {
                abbrev = System.IO.Path.GetFileNameWithoutExtension(abbrev);
            }

            // A "Pl" prefix followed by digits and a dash wins over everything else. For example,
            // "Pl 12 - Tower" yields "PROJECT 12".
            Match plForMatch = Regex.Match(
                abbrev,
                @"(?:Project\s+)?Pl[\s\-_]*(\d+)[\s\-_]*-",
                RegexOptions.IgnoreCase);
            if (plForMatch.Success)
            {
                return ("Project " + plForMatch.Groups[1].Value).ToUpperInvariant();
            }

            // When dashes or underscores split the name, the first part of 2 to 8 characters that
            // is not all digits and is not one of the excluded words is used. For example,
            // "Alpha-Tower-Rev" yields "ALPHA".
            string[] dashParts = abbrev.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (dashParts.Length > 1)
            {
                foreach (string part in dashParts)
                {
                    string trimmedPart = part.Trim();
                    // Length, digits and excluded words are checked on the trimmed part, so a
                    // spaced part such as " Tower " qualifies as "TOWER".
                    if (trimmedPart.Length >= 2 && trimmedPart.Length <= 8 &&
                        !Regex.IsMatch(trimmedPart, @"^\d+$") &&
                        !trimmedPart.Equals("Task", StringComparison.OrdinalIgnoreCase) &&
                        !trimmedPart.Equals("Project", StringComparison.OrdinalIgnoreCase) &&
                        !trimmedPart.Equals("PELBENEX", StringComparison.OrdinalIgnoreCase) &&
                        !trimmedPart.Equals("EVTAREL", StringComparison.OrdinalIgnoreCase))
                    {
                        return trimmedPart.ToUpperInvariant();
                    }
                }
            }

            // When the dash rule finds nothing, the whole trimmed name is split on spaces and tabs
            // instead.
            string[] spaceParts = abbrev.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // A single word is used as is, even if it is one of the filtered words.
            if (spaceParts.Length == 1)
                return spaceParts[0].ToUpperInvariant();

            // Otherwise the first word not in the filter list wins, for example "Final Harbor
            // Works" gives "HARBOR". If every word is filtered, the first word is used.
            List<string> meaningful = spaceParts.Where(IsMeaningfulNamePart).ToList();
            if (meaningful.Count > 0)
                return meaningful[0].ToUpperInvariant();

            return spaceParts[0].ToUpperInvariant();
        }

        public static double ResolveTaskDurationDays(TaskData task, CalendarData calendar = null)
        {
            // Days are worked out from, in order, DurationMinutes, Number1 and the date span. A
            // task with none of them, or a null task, gives 0.
            if (task == null)
            {
                return 0.0;
            }

            // Determine dynamic minutes per working day from calendar (defaults to 480)
            double minsPerDay = calendar != null && calendar.MinutesPerDay > 0 
                ? calendar.MinutesPerDay 
                : MinutesPerWorkingDay;

            // Standard duration in minutes
            if (task.DurationMinutes > 0)
            {
                // Minutes are divided by the calendar's day length, so 2400 minutes on a
                // 480-minute day gives 5 days.
                return task.DurationMinutes / minsPerDay;
            }

            // Fallback duration in Number1 (also in minutes)
            if (task.Number1 > 0)
            {
                // Number1 is read as minutes as well, and used only when DurationMinutes is not
                // positive.
                return task.Number1 / minsPerDay;
            }

            // Calculate duration in days from Start/Finish date spans if direct duration is 0
            if (task.Start.HasValue && task.Finish.HasValue)
            {
                // The date span counts calendar days and includes both ends, so a start and finish
                // three days apart give 4 days. Any span gives at least 1 day.
                double spanDays = (task.Finish.Value.Date - task.Start.Value.Date).TotalDays + 1.0;
                return Math.Max(1.0, spanDays);
            }

            return 0.0;
        }

        /// <summary>
        /// The same as passing a null calendar, which always uses the 480-minute day.
        /// </summary>
        public static double ResolveTaskDurationDays(TaskData task)
        {
            return ResolveTaskDurationDays(task, null);
        }

        /// <summary>
        /// All actual ratios in this class come from SCurveCalculator, so the lookahead agrees with
        /// the S-curve figures for the same task.
        /// </summary>
        public static double ResolveTaskActualRatio(TaskData task)
        {
            return SCurveCalculator.GetTaskPlannedDurationMinutes(task);
        }

        /// <summary>
        /// Checks if ALL predecessors of the task are 100% complete and their Finish is not in the future (<= statusDate).
        /// </summary>
        public static bool AreAllPredecessorsComplete(TaskData task, 
            Dictionary<int, TaskData> tasksById, 
            Dictionary<int, TaskData> tasksByUid, 
            DateTime statusDate)
        {
            // A task without a predecessor text returns false, so ResolveEffectiveStart never
            // pulls its start forward.
            if (task == null || string.IsNullOrWhiteSpace(task.Predecessors))
            {
                return false;
            }

            // Predecessor entries can be separated by commas or semicolons. Empty entries are
            // dropped.
            string[] predParts = task.Predecessors.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (predParts.Length == 0)
            {
                return false;
            }

            int validPredsCount = 0;
            foreach (string part in predParts)
            {
                string cleanPart = part.Trim();
                // Only the leading number of each entry is used. For example, "12FS+2d" refers to
                // task 12, and the link type and lag are ignored.
                Match match = Regex.Match(cleanPart, @"^(\d+)");
                int predId;
                if (match.Success && int.TryParse(match.Groups[1].Value, out predId))
                {
                    TaskData predTask = null;
                    // The number is looked up as an ID first and as a UniqueID second. Entries
                    // that match no task are skipped and do not count.
                    if (!tasksById.TryGetValue(predId, out predTask))
                    {
                        tasksByUid.TryGetValue(predId, out predTask);
                    }

                    if (predTask != null)
                    {
                        validPredsCount++;
                        double pctComplete = SCurveCalculator.GetTaskPlannedDurationMinutes(predTask);
                        // A predecessor short of 99.99% progress, or finishing after the status
                        // date, makes the whole result false straight away.
                        if (pctComplete < 0.9999)
                        {
                            return false;
                        }

                        // Only the date part of the finish is compared, so a predecessor finishing
                        // later on the status date still counts as done.
                        if (predTask.Finish.HasValue && predTask.Finish.Value.Date > statusDate.Date)
                        {
                            return false;
                        }
                    }
                }
            }

            // Returns true only if at least one predecessor resolved to a known task and every
            // resolved one passed both checks.
            return validPredsCount > 0;
        }

        /// <summary>
        /// Resolves the effective start date of a task for lookahead calculations.
        /// Rules:
        /// 1. If task start is <= statusDate or <= lookaheadFinishDate → use start date.
        /// 2. If all predecessors are 100% complete and their finish date <= statusDate → effective start = statusDate.
        /// 3. Otherwise → use start date as-is.
        /// </summary>
        public static DateTime? ResolveEffectiveStart(TaskData task, 
            Dictionary<int, TaskData> tasksById, 
            Dictionary<int, TaskData> tasksByUid, 
            DateTime statusDate,
            DateTime lookaheadFinishDate)
        {
            // Tasks with no start date return null, and callers then fall back to the task start
            // or the status date.
            if (task == null || !task.Start.HasValue)
            {
                return null;
            }

            DateTime taskStart = task.Start.Value.Date;

            // The task's own start date is returned whenever it falls on or before the horizon
            // date. This covers every start on or before the status date, since the horizon
            // follows it.
            if (taskStart <= statusDate.Date || taskStart <= lookaheadFinishDate.Date)
            {
                return taskStart;
            }

            // Start is in the future. Check if all predecessors are 100% complete.
            if (AreAllPredecessorsComplete(task, tasksById, tasksByUid, statusDate))
            {
                // A start beyond the horizon is moved to the status date only when every
                // predecessor is finished, which puts the task into the lookahead window.
                return statusDate.Date;
            }

            // Standard schedule task - use original future start date
            return taskStart;
        }

        /// <summary>
        /// Calculates the lookahead ratio for an incomplete task by adding to the actual progress
        /// the share of the task duration that the available working capacity (scaled by the
        /// efficiency rate) can complete up to the task finish or the lookahead horizon.
        /// </summary>
        public static double CalculateDynamicLookaheadRatio(TaskData task, 
            double actualRatio, 
            DateTime statusDate, 
            DateTime lookaheadFinishDate,
            CalendarData taskCal,
            DateTime effectiveStart,
            double efficiencyRate,
            out bool isCapacityCapped)
        {
            // The flag is reset first so every early return reports the task as not capped.
            isCapacityCapped = false;

            // Tasks already at the completion threshold, or marked 100% complete, return exactly
            // 1.0 without any capacity work.
            if (actualRatio >= 0.9995 || (task != null && task.PercentComplete >= 100))
            {
                return 1.0;
            }

            // Apply capacity efficiency multiplier (min 10%, max 100%)
            double efficiency = Math.Max(0.1, Math.Min(1.0, efficiencyRate));

            // Resolve task start, finish, and duration minutes
            DateTime start = task.Start.GetValueOrDefault(statusDate);
            // A task with no finish date is treated as finishing on the horizon date, which sends
            // it into the branch for tasks that finish within the horizon.
            DateTime finish = task.Finish.GetValueOrDefault(lookaheadFinishDate);
            double taskDurationMinutes = task.DurationMinutes;

            // Duration minutes come from DurationMinutes first. If that is missing, they are
            // measured as calendar working minutes between start and finish.
            if (taskDurationMinutes <= 0 && taskCal != null)
            {
                taskDurationMinutes = SCurveCalculator.GetWorkingMinutes(start, finish, taskCal);
            }

            // As a last resort the duration is converted from days, and a task with no usable
            // duration is assumed to last one working day.
            if (taskDurationMinutes <= 0)
            {
                double workdays = ResolveTaskDurationDays(task, taskCal);
                double mpd = taskCal != null ? taskCal.MinutesPerDay : MinutesPerWorkingDay;
                taskDurationMinutes = workdays > 0 ? workdays * mpd : mpd;
            }

            DateTime effStart = effectiveStart.Date;

            // 1. Task hasn't reached its effective start yet → return actual progress
            if (effStart > lookaheadFinishDate.Date)
            {
                // The forecast gains nothing when the effective start lies beyond the horizon
                // date.
                return actualRatio;
            }

            // 2. Window Start: max(statusDate, effectiveStart)
            DateTime anchorToday = statusDate.Date.AddHours(17);
            DateTime horizonEnd = lookaheadFinishDate.Date.AddHours(17);
            // A task already underway is counted from 17:00 on the status date. A task that starts
            // later is counted from 08:00 on its effective start date.
            DateTime windowStart = effStart > statusDate.Date ? effStart.Date.AddHours(8) : anchorToday;

            // No forecast gain when the window would begin after the horizon closes.
            if (windowStart > horizonEnd)
            {
                return actualRatio;
            }

            // 3. Task finishes on or before the lookahead finish date
            if (lookaheadFinishDate.Date >= finish.Date)
            {
                // The work left is the unfinished share of the duration. For example, 0.6 × 4800
                // minutes leaves 2880 minutes.
                double remainingMinutes = (1.0 - actualRatio) * taskDurationMinutes;

                // A task still due after the status date is measured from the window start up to
                // 17:00 on its own finish date, not up to the horizon.
                if (finish.Date > statusDate.Date)
                {
                    // Capacity from the window start up to the task finish evening
                    DateTime finishEvening = finish.Date.AddHours(17);
                    double windowCapacity = 0.0;
                    if (taskCal != null)
                    {
                        // With a calendar, capacity is the calendar's working minutes in that
                        // window. Without one, capacity starts at 0 and the even-spread fallback
                        // below supplies it.
                        windowCapacity = SCurveCalculator.GetWorkingMinutes(windowStart, finishEvening, taskCal);
                    }

                    // The fallback assumes the task uses a fixed share of each day. For example,
                    // 2400 minutes over a 10-day span at 480 minutes per day uses 0.5 of each day,
                    // so a 4-day window gives 4 × 0.5 × 480 = 960 minutes. The share is held
                    // between 1% and 100%.
                    if (windowCapacity <= 0.0 && windowStart <= finishEvening)
                    {
                        // Fallback: spread the task duration evenly over its span in days
                        double spanDays = (finish.Date - start.Date).TotalDays + 1.0;
                        double safeSpanDays = Math.Max(1.0, spanDays);
                        double mpd = taskCal != null ? taskCal.MinutesPerDay : MinutesPerWorkingDay;
                        double dailyCapacityComputed = Math.Min(1.0, Math.Max(0.01, taskDurationMinutes / (safeSpanDays * mpd)));
                        double spanWorkdays = (finishEvening.Date - windowStart.Date).TotalDays + 1.0;
                        windowCapacity = Math.Max(1.0, spanWorkdays) * dailyCapacityComputed * mpd;
                    }

                    // The full-completion test uses capacity before efficiency scaling. If the
                    // window holds the remaining work, the task forecasts 1.0.
                    if (windowCapacity >= remainingMinutes)
                    {
                        isCapacityCapped = false;
                        return 1.0;
                    }

                    // Otherwise the efficiency-scaled capacity is added to the actual ratio. For
                    // example, 1920 minutes at 0.8 is 1536 minutes of a 4800-minute task, so an
                    // actual of 0.40 forecasts 0.72. That forecast is marked as capped because it
                    // stays below complete.
                    double completedMinutes = windowCapacity * efficiency;
                    double deltaRatio = taskDurationMinutes > 0 ? (completedMinutes / taskDurationMinutes) : 0.0;
                    double finalRatio = Math.Min(1.0, Math.Max(actualRatio, actualRatio + deltaRatio));
                    isCapacityCapped = finalRatio < 0.9995; // Warn if forecast is incomplete

                    if (finalRatio >= 0.9995)
                    {
                        return 1.0;
                    }

                    return finalRatio;
                }

                // Task finish is on or before the status date: capacity from today up to the horizon
                DateTime evaluationEnd = horizonEnd;
                double evalCapacity = 0.0;
                if (taskCal != null)
                {
                    // A task due on or before the status date is measured from 17:00 on the status
                    // date to the horizon, with no early full-completion test.
                    evalCapacity = SCurveCalculator.GetWorkingMinutes(anchorToday, evaluationEnd, taskCal);
                }

                // The same even-spread fallback applies, but it counts the days from the status
                // date to the horizon date.
                if (evalCapacity <= 0.0 && anchorToday <= evaluationEnd)
                {
                    // Fallback: spread the task duration evenly over its span in days
                    double spanDays = (finish.Date - start.Date).TotalDays + 1.0;
                    double safeSpanDays = Math.Max(1.0, spanDays);
                    double mpd = taskCal != null ? taskCal.MinutesPerDay : MinutesPerWorkingDay;
                    double dailyCapacityComputed = Math.Min(1.0, Math.Max(0.01, taskDurationMinutes / (safeSpanDays * mpd)));
                    double spanWorkdays = (evaluationEnd.Date - anchorToday.Date).TotalDays + 1.0;
                    evalCapacity = Math.Max(1.0, spanWorkdays) * dailyCapacityComputed * mpd;
                }

                // The overdue forecast is the actual ratio plus the scaled capacity share, kept
                // between the actual ratio and 1.0. It is flagged as capped whenever it stays
                // below completion.
                double completedOverdueMinutes = evalCapacity * efficiency;
                double deltaOverdueRatio = taskDurationMinutes > 0 ? (completedOverdueMinutes / taskDurationMinutes) : 0.0;
                double overdueRatio = Math.Min(1.0, Math.Max(actualRatio, actualRatio + deltaOverdueRatio));
                isCapacityCapped = overdueRatio < 0.9995;

                if (overdueRatio >= 0.9995)
                {
                    return 1.0;
                }

                return overdueRatio;
            }

            // 4. Task finishes after the horizon: capacity from the window start up to the horizon end
            double horizonCapacity = 0.0;
            // A task that finishes after the horizon can only use the working time from its window
            // start to 17:00 on the horizon date.
            if (taskCal != null)
            {
                horizonCapacity = SCurveCalculator.GetWorkingMinutes(windowStart, horizonEnd, taskCal);
            }

            // The same even-spread fallback is used when the calendar gives no capacity, with the
            // days counted from the window start to the horizon date.
            if (horizonCapacity <= 0.0 && windowStart <= horizonEnd)
            {
                // Fallback: spread the task duration evenly over its span in days
                double spanDays = (finish.Date - start.Date).TotalDays + 1.0;
                double safeSpanDays = Math.Max(1.0, spanDays);
                double mpd = taskCal != null ? taskCal.MinutesPerDay : MinutesPerWorkingDay;
                double dailyCapacityComputed = Math.Min(1.0, Math.Max(0.01, taskDurationMinutes / (safeSpanDays * mpd)));
                double spanWorkdays = (horizonEnd.Date - windowStart.Date).TotalDays + 1.0;
                horizonCapacity = Math.Max(1.0, spanWorkdays) * dailyCapacityComputed * mpd;
            }

            // The scaled capacity is turned into a share of the full duration. For example, 960
            // minutes at efficiency 1.0 adds 0.2 to a 4800-minute task.
            double completedMinutesInWindow = horizonCapacity * efficiency;
            double deltaRatioInWindow = taskDurationMinutes > 0 ? (completedMinutesInWindow / taskDurationMinutes) : 0.0;

            // Clamp forecast ratio within [actual, 1.0]
            double forecast = Math.Min(1.0, Math.Max(actualRatio, actualRatio + deltaRatioInWindow));

            // Check for capacity cap (if Number3 capacity flag is present)
            double capMaxRatio = 0.0;
            // Here the capped flag depends on a positive Number3. The flag is set only when actual
            // progress is below that value and the forecast is still incomplete.
            if (task != null && task.Number3 > 0)
            {
                capMaxRatio = task.Number3;
            }

            isCapacityCapped = capMaxRatio > 0 && actualRatio < capMaxRatio && forecast < 0.9995;
            
            if (forecast >= 0.9995)
            {
                return 1.0;
            }

            return forecast;
        }

        /// <summary>
        /// Backward compatible wrapper for dynamic lookahead calculation (100% efficiency).
        /// </summary>
        public static double CalculateDynamicLookaheadRatio(TaskData task, 
            double actualRatio, 
            DateTime statusDate, 
            DateTime lookaheadFinishDate,
            CalendarData taskCal,
            DateTime effectiveStart,
            out bool isCapacityCapped)
        {
            // Same calculation with efficiency fixed at 1.0, so the capacity is not scaled down.
            return CalculateDynamicLookaheadRatio(task, actualRatio, statusDate, lookaheadFinishDate, taskCal, effectiveStart, 1.0, out isCapacityCapped);
        }

        /// <summary>
        /// Used by Step 6 to recognise the whole-project row. It requires an active, unflagged item
        /// with ID 0, WBS "0.0" or outline level 0.
        /// </summary>
        private static bool IsProjectSummaryItem(LookaheadTaskItem c)
        {
            if (c.Id == 0 || c.Wbs == "0.0" || c.OutlineLevel == 0)
            {
                if (c.Task.IsActive)
                    return !c.Task.Flag1;
            }
            return false;
        }

        /// <summary>
        /// Used to count active, unflagged level-1 items. Step 6 uses one only when exactly one
        /// exists.
        /// </summary>
        private static bool IsActiveLevelOneItem(LookaheadTaskItem c)
        {
            return c.OutlineLevel == 1 && c.Task.IsActive && !c.Task.Flag1;
        }

        /// <summary>
        /// Same test as IsActiveLevelOneItem. It selects that single level-1 item once the count is
        /// known to be one.
        /// </summary>
        private static bool IsSingleLevelOneItem(LookaheadTaskItem c)
        {
            return c.OutlineLevel == 1 && c.Task.IsActive && !c.Task.Flag1;
        }

        /// <summary>
        /// Picks the candidates for the root level in Step 6. An item needs a non-blank name, must
        /// be active and must not have Flag1 set.
        /// </summary>
        private static bool IsNamedActiveItem(LookaheadTaskItem c)
        {
            return !string.IsNullOrWhiteSpace(c.Name) && c.Task.IsActive && !c.Task.Flag1;
        }

        /// <summary>
        /// Selector for Min so Step 6 can find the shallowest outline level among the candidates.
        /// </summary>
        private static Func<LookaheadTaskItem, int> OutlineLevelSelector = (LookaheadTaskItem c) => c.OutlineLevel;

        /// <summary>
        /// The indexed Where overload passes the item's position, so index 0 keeps the first item
        /// even when it is not visible.
        /// </summary>
        private static bool IsExportedItem(LookaheadTaskItem c, int index)
        {
            return index == 0 || c.IsVisible;
        }

        /// <summary>
        /// Used only for space-separated names. The comparison is case-insensitive because both
        /// sides are upper-cased.
        /// </summary>
        private static bool IsMeaningfulNamePart(string s)
        {
            string upper = s.ToUpperInvariant();
            return upper != "PL" && upper != "EVTAREL" && upper != "PELBENEX" && upper != "V" && upper != "REV" && upper != "REF" && upper != "FINAL";
        }

        /// <summary>
        /// Used by ResolveProjectName to look for the task with ID 1 as a name source.
        /// </summary>
        private static Func<TaskData, bool> IsFirstTask = (TaskData c) => c.Id == 1;

        /// <summary>
        /// Used by ResolveProjectName to look for the task with ID 0 when task 1 has no name.
        /// </summary>
        private static Func<TaskData, bool> IsProjectSummaryTask = (TaskData c) => c.Id == 0;
    }
}
