using System;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>Shared ordering for “My Todos”.</summary>
    internal static class DiscussTodoSortHelper
    {
        /// <summary>
        /// Largest Unix timestamp (ms) supported by <see cref="DateTimeOffset.FromUnixTimeMilliseconds"/>.
        /// </summary>
        private const long MaxUnixTimestampMs = 253402300799999L;

        /// <summary>
        /// Only TitleAsc has its own key; every other mode is stored as recent.
        /// </summary>
        internal static string ToStorageKey(DiscussTodoSortMode mode) =>
            mode == DiscussTodoSortMode.TitleAsc ? "title_asc" : "recent";

        internal static DiscussTodoSortMode ParseSortMode(string? raw)
        {
            var key = (raw ?? string.Empty).Trim();
            // Null, blank or unknown keys read back as Recent, so any stored value parses.
            return string.Equals(key, "title_asc", StringComparison.OrdinalIgnoreCase)
                ? DiscussTodoSortMode.TitleAsc
                : DiscussTodoSortMode.Recent;
        }

        /// <summary>
        /// Takes the later of the updated and created times; a result of zero or less becomes 0,
        /// meaning no activity.
        /// </summary>
        internal static long GetRecentActivityUtcMs(DiscussTodoItem item) =>
            Math.Max(item.UpdatedAtUtcMs, item.CreatedAtUtcMs) is var t && t > 0 ? t : 0L;

        /// <summary>
        /// Local calendar day for completed-section grouping and tie-breakers.
        /// Prefers the user-selected due date; falls back to created/updated activity
        /// when a malformed due date would otherwise collapse to <see cref="DateTime.MinValue"/>.
        /// </summary>
        internal static DateTime GetEffectiveCompletedLocalDate(DiscussTodoItem item)
        {
            // A valid due date wins. Otherwise the latest activity gives the machine's local day,
            // and failing that MinValue, which sorts after every real date in the descending
            // completed order.
            if (item.TryGetDueLocalDate(out var due))
            {
                return due.Date;
            }

            var activityMs = GetRecentActivityUtcMs(item);
            if (activityMs > 0 && activityMs <= MaxUnixTimestampMs)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(activityMs)
                    .ToLocalTime()
                    .Date;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Stable ordering when the primary date key ties: newest “activity” first,
        /// then title and local id.
        /// </summary>
        private static int CompareRecencyTieBreakers(DiscussTodoItem a, DiscussTodoItem b)
        {
            // Later activity comes first, then later creation, then the higher server id, with a
            // missing id counted as 0. After that come the title, ignoring case, and finally the
            // local id by ordinal comparison, which keeps the order stable for distinct local ids.
            var dm = GetRecentActivityUtcMs(b).CompareTo(GetRecentActivityUtcMs(a));
            if (dm != 0)
            {
                return dm;
            }

            var cr = b.CreatedAtUtcMs.CompareTo(a.CreatedAtUtcMs);
            if (cr != 0)
            {
                return cr;
            }

            var bySrv = b.ServerId.GetValueOrDefault().CompareTo(a.ServerId.GetValueOrDefault());
            if (bySrv != 0)
            {
                return bySrv;
            }

            var byTitle = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            if (byTitle != 0)
            {
                return byTitle;
            }

            return string.Compare(a.LocalId, b.LocalId, StringComparison.Ordinal);
        }

        /// <summary>Overdue: most recent scheduled day first; within a day, latest activity first.</summary>
        internal static int CompareOverdueRecentFirst(DiscussTodoItem a, DiscussTodoItem b)
        {
            // The same instance compares equal, and a null item sorts after any real item.
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            var aHas = a.TryGetDueLocalDate(out var aDue);
            var bHas = b.TryGetDueLocalDate(out var bDue);
            // Dated rows come before undated ones, and among dated rows the later day comes first,
            // e.g. yesterday before last week.
            if (aHas != bHas)
            {
                return aHas ? -1 : 1;
            }

            if (aHas)
            {
                var byDate = bDue.Date.CompareTo(aDue.Date);
                if (byDate != 0)
                {
                    return byDate;
                }
            }

            return CompareRecencyTieBreakers(a, b);
        }

        /// <summary>“Due today” section: all rows share the same calendar day — latest activity first.</summary>
        internal static int CompareTodayRecentFirst(DiscussTodoItem a, DiscussTodoItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            // No date comparison is made here; only the recency tie-breakers apply.
            return CompareRecencyTieBreakers(a, b);
        }

        /// <summary>
        /// Upcoming: chronologically next scheduled day first; undated rows last; within a day, latest activity.
        /// </summary>
        internal static int CompareUpcomingNearestFirst(DiscussTodoItem a, DiscussTodoItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            var aHas = a.TryGetDueLocalDate(out var aDue);
            var bHas = b.TryGetDueLocalDate(out var bDue);
            // Dated rows come first in ascending order, e.g. tomorrow before next week, followed
            // by undated rows.
            if (aHas != bHas)
            {
                return aHas ? -1 : 1;
            }

            if (aHas)
            {
                var byDate = aDue.Date.CompareTo(bDue.Date);
                if (byDate != 0)
                {
                    return byDate;
                }
            }

            return CompareRecencyTieBreakers(a, b);
        }

        /// <summary>
        /// Completed section: most recently completed work day first,
        /// then latest activity within that day.
        /// </summary>
        internal static int CompareCompletedRecentFirst(DiscussTodoItem a, DiscussTodoItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            // Rows are compared by effective day, newest first, so rows without a usable due date
            // or activity time end the section.
            var byDate = GetEffectiveCompletedLocalDate(b).CompareTo(GetEffectiveCompletedLocalDate(a));
            if (byDate != 0)
            {
                return byDate;
            }

            return CompareRecencyTieBreakers(a, b);
        }

        internal static int GetSectionBucket(DiscussTodoItem item)
        {
            // Completion is tested first, so a completed item that is also overdue goes into
            // bucket 3. Overdue is tested before due today, and the bucket numbers set the display
            // order.
            if (item.IsCompleted)
            {
                return 3;
            }

            if (item.IsOverdue)
            {
                return 0;
            }

            if (item.IsDueToday)
            {
                return 1;
            }

            return 2;
        }

        private static int CompareBucketRecent(int bucket, DiscussTodoItem a, DiscussTodoItem b)
        {
            // Any bucket number outside 0 to 3 uses only the recency tie-breakers.
            return bucket switch
            {
                0 => CompareOverdueRecentFirst(a, b),
                1 => CompareTodayRecentFirst(a, b),
                2 => CompareUpcomingNearestFirst(a, b),
                3 => CompareCompletedRecentFirst(a, b),
                _ => CompareRecencyTieBreakers(a, b)
            };
        }

        /// <summary>Resolved within-bucket sort for Recent vs title.</summary>
        internal static int CompareForSection(
            int bucket,
            DiscussTodoItem a,
            DiscussTodoItem b,
            DiscussTodoSortMode sortMode)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            // In title mode, rows with a non-blank trimmed title come first, and titles compare
            // ignoring case. Equal titles fall through to the bucket's recency order.
            if (sortMode == DiscussTodoSortMode.TitleAsc)
            {
                var ta = (a.Title ?? string.Empty).Trim();
                var tb = (b.Title ?? string.Empty).Trim();
                var aOk = ta.Length > 0;
                var bOk = tb.Length > 0;
                if (aOk != bOk)
                {
                    return aOk ? -1 : 1;
                }

                var byTitle = string.Compare(ta, tb, StringComparison.OrdinalIgnoreCase);
                if (byTitle != 0)
                {
                    return byTitle;
                }
            }

            return CompareBucketRecent(bucket, a, b);
        }

        /// <summary>
        /// Uses Recent mode, so rows are ordered by bucket, then by date and recency.
        /// </summary>
        internal static int CompareForDisplay(DiscussTodoItem a, DiscussTodoItem b) =>
            CompareForDisplay(a, b, DiscussTodoSortMode.Recent);

        internal static int CompareForDisplay(
            DiscussTodoItem a,
            DiscussTodoItem b,
            DiscussTodoSortMode sortMode)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return 1;
            }

            if (b is null)
            {
                return -1;
            }

            var bucketA = GetSectionBucket(a);
            var bucketB = GetSectionBucket(b);
            // The lower bucket comes first. When the buckets are equal, a's bucket is passed on.
            var byBucket = bucketA.CompareTo(bucketB);
            if (byBucket != 0)
            {
                return byBucket;
            }

            return CompareForSection(bucketA, a, b, sortMode);
        }
    }
}
