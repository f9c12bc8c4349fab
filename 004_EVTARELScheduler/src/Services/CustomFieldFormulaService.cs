/*
 * Checks and writes the standard task custom-field setup of the active Microsoft Project schedule
 * through the Interop Application object. A static list of definitions drives the work.
 * AreMissingFormulas and GetMissingFieldNames compare each field's stored formula with its
 * definition. ApplyAllFormulas writes formulas, summary settings and aliases, then calls the BOQ
 * and Flag3 helpers. All writes happen inside a batch window with screen updating off and
 * calculation manual, and the finally block undoes both before ending the batch. Each Project call
 * is wrapped, so one failing field is recorded or skipped and the run goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using EVTAREL.Scheduler.Models;
using Task = Microsoft.Office.Interop.MSProject.Task;
using System.ComponentModel;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Represents the results of a time-phased scope progress S-Curve calculation,
    /// including aggregated Scope S-Curve logic and overall portfolio views.
    /// </summary>
    public class MultiScopeSCurveResult
    {
        public SCurveResult OverallResult { get; set; }
        /// <summary>
        /// Kept as a list of pairs rather than a dictionary, so entries stay in the order they were
        /// added and the same scope may appear more than once. It starts empty, so readers can
        /// enumerate it without a null check.
        /// </summary>
        public List<KeyValuePair<WorkPackageScope, SCurveResult>> ScopeResults { get; set; } = 
            new List<KeyValuePair<WorkPackageScope, SCurveResult>>();

        public List<DateTime> Boundaries { get; set; } = new List<DateTime>();

        /// <summary>
        /// Plain values set by whoever builds the result; the class itself never compares
        /// TotalAvailableScopeCount with ScopeResults.Count.
        /// </summary>
        public bool IsTruncated { get; set; }
        public int TotalAvailableScopeCount { get; set; }
    }

    /// <summary>
    /// Defines a single custom field's formula and summary configuration
    /// </summary>
    public class CustomFieldFormulaDefinition
    {
        /// <summary>
        /// The Interop identifier that every Project call uses to address the field. FieldCode
        /// beside it is only a readable label such as Number1, used in result lists, error messages
        /// and the rename checks.
        /// </summary>
        public PjCustomField FieldId { get; set; }
        public string FieldCode { get; set; }
        /// <summary>
        /// Display name written with CustomFieldRename. The missing checks compare only Formula, so
        /// a wrong alias alone never marks a standard field as missing.
        /// </summary>
        public string AliasName { get; set; }
        /// <summary>
        /// Project formula text in which bracketed names refer to other fields and &amp; joins
        /// text. It is compared with case ignored and whitespace runs collapsed, so changing only
        /// case or the length of spacing here does not mark existing fields outdated.
        /// </summary>
        public string Formula { get; set; }
        /// <summary>
        /// Roll-up rule for summary tasks. It is passed to CustomFieldPropertiesEx together with
        /// the formula attribute whenever ApplyAllFormulas writes the formula.
        /// </summary>
        public PjSummaryCalc SummaryCalc { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Copies the arguments without validation. A null or blank formula would make every check
        /// report the field as outdated, because AreVersionsMatching returns false on blank input.
        /// </summary>
        public CustomFieldFormulaDefinition(
            PjCustomField fieldId,
            string fieldCode,
            string aliasName,
            string formula,
            PjSummaryCalc summaryCalc,
            string description)
        {
            FieldId = fieldId;
            FieldCode = fieldCode;
            AliasName = aliasName;
            Formula = formula;
            SummaryCalc = summaryCalc;
            Description = description;
        }
    }

    /// <summary>
    /// Result of applying formulas to custom fields
    /// </summary>
    public class FormulaApplyResult
    {
        /// <summary>
        /// Left false by the early returns in ApplyAllFormulas and otherwise set once at the end
        /// from Errors.Count. A run can therefore succeed with AppliedCount holding only the BOQ
        /// and Flag3 entries.
        /// </summary>
        public bool Success { get; set; }
        public int AppliedCount { get; set; }
        /// <summary>
        /// Get-only and created with the object, so the service only appends to them and callers
        /// never see null.
        /// </summary>
        public List<string> AppliedFields { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
    }

    /// <summary>
    /// Service for applying standardized formulas to MS Project custom fields.
    /// These formulas enable external applications to read
    /// additional task data stored in MS Project.
    /// </summary>
    public class CustomFieldFormulaService
    {
        /// <summary>
        /// Normalizes and compares two rules/formulas for match verification.
        /// </summary>
        private static bool AreVersionsMatching(string a, string b)
        {
            // Blank input on either side is a mismatch, even when both sides are blank.
            // AreFormulasEquivalent differs here: it treats two nulls as equal.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            // Compress whitespace and compare lowercase
            string cleanA = Regex.Replace(a, @"\s+", " ").ToLowerInvariant();
            // Runs of spaces, tabs or newlines collapse to one space but are not removed. For
            // example "A  &B" and "a &b" both become "a &b" and match, while "A&B" and "A & B"
            // stay different.
            string cleanB = Regex.Replace(b, @"\s+", " ").ToLowerInvariant();
            
            // Ordinal comparison after normalising. A leading or trailing space survives as a
            // single space, so "A" and "A " still differ.
            return string.Equals(cleanA, cleanB);
        }

        /// <summary>
        /// Checks whether all standard formula fields are missing or have no formula.
        /// Used for auto-trigger check on file open.
        /// </summary>
        public bool AreMissingFormulas(Application app)
        {
            // No application or no open project answers false, so the on-open check does nothing
            // when there is nothing to configure. The ActiveProject read is wrapped so that an
            // exception there also answers false.
            if (app == null) return false;
            
            try
            {
                if (app.ActiveProject == null) return false;
            }
            catch
            {
                return false;
            }

            // Stops at the first definition whose formula is blank, differs after normalising, or
            // cannot be read. The answer is true as soon as any single field needs work.
            foreach (var def in StandardFormulas)
            {
                try
                {
                    string existing = app.CustomFieldGetFormula(def.FieldId);
                    if (string.IsNullOrWhiteSpace(existing) || !AreVersionsMatching(existing, def.Formula))
                    {
                        return true;
                    }
                }
                catch
                {
                    // A read failure counts as missing, so the caller is offered the setup rather
                    // than told the schedule is complete.
                    return true;
                }
            }

            try
            {
                // Flag3 carries no formula, so it is judged by its name alone. A blank name, or
                // the literal Flag3 in any case, counts as not configured.
                string flag3Name = app.CustomFieldGetName(PjCustomField.pjCustomTaskFlag3);
                if (string.IsNullOrWhiteSpace(flag3Name) || string.Equals(flag3Name, "Flag3", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }

            // Reached only when every standard formula matches and Flag3 has some other name. The
            // BOQ fields are not examined by this check.
            return false;
        }

        /// <summary>
        /// Returns a simple list of missing or outdated formula field names (e.g. ["Number1", "BOQ_Dura"])
        /// </summary>
        public List<string> GetMissingFieldNames(Application app, bool includeOutdated = false)
        {
            // Always returns a list, empty when there is no application or project, so callers can
            // test Count without a null check.
            var missing = new List<string>();
            if (app == null) return missing;

            try
            {
                if (app.ActiveProject == null) return missing;
            }
            catch
            {
                return missing;
            }

            foreach (var def in StandardFormulas)
            {
                try
                {
                    string existing = app.CustomFieldGetFormula(def.FieldId);
                    if (string.IsNullOrWhiteSpace(existing))
                    {
                        // Example: a blank Number2 gives "Number2 (BOQMapping - can be added)"
                        // when includeOutdated is true, and "Number2 (BOQMapping)" otherwise.
                        missing.Add(includeOutdated ? def.FieldCode + " (" + def.AliasName + " - can be added)" : def.FieldCode + " (" + def.AliasName + ")");
                    }
                    else if (includeOutdated && !AreVersionsMatching(existing, def.Formula))
                    {
                        // Outdated formulas are listed only when includeOutdated is true.
                        // Otherwise any non-blank formula counts as present, even one that differs
                        // from the definition.
                        missing.Add(def.FieldCode + " (" + def.AliasName + " - should be updated)");
                    }
                }
                catch
                {
                    // A read failure always gets the short label, whatever includeOutdated says.
                    missing.Add(def.FieldCode + " (" + def.AliasName + ")");
                }
            }

            try
            {
                string flag3Name = app.CustomFieldGetName(PjCustomField.pjCustomTaskFlag3);
                // Uses the same name test as AreMissingFormulas, so both methods reach the same
                // verdict on Flag3.
                if (string.IsNullOrWhiteSpace(flag3Name) || string.Equals(flag3Name, "Flag3", StringComparison.OrdinalIgnoreCase))
                {
                    missing.Add(includeOutdated ? "Flag3 (Added - can be added)" : "Flag3 (Added)");
                }
            }
            catch
            {
                missing.Add("Flag3 (Added)");
            }

            return missing;
        }

        /// <summary>
        /// Applies all standard formulas to the MS Project custom fields.
        /// Continues processing even if individual fields fail.
        /// </summary>
        /// <param name="app">MS Project Application instance</param>
        /// <param name="overwriteExisting">If true, overwrites existing formulas. If false, preserves them.</param>
        public FormulaApplyResult ApplyAllFormulas(Application app, bool overwriteExisting = false)
        {
            // A fresh result per call. The early returns below leave Success false and carry a
            // single explanatory error.
            var result = new FormulaApplyResult();

            if (app == null)
            {
                result.Errors.Add("Invalid project instance. Please select a component with an active schedule to run this macro.");
                return result;
            }

            try
            {
                if (app.ActiveProject == null)
                {
                    result.Errors.Add("No active MS Project instance found. Please select a component with an active schedule to run this macro.");
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add("Failed to check for active project: " + ex.Message);
                return result;
            }

            // These defaults are only placeholders. The finally block writes a saved value back
            // only when its Changed flag shows the value was both read and altered.
            bool screenUpdating = true;
            PjCalculation calcMode = PjCalculation.pjAutomatic;
            bool screenUpdatingChanged = false;
            bool calcModeChanged = false;
            bool batchMutationActive = false;

            try
            {
                // The flag is raised right after Begin returns, so EndBatchMutation in finally
                // runs exactly once and only when Begin did not throw.
                AutomationEventService.Instance.BeginBatchMutation();
                batchMutationActive = true;

                // Store current state and disable screen updates for batch performance
                try
                {
                    // The old value is read first and the flag is set last. If either step throws,
                    // the flag stays false and nothing is written back later.
                    screenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                    screenUpdatingChanged = true;
                }
                catch { }

                // Use manual calculation for batch performance
                try
                {
                    calcMode = app.Calculation;
                    // Manual mode stops Project recalculating after every formula write. The
                    // single CalculateAll further down updates values before finally restores the
                    // saved mode.
                    app.Calculation = PjCalculation.pjManual;
                    calcModeChanged = true;
                }
                catch { }

                // Records whether any standard formula was written, so CalculateAll runs only when
                // there is something new to compute.
                bool anyFormulaSet = false;
                foreach (var def in StandardFormulas)
                {
                    try
                    {
                        string existingFormula = null;
                        try
                        {
                            // An unreadable formula is treated like a blank one, so the field is
                            // written even when overwriteExisting is false.
                            existingFormula = app.CustomFieldGetFormula(def.FieldId);
                        }
                        catch { }
                        
                        // Without overwrite, any non-blank formula is kept, including one that
                        // differs from the definition. Such fields are neither listed nor counted.
                        if (!overwriteExisting && !string.IsNullOrWhiteSpace(existingFormula))
                        {
                            continue; // Skip this field, preserve existing formula
                        }

                        // A non-blank formula reaches this test only when overwriteExisting is
                        // true. An equivalent formula may get its alias, but it is not added to
                        // AppliedFields or AppliedCount.
                        if (!string.IsNullOrWhiteSpace(existingFormula) && AreFormulasEquivalent(existingFormula, def.Formula))
                        {
                            // Formula is already correct! Just verify name and rename safely without rewriting
                            try
                            {
                                string currentName = app.CustomFieldGetName(def.FieldId);
                                // Renames only when the current name is blank, equals the field
                                // code, or is one of the literals Number1 or Text1. Any other name
                                // is kept.
                                if (string.IsNullOrWhiteSpace(currentName) || string.Equals(currentName, def.FieldCode, StringComparison.OrdinalIgnoreCase) || string.Equals(currentName, "Number1", StringComparison.OrdinalIgnoreCase) || string.Equals(currentName, "Text1", StringComparison.OrdinalIgnoreCase))
                                {
                                    app.CustomFieldRename(def.FieldId, def.AliasName);
                                }
                            }
                            catch { }
                            continue; // Skip redundant formula rewrite
                        }

                        // Set the formula
                        app.CustomFieldSetFormula(def.FieldId, def.Formula);
                        // Set straight after the write and before the properties call. A later
                        // failure on this field still triggers the final recalculation.
                        anyFormulaSet = true;

                        // Always apply formula attribute and summary calc (task-only per user request)
                        app.CustomFieldPropertiesEx(
                            def.FieldId,
                            PjCustomFieldAttribute.pjFieldAttributeFormula,
                            def.SummaryCalc);

                        // Rename for clarity - preserve meaningful names, only rename if blank or default
                        try
                        {
                            // To reach this point, the formula was blank or overwriteExisting is
                            // true. With overwrite, the alias always replaces the current name;
                            // without it, the default-name test above decides.
                            string currentName = app.CustomFieldGetName(def.FieldId);
                            if (overwriteExisting || string.IsNullOrWhiteSpace(currentName) || 
                                string.Equals(currentName, def.FieldCode, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(currentName, "Number1", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(currentName, "Text1", StringComparison.OrdinalIgnoreCase))
                            {
                                app.CustomFieldRename(def.FieldId, def.AliasName);
                            }
                        }
                        catch { }

                        // Counted only after both the formula and properties calls returned. A
                        // failed rename above does not stop the count.
                        result.AppliedFields.Add(def.FieldCode);
                        result.AppliedCount++;
                    }
                    catch (Exception ex)
                    {
                        // The message keeps the field code, so the caller can tell which
                        // definition failed while the others carried on.
                        result.Errors.Add("Failed to write to " + def.FieldCode + ": " + ex.Message);
                    }
                }

                // ======== ADD BOQ-RECONCILER COLUMNS ========
                // BOQ Duration (Number5), BOQ Quantity (Number6), BOQ ID (Number7), BOQ Item Code (Text7)
                try
                {
                    // Runs whatever overwriteExisting says and whether or not any standard formula
                    // was written.
                    EnsureBOQFieldsConfigured(app);
                    // The four names are added and the count raised by four whenever the call
                    // returns, whether the fields were changed or already configured.
                    result.AppliedFields.Add("Number5");
                    result.AppliedFields.Add("Number6");
                    result.AppliedFields.Add("Number7");
                    result.AppliedFields.Add("Text7");
                    result.AppliedCount += 4;
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Failed to add/configure BOQ fields: " + ex.Message);
                }

                // ======== ADD FLAG3 FIELD ========
                // Flag3 (Auto Planned) for app status markers
                try
                {
                    // Like the BOQ step, this counts as one applied entry whenever the call
                    // returns, even when Flag3 already had its name.
                    EnsureFlag3Configured(app);
                    result.AppliedFields.Add("Flag3 (Added)");
                    result.AppliedCount += 1;
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Failed to add/configure Flag3 field: " + ex.Message);
                }

                // Force recalculation once using CalculateAll (efficient batch calculation)
                if (anyFormulaSet)
                {
                    try
                    {
                        // Runs while calculation is still manual, before finally restores the
                        // saved mode. When only the Number7 formula in the BOQ helper changed,
                        // anyFormulaSet stays false and this call is skipped.
                        app.CalculateAll();
                    }
                    catch { }
                }
            }
            finally
            {
                // Restore original states
                if (calcModeChanged)
                {
                    // Restored in reverse order of setting. Each restore sits in its own try, so
                    // one failure does not stop the next or the call to EndBatchMutation.
                    try { app.Calculation = calcMode; } catch { }
                }
                if (screenUpdatingChanged)
                {
                    try { app.ScreenUpdating = screenUpdating; } catch { }
                }
                if (batchMutationActive)
                {
                    AutomationEventService.Instance.EndBatchMutation();
                }
            }

            // An error from any stage makes Success false, even when other fields were applied.
            // AppliedFields and Errors can both be non-empty.
            result.Success = result.Errors.Count == 0;
            return result;
        }

        /// <summary>
        /// Compares two formulas ignoring whitespace differences and letter case.
        /// </summary>
        public static bool AreFormulasEquivalent(string formula1, string formula2)
        {
            // Two nulls count as equal and a single null as different. Empty or blank strings go
            // through normal comparison, so two empty formulas also match.
            if (formula1 == null && formula2 == null) return true;
            if (formula1 == null || formula2 == null) return false;

            // Example: "IFNA( [A] )" and "ifna(\t[a] )" both become "IFNA( [A] )" and compare
            // equal. Upper-casing also makes quoted literals case-insensitive, so "Error" and
            // "ERROR" count as the same.
            string normalized1 = Regex.Replace(formula1, @"\s+", " ").ToUpperInvariant();
            string normalized2 = Regex.Replace(formula2, @"\s+", " ").ToUpperInvariant();

            return string.Equals(normalized1, normalized2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks if a custom field already has the specified standard alias name.
        /// </summary>
        private static bool HasAlias(Application app, PjCustomField fieldId, string aliasName)
        {
            // No application, or no alias to look for, answers false, which callers read as the
            // alias being absent.
            if (app == null || string.IsNullOrEmpty(aliasName)) return false;
            try
            {
                // Case-insensitive, so BOQ_QTY counts as BOQ_Qty and no rename follows. An
                // exception also answers false, which makes the caller attempt the rename.
                string existing = app.CustomFieldGetName(fieldId);
                return !string.IsNullOrWhiteSpace(existing) && 
                       string.Equals(existing, aliasName, StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Configures the BOQ-Reconciler columns:
        /// - Number5 → "BOQ_Dura" (number, no formula)
        /// - Number6 → "BOQ_Qty" (number, no formula)
        /// - Number7 → "BOQ_ID" (number, formula pulling the BOQ item identifier)
        /// - Text7 → "BOQ_ItemCode" (text, no formula)
        /// </summary>
        public static void EnsureBOQFieldsConfigured(Application app)
        {
            // Every setting sits in its own try so one failing field does not stop the rest, and
            // the outer try catches anything else. No exception escapes this method.
            if (app == null) return;

            try
            {
                if (app.ActiveProject == null) return;

                // Number5 → BOQ_Dura
                if (!HasAlias(app, PjCustomField.pjCustomTaskNumber5, "BOQ_Dura"))
                {
                    try { app.CustomFieldRename(PjCustomField.pjCustomTaskNumber5, "BOQ_Dura"); } catch { }
                    // Properties are set only when the alias was missing, so a field already named
                    // BOQ_Dura keeps its current summary setting. It is set without the formula
                    // attribute and sums on summary tasks.
                    try { app.CustomFieldPropertiesEx(PjCustomField.pjCustomTaskNumber5, PjCustomFieldAttribute.pjFieldAttributeNone, PjSummaryCalc.pjCalcRollupSum); } catch { }
                }

                // Number6 → BOQ_Qty
                if (!HasAlias(app, PjCustomField.pjCustomTaskNumber6, "BOQ_Qty"))
                {
                    try { app.CustomFieldRename(PjCustomField.pjCustomTaskNumber6, "BOQ_Qty"); } catch { }
                    // Same pattern as Number5: no formula attribute, and values sum on summary
                    // tasks.
                    try { app.CustomFieldPropertiesEx(PjCustomField.pjCustomTaskNumber6, PjCustomFieldAttribute.pjFieldAttributeNone, PjSummaryCalc.pjCalcRollupSum); } catch { }
                }

                // Number7 → BOQ_ID (non-clickable number field with formula)
                if (!HasAlias(app, PjCustomField.pjCustomTaskNumber7, "BOQ_ID"))
                {
                    // Only the rename depends on the alias check. The formula below is read and
                    // compared on every call.
                    try { app.CustomFieldRename(PjCustomField.pjCustomTaskNumber7, "BOQ_ID"); } catch { }
                }

                // Set formula on Number7 (BOQ_ID) to pull BOQ_Item_ID from rendered sheets
                try
                {
                    string existingBoqFormula = null;
                    try { existingBoqFormula = app.CustomFieldGetFormula(PjCustomField.pjCustomTaskNumber7); } catch { }
                    // Falls back through the sources in order: BOQ_Item_ID, then the rendered PE
                    // value, then the civil value. It takes the first one that is not empty, and
                    // the FIM value is used without a test.
                    string targetBoqFormula = @"IF([BOQ_Item_ID]<>"""",[BOQ_Item_ID],IF([rendered_pe_BOQ_Item_ID]<>"""",[rendered_pe_BOQ_Item_ID],IIf([rendered_civil_BOQ_Item_ID]<>"""",[rendered_civil_BOQ_Item_ID],[rendered_fim_BOQ_Item_ID])))";
                    // Writes only when the formula is blank or not equivalent after normalising,
                    // so a repeat call on a configured schedule writes nothing here.
                    if (string.IsNullOrWhiteSpace(existingBoqFormula) || !AreFormulasEquivalent(existingBoqFormula, targetBoqFormula))
                    {
                        app.CustomFieldSetFormula(PjCustomField.pjCustomTaskNumber7, targetBoqFormula);
                        // Formula and properties share one try with the read, so a failed
                        // SetFormula also skips the properties call.
                        app.CustomFieldPropertiesEx(PjCustomField.pjCustomTaskNumber7, PjCustomFieldAttribute.pjFieldAttributeFormula, PjSummaryCalc.pjCalcRollupSum);
                    }
                }
                catch { }

                // Text7 → BOQ_ItemCode
                if (!HasAlias(app, PjCustomField.pjCustomTaskText7, "BOQ_ItemCode"))
                {
                    // Text7 gets only a name, with no summary or attribute setting.
                    try { app.CustomFieldRename(PjCustomField.pjCustomTaskText7, "BOQ_ItemCode"); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Configures Flag3 Flag:
        /// - Flag3 → "Auto Planned" (Flag)
        /// </summary>
        public static void EnsureFlag3Configured(Application app, bool setDefaultOnTasks = false)
        {
            // Same null and no-project guards as the BOQ helper, so calling it on an empty
            // application does nothing.
            if (app == null) return;

            try
            {
                if (app.ActiveProject == null) return;

                if (HasAlias(app, PjCustomField.pjCustomTaskFlag3, "Auto Planned"))
                {
                    // If alias is already there, we leave it alone to avoid unnecessary write operations and .mpp writes!
                    return;
                }

                // Flag3 → Auto Planned
                try { app.CustomFieldRename(PjCustomField.pjCustomTaskFlag3, "Auto Planned"); } catch { }
                // pjCalcNone gives summary tasks no calculated flag value. The rename and
                // properties steps succeed or fail independently.
                try { app.CustomFieldPropertiesEx(PjCustomField.pjCustomTaskFlag3, PjCustomFieldAttribute.pjFieldAttributeNone, PjSummaryCalc.pjCalcNone); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Standard formula definitions for the standardized custom fields.
        /// These enable external applications to parse task data from MS Project.
        /// </summary>
        public static readonly IReadOnlyList<CustomFieldFormulaDefinition> StandardFormulas =
            new List<CustomFieldFormulaDefinition>
            {
                // Number1 → SchedulerData
                // Format: Type;WP;PE1;PE1_ID;PE1_Account;PE1_BU;PE1_Division;PE1_Contractor;PE1_CS;QS/C;Civil;QS/M;MS;QS/E;EL;QS/A;AC;QS/S;SS;MA;MA_CC;MA_Vendor;MA_Component;MA_Codeviewing;MA_Invoice_Date;MA_Invoice_Amt;MA_DN_No;MA_DN_Amt;MA_DN_Code;MA_DN_TaskCode;MA_DN_Buyer;MA_IPM;MA_ProjectCode;MA_BL_Date;MA_BL_Status;MA_Remark;equipment_group
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber1,
                    "Number1",
                    "SchedulerData",
                    "IFNA(Type&\";\"&WP&\";\"&PE1&\";\"&[PE1_ID]&\";\"&[PE1_Account]&\";\"&[PE1_BU]&\";\"&[PE1_Division]&\";\"&[PE1_Contractor]&\";\"&[PE1_CS]&\";\"&[QS/C]&\";\"&Civil&\";\"&[QS/M]&\";\"&MS&\";\"&[QS/E]&\";\"&EL&\";\"&[QS/A]&\";\"&AC&\";\"&[QS/S]&\";\"&SS&\";\"&MA&\";\"&[MA_CC]&\";\"&[MA_Vendor]&\";\"&[MA_Component]&\";\"&[MA_Codeviewing]&\";\"&[MA_Invoice_Date]&\";\"&[MA_Invoice_Amt]&\";\"&[MA_DN_No]&\";\"&[MA_DN_Amt]&\";\"&[MA_DN_Code]&\";\"&[MA_DN_TaskCode]&\";\"&[MA_DN_Buyer]&\";\"&[MA_IPM]&\";\"&[MA_ProjectCode]&\";\"&[MA_BL_Date]&\";\"&[MA_BL_Status]&\";\"&[MA_Remark]&\";\"&[equipment_group],\"Error\")",
                    PjSummaryCalc.pjCalcRollupSum,
                    "Service data in semicolon-delimited format"
                ),
                
                // Number2 → BOQMapping (equipment-only BOQ traceability)
                // Format matches Flask monitoring server parser:
                // BOQ_ID;BOQ_TaskName;BOQ_Dura;BOQ_Qty;BOQ_ItemCode;BOQ_Item_ID;
                // rendered_pe_id;rendered_pe_boqty;rendered_pe_rowJson;
                // rendered_civil_id;rendered_civil_boqty;rendered_civil_rowJson;
                // rendered_fim_id;rendered_fim_boqty;rendered_fim_rowJson
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber2,
                    "Number2",
                    "BOQMapping",
                    "IFNA([BOQ_ID]&\";\"&[BOQ_TaskName]&\";\"&[BOQ_Dura]&\";\"&[BOQ_Qty]&\";\"&[BOQ_ItemCode]&\";\"&[BOQ_Item_ID]&\";\"&[rendered_pe_id]&\";\"&[rendered_pe_boqty]&\";\"&[rendered_pe_rowJson]&\";\"&[rendered_civil_id]&\";\"&[rendered_civil_boqty]&\";\"&[rendered_civil_rowJson]&\";\"&[rendered_fim_id]&\";\"&[rendered_fim_boqty]&\";\"&[rendered_fim_rowJson],\"Error\")",
                    PjSummaryCalc.pjCalcRollupSum,
                    "BOQ mapping in semicolon-delimited format"
                ),
                
                // Number3 → QSFlags
                // Format: QS_Flags_Priority;Risk_Flags
                // Sample: p3;Risk_NoProgress_30d
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber3,
                    "Number3",
                    "QSFlags",
                    "IFNA([QS_Flags_Priority]&\";\"&[Risk_Flags],\"\")",
                    PjSummaryCalc.pjCalcFormula,
                    "QS flags in semicolon-delimited format"
                ),
                
                // Number4 → AuditTrail
                // Format: ModBy;ModDate;Updates
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber4,
                    "Number4",
                    "AuditTrail",
                    "IFNA([ModBy]&\";\"&[ModDate]&\";\"&[Updates],\"\")",
                    PjSummaryCalc.pjCalcFormula,
                    "Audit trail in semicolon-delimited format"
                ),
                
                // Text1 → Responsibility split by process/BU
                // Format: WP;PE1;Civil;MS;EL;AC;SS;MA
                // qs-hybrid expands with functional-role labels:
                // WP;PE1:...;Civil:...;MSHM:...;Supply:...;AddCap:...;Shutdown:...;...
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskText1,
                    "Text1",
                    "Responsibility",
                    "IFNA(\"WP;PE1:\"&PE1&\";Civil:\"&Civil&\";MSHM:\"&MS&\";Supply:\"&EL&\";AddCap:\"&AC&\";Shutdown:\"&SS&\";ATG:\"&MA,\"WP:None;PE1:None;Civil:None;MSHM:None;Supply:None;AddCap:None;Shutdown:None;ATG:None\")",
                    PjSummaryCalc.pjCalcFormula,
                    "Contractors grouped by process/BU for quick decoding"
                ),
                
                // Text2 → ActivityPath
                // Format: Package_Level_1;Package_Level_2;Package_Level_1_2 [Level_3]
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskText2,
                    "Text2",
                    "ActivityPath",
                    "[Package_Level_1]&\";\"&[Package_Level_2]&\";\"&[Package_Level_1_2]",
                    PjSummaryCalc.pjCalcFormula,
                    "Activity hierarchy path in semicolon-delimited format"
                ),
                
                // Text3 → timeline data (shares the QSFlags alias and description)
                // Format: PlannedStart;Start;Finish;BL Start;BL Finish;Template start;Template finish;Remaining Duration;Actual Duration
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskText3,
                    "Text3",
                    "QSFlags",
                    "PlannedStart&\";\"&Start&\";\"&Finish&\";\"&BaselineStart&\";\"&BaselineFinish&\";\"&TemplateShort&\";\"&TemplateFinish&\";\"&RemainingDuration&\";\"&ActualDuration",
                    PjSummaryCalc.pjCalcFormula,
                    "QS flags in semicolon-delimited format"
                ),
                
                // Number8 → UnbuiltLogic
                // Format: Predecessors;ID (dependency IDs and task IDs for unbuilt logic sorting/identification)
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber8,
                    "Number8",
                    "UnbuiltLogic",
                    "Predecessors&\";\"&ID",
                    PjSummaryCalc.pjCalcFormula,
                    "Unbuilt logic data in semicolon-delimited format"
                ),
                
                // ======== ADD COLUMNS (BOQ min/max scope dates) ========
                
                // Number9 → ADD_BOQ_Earliest_Scope_Date (per-task min across all PE columns)
                // Uses new @map formulas: pe_col(row, col).rendered_pe_earliest_scope_date / civil_col(row, col).rendered_civil_earliest_scope_date
                // /fim_col(row, col).rendered_fim_earliest_scope_date, aggregated as min per task
                // Empty cells return "9999-12-31 23:59:59" (PE1/PE2 spacing cells have no stored date)
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskNumber9,
                    "Number9",
                    "ADD_BOQ_Earliest_Scope_Date",
                    "IF(pe_col(ROW(), 21).rendered_pe_earliest_scope_date <> \"\", pe_col(ROW(), 21).rendered_pe_earliest_scope_date, IIf(pe_col(ROW(), 22).rendered_pe_earliest_scope_date <> \"\", pe_col(ROW(), 22).rendered_pe_earliest_scope_date, IIf(civil_col(ROW(), 29).rendered_civil_earliest_scope_date <> \"\", civil_col(ROW(), 29).rendered_civil_earliest_scope_date, IIf(fim_col(ROW(), 37).rendered_fim_earliest_scope_date <> \"\", fim_col(ROW(), 37).rendered_fim_earliest_scope_date, \"9999-12-31 23:59:59\"))))",
                    PjSummaryCalc.pjCalcFormula,
                    "Earliest BOQ scope date across all PE/Civil/FIM columns for this task"
                ),
                
                // Text9 → ADD_BOQ_Date_Detail (true list of all unique scope dates for this task)
                // Uses new @map formulas: pe_col(row, col).rendered_pe_dates_list joined with ;, etc.
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskText9,
                    "Text9",
                    "ADD_BOQ_Date_Detail",
                    "[rendered_pe_dates_list]&IF([rendered_pe_dates_list]<>\"\"&[rendered_civil_dates_list]<>\"\", \";\", \"\")&[rendered_civil_dates_list]&IF([rendered_civil_dates_list]<>\"\"&[rendered_fim_dates_list]<>\"\", \";\", \"\")&[rendered_fim_dates_list]",
                    PjSummaryCalc.pjCalcFormula,
                    "Unique scope dates detail in semicolon-delimited format"
                ),
                
                // Text10 → ADD_BOQ_Date_Range (aggregated date range string)
                new CustomFieldFormulaDefinition(
                    PjCustomField.pjCustomTaskText10,
                    "Text10",
                    "ADD_BOQ_Date_Range",
                    "IF(sft_pe_col(ROW(), 21).earliest_scope_date <> \"\", sft_pe_col(ROW(), 21).earliest_date_range, IIf(sft_pe_col(ROW(), 22).earliest_scope_date <> \"\", sft_pe_col(ROW(), 22).earliest_date_range, IIf(sft_civil_col(ROW(), 29).earliest_scope_date <> \"\", sft_civil_col(ROW(), 29).earliest_date_range, sft_fim_col(ROW(), 37).earliest_date_range)))",
                    PjSummaryCalc.pjCalcFormula,
                    "Date range for records with earliest scope date (multi-block format)"
                )
            };
    }

    /// <summary>
    /// Progress information for extraction operations.
    /// </summary>
    public class ExtractionProgress
    {
        public int ProcessedTasks { get; set; }
        public int TotalTasks { get; set; }
        /// <summary>
        /// Rounds the ratio to a whole percent with Math.Round's default round-half-to-even and
        /// caps the result at 100. For example, 3 of 8 is 37.5 and becomes 38, while 1 of 8 is 12.5
        /// and becomes 12. A TotalTasks of zero or below returns 0 instead of dividing.
        /// </summary>
        public int PercentComplete => TotalTasks > 0 ? (int)Math.Min(100, Math.Round((double)ProcessedTasks / TotalTasks * 100)) : 0;
        public string StatusMessage { get; set; }

        // The pane's extraction labels read the same counts as text.
        public string Counter => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N0} / {1:N0}", ProcessedTasks, TotalTasks);
        public string WorkDone => ProcessedTasks.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        public string WorkTotal => TotalTasks.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        public string Percent => PercentComplete.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }
}
