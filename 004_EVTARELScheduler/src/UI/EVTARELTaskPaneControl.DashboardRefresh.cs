/*
 * Refreshes the schedule dashboard for the active project, keeping the old figures on screen while
 * new data loads. The header (project name and Thursday-anchored status date) is filled at once
 * from COM. A project snapshot is then reused from cache or extracted, health checks run on a
 * worker thread, and the grade and issue chips are painted. A second background pass builds
 * outline-level package summaries and the S-curve. After that the progress header and package
 * table are updated, and the Drawings and Discussion cards are linked to the single selected task.
 * Overlapping runs are coordinated through shared fields: a cancellation source, an in-flight
 * project key and a generation counter checked after every await, so only the newest run writes to
 * the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Win32;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// A null activeProject falls back to the host's active project, and forceRefresh bypasses
        /// both the in-flight dedupe and snapshot cache reuse. Every exit, including the early
        /// returns after awaits, passes through the finally block that restores the Refresh button.
        /// </summary>
        private async Task RefreshDashboardAsync(Project? activeProject, bool forceRefresh)
        {
            // Called off the UI thread, the method re-posts itself to the control's thread and
            // returns at once, so the caller's task completes before the refresh actually runs.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(async () => await RefreshDashboardAsync(activeProject, forceRefresh)));
                return;
            }
            WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);

            Project? resolvedProject = activeProject;
            if (resolvedProject == null)
            {
                try
                {
                    // Reading the active project through COM can throw, and any failure leaves the
                    // project null, which leads to the empty-state path below.
                    resolvedProject = Globals.ThisAddIn?.Application?.ActiveProject;
                }
                catch { }
            }

            string projectKey = GetProjectKey(resolvedProject);
            // Duplicate requests are dropped: a non-forced refresh is ignored while a run for the
            // same project key still holds a live, uncancelled token source. Keys compare
            // case-insensitively, and an empty key never dedupes.
            if (!forceRefresh &&
                _refreshCts != null &&
                !_refreshCts.IsCancellationRequested &&
                !string.IsNullOrEmpty(projectKey) &&
                string.Equals(_inFlightProjectKey, projectKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            UpdateUserAvatarBadge();

            // Show busy indicator on Refresh button
            if (btnRefresh != null && !btnRefresh.IsDisposed)
            {
                // The button stays disabled until the finally block of some run resets it.
                btnRefresh.Text = "⟳ Syncing...";
                btnRefresh.Enabled = false;
            }

            // Guard old refresh work with a per-run token while still allowing stale-result suppression.
            if (_refreshCts != null)
            {
                try
                {
                    // Cancelling the previous run's token makes its later token checks and
                    // token-aware Task.Run calls stop it before it writes results.
                    _refreshCts.Cancel();
                    _refreshCts.Dispose();
                }
                catch { }
                _refreshCts = null;
            }

            _refreshCts = new CancellationTokenSource();
            var token = _refreshCts.Token;
            // The in-flight key and snapshot task are reset for this run, and only the run whose
            // generation is still current clears them again in finally.
            _inFlightProjectKey = projectKey;
            _inFlightSnapshotTask = null;

            // Capture current generation ID to check if we are still the active run after async awaits
            long currentGen = Interlocked.Increment(ref _refreshGenerationId);

            // The stopwatch and lastStageMs are passed to every LogDashboardStage call, which
            // receives lastStageMs by reference at each stage.
            var refreshWatch = Stopwatch.StartNew();
            long lastStageMs = 0;
            LogDashboardStage("Refresh started", refreshWatch, ref lastStageMs, $"gen {currentGen}");

            try
            {
                Project? currentProject = resolvedProject;

                LogDashboardStage("Project resolved", refreshWatch, ref lastStageMs, currentProject != null ? "active project found" : "no active project");

                // With no project there is nothing to analyse, so the empty state is shown and the
                // run ends. Its finally still restores the button and releases the token source.
                if (currentProject == null)
                {
                    // No project open — show empty state
                    ShowEmptyState();
                    LogDashboardStage("Empty-state UI update", refreshWatch, ref lastStageMs);
                    LogDashboardStage("Refresh complete", refreshWatch, ref lastStageMs);
                    return;
                }

                // Do not clear _currentReport at top. Keep old dashboard visible while fresh data loads in background.
                if (!string.Equals(_dashboardProjectKey, projectKey, StringComparison.OrdinalIgnoreCase))
                {
                    // A different project key invalidates the displayed snapshot and resets the
                    // metrics to placeholders. For the same project the previous figures remain
                    // visible until replaced.
                    _dashboardProjectKey = projectKey;
                    _currentSnapshot = null;
                    ResetDashboardMetrics("— / 100", "Waiting for project data...");
                }

                // The project name prefers Project.Name and falls back to the file name of
                // FullName without its extension. Any COM failure keeps the default "Current
                // Project".
                UpdateCloudSyncCard(currentProject);

                // ── Load project name & status date instantly from COM (no snapshot wait!) ──
                string projName = "Current Project";
                try
                {
                    if (!string.IsNullOrWhiteSpace(currentProject.Name))
                    {
                        projName = currentProject.Name;
                    }
                    else if (!string.IsNullOrWhiteSpace(currentProject.FullName))
                    {
                        projName = Path.GetFileNameWithoutExtension(currentProject.FullName);
                    }
                }
                catch { }

                DateTime? instantStatusDate = null;
                try
                {
                    // StatusDate arrives as an object: a DateTime when set, or the string "NA"
                    // when unset. Other strings are parsed first with the current culture, then
                    // with the invariant culture, and an unparseable value leaves the date null.
                    object sdObj = currentProject.StatusDate;
                    if (sdObj is DateTime dtObj)
                    {
                        instantStatusDate = dtObj;
                    }
                    else if (sdObj is string strObj && !string.Equals(strObj, "NA", StringComparison.OrdinalIgnoreCase))
                    {
                        if (DateTime.TryParse(strObj, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime pCur) ||
                            DateTime.TryParse(strObj, CultureInfo.InvariantCulture, DateTimeStyles.None, out pCur))
                        {
                            instantStatusDate = pCur;
                        }
                    }
                }
                catch { }

                LogDashboardStage("Project identity resolved", refreshWatch, ref lastStageMs, projName);
                // A blank name is shown as "Project Schedule", and this visible name is later
                // compared with the snapshot name and used as the default discussion folder.
                string visibleProjectName = string.IsNullOrWhiteSpace(projName) ? "Project Schedule" : projName;
                // Programmatically populate project name and status date immediately
                lblProjectName.Text = visibleProjectName;
                // A status date already on a Thursday is shown unchanged, and any other day is
                // moved to its week's Thursday through SCurveService.GetThursdayOfWeek.
                if (instantStatusDate.HasValue)
                {
                    // Anchor the status date to the Thursday of its week
                    DateTime weeklyAnchorDate = instantStatusDate.Value.DayOfWeek == DayOfWeek.Thursday ?
                        instantStatusDate.Value : SCurveService.GetThursdayOfWeek(instantStatusDate.Value);
                    lblStatusDate.Text = $"●  Status Date: {weeklyAnchorDate:dd-MMM-yyyy}";
                    lblStatusDate.ForeColor = Color.FromArgb(2, 132, 199);
                }
                else
                {
                    // Without a status date, today's week Thursday is shown so the header never
                    // stays blank.
                    DateTime todayAnchor = SCurveService.GetThursdayOfWeek(DateTime.Today);
                    lblStatusDate.Text = $"●  Status Date: {todayAnchor:dd-MMM-yyyy}";
                    lblStatusDate.ForeColor = Color.FromArgb(2, 132, 199);
                }
                // Refresh repaints the header synchronously, so the name and date appear before
                // the snapshot await yields.
                pnlHeader.Refresh();
                LogDashboardStage("Fast Header UI update", refreshWatch, ref lastStageMs);

                string? requestedProjectKey = projectKey;
                // The cached snapshot is reused only when the refresh is not forced, the cache is
                // not marked dirty, it belongs to the same project key (case-insensitive), and the
                // host reports it fresh for this project.
                bool canReuseSnapshot =
                    !forceRefresh &&
                    !_isCacheDirty &&
                    _cachedSnapshot != null &&
                    string.Equals(_cachedProjectKey, requestedProjectKey, StringComparison.OrdinalIgnoreCase) &&
                    Globals.ThisAddIn.IsSnapshotFresh(currentProject, _cachedSnapshot);

                if (canReuseSnapshot)
                {
                    _currentSnapshot = _cachedSnapshot;
                    LogDashboardStage("Snapshot reused from cache", refreshWatch, ref lastStageMs, $"{_currentSnapshot.Tasks?.Count ?? 0} tasks");
                }
                else
                {
                    // The Progress instance is created on the UI thread. Each report also posts
                    // through BeginInvoke and null-checks the four extraction labels before
                    // setting them, mapping null texts to empty strings.
                    var extractionProgress = new Progress<ExtractionProgress>(p => this.BeginInvoke(new Action(() =>
                    {
                        if (lblExtractionCounter != null) lblExtractionCounter.Text = p.Counter ?? "";
                        if (lblExtractionWorkDone != null) lblExtractionWorkDone.Text = p.WorkDone ?? "";
                        if (lblExtractionWorkTotal != null) lblExtractionWorkTotal.Text = p.WorkTotal ?? "";
                        if (lblExtractionPercent != null) lblExtractionPercent.Text = p.Percent ?? "";
                    })));

                    _inFlightProjectKey = requestedProjectKey;
                    // The pending extraction is held in _inFlightSnapshotTask while awaited and
                    // cleared once this run consumes it.
                    _inFlightSnapshotTask = Globals.ThisAddIn.GetProjectSnapshotAsync(currentProject, forceRefresh, extractionProgress);

                    var extractedSnapshot = await _inFlightSnapshotTask;
                    await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                    // Each await is followed by the same four-way guard: a disposed or disposing
                    // control, a newer generation, or a cancelled token ends this run without
                    // touching fields or controls.
                    if (IsDisposed || Disposing || currentGen != Interlocked.Read(ref _refreshGenerationId) || token.IsCancellationRequested) return;

                    _inFlightSnapshotTask = null;
                    if (pnlExtractionProgress != null) pnlExtractionProgress.Visible = false;
                    // The extracted snapshot becomes both the displayed snapshot and the cache
                    // entry for this key. Clearing the dirty flag lets the next non-forced refresh
                    // of the same project reuse it if the host still considers it fresh.
                    _currentSnapshot = extractedSnapshot;
                    _cachedSnapshot = extractedSnapshot;
                    _cachedProjectKey = requestedProjectKey;
                    _isCacheDirty = false;
                    LogDashboardStage("Snapshot extraction", refreshWatch, ref lastStageMs, _currentSnapshot != null ? $"snapshot with {_currentSnapshot.Tasks?.Count ?? 0} tasks" : "snapshot null");
                }

                // Abort if a newer refresh started while we were extracting
                if (IsDisposed || Disposing || currentGen != Interlocked.Read(ref _refreshGenerationId) || token.IsCancellationRequested)
                {
                    // This guard also covers the cache-reuse branch, which had no await of its
                    // own.
                    LogDashboardStage("Refresh superseded", refreshWatch, ref lastStageMs, $"gen {currentGen} aborted");
                    return;
                }

                // A null snapshot, a null task list and an empty task list all take the "No Tasks"
                // path. The name falls back to the COM-derived name when the snapshot has none.
                if (_currentSnapshot == null || _currentSnapshot.Tasks == null || _currentSnapshot.Tasks.Count == 0)
                {
                    lblProjectName.Text = string.IsNullOrWhiteSpace(_currentSnapshot?.Name) ? projName : _currentSnapshot!.Name;
                    lblStatusDate.Text = "⚠  No tasks found in project";
                    ResetDashboardMetrics(
                        "No Tasks",
                        "Add scheduled tasks to evaluate health.");

                    if (pnlExtractionProgress != null) pnlExtractionProgress.Visible = false;
                    LogDashboardStage("Empty-state UI update", refreshWatch, ref lastStageMs);
                    LogDashboardStage("Refresh complete", refreshWatch, ref lastStageMs);
                    return;
                }

                // Only update project name if we got it from snapshot but it differs (or did not load yet)
                if (!string.IsNullOrWhiteSpace(_currentSnapshot.Name) && _currentSnapshot.Name != visibleProjectName)
                {
                    // The snapshot name replaces the header text only when it is non-blank and
                    // differs from the name already shown.
                    lblProjectName.Text = _currentSnapshot.Name;
                }

                // Only update status date if snapshot contains it and we didn't already load it instantly
                if (_currentSnapshot.StatusDate.HasValue && !instantStatusDate.HasValue)
                {
                    // The snapshot's status date is used only when COM gave none, anchored to
                    // Thursday the same way as the fast header.
                    DateTime weeklyAnchorDate = _currentSnapshot.StatusDate.Value.DayOfWeek == DayOfWeek.Thursday ?
                        _currentSnapshot.StatusDate.Value : SCurveService.GetThursdayOfWeek(_currentSnapshot.StatusDate.Value);
                    lblStatusDate.Text = $"●  Status Date: {weeklyAnchorDate:dd-MMM-yyyy}";
                    lblStatusDate.ForeColor = Color.FromArgb(2, 132, 199);
                }

                var currentHealthSnapshot = _currentSnapshot!;
                // Missing health-audit settings fall back to a default HealthAuditSettings
                // instance.
                var healthSettings = SettingsService.Instance.Current?.HealthAudit ?? new HealthAuditSettings();

                // Health checks run on the thread pool with the run's token. If the token is
                // already cancelled when Task.Run is called, the await throws
                // OperationCanceledException, which the dedicated catch below handles.
                var currentReport = await Task.Run(() => HealthCheckService.RunHealthChecks(currentHealthSnapshot, healthSettings, null, token), token);
                await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                if (IsDisposed || Disposing || currentGen != Interlocked.Read(ref _refreshGenerationId) || token.IsCancellationRequested) return;

                // _healthReportSnapshot records which snapshot the displayed report was computed
                // from.
                _currentReport = currentReport;
                _healthReportSnapshot = currentHealthSnapshot;
                LogDashboardStage("Schedule health analysis", refreshWatch, ref lastStageMs, _currentReport != null ? $"{_currentReport.TotalIssuesCount} issues" : "report null");

                // Suspend layout to apply all control updates simultaneously (preventing narrow 'squished' intermediates)
                this.SuspendLayout();
                try
                {
                    if (_currentReport != null)
                    {
                        lblGradeLetter.Text = _currentReport.HealthGrade;
                        pnlGradeBadge.BackColor = GetGradeColor(_currentReport.HealthGrade);
                        pnlGradeBadge.Invalidate();

                        lblHealthScore.Text = $"{_currentReport.HealthScore:F0} / 100";
                        lblHealthSummary.Text = $"{_currentReport.HealthStatus} ({_currentReport.TotalIssuesCount} notices)";

                        // Logic issues combine both directions of missing links. For example, 3
                        // tasks without predecessors and 2 without successors give the chip text
                        // "⚠ 5 Logic Issues".
                        int logicIssues = _currentReport.MissingPredecessorsCount + _currentReport.MissingSuccessorsCount;
                        int floatIssues = _currentReport.FloatIssuesCount;
                        int negativeLags = _currentReport.NegativeLagsCount;

                        // Logic Chip
                        if (logicIssues > 0)
                        {
                            // Each chip uses one colour pair for any non-zero count and another
                            // for zero, then is invalidated so its panel repaints with the new
                            // background.
                            lblChipLogic.Text = $"⚠ {logicIssues} Logic Issues";
                            pnlChipLogic.BackColor = Color.FromArgb(254, 243, 199);
                            lblChipLogic.ForeColor = Color.FromArgb(146, 64, 14);
                        }
                        else
                        {
                            lblChipLogic.Text = "✓ Logic OK";
                            pnlChipLogic.BackColor = Color.FromArgb(236, 253, 245);
                            lblChipLogic.ForeColor = Color.FromArgb(6, 95, 70);
                        }
                        pnlChipLogic.Invalidate();

                        // Float Chip
                        if (floatIssues > 0)
                        {
                            lblChipFloat.Text = $"⚠ {floatIssues} Float Issues";
                            pnlChipFloat.BackColor = Color.FromArgb(254, 243, 199);
                            lblChipFloat.ForeColor = Color.FromArgb(146, 64, 14);
                        }
                        else
                        {
                            lblChipFloat.Text = "✓ Float OK";
                            pnlChipFloat.BackColor = Color.FromArgb(236, 253, 245);
                            lblChipFloat.ForeColor = Color.FromArgb(6, 95, 70);
                        }
                        pnlChipFloat.Invalidate();


                        // Lags Chip
                        if (negativeLags > 0)
                        {
                            // Negative lags use a separate colour pair from the logic and float
                            // warnings.
                            lblChipLags.Text = $"⚠ {negativeLags} Negative Lags Detected";
                            pnlChipLags.BackColor = Color.FromArgb(254, 226, 226);
                            lblChipLags.ForeColor = Color.FromArgb(153, 27, 27);
                        }
                        else
                        {
                            lblChipLags.Text = "✓ No Lead / Negative Lags";
                            pnlChipLags.BackColor = Color.FromArgb(236, 253, 245);
                            lblChipLags.ForeColor = Color.FromArgb(6, 95, 70);
                        }
                        pnlChipLags.Invalidate();
                    }

                    LogDashboardStage("Health UI update", refreshWatch, ref lastStageMs);
                }
                finally
                {
                    // ResumeLayout(true) applies the pending layout once, after every chip and
                    // label has its final text.
                    this.ResumeLayout(true);
                }

                // Load configurations (captured immediately to pass exact weekly anchor to calculation thread)
                var config = SettingsService.Instance.Current ?? new AppSettings();
                // Settings are read on the UI thread before the background pass, so the worker
                // uses the anchor day, view mode and outline level as they were when this run
                // started. A missing General section anchors weeks to Thursday.
                var weeklyAnchor = config.General == null ? DayOfWeek.Thursday : config.General.DefaultWeekAnchor;
                var activeViewMode = _workPackageViewMode;
                int preferredOutlineLevel = _selectedOutlineLevel;

                // Run S-Curve and Package tables calculations in a single background thread pass to avoid UI thread stall
                string? sCurveError = null;
                var curveResult = await Task.Run(() =>
                {
                    // Available levels come from the snapshot's outline, and the preferred level is
                    // resolved against them before either the S-curve or the table is built.
                    var scService = new SCurveService();
                    var availableLevels = scService.GetAvailableOutlineLevels(currentHealthSnapshot);
                    var resolvedLevel = preferredOutlineLevel > 0 && availableLevels.Any(l => l.Level == preferredOutlineLevel)
                        ? preferredOutlineLevel
                        : scService.ResolveDefaultOutlineLevel(currentHealthSnapshot, preferredOutlineLevel);

                    SCurveResult? sc = null;
                    string? err = null;
                    List<WorkPackageScope> pkgs = new List<WorkPackageScope>();
                    Exception? pkgsError = null;

                    try
                    {
                        // The dashboard curve is the whole project's in both modes; Outline mode
                        // computes it only for a resolved level above zero, otherwise it stays null.
                        if (activeViewMode == WorkPackageViewMode.Trades || resolvedLevel > 0)
                        {
                            sc = scService.GenerateSCurve(currentHealthSnapshot, SCurveFrequency.Weekly, weeklyAnchor);
                        }
                    }
                    catch (Exception ex)
                    {
                        err = sCurveError = ex.Message;
                    }

                    try
                    {
                        // The S-curve and package table are built in separate try blocks, so a
                        // failure in one leaves the other intact. Packages with no tasks are
                        // dropped.
                        var packages = activeViewMode == WorkPackageViewMode.Outline
                            ? scService.CalculateOutlineWorkPackageProgress(currentHealthSnapshot, resolvedLevel)
                            : scService.CalculateAllWorkPackageProgress(currentHealthSnapshot);
                        pkgs = packages.Where(p => p != null && p.DescendantTaskIds != null && p.DescendantTaskIds.Count > 0).ToList();
                    }
                    catch (Exception ex)
                    {
                        pkgsError = new InvalidOperationException("Package calc error: " + ex.Message, ex);
                    }

                      // The payload carries everything the UI step needs, so no
                      // background-computed value is read from shared fields.
                      DashboardSCurvePayload payload = new();
                      payload.ViewMode = activeViewMode;
                      payload.AvailableOutlineLevels = availableLevels;
                      payload.ResolvedOutlineLevel = resolvedLevel;
                      payload.SCurve = sc;
                      payload.Packages = pkgs;
                      payload.PackagesError = pkgsError;
                      return payload;
                }, token);

                await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                // The worker received the token, so a run cancelled before the pass started throws
                // here. One that finished is caught by this guard instead.
                if (IsDisposed || Disposing || currentGen != Interlocked.Read(ref _refreshGenerationId) || token.IsCancellationRequested) return;

                _currentSCurve = curveResult.SCurve;
                _sCurveSnapshot = currentHealthSnapshot;
                // Cached package tables belong to the previous snapshot, so they are cleared
                // before this run stores its own table.
                _packageProgressCache.Clear();

                // Write output on UI thread cleanly (prevents thread crashes)
                _availableOutlineLevels = curveResult.AvailableOutlineLevels ?? new List<OutlineLevelSummary>();
                // With no outline levels available, the view falls back to Trades mode.
                if (_availableOutlineLevels.Count == 0)
                {
                    _workPackageViewMode = WorkPackageViewMode.Trades;
                }
                // The user's selected level is kept if it still exists and is replaced by the
                // resolved level when it is unset or no longer present.
                if (_selectedOutlineLevel <= 0 || !_availableOutlineLevels.Any(l => l.Level == _selectedOutlineLevel))
                {
                    _selectedOutlineLevel = curveResult.ResolvedOutlineLevel;
                }

                LogDashboardStage("S-Curve calculation", refreshWatch, ref lastStageMs, _currentSCurve != null ? $"{_currentSCurve.Points?.Count ?? 0} points" : (sCurveError != null ? $"S-Curve error: {sCurveError}" : "result null"));

                this.SuspendLayout();
                try
                {
                    if (_currentSCurve != null && _currentSCurve.Points != null && _currentSCurve.Points.Count > 0)
                    {
                        var today = _currentSCurve.StatusDate.Date;
                        SCurvePoint? activePoint = null;
                        // The active point is the last point, in list order, dated on or before
                        // the curve's status date.
                        for (int i = 0; i < _currentSCurve.Points.Count; i++)
                        {
                            if (_currentSCurve.Points[i].Date.Date <= today)
                            {
                                activePoint = _currentSCurve.Points[i];
                            }
                        }

                        // When every point is later than the status date, the first point is used.
                        if (activePoint == null)
                        {
                            activePoint = _currentSCurve.Points[0];
                        }

                        _plannedPercent = activePoint.PlannedCumulativePercent;
                        // A missing actual percentage counts as 0, and missing per-point delay
                        // days fall back to the curve-wide value.
                        _actualPercent = activePoint.ActualCumulativePercent ?? 0;
                        _aheadDelayDays = activePoint.AheadDelayDays ?? _currentSCurve.CurrentAheadDelayDays;

                        lblPlannedHeader.Text = $"Planned: {_plannedPercent:F1}%";
                        lblActualHeader.Text = $"Actual: {_actualPercent:F1}%";
                        // The actual label is right-aligned with a 14 px margin but kept at least
                        // 10 px right of the planned label. For example, card width 300 and
                        // preferred width 80 give 206, but if the planned label ends at 210, it
                        // moves to 220.
                        lblActualHeader.Left = Math.Max(lblPlannedHeader.Right + 10, pnlProgressCard.Width - 14 - lblActualHeader.PreferredWidth);

                        // Variance is computed from planned and actual percentages by
                        // CalculateRoundedVariance.
                        var variance = ProgressRowClipboardHelper.CalculateRoundedVariance(_plannedPercent, _actualPercent);

                        // Treat a negligible variance as neutral status
                        if (Math.Abs(variance) < 0.05)
                        {
                            // Anything under 0.05 in magnitude (for example 0.04) shows as on
                            // track, with zero delay days, so rounding noise does not raise an
                            // ahead or behind badge.
                            variance = 0;
                            _aheadDelayDays = 0;
                        }

                        _hasOverallProgressData = true;
                        UpdateVarianceBadge(variance, _aheadDelayDays);
                        UpdateOverallCopyButtonState();
                        pnlProgressBarContainer.Invalidate();
                    }
                    else if (sCurveError != null)
                    {
                        _hasOverallProgressData = false;
                        _plannedPercent = 0;
                        _actualPercent = 0;
                        lblPlannedHeader.Text = "Planned: —";
                        lblActualHeader.Text = "Actual: —";
                        lblVarianceBadge.Text = "—";
                        UpdateOverallCopyButtonState();
                        pnlProgressBarContainer.Invalidate();
                    }

                    LogDashboardStage("Progress UI update", refreshWatch, ref lastStageMs);

                    UpdateWorkPackageModeToggleAppearance();
                    RebuildOutlineLevelBarUI();

                    // On a package calculation error, the previous table and cache stay as they
                    // were.
                    if (curveResult.PackagesError == null)
                    {
                        _currentPackages = curveResult.Packages;
                        // The table is cached under its view mode and resolved level, which is the
                        // key GetPackageCacheKey derives.
                        _packageProgressCache[GetPackageCacheKey(curveResult.ViewMode, curveResult.ResolvedOutlineLevel)] = _currentPackages;
                        UpdateWorkPackagesCardUI(_currentPackages);
                    }
                    
                    LogDashboardStage("Work packages update", refreshWatch, ref lastStageMs);
                }
                finally
                {
                    this.ResumeLayout(true);
                }

                // Extract Drawings context details from active selected task
                Selection? activeSelection = null;
                Tasks? selectedTasks = null;
                Microsoft.Office.Interop.MSProject.Task? activeTask = null;
                try
                {
                    activeSelection = Globals.ThisAddIn?.Application?.ActiveSelection;
                    selectedTasks = activeSelection?.Tasks;
                    // Drawing and discussion context is loaded only when exactly one task is
                    // selected. The COM Tasks collection is 1-based, hence index 1.
                    if (selectedTasks != null && selectedTasks.Count == 1)
                    {
                        activeTask = selectedTasks[1];
                        // The WBS code falls back to the outline number and then to the task ID,
                        // each read guarded separately because any COM property read can throw.
                        string? wbs = null;
                        try { wbs = activeTask.WBS; } catch { }
                        if (string.IsNullOrWhiteSpace(wbs)) try { wbs = activeTask.OutlineNumber; } catch { }
                        if (string.IsNullOrWhiteSpace(wbs)) try { wbs = activeTask.ID.ToString(); } catch { }

                        // The task ID falls back to the WBS value when it cannot be read.
                        string? taskId = null;
                        try { taskId = activeTask.ID.ToString(); } catch { }
                        if (string.IsNullOrWhiteSpace(taskId)) taskId = wbs;

                        string? taskName = null;
                        try { taskName = activeTask.Name; } catch { }

                        // The folder defaults to the visible project name. It becomes the cached
                        // mapping's folder joined with the project name by "/" when a mapping with
                        // a non-blank folder exists for FullName, or for Name when FullName is
                        // null.
                        string projFolder = visibleProjectName;
                        try
                        {
                            string fullName = currentProject.FullName ?? currentProject.Name;
                            var mapping = ProjectIdentityService.GetCachedMapping(fullName);
                            if (mapping != null && !string.IsNullOrWhiteSpace(mapping.ProjectFolder))
                            {
                                projFolder = $"{mapping.ProjectFolder}/{currentProject.Name}";
                            }
                        }
                        catch { }

                        // Without any identifier for the task, both cards keep their current
                        // content.
                        if (!string.IsNullOrWhiteSpace(wbs))
                        {
                            UpdateDrawingsCard(projFolder, wbs);
                            UpdateDiscussionCard(projFolder, taskId, taskName ?? "", wbs);
                        }
                    }
                }
                catch { }
                finally
                {
                    // The task, its collection and the selection are released in the finally
                    // block, in reverse order of acquisition, so the COM references are freed even
                    // when a property read throws.
                    EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(activeTask);
                    EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(selectedTasks);
                    EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(activeSelection);
                }

                // Footer status log format
                lblFooterStatus.Text = $"{(LicenseService.LoadEncryptedToken() == null ? "○ Local Mode" : "● Live Sync Active")}  •  Updated {DateTime.Now:HH:mm:ss}";
                lblFooterStatus.ForeColor = Color.FromArgb(100, 116, 139);

                // The footer is stamped with the local time of this completed run, and the mode
                // label depends on whether LoadEncryptedToken returns null.
                if (pnlExtractionProgress != null) pnlExtractionProgress.Visible = false;

                LogDashboardStage("Refresh complete", refreshWatch, ref lastStageMs);
            }
            catch (OperationCanceledException)
            {
                LogDashboardStage("Refresh cancelled", refreshWatch, ref lastStageMs, $"gen {currentGen}");
                WinFormsDpiHelper.RunOnUiThread(this, () =>
                {
                    // Keep existing UI state; a newer refresh is already running.
                });
            }
            catch (Exception ex)
            {
                // Any other failure logs the exception type, clears the health report and its
                // snapshot, and resets the metrics to an error state.
                LogDashboardStage("Refresh failed", refreshWatch, ref lastStageMs, ex.GetType().Name);
                WinFormsDpiHelper.RunOnUiThread(this, () =>
                {
                    lblFooterStatus.Text = "⚠ Schedule check failed. Please reopen project.";
                    lblFooterStatus.ForeColor = Color.FromArgb(153, 27, 27);
                    _currentReport = null;
                    _healthReportSnapshot = null;
                    if (pnlExtractionProgress != null) pnlExtractionProgress.Visible = false;
                    ResetDashboardMetrics("Error", "Failed to analyze schedule.");
                });
            }
            finally
            {
                // Release in-flight state only if this run is still the latest; never dispose a newer run's CTS.
                if (currentGen == Interlocked.Read(ref _refreshGenerationId))
                {
                    // Only the newest generation clears the in-flight key and task and disposes
                    // its own token source. A superseded run must leave these fields to the run
                    // that replaced it.
                    _inFlightSnapshotTask = null;
                    _inFlightProjectKey = null;
                    if (_refreshCts != null)
                    {
                        try { _refreshCts.Dispose(); } catch { }
                        _refreshCts = null;
                    }
                }

                // The button reset is marshalled to the UI thread because a failure may leave the
                // run on another thread.
                WinFormsDpiHelper.RunOnUiThread(this, () =>
                {
                    // Always restore Refresh button to idle state here
                    if (btnRefresh != null && !btnRefresh.IsDisposed)
                    {
                        btnRefresh.Text = "⟳ Refresh";
                        btnRefresh.Enabled = true;
                    }
                });
            }
        }
    }
}
