// Stand-in for the MS Project host (not MS Project): how the host turns field values into the
// text of a table cell and back, parses durations ("5d", "4h", "2w", minutes) and dates, and
// knows fields by name ("Text7", "% Complete", or a custom field's alias).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    internal static class ProjectValues
    {
        /// <summary>
        /// Every date cell in this stub uses this one fixed invariant pattern, while the host
        /// formats dates by the date format set in its options.
        /// </summary>
        internal const string DateFormat = "yyyy-MM-dd HH:mm";

        /// <summary>Display names of the core fields (also accepted without spaces and with the enum name).</summary>
        internal static readonly Dictionary<string, PjField> FieldNames = new Dictionary<string, PjField>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = PjField.pjTaskName, ["Task Name"] = PjField.pjTaskName, ["ID"] = PjField.pjTaskID,
            ["Unique ID"] = PjField.pjTaskUniqueID, ["WBS"] = PjField.pjTaskWBS, ["Outline Number"] = PjField.pjTaskOutlineNumber,
            ["Outline Level"] = PjField.pjTaskOutlineLevel, ["Start"] = PjField.pjTaskStart, ["Finish"] = PjField.pjTaskFinish,
            ["Duration"] = PjField.pjTaskDuration, ["% Complete"] = PjField.pjTaskPercentComplete, ["Percent Complete"] = PjField.pjTaskPercentComplete,
            ["Actual Start"] = PjField.pjTaskActualStart, ["Actual Finish"] = PjField.pjTaskActualFinish, ["Actual Duration"] = PjField.pjTaskActualDuration,
            ["Baseline Start"] = PjField.pjTaskBaselineStart, ["Baseline Finish"] = PjField.pjTaskBaselineFinish, ["Baseline Duration"] = PjField.pjTaskBaselineDuration,
            ["Notes"] = PjField.pjTaskNotes, ["Resource Names"] = PjField.pjTaskResourceNames, ["Predecessors"] = PjField.pjTaskPredecessors,
            ["Constraint Type"] = PjField.pjTaskConstraintType, ["Constraint Date"] = PjField.pjTaskConstraintDate, ["Milestone"] = PjField.pjTaskMilestone,
            ["Active"] = PjField.pjTaskActive, ["Task Calendar"] = PjField.pjTaskCalendar, ["Hyperlink"] = PjField.pjTaskHyperlink,
            ["Hyperlink Address"] = PjField.pjTaskHyperlinkAddress, ["Work"] = PjField.pjTaskWork, ["Actual Work"] = PjField.pjTaskActualWork,
            ["Total Slack"] = PjField.pjTaskTotalSlack, ["Summary"] = PjField.pjTaskSummary, ["Critical"] = PjField.pjTaskCritical,
            ["% Work Complete"] = PjField.pjTaskPercentWorkComplete, ["Remaining Duration"] = PjField.pjTaskRemainingDuration,
        };

        /// <summary>Finds a task field by display name, enum name, "TextN"/"NumberN"/"FlagN", or a custom field's alias.</summary>
        internal static bool TryFindField(string name, IDictionary<PjField, string> aliases, out PjField field)
        {
            field = default(PjField);
            if (string.IsNullOrWhiteSpace(name)) return false;
            string key = name.Trim();
            if (FieldNames.TryGetValue(key, out field)) return true;
            var byCompact = FieldNames.FirstOrDefault(p => string.Equals(p.Key.Replace(" ", string.Empty), key.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
            if (byCompact.Key != null) { field = byCompact.Value; return true; }
            if (Enum.TryParse(key, true, out field) && Enum.IsDefined(typeof(PjField), field)) return true;
            if (Enum.TryParse("pjTask" + key.Replace(" ", string.Empty), true, out field) && Enum.IsDefined(typeof(PjField), field)) return true;
            if (aliases != null)
            {
                foreach (var pair in aliases)
                {
                    if (string.Equals(pair.Value, key, StringComparison.OrdinalIgnoreCase)) { field = pair.Key; return true; }
                }
            }
            return false;
        }

        internal static DateTime? ToDate(object value)
        {
            if (value == null || value == Type.Missing || value == DBNull.Value) return null;
            if (value is DateTime dt) return dt;
            if (value is double d) return DateTime.FromOADate(d);
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (s.Length == 0 || string.Equals(s, Task.NotAvailable, StringComparison.OrdinalIgnoreCase)) return null;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                return dt;
            throw new FormatException("'" + s + "' is not a date.");
        }

        /// <summary>Minutes from a number (minutes) or text with a unit: m, h, d (days of the project), w (5 days), mo (20 days).</summary>
        internal static double ParseMinutes(object value, double minutesPerDay)
        {
            if (value == null || value == Type.Missing) return 0;
            if (!(value is string))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            string s = ((string)value).Trim().ToLowerInvariant().Replace("?", string.Empty).Replace("elapsed", string.Empty);
            if (s.Length == 0) return 0;
            int k = 0;
            while (k < s.Length && (char.IsDigit(s[k]) || s[k] == '.' || s[k] == ',' || s[k] == '-' || s[k] == '+')) k++;
            double amount = double.Parse(s.Substring(0, k).Replace(',', '.'), CultureInfo.InvariantCulture);
            string unit = s.Substring(k).Trim();
            if (unit.Length == 0 || unit.StartsWith("mi") || unit == "m") return amount;
            // A month is fixed at 20 days here, and a week (below) at 5 days; the host takes both
            // from the project's hours per week and days per month options.
            if (unit.StartsWith("mo")) return amount * minutesPerDay * 20;
            if (unit.StartsWith("h")) return amount * 60;
            if (unit.StartsWith("d")) return amount * minutesPerDay;
            if (unit.StartsWith("w")) return amount * minutesPerDay * 5;
            throw new FormatException("'" + value + "' is not a duration.");
        }

        internal static string FormatDays(double minutes, double minutesPerDay)
        {
            double days = minutes / (minutesPerDay > 0 ? minutesPerDay : 480);
            // The unit is always " days", even for 1, while the host shows a single day as "1
            // day".
            return days.ToString("0.##", CultureInfo.InvariantCulture) + " days";
        }

        private static string FormatDate(object value)
        {
            return value is DateTime dt ? dt.ToString(DateFormat, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static string FieldText(Task t, PjField field)
        {
            int f = (int)field;
            double mpd = t.Owner?.MinutesPerDay ?? 480;
            if (f > 1000 && f <= 1030) return t.GetText(f - 1000);
            if (f > 1100 && f <= 1120) return t.number[f - 1100].ToString(CultureInfo.InvariantCulture);
            if (f > 1200 && f <= 1220) return t.flag[f - 1200] ? "Yes" : "No";
            switch (field)
            {
                case PjField.pjTaskName: return t.Name;
                case PjField.pjTaskID: return t.ID.ToString(CultureInfo.InvariantCulture);
                case PjField.pjTaskUniqueID: return t.UniqueID.ToString(CultureInfo.InvariantCulture);
                case PjField.pjTaskWBS: return t.WBS;
                case PjField.pjTaskOutlineNumber: return t.OutlineNumber;
                case PjField.pjTaskOutlineLevel: return t.OutlineLevel.ToString(CultureInfo.InvariantCulture);
                case PjField.pjTaskStart: return FormatDate((object)t.Start);
                case PjField.pjTaskFinish: return FormatDate((object)t.Finish);
                case PjField.pjTaskDuration: return FormatDays(t.durationMinutes, mpd);
                case PjField.pjTaskRemainingDuration: return FormatDays(t.RemainingMinutes, mpd);
                case PjField.pjTaskActualDuration: return FormatDays(Convert.ToDouble((object)t.ActualDuration), mpd);
                case PjField.pjTaskPercentComplete: return t.percentComplete.ToString(CultureInfo.InvariantCulture) + "%";
                case PjField.pjTaskPercentWorkComplete: return Convert.ToString((object)t.PercentWorkComplete, CultureInfo.InvariantCulture) + "%";
                case PjField.pjTaskActualStart: return FormatDate((object)t.ActualStart);
                case PjField.pjTaskActualFinish: return FormatDate((object)t.ActualFinish);
                case PjField.pjTaskBaselineStart: return t.baselineStart.HasValue ? FormatDate(t.baselineStart.Value) : Task.NotAvailable;
                case PjField.pjTaskBaselineFinish: return t.baselineFinish.HasValue ? FormatDate(t.baselineFinish.Value) : Task.NotAvailable;
                case PjField.pjTaskBaselineDuration: return t.baselineDurationMinutes.HasValue ? FormatDays(t.baselineDurationMinutes.Value, mpd) : Task.NotAvailable;
                case PjField.pjTaskNotes: return t.Notes;
                case PjField.pjTaskResourceNames: return t.ResourceNames;
                case PjField.pjTaskPredecessors: return t.Predecessors;
                // This gives the enum name, such as pjASAP, while the host's cell shows the
                // display text, such as As Soon As Possible.
                case PjField.pjTaskConstraintType: return t.constraintType.ToString();
                case PjField.pjTaskConstraintDate: return FormatDate((object)t.ConstraintDate);
                case PjField.pjTaskMilestone: return Convert.ToBoolean((object)t.Milestone) ? "Yes" : "No";
                case PjField.pjTaskActive: return t.active ? "Yes" : "No";
                case PjField.pjTaskSummary: return t.IsSummary ? "Yes" : "No";
                case PjField.pjTaskCritical: return Convert.ToBoolean((object)t.Critical) ? "Yes" : "No";
                case PjField.pjTaskCalendar: return t.Calendar;
                case PjField.pjTaskHyperlink: return t.Hyperlink;
                case PjField.pjTaskHyperlinkAddress: return t.HyperlinkAddress;
                case PjField.pjTaskWork: return (t.workMinutes / 60).ToString("0.##", CultureInfo.InvariantCulture) + " hrs";
                case PjField.pjTaskActualWork: return (t.actualWorkMinutes / 60).ToString("0.##", CultureInfo.InvariantCulture) + " hrs";
                case PjField.pjTaskTotalSlack: return FormatDays(t.totalSlackMinutes, mpd);
            }
            throw new ArgumentException("The field " + field + " has no text.");
        }

        internal static void SetFieldText(Task t, PjField field, string value)
        {
            int f = (int)field;
            if (f > 1000 && f <= 1030) { t.SetText(f - 1000, value); return; }
            if (f > 1100 && f <= 1120)
            {
                t.SetNumber(f - 1100, string.IsNullOrWhiteSpace(value) ? 0 : double.Parse(value.Trim().Replace(',', '.'), CultureInfo.InvariantCulture));
                return;
            }
            if (f > 1200 && f <= 1220) { t.SetFlag(f - 1200, IsYes(value)); return; }
            switch (field)
            {
                case PjField.pjTaskName: t.Name = value; return;
                case PjField.pjTaskWBS: t.WBS = value; return;
                case PjField.pjTaskOutlineLevel: t.OutlineLevel = short.Parse(value, CultureInfo.InvariantCulture); return;
                case PjField.pjTaskStart: t.Start = value; return;
                case PjField.pjTaskFinish: t.Finish = value; return;
                case PjField.pjTaskDuration: t.Duration = value; return;
                case PjField.pjTaskPercentComplete: t.PercentComplete = double.Parse(value.Trim().TrimEnd('%'), CultureInfo.InvariantCulture); return;
                case PjField.pjTaskActualStart: t.ActualStart = value; return;
                case PjField.pjTaskActualFinish: t.ActualFinish = value; return;
                case PjField.pjTaskBaselineStart: t.Change(field, value, () => t.baselineStart = ToDate(value)); return;
                case PjField.pjTaskBaselineFinish: t.Change(field, value, () => t.baselineFinish = ToDate(value)); return;
                case PjField.pjTaskNotes: t.Notes = value; return;
                case PjField.pjTaskResourceNames: t.ResourceNames = value; return;
                case PjField.pjTaskPredecessors: t.Predecessors = value; return;
                // Only enum names with or without the pj prefix are accepted here (ASAP, pjSNET),
                // so the display text "As Soon As Possible", which the host takes, makes
                // Enum.Parse throw in this stub.
                case PjField.pjTaskConstraintType: t.ConstraintType = (int)(PjConstraint)Enum.Parse(typeof(PjConstraint), value.StartsWith("pj") ? value : "pj" + value, true); return;
                case PjField.pjTaskConstraintDate: t.ConstraintDate = value; return;
                case PjField.pjTaskMilestone: t.Milestone = IsYes(value); return;
                case PjField.pjTaskActive: t.Active = IsYes(value); return;
                case PjField.pjTaskCalendar: t.Calendar = value; return;
                case PjField.pjTaskHyperlink: t.Hyperlink = value; return;
                case PjField.pjTaskHyperlinkAddress: t.HyperlinkAddress = value; return;
                case PjField.pjTaskWork: t.Work = value; return;
                case PjField.pjTaskActualWork: t.ActualWork = value; return;
            }
            throw new ArgumentException("The field " + field + " is calculated and cannot be written.");
        }

        internal static bool IsYes(string value)
        {
            string v = (value ?? string.Empty).Trim();
            return v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" || v == "-1";
        }
    }
}
