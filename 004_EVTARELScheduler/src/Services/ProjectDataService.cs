/*
 * Reads a Microsoft Project plan through COM interop into a ProjectSnapshot of project dates,
 * calendars and per-task data. The synchronous path and the sliced async path share the same
 * helpers and run in the same order: metadata first, then calendars, then one pass over the Tasks
 * collection that builds a TaskData per task, then successors are filled in over the finished
 * list. Every COM property read is wrapped so that a failing or missing value becomes a default
 * instead of stopping the read, and every COM object obtained is released in a finally block. The
 * async path holds a static one-slot semaphore for its whole run, so only one async read proceeds
 * at a time. Its health-only mode skips calendars, baselines, critical flags and optional fields.
 */
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Holds no instance state; the only shared state is the static gate and the date bounds below.
    /// </summary>
    public class ProjectDataService
    {
        /// <summary>
        /// Time budget for one slice of the async task loop: once this many milliseconds pass since
        /// the slice began, the loop reports progress and yields, even if chunkSize tasks have not
        /// yet been read.
        /// </summary>
        private const int ComReadSliceMilliseconds = 40;
        /// <summary>
        /// Exclusive lower bound for accepted dates: SafeDate returns null for any date at or
        /// before this instant, so exactly 1980-01-01 00:00 is dropped while 1980-01-01 08:00 is
        /// kept.
        /// </summary>
        private static readonly DateTime MinimumValidProjectDate = new DateTime(1980, 1, 1);
        /// <summary>
        /// Exclusive upper bound: SafeDate drops any date at or after this instant.
        /// </summary>
        private static readonly DateTime MaximumValidProjectDate = new DateTime(2090, 1, 1);
        /// <summary>
        /// Any date whose calendar day equals this value, at any time of day, is treated as
        /// unassigned and turned into null by SafeDate.
        /// </summary>
        private static readonly DateTime UnassignedDateSentinel = new DateTime(2049, 1, 1);
        /// <summary>
        /// Static, so it is shared by every instance: one async extraction may hold it at a time,
        /// and others wait in WaitAsync until it is released.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim ComExtractionGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Reads the whole project on the calling thread in one pass, with no slicing, progress or
        /// cancellation. Baseline details are included only when ProjectHasBaseline finds a
        /// baseline. A null project yields an empty snapshot.
        /// </summary>
        public ProjectSnapshot ExtractSnapshot(MSProject.Project project)
        {
            var sw = Stopwatch.StartNew();
            long lastElapsedMs = 0;
            LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataStart, sw, ref lastElapsedMs);

            var snapshot = new ProjectSnapshot();
            if (project == null)
            {
                LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataDone, sw, ref lastElapsedMs, LanguageRegistry.Common.NullSnapshot);
                return snapshot;
            }
            snapshot.Name = SafeString(() => project.Name);
            PopulateSavedFileMetadata(project, snapshot);
            // A current date that is missing or rejected by SafeDate becomes DateTime.MinValue,
            // while status, start and finish stay null in those cases.
            snapshot.CurrentDate = SafeDateField(() => project.CurrentDate) ?? DateTime.MinValue;
            snapshot.StatusDate = SafeDateField(() => project.StatusDate);
            snapshot.StartDate = SafeDateField(() => project.ProjectStart);
            snapshot.FinishDate = SafeDateField(() => project.ProjectFinish);
            // Minutes per working day is read once and passed to every calendar built below; for
            // example, 7.5 hours per day gives 450.
            double mpd = GetMinutesPerDay(project);
            LogExtractProgress(LanguageRegistry.Common.ExtractMetadataDone, sw, ref lastElapsedMs);

            PopulateCalendars(project, snapshot, mpd);
            LogExtractProgress(LanguageRegistry.Common.ExtractCalendarsDone, sw, ref lastElapsedMs, string.Format(LanguageRegistry.Common.CalendarsFormat, snapshot.Calendars.Count));

            MSProject.Tasks tasks = null;
            int taskCount = 0;
            try
            {
                // Any failure while getting or walking the collection is swallowed by the outer
                // catch, so the snapshot keeps whatever tasks were added before the failure.
                tasks = project.Tasks;
                taskCount = SafeInt(() => tasks == null ? 0 : tasks.Count);
                // Pre-sizing avoids repeated list growth for large plans; small counts still get
                // at least 16 slots.
                if (taskCount > 0)
                    snapshot.Tasks.Capacity = Math.Max(taskCount, 16);

                // The baseline check is done once for the whole plan, not per task, so baseline
                // fields are read either for every task or for none.
                bool includeTaskDetails = ProjectHasBaseline(project, tasks);
                if (tasks != null)
                {
                    System.Collections.IEnumerator enumerator = null;
                    try
                    {
                        enumerator = tasks.GetEnumerator();
                        while (enumerator != null && enumerator.MoveNext())
                        {
                            var raw = enumerator.Current;
                            var t = raw as MSProject.Task;
                            // Entries that are not a Task, including null entries, are passed to
                            // the release helper and skipped without adding anything.
                            if (t == null)
                            {
                                ComReleaseHelper.ReleaseComObject(raw);
                                continue;
                            }
                            try
                            {
                                // A task whose extraction throws is left out of the snapshot; the
                                // finally still releases its COM object.
                                try { snapshot.Tasks.Add(ExtractTask(t, includeTaskDetails)); }
                                catch { /* skip invalid task */ }
                            }
                            finally { ComReleaseHelper.ReleaseComObject(t); }
                        }
                    }
                    finally { ComReleaseHelper.ReleaseComObject(enumerator); }
                }
            }
            catch { /* ignore */ }
            finally { ComReleaseHelper.ReleaseComObject(tasks); }

            LogExtractProgress(LanguageRegistry.Common.ExtractTasksDone, sw, ref lastElapsedMs, string.Format(LanguageRegistry.Common.TasksFormat, taskCount, snapshot.Tasks.Count));

            // Runs only after every task is in the list, because it is given the whole list;
            // ExtractTask always leaves Successors empty.
            ScheduleHealthChecker.PopulateSuccessorsFromPredecessors(snapshot.Tasks);

            LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataDone, sw, ref lastElapsedMs);
            return snapshot;
        }

        /// <summary>
        /// Public entry for the full read: progress and cancellation are optional, and chunkSize
        /// defaults to 250 tasks per slice.
        /// </summary>
        public System.Threading.Tasks.Task<ProjectSnapshot> ExtractSnapshotAsync(MSProject.Project project, IProgress<ExtractionProgress> progress = null, System.Threading.CancellationToken cancellationToken = default, int chunkSize = 250)
        {
            return ExtractSnapshotAsync(project, progress, cancellationToken, chunkSize, false);
        }

        /// <summary>
        /// Health-only read without progress reporting. It skips saved-file metadata, the real
        /// calendars, baselines, critical flags and the optional task fields.
        /// </summary>
        internal System.Threading.Tasks.Task<ProjectSnapshot> ExtractHealthSnapshotAsync(MSProject.Project project, System.Threading.CancellationToken cancellationToken)
        {
            return ExtractSnapshotAsync(project, null, cancellationToken, 250, true);
        }

        /// <summary>
        /// Runs the same stages as ExtractSnapshot, but the task loop is cut into slices, and
        /// between slices it may report progress and yield. Cancellation is checked before every
        /// task. All work after the gate is acquired runs inside try/finally, so the gate is always
        /// released.
        /// </summary>
        private async System.Threading.Tasks.Task<ProjectSnapshot> ExtractSnapshotAsync(MSProject.Project project, IProgress<ExtractionProgress> progress, System.Threading.CancellationToken cancellationToken, int chunkSize, bool healthOnly)
        {
            var sw = Stopwatch.StartNew();
            long lastElapsedMs = 0;
            LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataAsyncStart, sw, ref lastElapsedMs);

            var snapshot = new ProjectSnapshot();
            if (project == null)
            {
                LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataDone, sw, ref lastElapsedMs, LanguageRegistry.Common.NullSnapshot);
                return snapshot;
            }
            // Set only after WaitAsync succeeds, so a wait that is canceled throws without
            // releasing a slot it never took.
            bool extractionGateHeld = false;
            try
            {
                await ComExtractionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                extractionGateHeld = true;
                // A cancellation requested while waiting for the gate still stops here, before any
                // COM read. This check and the one after calendars propagate straight to the
                // caller.
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.Name = SafeString(() => project.Name);
                if (!healthOnly)
                    PopulateSavedFileMetadata(project, snapshot);
                snapshot.CurrentDate = SafeDateField(() => project.CurrentDate) ?? DateTime.MinValue;
                snapshot.StatusDate = SafeDateField(() => project.StatusDate);
                snapshot.StartDate = SafeDateField(() => project.ProjectStart);
                snapshot.FinishDate = SafeDateField(() => project.ProjectFinish);
                double mpd = GetMinutesPerDay(project);
                LogExtractProgress(LanguageRegistry.Common.ExtractMetadataDone, sw, ref lastElapsedMs);

                // Health-only reads keep one default standard calendar using the project's minutes
                // per day, instead of reading the project's calendars.
                if (healthOnly)
                {
                    snapshot.Calendar = CalendarData.CreateDefaultStandard();
                    snapshot.Calendar.MinutesPerDay = mpd;
                }
                else
                {
                    PopulateCalendars(project, snapshot, mpd);
                }
                LogExtractProgress(LanguageRegistry.Common.ExtractCalendarsDone, sw, ref lastElapsedMs, string.Format(LanguageRegistry.Common.CalendarsFormat, snapshot.Calendars.Count));
                cancellationToken.ThrowIfCancellationRequested();

                MSProject.Tasks tasks = null;
                int taskCount = 0;
                int processed = 0;
                try
                {
                    tasks = project.Tasks;
                    taskCount = SafeInt(() => tasks == null ? 0 : tasks.Count);
                    if (taskCount > 0)
                        snapshot.Tasks.Capacity = Math.Max(taskCount, 16);
                    // Health-only mode never reads baselines, so the short-circuit skips the
                    // baseline probe entirely.
                    bool includeTaskDetails = !healthOnly && ProjectHasBaseline(project, tasks);
                    if (tasks != null)
                    {
                        int chunk = 0;
                        long lastReport = 0;
                        Stopwatch chunkWatch = Stopwatch.StartNew();
                        System.Collections.IEnumerator enumerator = null;
                        try
                        {
                            enumerator = tasks.GetEnumerator();
                            while (enumerator != null && enumerator.MoveNext())
                            {
                                // Checked before each task, so cancellation takes effect within
                                // one task read; the catch below logs the exception and rethrows
                                // it.
                                cancellationToken.ThrowIfCancellationRequested();
                                var raw = enumerator.Current;
                                var t = raw as MSProject.Task;
                                if (t == null)
                                {
                                    ComReleaseHelper.ReleaseComObject(raw);
                                }
                                else
                                {
                                    try
                                    {
                                        try
                                        {
                                            snapshot.Tasks.Add(ExtractTask(t, includeTaskDetails, healthOnly));
                                            processed++;
                                        }
                                        catch { /* skip invalid task */ }
                                    }
                                    finally { ComReleaseHelper.ReleaseComObject(t); }
                                }
                                // A slice ends after chunkSize entries or
                                // ComReadSliceMilliseconds, whichever comes first. For example,
                                // with chunkSize 250 and reads of about 1 ms each, a slice ends
                                // after about 40 tasks. Non-task entries and tasks whose
                                // extraction threw also count toward the slice.
                                if (++chunk < chunkSize && chunkWatch.ElapsedMilliseconds < ComReadSliceMilliseconds)
                                    continue;

                                long elapsed = sw.ElapsedMilliseconds;
                                // Progress is throttled to at most one report per 100 ms of total
                                // run time, measured from the start of the extraction, so short
                                // slices do not flood the receiver.
                                if (progress != null && elapsed - lastReport >= 100)
                                {
                                    lastReport = elapsed;
                                    progress.Report(new ExtractionProgress
                                    {
                                        ProcessedTasks = processed,
                                        TotalTasks = taskCount,
                                        StatusMessage = string.Format(LanguageRegistry.Common.ExtractTasksProgress, processed, taskCount)
                                    });
                                }

                                // When a synchronization context is present, the awaited 1 ms
                                // delay frees the current thread. Because of
                                // ConfigureAwait(false), the loop may then resume on a thread-pool
                                // thread, where the context is null, so later slices only check
                                // cancellation. Without a context, nothing is yielded.
                                if (System.Threading.SynchronizationContext.Current != null)
                                    await System.Threading.Tasks.Task.Delay(1, cancellationToken).ConfigureAwait(false);
                                else
                                    cancellationToken.ThrowIfCancellationRequested();

                                // Both counters restart, so the next slice gets a fresh entry
                                // count and a fresh time budget.
                                chunk = 0;
                                chunkWatch.Restart();
                            }
                        }
                        finally { ComReleaseHelper.ReleaseComObject(enumerator); }
                        // When the loop ends normally, this last report always fires, whatever the
                        // 100 ms throttle says, with the final count of tasks added.
                        progress?.Report(new ExtractionProgress
                        {
                            ProcessedTasks = snapshot.Tasks.Count,
                            TotalTasks = taskCount,
                            StatusMessage = LanguageRegistry.Common.ExtractTasksFinalizing
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation escapes. Any other failure falls to the next catch, and
                    // the snapshot keeps the tasks read so far.
                    LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataCanceled, sw, ref lastElapsedMs);
                    throw;
                }
                catch { /* ignore */ }
                finally { ComReleaseHelper.ReleaseComObject(tasks); }

                // As in the synchronous path, successors are filled only after the task list is
                // complete. This still runs when the loop stopped early on an error other than
                // cancellation.
                ScheduleHealthChecker.PopulateSuccessorsFromPredecessors(snapshot.Tasks);
                LogExtractProgress(LanguageRegistry.Common.ExtractTasksDone, sw, ref lastElapsedMs, string.Format(LanguageRegistry.Common.TasksFormat, taskCount, snapshot.Tasks.Count));

                LogExtractProgress(LanguageRegistry.Common.ExtractProjectDataDone, sw, ref lastElapsedMs);
                return snapshot;
            }
            finally
            {
                // Releases only what WaitAsync granted.
                if (extractionGateHeld)
                    ComExtractionGate.Release();
            }
        }

        /// <summary>
        /// Decides whether baseline fields are worth reading. It returns true when the project
        /// summary task has a baseline start text that is neither blank nor the NoneValue text;
        /// otherwise it applies the same test to the first task. A caller's collection is used as
        /// is and left for the caller to release; only a collection fetched here is released here.
        /// </summary>
        private static bool ProjectHasBaseline(MSProject.Project project, MSProject.Tasks tasks = null)
        {
            if (project == null)
                return false;

            MSProject.Task summary = null;
            MSProject.Tasks ownedTasks = null;
            try
            {
                // A failed summary read just leaves summary null, and the method falls through to
                // the first-task test.
                try { summary = project.ProjectSummaryTask; } catch { }
                if (summary != null)
                {
                    string summaryValue = GetFieldText(summary, MSProject.PjField.pjTaskBaselineStart);
                    if (!string.IsNullOrWhiteSpace(summaryValue)
                        && !string.Equals(summaryValue, LanguageRegistry.Common.NoneValue, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                var taskCollection = tasks;
                if (taskCollection == null)
                {
                    try { ownedTasks = project.Tasks; } catch { }
                    taskCollection = ownedTasks;
                }
                // If Count throws, the outer catch returns true, so baseline fields are still read
                // for every task.
                if (taskCollection != null && taskCollection.Count > 0)
                {
                    MSProject.Task firstTask = null;
                    try
                    {
                        // Office collections are 1-based, so index 1 is the first task. Only this
                        // one task is sampled, and an error while reading it counts as no
                        // baseline.
                        firstTask = taskCollection[1];
                        if (firstTask != null)
                        {
                            string taskValue = GetFieldText(firstTask, MSProject.PjField.pjTaskBaselineStart);
                            if (!string.IsNullOrWhiteSpace(taskValue)
                                && !string.Equals(taskValue, LanguageRegistry.Common.NoneValue, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                    catch { }
                    finally { ComReleaseHelper.ReleaseComObject(firstTask); }
                }
            }
            catch { return true; }
            finally
            {
                ComReleaseHelper.ReleaseComObject(summary);
                ComReleaseHelper.ReleaseComObject(ownedTasks);
            }
            return false;
        }

        /// <summary>
        /// Updates lastElapsedMs to the stopwatch's current elapsed milliseconds.
        /// </summary>
        private static void LogExtractProgress(string stage, Stopwatch sw, ref long lastElapsedMs, string detail = null)
        {
            long elapsedMs = sw.ElapsedMilliseconds;
            lastElapsedMs = elapsedMs;
        }

        /// <summary>
        /// Builds one TaskData from a COM task, reading each property in its own try, so one failed
        /// read leaves only that field at its default. Some reads depend on earlier values:
        /// baselines need includeTaskDetails, actuals need progress, and slack needs a task that is
        /// active and not a summary.
        /// </summary>
        private static TaskData ExtractTask(MSProject.Task t, bool includeTaskDetails, bool healthOnly = false)
        {
            bool isSummary = false;
            try { isSummary = Convert.ToBoolean(t.Summary); } catch { }

            int percentComplete = 0;
            try { percentComplete = Convert.ToInt32(t.PercentComplete); } catch { }

            double actualDurationMinutes = 0.0;
            try { actualDurationMinutes = Convert.ToDouble(t.ActualDuration, CultureInfo.InvariantCulture); } catch { }

            DateTime? baselineStart = null;
            DateTime? baselineFinish = null;
            double baselineDurationMinutes = 0.0;
            if (includeTaskDetails)
            {
                // Baseline dates are read as field text and parsed through SafeDate's string path,
                // so the NoneValue text becomes null.
                baselineStart = SafeDate(GetFieldText(t, MSProject.PjField.pjTaskBaselineStart));
                baselineFinish = SafeDate(GetFieldText(t, MSProject.PjField.pjTaskBaselineFinish));
                // Baseline duration is read only when at least one baseline date parsed, so tasks
                // without a baseline keep 0.
                if (baselineStart != null || baselineFinish != null)
                {
                    try { baselineDurationMinutes = Convert.ToDouble(t.BaselineDuration, CultureInfo.InvariantCulture); } catch { }
                }
            }

            DateTime? actualStart = null;
            DateTime? actualFinish = null;
            // Actual start is read only for tasks with some progress or some actual duration, and
            // actual finish also needs 100 percent. For example, a task at 60 percent gets an
            // actual start but a null actual finish.
            if (percentComplete > 0 || actualDurationMinutes > 0)
            {
                object actualStartValue = null;
                try { actualStartValue = t.ActualStart; } catch { }
                actualStart = SafeDate(actualStartValue);
                if (percentComplete >= 100)
                {
                    object actualFinishValue = null;
                    try { actualFinishValue = t.ActualFinish; } catch { }
                    actualFinish = SafeDate(actualFinishValue);
                }
            }

            // Defaults to true, so a failed read keeps the task treated as active.
            bool isActive = true;
            try { isActive = Convert.ToBoolean(t.Active); } catch { }

            double totalSlackMinutes = 0.0;
            bool isCritical = false;
            // Summary and inactive tasks keep zero slack and are not marked critical. Health-only
            // reads take slack but never the critical flag.
            if (!isSummary && isActive)
            {
                try { totalSlackMinutes = Convert.ToDouble(t.TotalSlack, CultureInfo.InvariantCulture); } catch { }
                if (!healthOnly)
                {
                    try { isCritical = Convert.ToBoolean(t.Critical); } catch { }
                }
            }

            int taskId = 0;
            try { taskId = Convert.ToInt32(t.ID); } catch { }

            int taskUid = 0;
            try { taskUid = Convert.ToInt32(t.UniqueID); } catch { }

            string wbs = string.Empty;
            try { wbs = t.WBS ?? string.Empty; } catch { }

            string name = string.Empty;
            try { name = t.Name ?? string.Empty; } catch { }

            bool isMilestone = false;
            try { isMilestone = Convert.ToBoolean(t.Milestone); } catch { }

            object startValue = null;
            try { startValue = t.Start; } catch { }
            var start = SafeDate(startValue);

            object finishValue = null;
            try { finishValue = t.Finish; } catch { }
            var finish = SafeDate(finishValue);

            double durationMinutes = 0.0;
            try { durationMinutes = Convert.ToDouble(t.Duration, CultureInfo.InvariantCulture); } catch { }

            string predStr = string.Empty;
            try { predStr = t.Predecessors ?? string.Empty; } catch { }

            // Successors always start empty here.
            string succStr = string.Empty;

            string constraintType = string.Empty;
            // Holds the constraint value's ToString text, or empty when the value is absent or
            // unreadable.
            try { constraintType = t.ConstraintType?.ToString() ?? string.Empty; } catch { }

            var td = new TaskData
            {
                Id = taskId,
                Uid = taskUid,
                Wbs = wbs,
                Name = name,
                IsSummary = isSummary,
                IsMilestone = isMilestone,
                IsActive = isActive,
                Start = start,
                Finish = finish,
                BaselineStart = baselineStart,
                BaselineFinish = baselineFinish,
                DurationMinutes = durationMinutes,
                BaselineDurationMinutes = baselineDurationMinutes,
                ActualStart = actualStart,
                ActualFinish = actualFinish,
                ActualDurationMinutes = actualDurationMinutes,
                PercentComplete = percentComplete,
                Predecessors = predStr,
                Successors = succStr,
                ConstraintType = constraintType,
                TotalSlackMinutes = totalSlackMinutes,
                IsCritical = isCritical
            };

            // In health-only snapshots, outline, work, custom number and text fields, resources
            // and calendar name are never set by this code.
            if (!healthOnly)
                PopulateTaskOptionalFields(t, td);
            return td;
        }

        /// <summary>
        /// Fills the fields used only by full reads. Outline level starts at 1, so a failed read
        /// still leaves a top-level value.
        /// </summary>
        private static void PopulateTaskOptionalFields(MSProject.Task t, TaskData td)
        {
            td.OutlineLevel = 1;
            try { td.OutlineNumber = t.OutlineNumber ?? string.Empty; } catch { }
            try { td.OutlineLevel = Convert.ToInt32(t.OutlineLevel); } catch { }
            try { td.Flag1 = Convert.ToBoolean(t.Flag1); } catch { }
            // Work is divided by 60, taking the COM value as minutes; for example, 2400 gives 40
            // hours.
            try { td.WorkHours = Convert.ToDouble(t.Work, CultureInfo.InvariantCulture) / 60.0; } catch { }
            // Actual work and percent work complete are read only when the task has work or
            // progress; otherwise those fields are not set here.
            if (td.WorkHours > 0 || td.PercentComplete > 0)
            {
                try { td.ActualWorkHours = Convert.ToDouble(t.ActualWork, CultureInfo.InvariantCulture) / 60.0; } catch { }
                try { td.PercentWorkComplete = Convert.ToInt32(t.PercentWorkComplete); } catch { }
            }
            try { td.Number1 = Convert.ToDouble(t.Number1, CultureInfo.InvariantCulture); } catch { }
            try { td.Number2 = Convert.ToDouble(t.Number2, CultureInfo.InvariantCulture); } catch { }
            try { td.Number3 = Convert.ToDouble(t.Number3, CultureInfo.InvariantCulture); } catch { }
            try { td.Number4 = Convert.ToDouble(t.Number4, CultureInfo.InvariantCulture); } catch { }
            try { td.Number5 = Convert.ToDouble(t.Number5, CultureInfo.InvariantCulture); } catch { }
            try { td.Number6 = Convert.ToDouble(t.Number6, CultureInfo.InvariantCulture); } catch { }
            try { td.Number7 = Convert.ToDouble(t.Number7, CultureInfo.InvariantCulture); } catch { }
            try { td.Text1 = t.Text1 ?? string.Empty; } catch { }
            try { td.Text2 = t.Text2 ?? string.Empty; } catch { }
            try { td.Text3 = t.Text3 ?? string.Empty; } catch { }
            try { td.Text4 = t.Text4 ?? string.Empty; } catch { }
            try { td.Text5 = t.Text5 ?? string.Empty; } catch { }
            try { td.Text6 = t.Text6 ?? string.Empty; } catch { }
            try { td.Text7 = t.Text7 ?? string.Empty; } catch { }
            try { td.Text8 = t.Text8 ?? string.Empty; } catch { }
            try { td.ResourceNames = t.ResourceNames ?? string.Empty; } catch { }
            td.CalendarName = GetTaskCalendarName(t);
        }

        /// <summary>
        /// Returns the field's display text, or empty when GetField throws; callers compare the
        /// result with NoneValue.
        /// </summary>
        private static string GetFieldText(MSProject.Task t, MSProject.PjField field)
        {
            try { return t.GetField(field); } catch { return string.Empty; }
        }

        /// <summary>
        /// Returns empty for blank names and for the CalendarDefault text, compared ignoring case,
        /// so only a task with a distinct calendar carries a name. Any other name is returned
        /// trimmed.
        /// </summary>
        private static string GetTaskCalendarName(MSProject.Task t)
        {
            try
            {
                string value = t.Calendar;
                if (string.IsNullOrWhiteSpace(value) || string.Equals(value, LanguageRegistry.Tasks.CalendarDefault, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                return value.Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Turns a COM value into a date within the valid window, or null. DateTime values and OLE
        /// automation doubles are bounded directly, strings are parsed, and any other type goes
        /// through Convert.ToDateTime. Every branch applies the same three tests: after
        /// MinimumValidProjectDate, before MaximumValidProjectDate, and not on the
        /// UnassignedDateSentinel day.
        /// </summary>
        private static DateTime? SafeDate(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            if (value is DateTime)
            {
                var dt = (DateTime)value;
                return dt <= MinimumValidProjectDate || dt >= MaximumValidProjectDate || dt.Date == UnassignedDateSentinel ? (DateTime?)null : dt;
            }
            if (value is double)
            {
                var d = (double)value;
                try
                {
                    // Doubles are OLE automation dates; FromOADate throws on out-of-range values,
                    // and those return null.
                    var dt = DateTime.FromOADate(d);
                    return dt <= MinimumValidProjectDate || dt >= MaximumValidProjectDate || dt.Date == UnassignedDateSentinel ? (DateTime?)null : dt;
                }
                catch { return null; }
            }
            if (value is string)
            {
                var str = ((string)value).Trim();
                // Blank text, and the NoneValue text ignoring case, mean no date.
                if (string.IsNullOrEmpty(str)
                    || string.Equals(str, LanguageRegistry.Common.NoneValue, StringComparison.OrdinalIgnoreCase))
                    return null;

                // Handle culture-specific and ISO-like short date/time strings
                DateTime parsedDt;
                // The first culture that parses wins, so ambiguous text such as 03/04/2024 follows
                // the current culture before the invariant one.
                if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsedDt)
                    || DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDt)
                    || DateTime.TryParse(str, CultureInfo.GetCultureInfo(LanguageRegistry.Culture.InvariantName), DateTimeStyles.None, out parsedDt))
                {
                    return parsedDt <= MinimumValidProjectDate || parsedDt >= MaximumValidProjectDate || parsedDt.Date == UnassignedDateSentinel ? (DateTime?)null : parsedDt;
                }

                // These patterns are used only when all three culture parses fail; TryParseExact
                // takes the first pattern that matches the whole text exactly.
                string[] isoFormats = new[]
                {
                    "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
                    "yyyy-MM-ddTHH:mm:ss",
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-dd HH:mm",
                    "yyyy-MM-dd",
                    "yyyy/MM/dd HH:mm:ss",
                    "yyyy/MM/dd HH:mm",
                    "yyyy/MM/dd",
                    "MM/dd/yyyy HH:mm:ss",
                    "MM/dd/yyyy HH:mm",
                    "MM/dd/yyyy",
                    "MM/dd/yy HH:mm:ss",
                    "MM/dd/yy HH:mm",
                    "MM/dd/yy",
                    "dd.MM.yyyy HH:mm:ss",
                    "dd.MM.yyyy HH:mm",
                    "dd.MM.yyyy",
                    "dd.MM.yy HH:mm:ss",
                    "dd.MM.yy HH:mm",
                    "dd.MM.yy",
                    "d.MM.yyyy HH:mm:ss",
                    "d.MM.yyyy HH:mm",
                    "d.MM.yyyy",
                    "d.M.yyyy HH:mm:ss",
                    "d.M.yyyy HH:mm",
                    "d.M.yyyy"
                };
                DateTime isoDt;
                if (DateTime.TryParseExact(str, isoFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out isoDt))
                {
                    return isoDt <= MinimumValidProjectDate || isoDt >= MaximumValidProjectDate || isoDt.Date == UnassignedDateSentinel ? (DateTime?)null : isoDt;
                }
                return null;
            }
            try
            {
                // Fallback for any other type; a conversion failure returns null.
                var dt = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                return dt <= MinimumValidProjectDate || dt >= MaximumValidProjectDate || dt.Date == UnassignedDateSentinel ? (DateTime?)null : dt;
            }
            catch { return null; }
        }

        /// <summary>
        /// Records the saved file's path and its last write time in UTC, but only when the project
        /// reports itself saved, the path exists on disk and its extension equals MppFileExtension
        /// ignoring case. Otherwise both fields stay unset, and IO or access errors while reading
        /// the time also leave them unset.
        /// </summary>
        private static void PopulateSavedFileMetadata(MSProject.Project project, ProjectSnapshot snapshot)
        {
            if (!SafeBool(() => project.Saved, false))
                return;
            var path = SafeString(() => project.FullName);
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), LanguageRegistry.Common.MppFileExtension, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // The path is assigned after the time, so if reading the time throws, neither
                // field is set.
                snapshot.SavedProjectWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                snapshot.SavedProjectPath = path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Runs the accessor and converts the value with the invariant culture; a throw, null or
        /// DBNull all give an empty string.
        /// </summary>
        private static string SafeString(Func<object> f)
        {
            try
            {
                var val = f();
                if (val == null || val == DBNull.Value) return string.Empty;
                return Convert.ToString(val, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns 0 on null, DBNull, a throw, or a value Convert cannot turn into an int, such as
        /// one too large.
        /// </summary>
        private static int SafeInt(Func<object> f)
        {
            try
            {
                var val = f();
                if (val == null || val == DBNull.Value) return 0;
                return Convert.ToInt32(val, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same pattern as SafeInt, with 0.0 as the fallback.
        /// </summary>
        private static double SafeDouble(Func<object> f)
        {
            try
            {
                var val = f();
                if (val == null || val == DBNull.Value) return 0.0;
                return Convert.ToDouble(val, CultureInfo.InvariantCulture);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Accepts bools, text such as "True" or numeric text, and numbers. Numeric values map
        /// nonzero to true, so "-1" gives true and "0" gives false. Unparseable text, null, DBNull
        /// and throws give the fallback.
        /// </summary>
        private static bool SafeBool(Func<object> f, bool fallback = false)
        {
            try
            {
                var val = f();
                if (val == null || val == DBNull.Value) return fallback;
                if (val is bool) return (bool)val;
                if (val is string)
                {
                    bool bParsed;
                    if (bool.TryParse((string)val, out bParsed)) return bParsed;
                    double dParsed;
                    if (double.TryParse((string)val, NumberStyles.Any, CultureInfo.InvariantCulture, out dParsed)) return dParsed != 0;
                    return fallback;
                }
                return Convert.ToDouble(val, CultureInfo.InvariantCulture) != 0;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Wraps the accessor call itself in a try, because SafeDate guards only its own
        /// conversions, not the read that produces the value.
        /// </summary>
        private static DateTime? SafeDateField(Func<object> f)
        {
            try { return SafeDate(f()); }
            catch { return null; }
        }

        /// <summary>
        /// Converts the project's hours per day to minutes; for example, 7.5 gives 450. A missing,
        /// zero, negative or unreadable value gives 480.
        /// </summary>
        private static double GetMinutesPerDay(MSProject.Project project)
        {
            if (project == null)
                return 480.0;

            double hpd = SafeDouble(() => project.HoursPerDay);
            if (hpd > 0)
                return hpd * 60.0;

            return 480.0;
        }

        /// <summary>
        /// Fills snapshot.Calendars, keyed by name, from every base calendar and then from the
        /// project's own calendar, which also becomes snapshot.Calendar. A later calendar with the
        /// same name replaces the earlier entry, so the project calendar wins over a same-named
        /// base calendar. Unnamed calendars are not stored in the dictionary.
        /// </summary>
        private static void PopulateCalendars(MSProject.Project project, ProjectSnapshot snapshot, double minutesPerDay)
        {
            if (project == null || snapshot == null) return;
            MSProject.Calendars baseCalendars = null;
            try
            {
                baseCalendars = project.BaseCalendars;
                int count = SafeInt(() => baseCalendars == null ? 0 : baseCalendars.Count);
                // The 1-based loop matches the COM collection; a failure on one calendar is
                // skipped, and the loop moves on.
                for (int i = 1; i <= count; i++)
                {
                    MSProject.Calendar cal = null;
                    try
                    {
                        cal = baseCalendars[i];
                        if (cal != null)
                        {
                            var calendar = ExtractCalendar(cal, minutesPerDay);
                            if (!string.IsNullOrWhiteSpace(calendar.Name))
                                snapshot.Calendars[calendar.Name] = calendar;
                        }
                    }
                    catch { /* ignore */ }
                    finally { ComReleaseHelper.ReleaseComObject(cal); }
                }
            }
            catch { /* ignore */ }
            finally { ComReleaseHelper.ReleaseComObject(baseCalendars); }

            MSProject.Calendar projectCal = null;
            try
            {
                projectCal = project.Calendar;
                if (projectCal != null)
                {
                    var calendar = ExtractCalendar(projectCal, minutesPerDay);
                    snapshot.Calendar = calendar;
                    if (!string.IsNullOrWhiteSpace(calendar.Name))
                        snapshot.Calendars[calendar.Name] = calendar;
                }
            }
            catch { /* ignore */ }
            finally { ComReleaseHelper.ReleaseComObject(projectCal); }

            // If the project calendar could not be read, a default standard calendar with the
            // project's minutes per day is used, so callers always get a non-null Calendar.
            if (snapshot.Calendar == null)
            {
                snapshot.Calendar = CalendarData.CreateDefaultStandard();
                snapshot.Calendar.MinutesPerDay = minutesPerDay;
            }
        }

        /// <summary>
        /// Builds a CalendarData from a project's own calendar, using the project's minutes per
        /// day. A null project gives the plain default standard calendar without that adjustment.
        /// </summary>
        private static CalendarData ExtractCalendar(MSProject.Project project)
        {
            var minutesPerDay = GetMinutesPerDay(project);
            if (project == null)
                return CalendarData.CreateDefaultStandard();
            MSProject.Calendar projectCal = null;
            try
            {
                projectCal = project.Calendar;
                return ExtractCalendar(projectCal, minutesPerDay);
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(projectCal);
            }
        }

        /// <summary>
        /// Starts from the default standard calendar and overwrites only the parts whose reads
        /// succeed, so a calendar whose week days cannot be read keeps the default days. Minutes
        /// per day falls back to 480 when it is not positive.
        /// </summary>
        private static CalendarData ExtractCalendar(MSProject.Calendar cal, double minutesPerDay)
        {
            var calendar = CalendarData.CreateDefaultStandard();
            calendar.MinutesPerDay = minutesPerDay > 0 ? minutesPerDay : 480.0;
            if (cal == null)
                return calendar;
            try
            {
                calendar.Name = SafeString(() => cal.Name);
                MSProject.WeekDays weekDays = null;
                try
                {
                    weekDays = cal.WeekDays;
                    int weekDayCount = SafeInt(() => weekDays == null ? 0 : weekDays.Count);
                    if (weekDayCount > 0)
                    {
                        var days = new List<CalendarDayRule>();
                        for (int i = 1; i <= weekDayCount; i++)
                        {
                            MSProject.WeekDay wd = null;
                            try
                            {
                                wd = weekDays[i];
                                if (wd != null)
                                {
                                    int weekDayIndex = SafeInt(() => wd.Index);
                                    // Index 1 maps to DayOfWeek.Sunday and 7 to Saturday. An index
                                    // outside 1 to 7 falls back to the loop position, so the first
                                    // entry would become Sunday.
                                    var dayOfWeek = (DayOfWeek)(weekDayIndex >= 1 && weekDayIndex <= 7 ? (weekDayIndex - 1) % 7 : (i - 1) % 7);
                                    bool isWorking = SafeBool(() => wd.Working, false);
                                    var rule = new CalendarDayRule
                                    {
                                        DayOfWeek = dayOfWeek,
                                        IsWorking = isWorking
                                    };
                                    if (isWorking)
                                    {
                                        ExtractWorkingTimes(wd, rule.WorkingTimes);
                                        // A working day with no readable shifts gets hours built
                                        // from minutes per day. Up to 8 hours, it gets
                                        // 08:00-12:00, plus 13:00 to 13 plus the whole hours
                                        // beyond 4 when the day is over 4 hours. For example, 480
                                        // gives 08:00-12:00 and 13:00-17:00, 450 gives 13:00-16:00
                                        // because the half hour is dropped, and 180 gives only
                                        // 08:00-12:00. Over 8 hours, it gets one span from 08:00;
                                        // for example, 600 gives 08:00-18:00.
                                        if (rule.WorkingTimes.Count == 0)
                                        {
                                            double hpd = minutesPerDay > 0 ? minutesPerDay / 60.0 : 8.0;
                                            if (hpd <= 8.0)
                                            {
                                                rule.WorkingTimes.Add(new WorkingTimeSpan(new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0)));
                                                if (hpd > 4.0)
                                                {
                                                    rule.WorkingTimes.Add(new WorkingTimeSpan(new TimeSpan(13, 0, 0), new TimeSpan(13 + (int)(hpd - 4.0), 0, 0)));
                                                }
                                            }
                                            else
                                            {
                                                rule.WorkingTimes.Add(new WorkingTimeSpan(new TimeSpan(8, 0, 0), new TimeSpan(8, 0, 0).Add(TimeSpan.FromMinutes(minutesPerDay))));
                                            }
                                        }
                                    }
                                    days.Add(rule);
                                }
                            }
                            catch { /* ignore */ }
                            finally { ComReleaseHelper.ReleaseComObject(wd); }
                        }
                        // Days are replaced only when at least one rule was read, so a total
                        // failure keeps the default week.
                        if (days.Count > 0) calendar.Days = days;
                    }
                }
                catch { /* ignore */ }
                finally { ComReleaseHelper.ReleaseComObject(weekDays); }

                MSProject.Exceptions exceptions = null;
                try
                {
                    exceptions = cal.Exceptions;
                    int exceptionCount = SafeInt(() => exceptions == null ? 0 : exceptions.Count);
                    for (int i = 1; i <= exceptionCount; i++)
                    {
                        MSProject.Exception ex = null;
                        try
                        {
                            ex = exceptions[i];
                            if (ex != null)
                            {
                                var start = SafeDateField(() => ex.Start);
                                var finish = SafeDateField(() => ex.Finish);
                                // Exceptions without a readable start or finish are dropped; the
                                // ones kept are truncated to whole days.
                                if (start.HasValue && finish.HasValue)
                                {
                                    var range = new CalendarExceptionRange
                                    {
                                        Name = SafeString(() => ex.Name),
                                        Start = start.Value.Date,
                                        Finish = finish.Value.Date
                                    };
                                    ExtractWorkingTimes(ex, range);
                                    calendar.Exceptions.Add(range);
                                }
                            }
                        }
                        catch { /* ignore */ }
                        finally { ComReleaseHelper.ReleaseComObject(ex); }
                    }
                }
                catch { /* ignore */ }
                finally { ComReleaseHelper.ReleaseComObject(exceptions); }
            }
            catch { /* ignore */ }
            return calendar;
        }

        /// <summary>
        /// Reads up to five shifts of a week day into target, in shift order.
        /// </summary>
        private static void ExtractWorkingTimes(MSProject.WeekDay wd, List<WorkingTimeSpan> target)
        {
            if (wd == null) return;
            ExtractShiftWorkingTime(() => wd.Shift1, target);
            ExtractShiftWorkingTime(() => wd.Shift2, target);
            ExtractShiftWorkingTime(() => wd.Shift3, target);
            ExtractShiftWorkingTime(() => wd.Shift4, target);
            ExtractShiftWorkingTime(() => wd.Shift5, target);
        }

        /// <summary>
        /// Reads the shifts of an exception the same way; the exception counts as working only when
        /// at least one shift produced a span.
        /// </summary>
        private static void ExtractWorkingTimes(MSProject.Exception ex, CalendarExceptionRange target)
        {
            if (ex == null) return;
            ExtractShiftWorkingTime(() => ex.Shift1, target.WorkingTimes);
            ExtractShiftWorkingTime(() => ex.Shift2, target.WorkingTimes);
            ExtractShiftWorkingTime(() => ex.Shift3, target.WorkingTimes);
            ExtractShiftWorkingTime(() => ex.Shift4, target.WorkingTimes);
            ExtractShiftWorkingTime(() => ex.Shift5, target.WorkingTimes);
            target.IsWorking = target.WorkingTimes.Count > 0;
        }

        /// <summary>
        /// Adds one span when both times convert. A finish of midnight after a later start means
        /// end of day, so 16:00 to 00:00 becomes 16:00 to 24:00. Any other finish that is not after
        /// the start, including 00:00 to 00:00, adds nothing.
        /// </summary>
        private static void ExtractShiftWorkingTime(Func<MSProject.Shift> shiftAccessor, List<WorkingTimeSpan> target)
        {
            MSProject.Shift shift = null;
            try
            {
                shift = shiftAccessor();
                if (shift != null)
                {
                    var start = ConvertToTimeSpan(SafeObject(() => shift.Start));
                    var finish = ConvertToTimeSpan(SafeObject(() => shift.Finish));
                    if (start.HasValue && finish.HasValue)
                    {
                        var rangeFinish = finish.Value;
                        if (rangeFinish == TimeSpan.Zero && start.Value > TimeSpan.Zero)
                            rangeFinish = TimeSpan.FromHours(24);
                        if (rangeFinish > start.Value)
                            target.Add(new WorkingTimeSpan(start.Value, rangeFinish));
                    }
                }
            }
            catch { /* ignore */ }
            finally { ComReleaseHelper.ReleaseComObject(shift); }
        }

        /// <summary>
        /// Returns the accessor's value, or null when it throws.
        /// </summary>
        private static object SafeObject(Func<object> accessor)
        {
            try
            {
                return accessor();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a COM time value to a time of day. A TimeSpan is returned as is, DateTime
        /// values and OLE doubles give their time part, and other values are turned to text and
        /// parsed first as a TimeSpan, then as a DateTime, each trying the invariant culture before
        /// the current one. Null, DBNull, blank or unparseable values give null.
        /// </summary>
        private static TimeSpan? ConvertToTimeSpan(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;
            if (value is TimeSpan)
                return (TimeSpan)value;
            if (value is DateTime)
                return ((DateTime)value).TimeOfDay;
            if (value is double)
            {
                try { return DateTime.FromOADate((double)value).TimeOfDay; }
                catch { return null; }
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return null;
            TimeSpan parsedTs;
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out parsedTs) || TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out parsedTs))
                return parsedTs;
            DateTime parsedDt;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDt) || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsedDt))
                return parsedDt.TimeOfDay;
            return null;
        }
    }
}
