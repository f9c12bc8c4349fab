/*
 * Builds two custom task tables and Gantt views in Microsoft Project, and paints two schedule
 * columns with a colour picked from each task's status. Each public entry point first checks for
 * an active project. It then opens a batch mutation, suppresses macro interactions, and switches
 * off screen updating, alerts and automatic calculation. It does its work and restores all of this
 * in a finally block. Tables are checked against the static column lists and rebuilt only when
 * their titles differ. Views are applied through a chain of fallbacks that ends with applying only
 * the table. Colouring selects cells through the Project selection API, so it changes the user's
 * selection, and it puts back the first selected row afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;
using MSP = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Holds no instance state: everything it uses is passed in or comes from the static column
    /// lists, so a fresh instance per call behaves the same as a shared one.
    /// </summary>
    public class CustomViewService
    {
        #region View/Table Constants
        /// <summary>
        /// The progress table name is also compared, case-insensitively, against the project's
        /// current table to decide whether the two mood columns can be painted as one adjacent
        /// pair.
        /// </summary>
        public const string ProgressTableName = "EVTAREL Progress Tracking";
        public const string ProgressViewName = "EVTAREL Progress Gantt";
        public const string QualityTableName = "EVTAREL Quality Audit";
        public const string QualityViewName = "EVTAREL Quality Gantt";

        /// <summary>
        /// Order here is column order: the index of each entry becomes its insert position when the
        /// table is rebuilt, and titles are compared in this order when deciding whether a rebuild
        /// is needed. ExpectedStart and ExpectedFinish sit next to each other (8th and 9th), which
        /// the mood painting relies on when it widens one selection by a single column. Two entries
        /// share the Remaining title, so the title check cannot tell them apart.
        /// </summary>
        private static readonly List<ViewColumnDefinition> ProgressColumns = new List<ViewColumnDefinition>
        {
            new ViewColumnDefinition(AutomationFieldCatalog.Wbs, AutomationFieldCatalog.Wbs, 6, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.TaskName, AutomationFieldCatalog.TaskName, 30, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.Duration, AutomationFieldCatalog.Duration, 10, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.Start, AutomationFieldCatalog.Start, 12, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.Finish, AutomationFieldCatalog.Finish, 12, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.DurationText, AutomationFieldCatalog.Remaining, 10, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.OriginalDurationText, AutomationFieldCatalog.OriginalDurationShort, 12, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.ExpectedStart, AutomationFieldCatalog.ExpectedStartShort, 11, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.ExpectedFinish, AutomationFieldCatalog.ExpectedFinishShort, 12, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.CausingDuration, AutomationFieldCatalog.CausingDurationShort, 13, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.VarianceDays, AutomationFieldCatalog.VarianceDaysShort, 16, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.DaysRemaining, AutomationFieldCatalog.Remaining, 11, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.PercentComplete, AutomationFieldCatalog.PercentComplete, 11, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.PercentageDuration, AutomationFieldCatalog.PercentDuration, 12, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.Progress, AutomationFieldCatalog.Progress, 12, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.ParentActivity, AutomationFieldCatalog.ParentActivity, 14, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.Status, AutomationFieldCatalog.Status, 16, MSP.PjAlignment.pjLeft)
        };

        /// <summary>
        /// Twelve columns with no ExpectedStart or ExpectedFinish entry, so mood colouring never
        /// targets this table; the two working-location fields have alias fallbacks in
        /// TryEnsureOrganizerTable.
        /// </summary>
        private static readonly List<ViewColumnDefinition> QualityColumns = new List<ViewColumnDefinition>
        {
            new ViewColumnDefinition(AutomationFieldCatalog.Wbs, AutomationFieldCatalog.Wbs, 6, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.TaskName, AutomationFieldCatalog.TaskName, 30, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.Duration, AutomationFieldCatalog.Duration, 10, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.Start, AutomationFieldCatalog.Start, 12, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.Finish, AutomationFieldCatalog.Finish, 12, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.Status, AutomationFieldCatalog.Status, 16, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.Activities, AutomationFieldCatalog.Activities, 16, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.WorkingLocationPcm, AutomationFieldCatalog.WorkingLocationPcmShort, 11, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.WorkingLocationQa, AutomationFieldCatalog.WorkingLocationQaShort, 11, MSP.PjAlignment.pjRight),
            new ViewColumnDefinition(AutomationFieldCatalog.Comment, AutomationFieldCatalog.Comment, 16, MSP.PjAlignment.pjLeft),
            new ViewColumnDefinition(AutomationFieldCatalog.SyncDateIssue, AutomationFieldCatalog.SyncDateIssue, 13, MSP.PjAlignment.pjCenter),
            new ViewColumnDefinition(AutomationFieldCatalog.DurationText, AutomationFieldCatalog.DurationText, 10, MSP.PjAlignment.pjRight)
        };
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the result of applying the view only; failures in the formula refresh, table
        /// rebuild, table apply or mood painting are swallowed and do not change it. False means no
        /// application, no active project, or an unexpected exception outside the inner guards.
        /// </summary>
        public bool ApplyProgressView(MSP.Application app)
        {
            if (app == null)
            {
                return false;
            }

            // A failed ActiveProject read is treated the same as no open project; the reference is
            // kept only for this check and released in the finally block.
            MSP.Project project = null;
            try
            {
                project = app.ActiveProject;
            }
            catch
            {
            }

            if (project == null)
            {
                return false;
            }

            // If a setting cannot be read, these defaults are what the finally block writes back,
            // e.g. a failed ScreenUpdating read leaves true to be restored.
            bool previousScreenUpdating = true;
            bool previousDisplayAlerts = true;
            MSP.PjCalculation previousCalculation = MSP.PjCalculation.pjAutomatic;
            // These flags make sure EndBatchMutation and RestoreMacroInteractions run only when
            // their matching start call actually succeeded.
            bool batchMutationStarted = false;
            bool macroInteractionSuppressed = false;
            try
            {
                // The batch mutation starts before any Project setting changes and ends after all
                // of them are restored, so everything in between falls inside one batch.
                AutomationEventService.Instance.BeginBatchMutation();
                batchMutationStarted = true;

                try
                {
                    // A failure here leaves the flag false, so the finally block will not try to
                    // restore something that was never suppressed.
                    MacroInteractionSuppressionLease.SuppressMacroInteractions(app);
                    macroInteractionSuppressed = true;
                }
                catch
                {
                }

                // Each setting is saved and changed in its own try, so one refused property does
                // not stop the others from being switched off.
                try
                {
                    previousScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                try
                {
                    previousDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
                catch
                {
                }

                try
                {
                    previousCalculation = app.Calculation;
                    app.Calculation = MSP.PjCalculation.pjManual;
                }
                catch
                {
                }

                // Refresh the custom field formulas before the columns are rebuilt.
                try
                {
                    // A failure here does not stop the table and view work that follows.
                    new CustomFieldFormulaService().ApplyAllFormulas(app, false);
                }
                catch (Exception)
                {
                }

                // Repair the user-visible columns independently of the legacy
                // custom-table cache. A saved schedule can preserve outdated MSP
                // table metadata and then look as if the refresh did nothing.
                EnsureTableFields(app, ProgressTableName, ProgressColumns);

                // Try to apply the view without switching CurrentView
                bool viewApplied = TryApplyViewWithoutViewChange(app, ProgressViewName, ProgressTableName);

                // Apply table second - if the view doesn't carry the progress table, this applies it
                try
                {
                    ((MSP._MSProject)app).TableApply(ProgressTableName);
                }
                catch (Exception)
                {
                }

                // Repair flags after column/table repair.
                try
                {
                    // A 2500 ms budget, and true tells the painter that the two mood columns are
                    // adjacent, since the progress table was just applied and it is not checked
                    // again.
                    ApplyVarianceMoodFromColumns(app, 2500, true);
                }
                catch (Exception)
                {
                }

                // The finally block still restores settings and releases the project before this
                // value reaches the caller.
                return viewApplied;
            }
            catch (Exception)
            {
                // Only exceptions outside the individually guarded steps reach here, for example
                // from EnsureTableFields or the batch service.
                return false;
            }
            finally
            {
                // Settings are restored in the reverse order of the changes: calculation, alerts,
                // screen updating, then macro interactions and the batch mutation last.
                try
                {
                    app.Calculation = previousCalculation;
                }
                catch
                {
                }

                try
                {
                    app.DisplayAlerts = previousDisplayAlerts;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = previousScreenUpdating;
                }
                catch
                {
                }

                // Restored only if the suppress call returned normally; a failed restore is
                // ignored so the batch mutation below still ends.
                if (macroInteractionSuppressed)
                {
                    try
                    {
                        MacroInteractionSuppressionLease.RestoreMacroInteractions(app);
                    }
                    catch
                    {
                    }
                }

                // Always paired with the BeginBatchMutation above when that call succeeded, even
                // if every step in between failed.
                if (batchMutationStarted)
                {
                    AutomationEventService.Instance.EndBatchMutation();
                }
                // Releases the ActiveProject reference taken at the start; it is released even
                // when the method returned early from inside the try.
                ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Applies the quality audit Gantt view and custom table to the active project.
        /// </summary>
        public bool ApplyQualityAuditView(MSP.Application app)
        {
            if (app == null)
            {
                return false;
            }

            MSP.Project project = null;
            try
            {
                project = app.ActiveProject;
            }
            catch
            {
            }

            if (project == null)
            {
                return false;
            }

            // Follows the same save, suppress and restore sequence as ApplyProgressView, but skips
            // the formula refresh and the mood colouring.
            bool previousScreenUpdating = true;
            bool previousDisplayAlerts = true;
            MSP.PjCalculation previousCalculation = MSP.PjCalculation.pjAutomatic;
            bool batchMutationStarted = false;
            bool macroInteractionSuppressed = false;
            try
            {
                AutomationEventService.Instance.BeginBatchMutation();
                batchMutationStarted = true;

                try
                {
                    MacroInteractionSuppressionLease.SuppressMacroInteractions(app);
                    macroInteractionSuppressed = true;
                }
                catch
                {
                }

                try
                {
                    previousScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                try
                {
                    previousDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
                catch
                {
                }

                try
                {
                    previousCalculation = app.Calculation;
                    app.Calculation = MSP.PjCalculation.pjManual;
                }
                catch
                {
                }

                // Create table first - ensures it exists before we apply
                EnsureTableFields(app, QualityTableName, QualityColumns);

                // Try to apply the view without switching CurrentView
                bool viewApplied = TryApplyViewWithoutViewChange(app, QualityViewName, QualityTableName);

                // Apply table second - if the view doesn't carry the quality table, this applies it
                try
                {
                    ((MSP._MSProject)app).TableApply(QualityTableName);
                }
                catch (Exception)
                {
                }

                // Returns whether the view or its table fallback was applied; the separate
                // TableApply outcome above is not reflected.
                return viewApplied;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                try
                {
                    app.Calculation = previousCalculation;
                }
                catch
                {
                }

                try
                {
                    app.DisplayAlerts = previousDisplayAlerts;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = previousScreenUpdating;
                }
                catch
                {
                }

                if (macroInteractionSuppressed)
                {
                    try
                    {
                        MacroInteractionSuppressionLease.RestoreMacroInteractions(app);
                    }
                    catch
                    {
                    }
                }

                if (batchMutationStarted)
                {
                    AutomationEventService.Instance.EndBatchMutation();
                }
                ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Reverts Microsoft Project to the built-in Gantt view and table.
        /// </summary>
        public bool ResetToStandardGanttView(MSP.Application app)
        {
            // Both view and table names come from EvtarelMondayExcelContract.ReadVal under the
            // keys ProgressTab and ChartTable; this file does not hold the values.
            MSP.Project project = null;
            try
            {
                project = app != null ? app.ActiveProject : null;
            }
            catch
            {
            }

            if (app == null || project == null)
            {
                return false;
            }

            try
            {
                // A failed ViewApply is ignored so that the table can still be applied.
                try
                {
                    ((MSP._MSProject)app).ViewApply(EvtarelMondayExcelContract.ReadVal("ProgressTab"));
                }
                catch
                {
                }

                // A failed TableApply is also ignored, which is why this method reports true
                // whenever an application and an active project exist.
                try
                {
                    ((MSP._MSProject)app).TableApply(EvtarelMondayExcelContract.ReadVal("ChartTable"));
                }
                catch
                {
                }

                // True only says that both attempts were made, not that either one took effect.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Tries four strategies in order and stops at the first that succeeds: apply an existing
        /// view, create it from the current view, edit the named view in place, and finally apply
        /// only the table. True therefore can mean just the table was applied while the view stayed
        /// unchanged.
        /// </summary>
        private bool TryApplyViewWithoutViewChange(MSP.Application app, string viewName, string tableName)
        {
            // Try ViewApply first - this applies an existing view without modifying it
            try
            {
                ((MSP._MSProject)app).ViewApply(viewName);
                // An existing view is applied as stored; its table is not changed here, which is
                // why callers apply the table again afterwards.
                return true;
            }
            catch
            {
            }

            // If ViewApply fails, create the view from the current view with the custom table
            try
            {
                // The fallback base view name comes from ReadVal; the active project's CurrentView
                // replaces it whenever that value is not blank.
                string currentView = EvtarelMondayExcelContract.ReadVal("ProgressTab");
                try
                {
                    // A failure while reading CurrentView keeps the ReadVal name as the base.
                    if (!string.IsNullOrWhiteSpace(app.ActiveProject.CurrentView))
                    {
                        currentView = app.ActiveProject.CurrentView;
                    }
                }
                catch
                {
                }

                ((MSP._MSProject)app).ViewEditSingle(
                    currentView,
                    true,
                    viewName,
                    MSP.PjViewScreen.pjGantt,
                    true,
                    Type.Missing,
                    tableName,
                    Type.Missing,
                    Type.Missing);

                // Now apply the view
                ((MSP._MSProject)app).ViewApply(viewName);
                // Reached only when both the ViewEditSingle create call and the following
                // ViewApply succeed.
                return true;
            }
            catch (Exception)
            {
                // Creating from the current view failed - edit the named view directly
                try
                {
                    ((MSP._MSProject)app).ViewEditSingle(
                        viewName,
                        false,
                        Type.Missing,
                        MSP.PjViewScreen.pjGantt,
                        true,
                        Type.Missing,
                        tableName,
                        Type.Missing,
                        Type.Missing);
                    ((MSP._MSProject)app).ViewApply(viewName);
                    // Here the named view is edited with the create flag off, so this works only
                    // if a view with that name already exists.
                    return true;
                }
                catch (Exception)
                {
                }
            }

            // View creation failed - just apply the table
            try
            {
                ((MSP._MSProject)app).TableApply(tableName);
                // Last resort when no view could be created or applied.
                return true;  // Table applied successfully - view will show with this table
            }
            catch (Exception)
            {
                // False only when every view strategy and the bare table apply have failed.
                return false;
            }
        }

        /// <summary>
        /// Skips the rebuild when the table already has exactly these titles in this order.
        /// Otherwise it rewrites the table one column at a time: the first column creates or
        /// overwrites the table and each later column is inserted at its list index. Individual
        /// column failures are ignored, so after the null or empty check the result is always true.
        /// </summary>
        private bool EnsureTableFields(MSP.Application app, string tableName, List<ViewColumnDefinition> columns)
        {
            // An empty column list would have nothing to build the table from, so nothing is
            // touched.
            if (columns == null || columns.Count == 0)
            {
                return false;
            }

            // Leave the table alone when it already holds the expected columns;
            // otherwise rewrite it column by column.
            if (TryEnsureBuiltInTaskTableFields(app, tableName, columns))
            {
                return true;
            }

            // The order matters: the table exists only after index 0 is processed, and later
            // columns are inserted at positions that assume the earlier ones are present.
            for (int index = 0; index < columns.Count; index++)
            {
                ViewColumnDefinition column = columns[index];
                // Only the first column passes the create and overwrite flags, which replaces any
                // stale table of the same name before the rest are added.
                bool createTable = index == 0;
                bool edited = TryEnsureOrganizerTable(app, tableName, column, index, createTable);
                // If every field name for the first column failed, TableEditEx is tried once more
                // with create on, overwrite off and column position 0, so a table is at least
                // started for the later columns.
                if (!edited && createTable)
                {
                    try
                    {
                        ((MSP._MSProject)app).TableEditEx(
                            tableName,
                            true,
                            true,
                            false,
                            Type.Missing,
                            Type.Missing,
                            column.FieldName,
                            column.Title,
                            column.Width,
                            (int)column.Alignment,
                            true,
                            true,
                            Type.Missing,
                            Type.Missing,
                            0,
                            (int)column.Alignment);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Callers ignore this value, so partial rebuilds are not reported.
            return true;
        }

        /// <summary>
        /// Returns true only when the named task table exists and its fields match the expected
        /// list in count and, position by position, in trimmed title compared case-insensitively.
        /// Field names, widths and alignment are not checked, so a table with the right titles over
        /// different fields is left alone. Any COM exception counts as a mismatch and leads to a
        /// rebuild.
        /// </summary>
        private static bool TryEnsureBuiltInTaskTableFields(MSP.Application app, string tableName, List<ViewColumnDefinition> columns)
        {
            if (app == null || string.IsNullOrWhiteSpace(tableName) || columns == null || columns.Count == 0)
            {
                return false;
            }

            MSP.Project project = null;
            MSP.Tables tables = null;
            MSP.Table table = null;
            MSP.TableFields fields = null;
            System.Collections.IEnumerator enumerator = null;
            try
            {
                project = app.ActiveProject;
                if (project == null)
                {
                    return false;
                }

                tables = project.TaskTables;
                if (tables == null)
                {
                    return false;
                }

                // Table lookup by name; a missing table usually throws from the COM indexer, and
                // the catch below turns that into false.
                table = tables[tableName];
                if (table == null)
                {
                    return false;
                }

                fields = table.TableFields;
                // Comparing counts first avoids walking the fields when a column was added or
                // removed; for example 16 existing fields against 17 definitions fails at once.
                if (fields == null || fields.Count != columns.Count)
                {
                    return false;
                }

                enumerator = fields.GetEnumerator();
                int index = 0;
                // Each field's COM wrapper is released in the inner finally, including on the
                // early returns.
                while (enumerator != null && enumerator.MoveNext())
                {
                    MSP.TableField field = enumerator.Current as MSP.TableField;
                    try
                    {
                        if (field == null || index >= columns.Count)
                        {
                            return false;
                        }

                        // Null titles become empty strings so that a blank title matches a blank
                        // expected title instead of throwing.
                        string existingTitle = (field.Title ?? string.Empty).Trim();
                        string expectedTitle = (columns[index].Title ?? string.Empty).Trim();
                        // One mismatched title at any position is enough to rebuild the whole
                        // table.
                        if (!string.Equals(existingTitle, expectedTitle, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        index++;
                    }
                    finally
                    {
                        ComReleaseHelper.ReleaseComObject(field);
                    }
                }

                // Confirms the enumerator yielded exactly as many fields as Count reported.
                return index == columns.Count;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Released from the innermost object to the outermost, whether the check passed,
                // failed or threw.
                ComReleaseHelper.ReleaseComObject(enumerator);
                ComReleaseHelper.ReleaseComObject(fields);
                ComReleaseHelper.ReleaseComObject(table);
                ComReleaseHelper.ReleaseComObject(tables);
                ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Writes one column into the table, trying the column's own field name and then an alias
        /// where one is defined. For each name, TableEditEx is tried first and TableEdit is used
        /// with the same arguments if it throws. The create, overwrite and lock-first-column flags
        /// all follow createTable, and insertIndex sets the column position. Returns true on the
        /// first call that does not throw.
        /// </summary>
        private bool TryEnsureOrganizerTable(MSP.Application app, string tableName, ViewColumnDefinition column, int insertIndex, bool createTable)
        {
            // DurationText and ObservedDuration stand in for each other, and the working-location
            // fields fall back to their Short names; every other column has a single candidate.
            var candidateFieldNames = new List<string> { column.FieldName };
            if (column.FieldName == AutomationFieldCatalog.DurationText)
            {
                candidateFieldNames.Add(AutomationFieldCatalog.ObservedDuration);
            }
            else if (column.FieldName == AutomationFieldCatalog.ObservedDuration)
            {
                candidateFieldNames.Add(AutomationFieldCatalog.DurationText);
            }
            else if (column.FieldName == AutomationFieldCatalog.WorkingLocationPcm)
            {
                candidateFieldNames.Add(AutomationFieldCatalog.WorkingLocationPcmShort);
            }
            else if (column.FieldName == AutomationFieldCatalog.WorkingLocationQa)
            {
                candidateFieldNames.Add(AutomationFieldCatalog.WorkingLocationQaShort);
            }

            // Candidates are tried in list order, so the column's own FieldName always wins when
            // Project accepts it.
            foreach (string fieldName in candidateFieldNames)
            {
                try
                {
                    ((MSP._MSProject)app).TableEditEx(
                        tableName,
                        true,
                        createTable,
                        createTable,
                        Type.Missing,
                        Type.Missing,
                        fieldName,
                        column.Title,
                        column.Width,
                        (int)column.Alignment,
                        true,
                        createTable,
                        Type.Missing,
                        Type.Missing,
                        insertIndex,
                        (int)column.Alignment);
                    // Stops at the first accepted field name, so an alias is never also added as a
                    // second column.
                    return true;
                }
                catch
                {
                    // TableEdit is the same call without the Ex suffix, used when the Ex form
                    // throws for this field name.
                    try
                    {
                        ((MSP._MSProject)app).TableEdit(
                            tableName,
                            true,
                            createTable,
                            createTable,
                            Type.Missing,
                            Type.Missing,
                            fieldName,
                            column.Title,
                            column.Width,
                            (int)column.Alignment,
                            true,
                            createTable,
                            Type.Missing,
                            Type.Missing,
                            insertIndex,
                            (int)column.Alignment);
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            // Every candidate was rejected by both calls; on the first column this makes
            // EnsureTableFields try its own create call.
            return false;
        }

        /// <summary>
        /// Highlights the two mood columns of the progress table with Delay (Red), Ahead (Green),
        /// or On Schedule (Dark) mood, classified from each task's status.
        /// </summary>
        public static bool HighlightVarianceAndDaysMood(MSP.Application app)
        {
            // Uses a 5000 ms budget and does not assume adjacency, so the painter checks the
            // current table name before pairing the two columns.
            return HighlightVarianceAndDaysMood(
                app,
                maxElapsedMs: 5000,
                assumeAdjacentProgressColumns: false);
        }

        /// <summary>
        /// Highlights mood, optionally bounded by <paramref name="maxElapsedMs"/>.
        /// </summary>
        public static bool HighlightVarianceAndDaysMood(
            MSP.Application app,
            int maxElapsedMs,
            bool assumeAdjacentProgressColumns = false)
        {
            // Unlike ApplyProgressView, this path has no outer catch, but the painter catches its
            // own exceptions so the result is still a plain bool.
            if (app == null)
            {
                return false;
            }

            MSP.Project project = null;
            try
            {
                project = app.ActiveProject;
            }
            catch
            {
            }

            if (project == null)
            {
                return false;
            }

            bool previousScreenUpdating = true;
            bool previousDisplayAlerts = true;
            MSP.PjCalculation previousCalculation = MSP.PjCalculation.pjAutomatic;
            bool batchMutationStarted = false;
            bool macroInteractionSuppressed = false;
            try
            {
                AutomationEventService.Instance.BeginBatchMutation();
                batchMutationStarted = true;

                try
                {
                    MacroInteractionSuppressionLease.SuppressMacroInteractions(app);
                    macroInteractionSuppressed = true;
                }
                catch
                {
                }

                try
                {
                    previousScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                try
                {
                    previousDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
                catch
                {
                }

                try
                {
                    previousCalculation = app.Calculation;
                    app.Calculation = MSP.PjCalculation.pjManual;
                }
                catch
                {
                }

                // Project settings stay off during painting, so the cell-by-cell selection and
                // formatting are not redrawn or recalculated after each step.
                return ApplyVarianceMoodFromColumns(app, maxElapsedMs, assumeAdjacentProgressColumns);
            }
            finally
            {
                try
                {
                    app.Calculation = previousCalculation;
                }
                catch
                {
                }

                try
                {
                    app.DisplayAlerts = previousDisplayAlerts;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = previousScreenUpdating;
                }
                catch
                {
                }

                if (macroInteractionSuppressed)
                {
                    try
                    {
                        MacroInteractionSuppressionLease.RestoreMacroInteractions(app);
                    }
                    catch
                    {
                    }
                }

                if (batchMutationStarted)
                {
                    AutomationEventService.Instance.EndBatchMutation();
                }
                ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Reads every task into a mood row, finds which of the two mood fields are shown in the
        /// current table, and paints the whole columns once in the muted colour. It then recolours
        /// runs of tasks from BuildContiguousRuns. Painting works by selecting cells and formatting
        /// the selection, so the user's first selected task ID is saved beforehand and reselected
        /// at the end. maxElapsedMs of zero or less removes the time limit on the run loop.
        /// </summary>
        private static bool ApplyVarianceMoodFromColumns(MSP.Application msp, int maxElapsedMs, bool assumeAdjacentProgressColumns)
        {
            if (msp == null)
            {
                return false;
            }

            MSP.Project project = null;
            MSP.Selection selection = null;
            MSP.Tasks tasks = null;
            // Only the first selected task is kept, as its ID, because SelectAll and the cell
            // selections below replace the user's selection.
            int? savedSelectedTaskId = null;
            try
            {
                project = msp.ActiveProject;
                if (project == null)
                {
                    return false;
                }

                // ColorTranslator.ToOle turns each RGB colour into the integer colour value that
                // the Project formatting call takes.
                int cRed = ColorTranslator.ToOle(Color.FromArgb(185, 28, 28));
                int cGreen = ColorTranslator.ToOle(Color.FromArgb(21, 128, 61));
                int cMuted = ColorTranslator.ToOle(Color.FromArgb(51, 65, 85));

                // Failing to read the current selection only means nothing is reselected at the
                // end; painting still goes ahead.
                try
                {
                    MSP.Selection activeSelection = msp.ActiveSelection;
                    if (activeSelection != null)
                    {
                        try
                        {
                            MSP.Tasks selectedTasks = activeSelection.Tasks;
                            if (selectedTasks != null && selectedTasks.Count > 0)
                            {
                                // Project collections are 1-based, so index 1 is the first
                                // selected task.
                                MSP.Task firstSelected = selectedTasks[1];
                                if (firstSelected != null)
                                {
                                    savedSelectedTaskId = firstSelected.ID;
                                    ComReleaseHelper.ReleaseComObject(firstSelected);
                                }
                            }
                            ComReleaseHelper.ReleaseComObject(selectedTasks);
                        }
                        finally
                        {
                            ComReleaseHelper.ReleaseComObject(activeSelection);
                        }
                    }
                }
                catch
                {
                }

                // SelectAll followed by ActiveSelection.Tasks gives the tasks shown in the active
                // view.
                try
                {
                    msp.SelectAll();
                    selection = msp.ActiveSelection;
                    tasks = selection != null ? selection.Tasks : null;
                }
                catch
                {
                }

                // When the selection gives no tasks, the selection objects are released and the
                // project's full Tasks collection is used instead.
                if (tasks == null || tasks.Count == 0)
                {
                    ComReleaseHelper.ReleaseComObject(tasks);
                    tasks = null;
                    ComReleaseHelper.ReleaseComObject(selection);
                    selection = null;
                    tasks = project.Tasks;
                }

                if (tasks == null || tasks.Count == 0)
                {
                    return false;
                }

                // The count sizes the list; fewer rows may end up in it because null tasks and IDs
                // of zero or below are skipped.
                int totalTasks = tasks.Count;
                var moodRows = new List<EVTAREL.Scheduler.Calculations.VarianceMoodRow>(totalTasks);
                // This stopwatch only paces message pumping during the scan; the time budget for
                // painting is a separate stopwatch started later.
                var scanStopwatch = Stopwatch.StartNew();
                int visitedSinceYield = 0;
                System.Collections.IEnumerator enumerator = null;
                try
                {
                    enumerator = tasks.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        MSP.Task task = enumerator.Current as MSP.Task;
                        if (task == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Blank rows come back as null tasks and are skipped above; IDs of
                            // zero or below are skipped as well.
                            int id = task.ID;
                            if (id <= 0)
                            {
                                continue;
                            }

                            string rawStatus = string.Empty;
                            try
                            {
                                // Text9 is read as the status; a failed read leaves it empty
                                // rather than dropping the task.
                                rawStatus = task.Text9 ?? string.Empty;
                            }
                            catch
                            {
                            }

                            // Text10 is read only when the Text9 value is blank, so ClassifyMood
                            // receives an empty second argument whenever a status exists.
                            string activityKind = string.Empty;
                            if (string.IsNullOrWhiteSpace(rawStatus))
                            {
                                try
                                {
                                    activityKind = task.Text10 ?? string.Empty;
                                }
                                catch
                                {
                                }
                            }

                            // Every row is added with IsSummary false, whatever the task is in the
                            // schedule.
                            moodRows.Add(new EVTAREL.Scheduler.Calculations.VarianceMoodRow
                            {
                                TaskId = id,
                                IsSummary = false,
                                Mood = EVTAREL.Scheduler.Calculations.VarianceMoodBatchPlanner.ClassifyMood(rawStatus, activityKind)
                            });
                            visitedSinceYield++;
                            // Pumps messages at most once per 250 tasks, and only when at least
                            // 120 ms have passed since the last pump, e.g. a 1000-task scan that
                            // finishes in 100 ms never pumps.
                            if (visitedSinceYield % 250 == 0 && scanStopwatch.ElapsedMilliseconds >= 120)
                            {
                                System.Windows.Forms.Application.DoEvents();
                                scanStopwatch.Restart();
                            }
                        }
                        finally
                        {
                            ComReleaseHelper.ReleaseComObject(task);
                        }
                    }
                }
                finally
                {
                    ComReleaseHelper.ReleaseComObject(enumerator);
                }

                // No usable task rows means nothing to paint; the finally block still restores the
                // saved selection.
                if (moodRows.Count == 0)
                {
                    return false;
                }

                // The first task ID is used as the probe row: selecting a field in its row
                // succeeds only when that field or its alias is a column of the current table.
                int firstTaskId = moodRows[0].TaskId;
                // The variable names describe the columns' role; the fields probed are
                // ExpectedStart and then ExpectedStartShort.
                string varianceColumn = TrySelectTaskField(
                    msp,
                    firstTaskId,
                    AutomationFieldCatalog.ExpectedStart,
                    AutomationFieldCatalog.ExpectedStartShort);

                // The second mood column is ExpectedFinish, or ExpectedFinishShort if only the
                // short name is accepted.
                string remainingColumn = TrySelectTaskField(
                    msp,
                    firstTaskId,
                    AutomationFieldCatalog.ExpectedFinish,
                    AutomationFieldCatalog.ExpectedFinishShort);

                // Neither mood field is shown in the current table, so there is nothing to paint.
                if (varianceColumn == null && remainingColumn == null)
                {
                    return false;
                }

                // Pairing needs both columns found and, unless the caller vouches for it, the
                // current table must be the progress table, where the two fields are next to each
                // other.
                bool areAdjacent = varianceColumn != null && remainingColumn != null;
                if (areAdjacent && !assumeAdjacentProgressColumns)
                {
                    string currentTable = string.Empty;
                    try { currentTable = project.CurrentTable ?? string.Empty; }
                    catch { }
                    // A failed CurrentTable read gives an empty name, which turns pairing off and
                    // falls back to painting each column on its own.
                    areAdjacent = string.Equals(
                        currentTable,
                        ProgressTableName,
                        StringComparison.OrdinalIgnoreCase);
                }

                // Puts the muted colour over the whole columns first; whether that worked is
                // passed to BuildContiguousRuns.
                bool columnsPainted = PaintMoodColumns(msp, varianceColumn, remainingColumn, areAdjacent, cMuted);
                // Each run carries a starting task ID, a length in rows and one mood, so a run is
                // painted with a single selection.
                var runs = EVTAREL.Scheduler.Calculations.VarianceMoodBatchPlanner.BuildContiguousRuns(moodRows, columnsPainted);
                // The budget is checked before each run, so one run can finish after the limit has
                // been passed, but no new run starts.
                var operationBudget = Stopwatch.StartNew();
                int consecutiveFailures = 0;
                for (int i = 0; i < runs.Count; i++)
                {
                    if (maxElapsedMs > 0 && operationBudget.ElapsedMilliseconds >= maxElapsedMs)
                    {
                        break;
                    }

                    EVTAREL.Scheduler.Calculations.VarianceMoodRun run = runs[i];
                    // Any mood other than Delay or Ahead keeps the muted colour.
                    int fillOle = cMuted;
                    if (run.Mood == EVTAREL.Scheduler.Calculations.VarianceMoodKind.Delay) fillOle = cRed;
                    else if (run.Mood == EVTAREL.Scheduler.Calculations.VarianceMoodKind.Ahead) fillOle = cGreen;
                    // The selection call counts rows beyond the first, e.g. a run of 5 tasks
                    // starting at ID 12 selects that row plus 4 more.
                    int additionalTaskRows = run.Length - 1;

                    // Apply both columns together when they form a contiguous pair.
                    bool ok;
                    if (areAdjacent)
                    {
                        // Offset 1 widens the selection by one column to the right, so one call
                        // colours the same rows of both fields.
                        ok = ExtendTaskFieldSelection(
                            msp,
                            run.StartTaskId,
                            varianceColumn,
                            1,
                            additionalTaskRows,
                            fillOle);
                    }
                    else
                    {
                        // A column that was not found counts as success here, so with only one
                        // column present a run is never counted as failed.
                        bool ok1 = varianceColumn == null
                            || ExtendTaskFieldSelection(msp, run.StartTaskId, varianceColumn, 0, additionalTaskRows, fillOle);
                        bool ok2 = remainingColumn == null
                            || ExtendTaskFieldSelection(msp, run.StartTaskId, remainingColumn, 0, additionalTaskRows, fillOle);
                        // A run counts as painted when either column worked.
                        ok = ok1 || ok2;
                    }
                    if (ok)
                    {
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        consecutiveFailures++;
                        // Eight failed runs in a row end painting early; any success in between
                        // resets the count.
                        if (consecutiveFailures >= 8)
                        {
                            break; // bail; something is off with this view
                        }
                    }

                    // Pump windows messages periodically so MSP doesn't freeze.
                    if ((i % 25) == 24)
                    {
                        // Runs after every 25th run (indices 24, 49, ...), keeping the window
                        // responsive during long paints.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // True even when the budget or the failure limit cut painting short.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Reselects the task with the saved task ID; skipped when no task was selected at
                // the start.
                if (savedSelectedTaskId.HasValue)
                {
                    try
                    {
                        ((MSP._MSProject)msp).EditGoTo(savedSelectedTaskId.Value, Type.Missing);
                    }
                    catch
                    {
                    }
                }

                // Released after the selection is restored, whichever path the method took.
                EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(tasks);
                EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(selection);
                EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(project);
            }
        }

        /// <summary>
        /// Paints the whole mood columns with one colour, both at once when they are adjacent.
        /// Returns true when at least one column was painted.
        /// </summary>
        private static bool PaintMoodColumns(
            MSP.Application msp,
            string varianceColumn,
            string remainingColumn,
            bool areAdjacent,
            int fillColor)
        {
            // Column names of null mean the field is not shown; when both are null this returns
            // false without selecting anything.
            try
            {
                object application = msp;
                // With Additional 1, SelectTaskColumn also takes the next column to the right, so
                // one format call covers both; if that throws, each column is painted on its own
                // below.
                if (areAdjacent && varianceColumn != null)
                {
                    try
                    {
                        ((dynamic)application).SelectTaskColumn(Column: varianceColumn, Additional: 1);
                        SelectActiveCells(msp, fillColor);
                        return true;
                    }
                    catch
                    {
                    }
                }

                // An exception while painting either column single-handed returns false, even if
                // the first column was already painted.
                bool painted = false;
                if (varianceColumn != null)
                {
                    ((dynamic)application).SelectTaskColumn(Column: varianceColumn);
                    SelectActiveCells(msp, fillColor);
                    painted = true;
                }

                if (remainingColumn != null)
                {
                    ((dynamic)application).SelectTaskColumn(Column: remainingColumn);
                    SelectActiveCells(msp, fillColor);
                    painted = true;
                }

                return painted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects the field's cell in the row given by startTaskId, widened by startColumnOffset
        /// columns and additionalTaskRows rows, and formats it. Zero values pass Type.Missing,
        /// which leaves that direction at a single cell. Returns false for an empty field name or
        /// when selecting or formatting throws.
        /// </summary>
        private static bool ExtendTaskFieldSelection(
            MSP.Application msp,
            int startTaskId,
            string fieldName,
            int startColumnOffset,
            int additionalTaskRows,
            int fillColor)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return false;
            }

            try
            {
                if (!((MSP._MSProject)msp).EditGoTo(startTaskId, Type.Missing))
                {
                    return false;
                }

                ((MSP._MSProject)msp).SelectTaskField(
                    0,
                    fieldName,
                    true,
                    startColumnOffset > 0 ? (object)startColumnOffset : Type.Missing,
                    additionalTaskRows > 0 ? (object)additionalTaskRows : Type.Missing,
                    Type.Missing,
                    Type.Missing);
                // Formatting acts on whatever is selected, so it must follow the SelectTaskField
                // call directly.
                SelectActiveCells(msp, fillColor);
                return true;
            }
            catch
            {
                // Callers count this false toward their limit of consecutive failed runs.
                return false;
            }
        }

        /// <summary>
        /// Operates on the active selection and lets exceptions through; every caller wraps it in
        /// its own catch.
        /// </summary>
        private static void SelectActiveCells(MSP.Application msp, int fillColor)
        {
            // Applies the mood colour to the cells of the current selection.
            ((MSP._MSProject)msp).Font32Ex(
                Type.Missing,
                Type.Missing,
                true,
                Type.Missing,
                Type.Missing,
                fillColor,
                false,
                Type.Missing,
                Type.Missing,
                Type.Missing);
        }

        /// <summary>
        /// Probes the MSP "task table field" vocabulary: tries the preferred field
        /// name first and falls back to an alias if MSP rejects it. Returns the field name
        /// that worked, or null if neither did.
        /// </summary>
        private static string TrySelectTaskField(
            MSP.Application msp,
            int taskId,
            string preferred,
            string alias)
        {
            // A successful call moves the selection to this cell as a side effect, which is why
            // the caller restores the user's selection later.
            try
            {
                ((MSP._MSProject)msp).EditGoTo(taskId, Type.Missing);
                ((MSP._MSProject)msp).SelectTaskField(
                    0,
                    preferred,
                    true,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
                // The preferred name wins whenever Project accepts it, even if the alias would
                // also work.
                return preferred;
            }
            catch
            {
            }

            // A blank alias is not tried, so the method goes straight to returning null.
            if (!string.IsNullOrWhiteSpace(alias))
            {
                try
                {
                    ((MSP._MSProject)msp).EditGoTo(taskId, Type.Missing);
                    ((MSP._MSProject)msp).SelectTaskField(
                        0,
                        alias,
                        true,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);
                    return alias;
                }
                catch
                {
                }
            }

            // Null tells the caller this mood field is not in the current table, so that column is
            // left unpainted.
            return null;
        }
        #endregion
    }
}
