/*
 * Guards the merge of field-reported progress into schedule tasks. It formats a field percent for
 * a text field, flags drops in percent, picks which review rows start selected, and checks that a
 * row's WBS and schedule file match the verified task and project. Every method is a stateless
 * static check.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EVTAREL.Scheduler.Services
{
    public static class FieldProgressMergeGuard
    {
        public static string FormatPercentForText2(double fieldPercent)
        {
            // Clamps before formatting, so 120 becomes 100 and -5 becomes 0; the number format and
            // suffix come from GZTR.
            var clamped = Math.Max(0, Math.Min(100, fieldPercent));
            return clamped.ToString(GZTR.HrUwpt(), CultureInfo.InvariantCulture) + GZTR.HrUwpx();
        }

        /// <summary>
        /// After a merge and save: the row's task now holds the submitted percent (rounded and
        /// clamped as the merge writes it) and still carries the submitted WBS, so the submission
        /// may be acknowledged.
        /// </summary>
        internal static bool IsSatisfied(UI.PullFieldProgressDialog.MergedTaskRow row)
        {
            if (row == null || row.Submission == null || row.MatchedTask == null)
            {
                return false;
            }

            double expected = Math.Max(0, Math.Min(100, Math.Round(row.Submission.FieldPercent)));
            double saved;
            string wbs;
            try
            {
                saved = Convert.ToDouble(row.MatchedTask.PercentComplete, CultureInfo.InvariantCulture);
                wbs = Convert.ToString(row.MatchedTask.WBS, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            return Math.Abs(saved - expected) < 0.5 && DoesTaskMatchExpectedWbs(wbs, row.Submission.Wbs);
        }

        public static bool IsDownwardRegression(double currentPercent, double fieldPercent)
        {
            // The 0.001 tolerance absorbs floating noise: with current 50, a field value of
            // 49.9995 is not a regression but 49.99 is.
            return fieldPercent < currentPercent - 0.001;
        }

        public static bool ShouldAutoSelectRow(bool hasMatchedTask, double currentPercent, double fieldPercent, bool hasBoqDiff)
        {
            if (!hasMatchedTask)
            {
                return false;
            }

            // Downward regressions must never be silently pre-selected. The human
            // reviewer may still opt in deliberately (e.g. legitimate undo).
            if (IsDownwardRegression(currentPercent, fieldPercent))
            {
                return false;
            }

            // Uses the same tolerance, so current 40 and field 40.0005 count as unchanged, and
            // only hasBoqDiff can then select the row.
            var percentChanged = Math.Abs(fieldPercent - currentPercent) > 0.001;
            return percentChanged || hasBoqDiff;
        }

        public static bool DoesTaskMatchExpectedWbs(string? actualTaskWbs, string? expectedWbs)
        {
            // A blank expected WBS, or one equal to the GZTR value, accepts any task; a null
            // actual WBS compares as empty.
            if (string.IsNullOrWhiteSpace(expectedWbs)
                || string.Equals(expectedWbs!.Trim(), GZTR.HrSffec(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals((actualTaskWbs ?? string.Empty).Trim(), expectedWbs!.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool MatchesNativeSchedule(
            string? scheduleFile,
            int cloudProjectId,
            string nativeFilename,
            string verifiedFolder,
            int? verifiedProjectId)
        {
            var scheduleParts = (scheduleFile ?? string.Empty)
                .Replace('\\', '/')
                .Split(new[] { '/' });
            // After backslashes become slashes, the path must split into exactly two parts, so
            // "A/B/c" fails; folder and file must equal the verified ones, ignoring case.
            if (scheduleParts.Length != 2
                || scheduleParts[0].Length == 0
                || scheduleParts[0] == GZTR.HrSecxi()
                || scheduleParts[0] == GZTR.HrSows4()
                || !scheduleParts[1].EndsWith(GZTR.HrSgq3r(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(scheduleParts[0], verifiedFolder, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(scheduleParts[1], nativeFilename, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A cloud id of zero or less skips the id check; a positive id with a null
            // verifiedProjectId never matches.
            return cloudProjectId <= 0 || cloudProjectId == verifiedProjectId;
        }
    }
}
