/*
 * Drives the S-curve window's toolbar actions: it lays out toolbar rows, recomputes and overlays a
 * saved-baseline curve, fetches and overlays historical cloud cutoff points, opens the risk
 * forecast dialog, and exports the curve to PowerPoint or Excel on background tasks. The overlays
 * share state held on the form: the current snapshot and result, baselineCurveResult, the cached
 * _cloudCutoffs list, and the showBaselineCurve and showCloudCutoffs flags. Each toggle flips its
 * flag, refreshes its button and the summary banner, then calls RebuildChart. RebuildChart
 * recreates the chart, so the series builders read the flags again. Frequency, anchor and scope
 * handlers feed their selections into RefreshChartIfReady.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Linq;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Provides a UI to use this calculation engine:
    ///- Pick Frequency (Weekly, Fortnightly, or Monthly)
    ///- Pick a specific Package (or "All Scopes")
    ///- Display it immediately in a data grid and optionally a chart.
    /// </summary>
    public partial class SCurveForm : Form
    {
        /// <summary>
        /// Builds a single-row table that fills its parent, with one column per style passed.
        /// Callers size a toolbar just by listing ColumnStyle values, and passing no styles yields
        /// a zero-column row.
        /// </summary>
        private static TableLayoutPanel CreateToolbarRow(Color background, params ColumnStyle[] columns)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns.Length,
                RowCount = 1,
                BackColor = background,
                Margin = new Padding(0)
            };
            foreach (ColumnStyle column in columns) row.ColumnStyles.Add(column);
            // The one row takes 100% of the height, so it always spans the whole toolbar band.
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            return row;
        }

        /// <summary>
        /// Re-parents an existing control into the given toolbar row, always in row 0. Adding the
        /// control first and then setting its cell position places it in the requested column
        /// rather than in the next free cell.
        /// </summary>
        private static void MoveToolbarControl(Control control, TableLayoutPanel row, int column)
        {
            row.Controls.Add(control);
            row.SetCellPosition(control, new TableLayoutPanelCellPosition(column, 0));
        }

        /// <summary>
        /// Rebuilds baselineCurveResult so the baseline overlay uses exactly the period dates and
        /// labels of the current planned/actual result, then refreshes the toggle button from it.
        /// </summary>
        private void RecomputeBaselineCurve()
        {
            // With no snapshot or no plotted points there is nothing to align to. An empty result
            // is stored in place of null, and the button is refreshed from it.
            if (snapshot == null || result == null || result.Points == null || result.Points.Count == 0)
            {
                baselineCurveResult = new BaselineCurveResult();
                UpdateBaselineButtonState();
                return;
            }

            // Boundaries and labels are filled in step, so index n of each list describes the same
            // period. A null point is skipped in both lists together.
            var boundaries = new List<DateTime>(result.Points.Count);
            var labels = new List<string>(result.Points.Count);
            for (int i = 0; i < result.Points.Count; i++)
            {
                var point = result.Points[i];
                if (point == null)
                {
                    continue;
                }

                boundaries.Add(point.Date);
                labels.Add(point.PeriodLabel);
            }

            // All-scopes mode passes a null scope. Before the toolbar controls exist, the combo
            // box cannot be read, so the scope of the current result is used instead.
            var scopeForRecompute = isAllScopesMode ? null : (controlsInitialized ? GetSelectedScope() : result.Scope);
            baselineCurveResult = ScheduleAnalyticsApiClient.ComputeBaselineSCurve(
                snapshot,
                scopeForRecompute,
                boundaries,
                result.StatusDate,
                labels);

            // When the schedule has no baseline, the overlay flag is cleared. A later rebuild then
            // skips the series, and the button shows its unavailable state.
            if (baselineCurveResult == null || !baselineCurveResult.HasBaselineData)
            {
                showBaselineCurve = false;
            }

            UpdateBaselineButtonState();
        }

        /// <summary>
        /// Sets the baseline button's text, colours and tooltip from two facts: whether a baseline
        /// exists, and whether it is currently shown. It returns early until the button has been
        /// created.
        /// </summary>
        private void UpdateBaselineButtonState()
        {
            if (toggleBaselineButton == null)
            {
                return;
            }

            bool hasBaseline = baselineCurveResult != null && baselineCurveResult.HasBaselineData;

            // There are three states: shown (check mark and blue pill), available but hidden (grey
            // with a strong border and primary text), and unavailable (grey with muted text and a
            // light border).
            if (showBaselineCurve && hasBaseline)
            {
                toggleBaselineButton.Text = "✓ Baseline";
                toggleBaselineButton.NormalBackColor = EvtarelDesignTokens.BluePillBg;
                toggleBaselineButton.HoverBackColor = EvtarelDesignTokens.BluePillHover;
                toggleBaselineButton.PressedBackColor = Color.FromArgb(125, 211, 252);
                toggleBaselineButton.BorderColor = EvtarelDesignTokens.BluePrimary;
                toggleBaselineButton.ForeColor = EvtarelDesignTokens.BlueHover;
            }
            else if (hasBaseline)
            {
                toggleBaselineButton.Text = "📐 Baseline";
                toggleBaselineButton.NormalBackColor = EvtarelDesignTokens.GreyCanvas;
                toggleBaselineButton.HoverBackColor = EvtarelDesignTokens.GreyElevated;
                toggleBaselineButton.PressedBackColor = EvtarelDesignTokens.GreyBorder;
                toggleBaselineButton.BorderColor = EvtarelDesignTokens.GreyBorderStrong;
                toggleBaselineButton.ForeColor = EvtarelDesignTokens.GreyPrimary;
            }
            else
            {
                toggleBaselineButton.Text = "📐 Baseline";
                toggleBaselineButton.NormalBackColor = EvtarelDesignTokens.GreyCanvas;
                toggleBaselineButton.HoverBackColor = EvtarelDesignTokens.GreyElevated;
                toggleBaselineButton.PressedBackColor = EvtarelDesignTokens.GreyBorder;
                toggleBaselineButton.BorderColor = EvtarelDesignTokens.GreyBorder;
                toggleBaselineButton.ForeColor = EvtarelDesignTokens.GreyMuted;
            }

            if (controlToolTip != null)
            {
                if (hasBaseline)
                {
                    // The finish date is formatted with the invariant culture, so month
                    // abbreviations do not follow the user's locale. A missing finish shows as a
                    // dash.
                    string finish = baselineCurveResult.BaselineFinishDate.HasValue
                        ? baselineCurveResult.BaselineFinishDate.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                        : "-";
                    controlToolTip.SetToolTip(
                        toggleBaselineButton,
                        string.Format(CultureInfo.InvariantCulture,
                            "Toggle MS Project Baseline S-Curve ({0} baseline tasks · Finish {1}; excludes Flag1 & 0-weight milestones).",
                            baselineCurveResult.BaselineTaskCount,
                            finish));
                }
                else
                {
                    controlToolTip.SetToolTip(
                        toggleBaselineButton,
                        "No saved MS Project baseline found in this schedule. Set a Baseline in MS Project to compare.");
                }
            }
        }

        /// <summary>
        /// Clicking when there is no baseline toggles nothing. Instead, a tooltip explaining how to
        /// set a baseline appears 36 pixels above the button for 3.2 seconds.
        /// </summary>
        private void ToggleBaselineButton_Click(object sender, EventArgs e)
        {
            if (baselineCurveResult == null || !baselineCurveResult.HasBaselineData)
            {
                if (controlToolTip != null)
                {
                    controlToolTip.Show(
                        "No MS Project baseline dates found in this schedule (Project → Set Baseline).",
                        toggleBaselineButton,
                        0,
                        -36,
                        3200);
                }
                return;
            }

            // The flag is flipped first because the button, the banner and the rebuilt chart all
            // read it.
            showBaselineCurve = !showBaselineCurve;
            UpdateBaselineButtonState();
            UpdateSummaryBanner();
            RebuildChart();
        }

        /// <summary>
        /// Adds the dash-dot blue baseline spline to whichever chart, area and legend are passed
        /// in. It does nothing unless the overlay is on, baseline points exist, and both the chart
        /// and the area are given.
        /// </summary>
        private void AddBaselineSeriesToChart(Chart targetChart, ChartArea targetArea, string legendName)
        {
            if (!showBaselineCurve || baselineCurveResult == null || !baselineCurveResult.HasBaselineData || baselineCurveResult.Points == null || baselineCurveResult.Points.Count == 0 || targetChart == null || targetArea == null)
            {
                return;
            }

            var series = new Series("Baseline")
            {
                ChartArea = targetArea.Name,
                ChartType = SeriesChartType.Spline,
                Color = EvtarelDesignTokens.BluePrimary,
                BorderWidth = 2,
                BorderDashStyle = ChartDashStyle.DashDot,
                MarkerStyle = MarkerStyle.Triangle,
                MarkerSize = 5,
                MarkerColor = EvtarelDesignTokens.BluePrimary,
                XValueType = ChartValueType.DateTime,
                YValueType = ChartValueType.Double,
                LegendToolTip = "MS Project Saved Baseline S-Curve (excludes Flag1 & 0-weight milestones)"
            };
            // LineTension 0.5 softens the spline between periods. Smart labels let the chart move
            // percentage labels that would overlap.
            series["LineTension"] = "0.5";
            series.SmartLabelStyle.Enabled = true;

            for (int i = 0; i < baselineCurveResult.Points.Count; i++)
            {
                var bp = baselineCurveResult.Points[i];
                if (bp == null)
                {
                    continue;
                }

                // AddXY returns the index of the new point, and that index is used to style the
                // point's font, label and tooltip.
                int idx = series.Points.AddXY(bp.Date, bp.BaselineCumulativePercent);
                var dp = series.Points[idx];
                dp.Font = FontUi75Bold;
                dp.LabelForeColor = EvtarelDesignTokens.BlueHover;
                // Baseline labels follow the planned-labels switch and use one decimal place with
                // the invariant culture.
                if (showPlannedLabels)
                {
                    dp.Label = bp.BaselineCumulativePercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
                }

                var baseTooltip = string.Format(
                    CultureInfo.InvariantCulture,
                    "Baseline ({0})\nDate: {1:yyyy-MM-dd}\nBaseline: {2:0.0}%",
                    string.IsNullOrEmpty(bp.PeriodLabel) ? "Period" : bp.PeriodLabel,
                    bp.Date,
                    bp.BaselineCumulativePercent);

                // The planned value is paired with the baseline point by the same loop index i.
                // When the result has fewer points, the tooltip simply leaves out the comparison
                // lines.
                if (result != null && result.Points != null && i < result.Points.Count && result.Points[i] != null)
                {
                    double plannedPct = result.Points[i].PlannedCumulativePercent;
                    // Variance is planned minus baseline, rounded to one decimal, and the format
                    // always shows a sign. Planned 42.3% against baseline 40.0% shows +2.3%, 38.0%
                    // against 40.0% shows -2.0%, and equal values show 0.0%.
                    double variance = Math.Round(plannedPct - bp.BaselineCumulativePercent, 1);
                    baseTooltip += string.Format(
                        CultureInfo.InvariantCulture,
                        "\nPlanned: {0:0.0}%\nPlan vs Baseline: {1:+0.0;-0.0;0.0}%",
                        plannedPct,
                        variance);
                }

                dp.ToolTip = baseTooltip;
            }

            targetChart.Series.Add(series);
            // The legend is assigned only when a name is given; otherwise the series keeps the
            // chart's default legend.
            if (!string.IsNullOrEmpty(legendName))
            {
                series.Legend = legendName;
            }
        }

        /// <summary>
        /// Opens the Monte Carlo forecast dialog modally. Before this form has a window handle, the
        /// Project main window is used as the owner, so the dialog still gets a parent.
        /// </summary>
        private async void ForecastRiskButton_Click(object sender, EventArgs e)
        {
            await ResolveCloudProjectAsync();
            var owner = IsHandleCreated ? (IWin32Window)this : WindowWrapper.GetProjectWindow();
            // All-scopes mode forecasts the whole project by passing a null scope.
            var scopeForForecast = isAllScopesMode ? null : GetSelectedScope();
            using (var monteCarloDialog = new MonteCarloForecastDialog(
                snapshot,
                result,
                scopeForForecast,
                _resolvedCloudProjectId,
                _resolvedCloudProjectFolder,
                GetActiveProjectIdentifier()))
            {
                WinFormsDpiHelper.ShowDialogOwned(monteCarloDialog, owner);
            }
        }

        /// <summary>
        /// Exports to PowerPoint in one of two ways: a server-built outline deck with one curve per
        /// selected work package, or a locally built presentation for the current scope. The heavy
        /// work runs on a thread-pool task while the button is disabled and the wait cursor shows.
        /// </summary>
        private async void ExportPptxButton_Click(object sender, EventArgs e)
        {
            ExportOptions options;
            int monthlyAnchor;
            // The options dialog opens with fixed defaults (Monday week start, day 1 of the month)
            // rather than the toolbar's current selections. The monthly anchor chosen in the
            // dialog is kept for the local export, and outline scopes are offered only in Outline
            // view mode.
            using (var optionsForm = new ExportOptionsForm(
                DayOfWeek.Monday,
                StartWeekOption.Monday,
                1,
                StartMonthOption.First,
                snapshot,
                GetSelectedFrequency(),
                currentScopeViewMode == WorkPackageViewMode.Outline ? GetOutlineExportScopes() : null,
                currentOutlineLevel))
            {
                if (optionsForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                options = optionsForm.Options;
                monthlyAnchor = options.MonthlyAnchorDay;
            }

            // Only non-null, in-scope outline scopes are charted. An outline export with none of
            // them still takes the outline path, with an empty curve list.
            List<WorkPackageScope> outlineScopes = options.ExportOutlinePptx ? options.OutlineScopes : null;
            List<WorkPackageScope> chartedScopes = new List<WorkPackageScope>();
            if (outlineScopes != null)
            {
                for (int scopeIndex = 0; scopeIndex < outlineScopes.Count; scopeIndex++)
                {
                    WorkPackageScope candidate = outlineScopes[scopeIndex];
                    if (candidate != null && candidate.IsInScope) chartedScopes.Add(candidate);
                }
            }

            using (var saveDialog = new SaveFileDialog())
            {
                // The default file name is the project name, falling back to the snapshot name.
                // The name is passed through SanitizeFileName.
                saveDialog.FileName = EVTARELSchedulerRibbon.SanitizeFileName(result.ProjectName ?? snapshot.Name);
                saveDialog.Filter = "PowerPoint Presentation (*.pptx)|*.pptx|All Files (*.*)|*.*";
                saveDialog.DefaultExt = "pptx";
                saveDialog.AddExtension = true;
                saveDialog.Title = "Export S-Curve to PowerPoint";

                if (saveDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The shared busy flag is raised here too, so an Excel export clicked during a
                // PowerPoint export returns immediately.
                _isExportingExcel = true;
                // Called before the first await so that the continuations have a Windows Forms
                // context to return to.
                WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
                this.Cursor = Cursors.WaitCursor;
                if (sender is Control pptxButton)
                {
                    pptxButton.Enabled = false;
                }

                SCurveFrequency selectedFrequency = GetSelectedFrequency();
                DayOfWeek selectedWeeklyAnchor = GetSelectedWeeklyAnchor();

                try
                {
                    List<DateTime> sharedBoundaries = GetSharedPeriodBoundaries(false);
                    // The outline request is built on the UI thread, before the task starts, using
                    // period boundaries from the screen result's frequency and anchors so every scope
                    // shares the displayed dates. It is null when no outline deck was requested or
                    // when the file on disk no longer matches the snapshot. A null request sends the
                    // export down the local path below.
                    var outlineRequest = outlineScopes == null
                        ? null
                        : BuildOutlinePptxRequest(
                            snapshot.FilePath,
                            options.OutlineExportLevel,
                            false,
                            chartedScopes,
                            result,
                            new SCurveCalculator().GetPeriodBoundaries(snapshot, result.StatusDate, result.Frequency, result.WeeklyAnchorDay, result.MonthlyAnchorDay));
                    await Task.Run(() =>
                    {
                        if (outlineRequest != null)
                        {
                            var api = (ApiClientBase)ScheduleAnalyticsApiClient.Instance;
                            object[] args = new object[] { outlineRequest, options.DeliveryInsights, options.LookAheadFilter, options.Columns };
                            // The structured outline is posted with a 240000 ms (four-minute)
                            // timeout. Anything other than a 2xx status with a non-empty body is
                            // turned into an exception carrying the server's message.
                            PptxResponse response = api.PostPptx("api/s-curve/export-outline/structured", args, 240000);
                            if (response == null || response.StatusCode < 200 || response.StatusCode >= 300 || response.Content == null || response.Content.Length == 0)
                            {
                                throw new InvalidOperationException(response == null ? "The PowerPoint service did not return a response." : api.ExtractServerMessage(response));
                            }

                            // The returned bytes are written through AtomicFileWriter, and the
                            // outline branch ends here, skipping the local build.
                            AtomicFileWriter.WriteAllBytes(saveDialog.FileName, response.Content);
                            return;
                        }

                        // The local path recalculates the curve for the current scope (null in
                        // all-scopes mode), using the monthly anchor chosen in the dialog and the
                        // shared period boundaries.
                        SCurveResult exportResult = new SCurveService().GenerateSCurveForScope(
                            snapshot,
                            isAllScopesMode ? null : result.Scope,
                            result.StatusDate,
                            selectedFrequency,
                            selectedWeeklyAnchor,
                            monthlyAnchor,
                            sharedBoundaries);
                        // Look-ahead data is calculated only when Delivery Insights is ticked,
                        // with the filter's start and end dates normalized first. Otherwise, null
                        // is passed to the exporter.
                        LookaheadCalculationResult pptxLookahead = options.DeliveryInsights
                            ? LookaheadCalculator.Calculate(snapshot, exportResult.Scope, LookaheadCalculator.NormalizeStartDate(options.LookAheadFilter.StartDate), LookaheadCalculator.NormalizeEndDate(options.LookAheadFilter.EndDate), options.LookAheadFilter.ActivityType, options.LookAheadFilter.LookAheadTypes, options.LookAheadFilter.FilterAnchorScope, options.LookAheadFilter.WorkPackageScopes, null)
                            : null;

                        new PowerPointExportService().ExportSCurvePresentation(
                            snapshot,
                            exportResult,
                            saveDialog.FileName,
                            options,
                            pptxLookahead);
                    });

                    // Back on the UI thread, the success toast is shown only if the form still
                    // exists, since the user may have closed it during the export.
                    await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                    if (!IsDisposed && !Disposing)
                    {
                        EvtarelCornerToast.ShowSuccess("Export Complete", "PowerPoint presentation exported successfully.", this, 3400);
                    }
                }
                catch (Exception ex)
                {
                    // The message is copied before marshalling, so the UI callback needs only the
                    // text.
                    string message = ex.Message;
                    WinFormsDpiHelper.RunOnUiThread(this, delegate
                    {
                        if (!IsDisposed && !Disposing)
                        {
                            EvtarelLuxuryDialog.Show(this, "An error occurred while exporting to PowerPoint:\n" + message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    });
                }
                finally
                {
                    // The busy flag is cleared at once. The cursor and button reset are posted to
                    // the UI thread and skipped if the form has been disposed.
                    _isExportingExcel = false;
                    WinFormsDpiHelper.RunOnUiThread(this, delegate
                    {
                        if (!IsDisposed && !Disposing)
                        {
                            Cursor = Cursors.Default;
                            if (sender is Control pptxButtonControl)
                            {
                                pptxButtonControl.Enabled = true;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Builds the server request for an outline deck. It returns null if the project file has
        /// changed since the snapshot was taken. Otherwise, it maps each scope's summary task to
        /// its MS Project Unique ID and pairs that ID with a curve calculated on the shared
        /// boundaries.
        /// </summary>
        private OutlinePptxRequest BuildOutlinePptxRequest(
            string sourcePath,
            int outlineLevel,
            bool allLevelScopes,
            List<WorkPackageScope> scopes,
            SCurveResult screenResult,
            List<DateTime> sharedBoundaries)
        {
            DateTime saved = snapshot.SavedProjectWriteTimeUtc;
            // The write time is checked before and after hashing. A save that lands while the file
            // is being hashed therefore also yields null, rather than a hash that does not match
            // the snapshot.
            if (System.IO.File.GetLastWriteTimeUtc(sourcePath) != saved)
            {
                return null;
            }

            // An empty hash is treated the same as a changed file.
            var fileHash = ProjectIdentityService.ComputeSha256(sourcePath);
            if (string.IsNullOrWhiteSpace(fileHash) || System.IO.File.GetLastWriteTimeUtc(sourcePath) != saved)
            {
                return null;
            }

            // Maps task Id to Uid. If two tasks share an Id, the later one in snapshot order wins.
            var uidByTaskId = new Dictionary<int, int>();
            foreach (var task in snapshot.Tasks)
            {
                if (task != null) uidByTaskId[task.Id] = task.Uid;
            }

            var curves = new List<KeyValuePair<int, SCurveResult>>(scopes.Count);
            var calculator = new SCurveCalculator();
            foreach (var scope in scopes)
            {
                int uid;
                // A missing entry, or a Uid of zero or less, stops the whole request with an
                // exception, so no partial deck is ever requested.
                if (!uidByTaskId.TryGetValue(scope.SummaryTaskId, out uid) || uid <= 0)
                {
                    throw new InvalidOperationException("A selected work package has no MS Project Unique ID.");
                }

                // The on-screen scope is matched by reference, not by value, and reuses the
                // already calculated screen result. Every other scope is recalculated with the
                // screen result's status date, frequency and anchors, so all the curves line up.
                var curve = ReferenceEquals(screenResult.Scope, scope)
                    ? screenResult
                    : calculator.Calculate(
                        snapshot,
                        scope,
                        screenResult.StatusDate,
                        screenResult.Frequency,
                        screenResult.WeeklyAnchorDay,
                        screenResult.MonthlyAnchorDay,
                        sharedBoundaries);
                // An empty curve for any selected package also aborts the request, naming the
                // package by its WBS code and clean name.
                if (curve.Points.Count == 0)
                {
                    throw new InvalidOperationException("There is no scheduled progress for " + scope.WbsCode + " " + scope.CleanName + ".");
                }

                curves.Add(new KeyValuePair<int, SCurveResult>(uid, curve));
            }

            // Overall carries the screen result, so the deck's overall curve is whatever is
            // currently displayed.
            return new OutlinePptxRequest
            {
                FileHash = fileHash,
                Level = outlineLevel,
                AllLevelScopes = allLevelScopes,
                Overall = screenResult,
                Curves = curves
            };
        }
        /// <summary>
        /// Picks the project name used to identify the cloud project. The active MS Project
        /// project's name wins, then the snapshot name, then the result's project name. The value
        /// returned is never null.
        /// </summary>
        private string GetActiveProjectIdentifier()
        {
            string candidate = snapshot?.Name;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                candidate = result?.ProjectName;
            }

            // Any failure while reading the Project object model is ignored, leaving the fallback
            // name already chosen.
            try
            {
                var app = Globals.ThisAddIn?.Application?.ActiveProject;
                if (app != null && !string.IsNullOrWhiteSpace(app.Name))
                {
                    candidate = app.Name;
                }
            }
            catch
            {
                // Fallbacks are already gathered.
            }

            return candidate ?? string.Empty;
        }

        /// <summary>
        /// Sets one of two states. When cutoffs are shown, the button is amber and shows the point
        /// count when there is one, so five cached points read "☁ Cutoffs (5)". When they are
        /// hidden, the button is a neutral slate.
        /// </summary>
        private void UpdateCloudCutoffsButtonState()
        {
            if (toggleCloudCutoffsButton == null)
            {
                return;
            }

            if (showCloudCutoffs)
            {
                int count = _cloudCutoffs != null ? _cloudCutoffs.Count : 0;
                toggleCloudCutoffsButton.Text = count > 0 ? $"☁ Cutoffs ({count})" : "☁ Cutoffs ON";
                toggleCloudCutoffsButton.NormalBackColor = Color.FromArgb(254, 243, 199);
                toggleCloudCutoffsButton.HoverBackColor = Color.FromArgb(253, 230, 138);
                toggleCloudCutoffsButton.PressedBackColor = Color.FromArgb(252, 211, 77);
                toggleCloudCutoffsButton.BorderColor = Color.FromArgb(245, 158, 11);
                toggleCloudCutoffsButton.ForeColor = Color.FromArgb(180, 83, 9);
            }
            else
            {
                toggleCloudCutoffsButton.Text = "☁ Cloud Cutoffs";
                toggleCloudCutoffsButton.NormalBackColor = Color.FromArgb(248, 250, 252);
                toggleCloudCutoffsButton.HoverBackColor = Color.FromArgb(241, 245, 249);
                toggleCloudCutoffsButton.PressedBackColor = Color.FromArgb(226, 232, 240);
                toggleCloudCutoffsButton.BorderColor = Color.FromArgb(203, 213, 225);
                toggleCloudCutoffsButton.ForeColor = Color.FromArgb(71, 85, 105);
            }
        }

        /// <summary>
        /// Resolves the cloud project of the active project once, as the task pane does: its
        /// file's cached mapping first, else the folder resolver, which never prompts.
        /// </summary>
        private async Task ResolveCloudProjectAsync()
        {
            if (!string.IsNullOrWhiteSpace(_resolvedCloudProjectFolder)) return;
            var project = Globals.ThisAddIn?.Application?.ActiveProject;
            var mapping = ProjectIdentityService.GetCachedMapping(project?.FullName);
            _resolvedCloudProjectId = mapping?.ProjectId;
            _resolvedCloudProjectFolder = !string.IsNullOrWhiteSpace(mapping?.ProjectFolder)
                ? mapping.ProjectFolder
                : await CloudSyncApiClient.ResolveProjectFolderAsync(project?.FullName, project);
        }

        /// <summary>
        /// Turning the overlay off keeps the cached cutoffs, so turning it back on redraws from
        /// memory. The service is called only when nothing is cached.
        /// </summary>
        private async void ToggleCloudCutoffsButton_Click(object sender, EventArgs e)
        {
            if (showCloudCutoffs)
            {
                showCloudCutoffs = false;
                UpdateCloudCutoffsButtonState();
                UpdateSummaryBanner();
                RebuildChart();
                return;
            }

            try
            {
                // Because this return sits inside the try, the finally block below runs too and
                // repeats the button, banner and chart refresh.
                if (_cloudCutoffs != null && _cloudCutoffs.Count > 0)
                {
                    showCloudCutoffs = true;
                    UpdateCloudCutoffsButtonState();
                    UpdateSummaryBanner();
                    RebuildChart();
                    return;
                }

                // The await resumes on the UI thread through the form's synchronization context,
                // so the fields below are set from that thread.
                await ResolveCloudProjectAsync();
                _cloudCutoffs = await ScheduleAnalyticsApiClient.GetHistoricalCutoffsAsync(
                    snapshot,
                    _resolvedCloudProjectId,
                    _resolvedCloudProjectFolder);

                // A null or empty reply leaves the overlay off and shows a warning. The cache
                // check needs at least one point, so the next click asks the service again.
                if (_cloudCutoffs != null && _cloudCutoffs.Count > 0)
                {
                    showCloudCutoffs = true;
                }
                else
                {
                    showCloudCutoffs = false;
                    EvtarelCornerToast.ShowWarning(
                        "Cloud Cutoffs",
                        "No historical cloud cutoff submissions found for this project.",
                        this,
                        3200);
                }
            }
            catch (Exception ex)
            {
                // A failed request leaves the overlay off and shows the error text for 4.6
                // seconds.
                showCloudCutoffs = false;

                EvtarelCornerToast.ShowError(
                    "Cloud Cutoffs",
                    "Could not load historical cutoffs: " + ex.Message,
                    this,
                    4600);
            }
            finally
            {
                // Runs on every path, so the button, the banner and the chart always match the
                // final flag.
                UpdateCloudCutoffsButtonState();
                UpdateSummaryBanner();
                RebuildChart();
            }
        }

        /// <summary>
        /// Replaces the chart control with a freshly created one instead of clearing its series, so
        /// every overlay and label setting is rebuilt from the current state. The progress grid and
        /// period label are refreshed in the same layout pass.
        /// </summary>
        private void RebuildChart()
        {
            SuspendLayout();
            chartContainer.SuspendLayout();
            try
            {
                // The old chart is removed from the container before it is disposed, so the
                // container never holds a disposed control.
                chartContainer.Controls.Remove(chart);
                chart.Dispose();

                // The new chart goes into cell (0, 0) of the container with no margin.
                chart = CreateChart();
                chart.Margin = new Padding(0);
                chartContainer.Controls.Add(chart, 0, 0);

                PopulateProgressGrid(progressGrid);
                UpdateProgressGridHeight();
                UpdatePeriodLabel();
            }
            finally
            {
                // The container resumes without an immediate layout and the form resumes with one.
                // The container is then laid out explicitly, so the new chart gets its size.
                chartContainer.ResumeLayout(false);
                ResumeLayout(true);
                chartContainer.PerformLayout();
            }

            // Grid synchronization is requested only after layout has resumed, when the new chart
            // and grid have their final sizes.
            RequestProgressGridSynchronization();
        }

        /// <summary>
        /// Adds the dashed amber line of historical cutoff snapshots. Cutoffs without a date, or
        /// without an actual percent, are skipped, so the line joins only recorded actuals.
        /// </summary>
        private void AddCloudCutoffsSeriesToChart(Chart targetChart, ChartArea targetArea, string legendName)
        {
            if (!showCloudCutoffs || _cloudCutoffs == null || _cloudCutoffs.Count == 0 || targetChart == null || targetArea == null)
            {
                return;
            }

            var cloudSeries = new Series("Cloud Cutoffs")
            {
                ChartArea = targetArea.Name,
                ChartType = SeriesChartType.Line,
                Color = Color.FromArgb(217, 119, 6),
                BorderWidth = 2,
                BorderDashStyle = ChartDashStyle.Dash,
                MarkerStyle = MarkerStyle.Diamond,
                MarkerSize = 7,
                MarkerColor = Color.FromArgb(217, 119, 6),
                XValueType = ChartValueType.DateTime,
                YValueType = ChartValueType.Double,
                LegendToolTip = "Historical Cloud Cutoff Trajectory"
            };

            cloudSeries.SmartLabelStyle.Enabled = true;

            foreach (var cutoff in _cloudCutoffs)
            {
                if (!cutoff.Date.HasValue)
                {
                    continue;
                }

                if (cutoff.ActualPercent.HasValue)
                {
                    int idx = cloudSeries.Points.AddXY(
                        cutoff.Date.Value,
                        cutoff.ActualPercent.Value);

                    var dp = cloudSeries.Points[idx];
                    dp.Font = FontUi8Bold;
                    dp.LabelForeColor = Color.FromArgb(180, 83, 9);

                    // Labels follow the actual-labels switch and use one decimal place.
                    if (showActualLabels)
                    {
                        dp.Label = cutoff.ActualPercent.Value.ToString("0.0") + "%";
                    }

                    // The tooltip always shows the cutoff date, the recorded actual and the
                    // source. Planned, variance and status lines appear only when those values are
                    // present.
                    dp.ToolTip = "☁ Cloud Cutoff Snapshot\n" +
                        "Date: " + cutoff.CutoffDate + "\n" +
                        string.Format("Actual Recorded: {0:0.0}%\n", cutoff.ActualPercent.Value) +
                        ( cutoff.PlannedPercent.HasValue ? string.Format("Planned: {0:0.0}%\n", cutoff.PlannedPercent.Value) : "" ) +
                        ( !string.IsNullOrWhiteSpace(cutoff.VarianceText) ? "Variance: " + cutoff.VarianceText + "\n" : "" ) +
                        ( !string.IsNullOrWhiteSpace(cutoff.StatusText) ? "Status: " + cutoff.StatusText + "\n" : "" ) +
                        "Source: " + cutoff.Source;
                }
            }

            targetChart.Series.Add(cloudSeries);
            if (!string.IsNullOrEmpty(legendName))
            {
                cloudSeries.Legend = legendName;
            }
        }

        /// <summary>
        /// Finds the cutoff for a period date. An exact calendar-day match wins; otherwise it takes
        /// the nearest dated cutoff within 15 days for monthly periods, or within 3 days for any
        /// other frequency. If none qualifies, it returns null.
        /// </summary>
        private CloudCutoffPointDto FindMatchingCutoff(DateTime targetDate, SCurveFrequency freq)
        {
            if (_cloudCutoffs == null || _cloudCutoffs.Count == 0)
            {
                return null;
            }

            // Exact match first
            foreach (var cutoff in _cloudCutoffs)
            {
                if (cutoff.Date.HasValue && cutoff.Date.Value.Date == targetDate.Date)
                {
                    return cutoff;
                }
            }

            // Fuzzy match within window
            int windowDays = freq == SCurveFrequency.Monthly ? 15 : 3;
            CloudCutoffPointDto bestMatch = null;
            double bestDistance = double.MaxValue;

            // The strict less-than keeps the first of two equally distant cutoffs in list order:
            // with one cutoff two days before the target and one two days after, whichever comes
            // first in the list is returned. A weekly target whose nearest cutoff is four days
            // away returns null.
            foreach (var cutoff in _cloudCutoffs)
            {
                if (!cutoff.Date.HasValue)
                {
                    continue;
                }
                double dist = Math.Abs((cutoff.Date.Value.Date - targetDate.Date).TotalDays);
                if (dist <= windowDays && dist < bestDistance)
                {
                    bestDistance = dist;
                    bestMatch = cutoff;
                }
            }

            return bestMatch;
        }

        /// <summary>
        /// Exports the workbook on a thread-pool task. The busy flag makes a repeated click, or a
        /// click during a PowerPoint export, return at once.
        /// </summary>
        private async void ExportExcelButton_Click(object sender, EventArgs e)
        {
            if (_isExportingExcel)
            {
                return;
            }

            if (snapshot == null || result == null)
            {
                EvtarelLuxuryDialog.Show(this, "No project data is available to export.", "EVTAREL Scheduler",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Missing settings fall back to a new AppSettings. The options dialog opens with the
            // toolbar's current frequency and anchors, plus the configured default week and month
            // starts.
            var settings = SettingsService.Instance.Current ?? new AppSettings();
            var initialWeeklyAnchor = GetSelectedWeeklyAnchor();
            var initialWeeklyStart = settings.General.DefaultStartWeek;
            var initialMonthlyAnchor = GetSelectedMonthlyAnchor();
            var initialMonthlyStart = settings.General.DefaultStartMonth;
            var initialFrequency = GetSelectedFrequency();
            List<WorkPackageScope> outlineOptionScopes =
                currentScopeViewMode == WorkPackageViewMode.Outline ? GetOutlineExportScopes() : null;

            ExportOptions options;
            using (var optionsForm = new ExportOptionsForm(
                initialWeeklyAnchor,
                initialWeeklyStart,
                initialMonthlyAnchor,
                initialMonthlyStart,
                snapshot,
                initialFrequency,
                outlineOptionScopes,
                currentOutlineLevel))
            {
                if (optionsForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                options = optionsForm.Options;
                // The outline scopes are set on the options directly. Shared scope boundaries are
                // requested only in all-scopes mode.
                options.OutlineScopes = outlineOptionScopes;
                options.UseSharedScopeBoundaries = isAllScopesMode;
            }

            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.FileName = EVTARELSchedulerRibbon.SanitizeFileName(result.ProjectName ?? snapshot.Name);
                saveFileDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
                saveFileDialog.DefaultExt = "xlsx";
                saveFileDialog.AddExtension = true;
                saveFileDialog.Title = "Export S-Curve to Excel";

                // A custom export folder becomes the starting directory only if the setting
                // selects it and the directory exists.
                if (settings.ExcelExport.DefaultExportFolderMode == ExportFolderMode.CustomFolder &&
                    !string.IsNullOrWhiteSpace(settings.ExcelExport.CustomExportDirectory) &&
                    System.IO.Directory.Exists(settings.ExcelExport.CustomExportDirectory))
                {
                    saveFileDialog.InitialDirectory = settings.ExcelExport.CustomExportDirectory;
                }

                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Snapshot, result, mode and path are copied into locals, so the background task
                // works from the values at click time.
                var snapCopy = snapshot;
                var baseResult = result;
                bool allScopes = isAllScopesMode;
                string outputPath = saveFileDialog.FileName;

                // Cutoffs are included only while the overlay is shown, and are copied into a new
                // list, so the workbook matches the visible chart.
                if (showCloudCutoffs && _cloudCutoffs != null && _cloudCutoffs.Count > 0)
                {
                    options.CloudCutoffs = new List<CloudCutoffPointDto>(_cloudCutoffs);
                }
                // The monthly anchor is taken from the toolbar, not from the dialog, and is used
                // only if the weekly curve is regenerated.
                int monthlyAnchor = GetSelectedMonthlyAnchor();

                var exportBtn = sender as Control;
                _isExportingExcel = true;
                WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
                this.Cursor = Cursors.WaitCursor;
                if (exportBtn != null && !exportBtn.IsDisposed)
                {
                    exportBtn.Enabled = false;
                }

                try
                {
                    await Task.Run(() =>
                    {
                        var scopeForExport = allScopes ? null : baseResult.Scope;
                        var exportResult = baseResult;

                        // The curve is regenerated only when the chosen week start differs from
                        // the displayed one, and always at weekly frequency. For example, a
                        // Monday-start display exported with a Sunday start gets a freshly
                        // calculated weekly curve. Any failure, or a null result, keeps the
                        // displayed curve.
                        if (options.WeeklyAnchorDay != baseResult.WeeklyAnchorDay)
                        {
                            try
                            {
                                var regenService = new SCurveService();
                                var rewRes = regenService.GenerateSCurveForScope(
                                    snapCopy,
                                    scopeForExport,
                                    baseResult.StatusDate,
                                    SCurveFrequency.Weekly,
                                    options.WeeklyAnchorDay,
                                    monthlyAnchor);
                                exportResult = rewRes ?? baseResult;
                            }
                            catch
                            {
                                exportResult = baseResult;
                            }
                        }

                        var exportService = new ExcelExportService();
                        exportService.ExportSCurveWorkbook(
                            snapCopy,
                            exportResult,
                            outputPath,
                            options,
                            null);
                    });

                    // Returns to the UI thread. If the form was closed in the meantime nothing
                    // more is shown, but the finally block still clears the busy flag.
                    await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                    if (IsDisposed || Disposing)
                    {
                        return;
                    }

                    this.Cursor = Cursors.Default;

                    // AlwaysOpen opens the file without asking, NeverOpen only shows a toast, and
                    // any other preference asks the user.
                    bool requestOpenFile = false;
                    if (settings.ExcelExport.AutoOpenExcel == AutoOpenPreference.AlwaysOpen)
                    {
                        requestOpenFile = true;
                    }
                    else if (settings.ExcelExport.AutoOpenExcel == AutoOpenPreference.NeverOpen)
                    {
                        EvtarelCornerToast.ShowSuccess("Export Complete", "Excel file exported successfully.", this, 3400);
                    }
                    else
                    {
                        var outcome = EvtarelLuxuryDialog.Show(
                            this,
                            "Excel file exported successfully!\n\nWould you like to open the file now?",
                            "EVTAREL Scheduler",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information);

                        requestOpenFile = outcome == DialogResult.Yes;
                    }

                    if (requestOpenFile)
                    {
                        try
                        {
                            // Starting the process with a file path opens the file in the
                            // application registered for it. A failure here only shows a message,
                            // because the export itself has already succeeded.
                            System.Diagnostics.Process.Start(outputPath);
                        }
                        catch (Exception openEx)
                        {
                            EvtarelLuxuryDialog.Show(
                                this,
                                "The exported file could not be opened.\n\n" + openEx.Message,
                                "EVTAREL Scheduler",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Export errors are reported on the UI thread with the exception message,
                    // after restoring the cursor.
                    WinFormsDpiHelper.RunOnUiThread(this, () =>
                    {
                        this.Cursor = Cursors.Default;
                        EvtarelLuxuryDialog.Show(
                            this,
                            "An error occurred while exporting to Excel:\n" + ex.Message,
                            "Export Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    });
                }
                finally
                {
                    // The busy flag is cleared at once. The cursor and button are restored on the
                    // UI thread, and the button only if it still exists.
                    _isExportingExcel = false;
                    WinFormsDpiHelper.RunOnUiThread(this, () =>
                    {
                        this.Cursor = Cursors.Default;
                        if (exportBtn != null && !exportBtn.IsDisposed)
                        {
                            exportBtn.Enabled = true;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path from four quarter arcs, going clockwise from the
        /// top-left corner. The corner diameter is at least 1 and at most the shorter side: radius
        /// 8 on a 100×12 rectangle gives diameter 16, clamped to 12, so the short ends become full
        /// semicircles. The caller owns the returned path.
        /// </summary>
        private static GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Max(1f, radius * 2f);
            diameter = Math.Min(diameter, Math.Min(bounds.Width, bounds.Height));

            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Creates a bold 9-point Segoe UI label that sizes itself to its text and is anchored to
        /// the left.
        /// </summary>
        private static Label CreateControlLabel(string text)
        {
            var lbl = new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 64, 64),
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = false,
                Margin = new Padding(4, 0, 4, 0)
            };

            // The Paint handler clears the label to its parent's background (the system control
            // colour when there is no parent). It then redraws the text with TextRenderer on one
            // unclipped, vertically centred line, over what the label drew itself.
            lbl.Paint += (s, e) =>
            {
                e.Graphics.Clear(lbl.Parent?.BackColor ?? SystemColors.Control);
                TextFormatFlags flags = TextFormatFlags.NoClipping | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, lbl.ClientRectangle, lbl.ForeColor, flags);
            };

            return lbl;
        }

        /// <summary>
        /// A frequency change first swaps the visible anchor control, then refreshes the chart.
        /// </summary>
        private void FrequencyComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateAnchorControlState();
            RefreshChartIfReady();
        }

        private void AnchorSelectionChanged(object sender, EventArgs e)
        {
            UpdatePeriodLabel();
            RefreshChartIfReady();
        }

        /// <summary>
        /// Shows the weekday picker for non-monthly frequencies and the day-of-month number for
        /// monthly ones, and relabels the shared anchor label. It does nothing until all three
        /// controls exist.
        /// </summary>
        private void UpdateAnchorControlState()
        {
            if (frequencyComboBox == null || weeklyAnchorComboBox == null || monthlyAnchorNumericUpDown == null)
            {
                return;
            }

            bool isMonthly = GetSelectedFrequency() == SCurveFrequency.Monthly;
            weeklyAnchorComboBox.Visible = !isMonthly;
            monthlyAnchorNumericUpDown.Visible = isMonthly;
            anchorLabel.Text = isMonthly ? "Month day:" : "Week starts:";
            UpdatePeriodLabel();
        }

        /// <summary>
        /// Falls back to Weekly when the selection is not a frequency value.
        /// </summary>
        private SCurveFrequency GetSelectedFrequency()
        {
            return frequencyComboBox.SelectedItem is SCurveFrequency value
                ? value
                : SCurveFrequency.Weekly;
        }

        /// <summary>
        /// Falls back to Monday when no weekday is selected.
        /// </summary>
        private DayOfWeek GetSelectedWeeklyAnchor()
        {
            return weeklyAnchorComboBox.SelectedItem is DayOfWeek value
                ? value
                : DayOfWeek.Monday;
        }

        /// <summary>
        /// The numeric value is cast to int, dropping any fraction.
        /// </summary>
        private int GetSelectedMonthlyAnchor()
        {
            return (int)monthlyAnchorNumericUpDown.Value;
        }

        /// <summary>
        /// Disables the button and shows the wait cursor while the refresh runs synchronously. The
        /// finally block restores both even if the refresh throws. Without a button, it just
        /// refreshes.
        /// </summary>
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            if (applyButton == null)
            {
                RefreshChartIfReady();
                return;
            }

            applyButton.Enabled = false;
            try
            {
                UseWaitCursor = true;
                RefreshChartIfReady();
            }
            finally
            {
                UseWaitCursor = false;
                applyButton.Enabled = true;
            }
        }

        private void ScopeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changes made while suppressScopeModeEvents is set are ignored.
            if (suppressScopeModeEvents)
            {
                return;
            }

            var scope = GetSelectedScope();
            // A scope that is not in this schedule shows an info toast and leaves the current
            // chart unchanged instead of plotting it.
            if (scope != null && !scope.IsInScope)
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL Scheduler",
                    "Scope '" + scope.CleanName + "' is not present in this project's schedule.",
                    this,
                    3200);
                return;
            }

            RefreshChartIfReady();
        }
    }
}
