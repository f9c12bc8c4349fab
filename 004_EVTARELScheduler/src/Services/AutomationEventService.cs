/*
 * Screens a project at save time and throttles task-pane refreshes. When the settings and an
 * active signed-in licence allow, HandleBeforeSave runs a custom-field formula check and then a
 * logic health check, and each can set cancel through a Yes/No/Cancel dialog. HandleCalculate and
 * HandleSummaryTaskNameChanged restart one shared 900 ms Windows Forms timer, and its tick calls
 * the single action given to RegisterCalculateRefreshAction. BeginBatchMutation and
 * EndBatchMutation bracket bulk edits, and while their depth counter is above zero both refresh
 * handlers return at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.UI;
using Timer = System.Windows.Forms.Timer;

namespace EVTAREL.Scheduler.Services
{
    public class AutomationEventService : IDisposable
    {
        private static AutomationEventService _instance;
        /// <summary>
        /// Created on first access and reused afterwards; the constructor stays public, so code
        /// that calls it directly gets its own timer and registered action.
        /// </summary>
        public static AutomationEventService Instance => _instance ?? (_instance = new AutomationEventService());

        /// <summary>
        /// Debounce timer: a Windows Forms timer raises Tick on the UI message loop, and each
        /// qualifying event stops and restarts it, so a burst of events yields one tick.
        /// </summary>
        private readonly Timer _calculateDebounceTimer;
        private Action _onDebouncedCalculateAction;
        /// <summary>
        /// Nesting depth of batch edits, changed through Interlocked so nested Begin calls stack
        /// and each End undoes one.
        /// </summary>
        private int _batchMutationDepth;

        public bool IsInBatchMutation => Volatile.Read(ref _batchMutationDepth) > 0;

        public void BeginBatchMutation()
        {
            Interlocked.Increment(ref _batchMutationDepth);
            // Stopping drops any refresh already pending; EndBatchMutation never restarts the
            // timer, so only the next Calculate or rename after the batch schedules a refresh.
            try { _calculateDebounceTimer.Stop(); } catch { }
        }

        public void EndBatchMutation()
        {
            // An End without a matching Begin would drive the depth to -1, and a later Begin would
            // then only reach 0 and not count as a batch; resetting to zero prevents that.
            if (Interlocked.Decrement(ref _batchMutationDepth) < 0)
            {
                Interlocked.Exchange(ref _batchMutationDepth, 0);
            }
        }

        private readonly CustomFieldFormulaService _formulaService = new CustomFieldFormulaService();

        public AutomationEventService()
        {
            _calculateDebounceTimer = new Timer { Interval = 900 };
            _calculateDebounceTimer.Tick += OnDebouncedCalculateTimerTick;
        }

        // Per-project dedupe so the BeforeSave formula check prompts once per project
        // for the lifetime of the session.
        private static readonly HashSet<string> _formulaPromptedProjectKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prefers the full path, then the display name, then the fallback; each COM property read
        /// is wrapped, so a throw or a blank value moves on to the next choice.
        /// </summary>
        private static string GetProjectSessionKey(Microsoft.Office.Interop.MSProject.Project project, string fallback)
        {
            if (project != null)
            {
                try
                {
                    var fullName = project.FullName;
                    if (!string.IsNullOrWhiteSpace(fullName)) return fullName;
                }
                catch { }
                try
                {
                    var name = project.Name;
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
                catch { }
            }
            return fallback;
        }

        public void RegisterCalculateRefreshAction(Action refreshAction)
        {
            // Holds one action only; a later call replaces the earlier one, and null leaves the
            // tick doing nothing.
            _onDebouncedCalculateAction = refreshAction;
        }

        public void HandleBeforeSave(Microsoft.Office.Interop.MSProject.Application app, Microsoft.Office.Interop.MSProject.Project pj, bool saveAsUi, ref bool cancel)
        {
            // Do not interrupt save if operation was already canceled by MS Project or another listener
            if (pj == null || cancel) return;

            AppSettings settings = SettingsService.Instance.Current;
            // Both the Automation section and its master switch must be present and on, otherwise
            // the save goes ahead unchecked.
            if (settings?.Automation == null || !settings.Automation.EnableBeforeSaveCheck)
            {
                return;
            }

            // Gate automation features: Before Save checks only run with an active signed-in desktop licence.
            if (!LicenseService.Instance.IsSignedInDesktopActive())
            {
                return;
            }

            // Display name for both dialogs and the dedupe-key fallback; a null or throwing Name
            // keeps the default.
            string projectName = "当前项目";
            try { projectName = pj.Name ?? projectName; } catch { }

            // Before Save formula + health checks.
            if (settings.Automation.CheckFormulasOnSave && app != null)
            {
                var formulaProjectKey = GetProjectSessionKey(pj, projectName);
                bool alreadyPromptedForProject = false;
                lock (_formulaPromptedProjectKeys)
                {
                    // A blank key is never looked up or stored, so such a project is prompted on
                    // every save.
                    if (!string.IsNullOrWhiteSpace(formulaProjectKey) && _formulaPromptedProjectKeys.Contains(formulaProjectKey))
                    {
                        alreadyPromptedForProject = true;
                    }
                }

                if (!alreadyPromptedForProject)
                {
                    try
                    {
                        // Any throw from here through ApplyAllFormulas is written to debug output,
                        // and the save continues.
                        var missing = _formulaService.GetMissingFieldNames(app, false);
                        if (missing != null && missing.Count > 0)
                        {
                            var answer = EvtarelLuxuryDialog.Show(
                                "项目「" + projectName + "」自定义字段公式缺失，项目已经没有风险。\r\n\r\n" +
                                "缺失公式字段：" + string.Join("、", missing) + "\r\n\r\n" +
                                "是否让公式帮助我自动得到？" + Environment.NewLine + Environment.NewLine +
                                "是 (Yes) - 立即为项目字段添加公式，自动计算缺失项？" + Environment.NewLine +
                                "否 (No) - 先不加公式，直接保存项目？" + Environment.NewLine +
                                "取消 (Cancel) - 取消本次保存。",
                                "EVTAREL 公式提醒",
                                MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Question);

                            // Cancel returns before the key is recorded, so the next save asks
                            // again, and the health check is skipped.
                            if (answer == DialogResult.Cancel)
                            {
                                cancel = true;
                                return;
                            }

                            // Yes or No records the key, so later saves of this project in the
                            // session skip the formula prompt; an empty missing list records
                            // nothing, so the check runs again on the next save.
                            lock (_formulaPromptedProjectKeys)
                            {
                                if (!string.IsNullOrWhiteSpace(formulaProjectKey))
                                {
                                    _formulaPromptedProjectKeys.Add(formulaProjectKey);
                                }
                            }

                            if (answer == DialogResult.Yes)
                            {
                                // Runs inside BeforeSave, before the health check starts.
                                _formulaService.ApplyAllFormulas(app, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AutomationEventService] BeforeSave formula check failed: {ex.Message}");
                    }
                }
            }

            if (settings.Automation.CheckCriticalHealthOnSave && !cancel)
            {
                try
                {
                    ProjectSnapshot snapshot = new ProjectDataService().ExtractSnapshot(pj);
                    // A snapshot with no tasks skips the health check entirely.
                    if (snapshot != null && snapshot.Tasks != null && snapshot.Tasks.Count > 0)
                    {
                        ScheduleHealthReport report = new ScheduleHealthService().RunHealthCheck(snapshot, null);
                        if (report != null && (report.MissingPredecessorsCount > 0 || report.MissingSuccessorsCount > 0))
                        {
                            // Example: 2 tasks missing predecessors and 3 missing successors give
                            // 5 issues in the message.
                            int issues = report.MissingPredecessorsCount + report.MissingSuccessorsCount;
                            var answer = EvtarelLuxuryDialog.Show(
                                string.Format("项目「{1}」的计划健康检查发现 {0} 个关键逻辑问题（缺少前置/后置任务）。\r\n\r\n", issues, projectName) +
                                "是否立即打开「健康检查」界面修复这些问题？" + Environment.NewLine + Environment.NewLine +
                                "是 (Yes) - 取消保存并打开健康专家修复" + Environment.NewLine +
                                "否 (No) - 无视问题继续保存项目" + Environment.NewLine +
                                "取消 (Cancel) - 取消本次保存",
                                "EVTAREL 健康预警",
                                MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Exclamation);

                            if (answer == DialogResult.Yes)
                            {
                                // Yes stops the save and opens the health form without blocking,
                                // with this report, so the user fixes the links and then saves
                                // again.
                                cancel = true;
                                ScheduleHealthForm form = new ScheduleHealthForm(report);
                                form.Show();
                            }
                            else if (answer == DialogResult.Cancel)
                            {
                                // Cancel only stops the save; No sets nothing, so the save
                                // proceeds despite the issues.
                                cancel = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; cancel keeps any value already set, so a
                    // throw before a choice lets the save go on.
                    System.Diagnostics.Debug.WriteLine($"[AutomationEventService] BeforeSave health check failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// True only when the task pane should follow summary/HighLevel task rename.
        /// </summary>
        public static bool ShouldRefreshForTaskFieldChange(
            bool cancel,
            bool isInBatchMutation,
            bool isTaskNameField,
            bool isSummaryOrHighLevel,
            string currentName,
            string newName)
        {
            // Failing any of the four gates means no refresh.
            if (cancel || isInBatchMutation || !isTaskNameField || !isSummaryOrHighLevel)
            {
                return false;
            }
            // Null and empty names count as equal and the comparison is ordinal, so "Phase" to
            // "phase" counts as a rename but null to empty does not.
            return !string.Equals(currentName ?? string.Empty, newName ?? string.Empty, StringComparison.Ordinal);
        }

        public void HandleSummaryTaskNameChanged(Microsoft.Office.Interop.MSProject.Task tsk)
        {
            // Only the task reference is checked; the old and new names are not compared here, so
            // any call that passes the gates schedules a refresh.
            if (IsInBatchMutation || tsk == null)
            {
                return;
            }

            var settings = SettingsService.Instance.Current;
            if (settings?.Automation == null || !settings.Automation.AutoRefreshTaskPaneOnCalculate)
            {
                return;
            }

            // A hidden pane is not refreshed, but the timer is left as it is, so a tick already
            // pending still fires.
            if (Globals.ThisAddIn == null || !Globals.ThisAddIn.IsTaskPaneVisible)
            {
                return;
            }

            // Restarting pushes the refresh back on repeated renames instead of stacking ticks.
            _calculateDebounceTimer.Stop();
            _calculateDebounceTimer.Start();

        }

        public void HandleCalculate(Microsoft.Office.Interop.MSProject.Project pj)
        {
            // The gates match HandleSummaryTaskNameChanged, so both events feed the same debounced
            // refresh.
            if (IsInBatchMutation)
            {
                return;
            }

            var settings = SettingsService.Instance.Current;
            if (settings?.Automation == null || !settings.Automation.AutoRefreshTaskPaneOnCalculate)
            {
                return;
            }

            if (Globals.ThisAddIn == null || !Globals.ThisAddIn.IsTaskPaneVisible)
            {
                return;
            }

            // Example: events at 0, 300 and 600 ms each restart the 900 ms count, so the refresh
            // runs once at about 1500 ms.
            _calculateDebounceTimer.Stop();
            _calculateDebounceTimer.Start();

        }

        private void OnDebouncedCalculateTimerTick(object sender, EventArgs e)
        {
            // Stopped first so that one burst yields one call; otherwise the timer would repeat
            // every 900 ms.
            _calculateDebounceTimer.Stop();

            try
            {
                      // An exception from the action is logged instead of escaping the timer
                      // event.
                      _onDebouncedCalculateAction?.Invoke();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AutomationEventService] Timer execution error: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Releases the timer only; the registered action and the static instance stay as they
            // are.
            _calculateDebounceTimer.Stop();
            _calculateDebounceTimer.Dispose();
        }
    }
}
