using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>Pure rules for discussion reminders/todos recurrence and reminder time math.</summary>
    public static class DiscussTodoRecurrenceHelper
    {
        /// <summary>
        /// Accepted recurrence rules. NormalizeRule turns anything else into NONE, so other methods
        /// can switch on the upper-case spellings.
        /// </summary>
        private static readonly HashSet<string> ValidRules = new(StringComparer.OrdinalIgnoreCase)
        {
            "NONE", "DAILY", "WEEKDAYS", "WEEKLY", "MONTHLY"
        };

        /// <summary>
        /// Rules whose first fire is anchored on today rather than on the due date, and whose stale
        /// times are rebuilt from today's clock slot.
        /// </summary>
        private static readonly HashSet<string> ImmediateDailyRules = new(StringComparer.OrdinalIgnoreCase)
        {
            "DAILY", "WEEKDAYS"
        };

        private static readonly HashSet<string> ValidPriorities = new(StringComparer.OrdinalIgnoreCase)
        {
            "LOW", "MEDIUM", "HIGH", "URGENT"
        };

        /// <summary>
        /// Maps any casing of a known category to its canonical spelling, e.g. "site" or "SITE" to
        /// "Site".
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalCategories = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Site"] = "Site",
            ["Planning"] = "Planning",
            ["Inspection"] = "Inspection",
            ["Meeting"] = "Meeting",
            ["General"] = "General"
        };

        public static string NormalizeRule(string? rule)
        {
            // Null defaults to NONE, and surrounding spaces and case are ignored, so " weekly "
            // gives WEEKLY while an unknown value such as "hourly" gives NONE.
            var normalized = (rule ?? "NONE").Trim().ToUpperInvariant();
            return ValidRules.Contains(normalized) ? normalized : "NONE";
        }

        public static bool IsRecurring(string? rule) =>
            !string.Equals(NormalizeRule(rule), "NONE", StringComparison.Ordinal);

        public static string NormalizePriority(string? priority)
        {
            // Null, blank and unrecognised priorities all become MEDIUM; valid ones come back
            // upper-case.
            var normalized = (priority ?? "MEDIUM").Trim().ToUpperInvariant();
            return ValidPriorities.Contains(normalized) ? normalized : "MEDIUM";
        }

        public static string NormalizeCategory(string? category)
        {
            // The value is only trimmed before the lookup; an unknown or blank category becomes
            // General.
            var raw = (category ?? "General").Trim();
            return CanonicalCategories.TryGetValue(raw, out var canonical) ? canonical : "General";
        }

        /// <summary>Local date portion for a reminder: explicit due date, else today.</summary>
        public static DateTime LocalDateFromIsoOrToday(string? dueDateIso, DateTimeOffset? nowLocal = null)
        {
            var now = nowLocal ?? DateTimeOffset.Now;
            // Only an exact yyyy-MM-dd value is accepted, after trimming, under the invariant
            // culture; a single-digit month or a time part fails and falls back to today.
            if (!string.IsNullOrWhiteSpace(dueDateIso)
                && DateTime.TryParseExact(
                    dueDateIso.Trim(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed))
            {
                return parsed.Date;
            }

            // LocalDateTime converts to the machine's time zone, not to the offset carried by the
            // supplied moment.
            return now.LocalDateTime.Date;
        }

        private static DateTime AdvanceLocalByRule(DateTime localDateTime, string rule, int dayOfMonth)
        {
            // NONE and any rule not already normalised return the input unchanged. A monthly step
            // lands on dayOfMonth, clamped to the end of a shorter month for that month only, so
            // the 31st gives Jan 31, Feb 28, Mar 31.
            var nextMonth = localDateTime.AddMonths(1);
            return rule switch
            {
                "DAILY" => localDateTime.AddDays(1),
                "WEEKDAYS" => AdvanceNextWeekday(localDateTime),
                "WEEKLY" => localDateTime.AddDays(7),
                "MONTHLY" => nextMonth.AddDays(Math.Min(dayOfMonth, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)) - nextMonth.Day),
                _ => localDateTime
            };
        }

        /// <summary>
        /// Always moves at least one day, then skips Saturday and Sunday, so Friday and Saturday
        /// both advance to Monday.
        /// </summary>
        private static DateTime AdvanceNextWeekday(DateTime dt)
        {
            var next = dt;
            do
            {
                next = next.AddDays(1);
            } while (next.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);

            return next;
        }

        private static TimeSpan SlotOffset(DateTime localDateTime, DateTimeOffset now) =>
            now.Offset == TimeZoneInfo.Local.GetUtcOffset(now)
                ? TimeZoneInfo.Local.GetUtcOffset(localDateTime)
                : now.Offset;

        private static TimeSpan InstantOffset(long utcMs, DateTimeOffset now) =>
            now.Offset == TimeZoneInfo.Local.GetUtcOffset(now)
                ? TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.FromUnixTimeMilliseconds(utcMs))
                : now.Offset;

        /// <summary>
        /// Epoch ms for scheduling the first reminder fire relative to date/time + recurrence.
        /// NONE: the local calendar day of <paramref name="dueDateIso"/>; without a due date,
        /// today if still in the future, otherwise the next calendar day.
        /// Daily / weekdays: today if still in the future, otherwise the next occurrence.
        /// Weekly / monthly: the due day, advanced by whole recurrences until in the future.
        /// </summary>
        public static long CalculateInitialReminderUtcMs(
            int localHour,
            int localMinute,
            string? dueDateIso,
            string? recurrence,
            DateTimeOffset? nowLocal = null)
        {
            var rule = NormalizeRule(recurrence);
            var now = nowLocal ?? DateTimeOffset.Now;
            var nowMs = now.ToUnixTimeMilliseconds();
            // Daily and weekday rules ignore the due date and start from today; NONE, WEEKLY and
            // MONTHLY start from the due date, or from today when it is missing or malformed.
            var anchor = ImmediateDailyRules.Contains(rule)
                ? now.LocalDateTime.Date
                : LocalDateFromIsoOrToday(dueDateIso, now);

            // Out-of-range times are clamped rather than rejected, e.g. hour 25 becomes 23 and
            // minute -5 becomes 0, and seconds are always zero.
            var dt = new DateTime(
                anchor.Year,
                anchor.Month,
                anchor.Day,
                Math.Clamp(localHour, 0, 23),
                Math.Clamp(localMinute, 0, 59),
                0,
                DateTimeKind.Unspecified);

            // A weekday rule that lands on Saturday or Sunday moves to Monday before the
            // past-or-future check.
            if (rule == "WEEKDAYS")
            {
                while (dt.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                {
                    dt = dt.AddDays(1);
                }
            }

            // A one-shot reminder with a due date fires on that day even if the time has passed;
            // only a missing due date rolls a past slot to the same time tomorrow.
            if (rule == "NONE")
            {
                var single = new DateTimeOffset(dt, SlotOffset(dt, now));
                if (string.IsNullOrWhiteSpace(dueDateIso) && single.ToUnixTimeMilliseconds() <= nowMs)
                {
                    single = new DateTimeOffset(dt.AddDays(1), SlotOffset(dt.AddDays(1), now));
                }

                return single.ToUnixTimeMilliseconds();
            }

            // The slot steps forward by the rule until it is strictly after now, for at most 400
            // steps, and is then returned as reached. Example with now Friday 10:00: DAILY 09:30
            // moves to Saturday 09:30, and WEEKDAYS 09:30 moves to Monday 09:30. Every slot uses
            // the offset in force on the target day.
            var bound = 0;
            while (new DateTimeOffset(dt, SlotOffset(dt, now)).ToUnixTimeMilliseconds() <= nowMs && bound++ < 400)
            {
                dt = AdvanceLocalByRule(dt, rule, anchor.Day);
            }

            return new DateTimeOffset(dt, SlotOffset(dt, now)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Next trigger for a recurring reminder after the queue has returned a due row.
        /// For daily/weekdays, if the next slot is still not strictly in the future, returns the same slot as
        /// <see cref="CalculateInitialReminderUtcMs"/> for now (e.g. same clock time tomorrow).
        /// A monthly reminder on the due day, or on its end-of-month clamp, keeps the due day of
        /// <paramref name="dueDateIso"/>; any other keeps its own day.
        /// </summary>
        public static long CalculateNextRecurringTriggerAfterFireUtcMs(
            long reminderUtcMs,
            string? recurrence,
            string? dueDateIso,
            DateTimeOffset? nowLocal = null)
        {
            var rule = NormalizeRule(recurrence);
            // A one-shot reminder has no next occurrence, so the stored time is returned
            // unchanged.
            if (rule == "NONE")
            {
                return reminderUtcMs;
            }

            var now = nowLocal ?? DateTimeOffset.Now;
            var nowMs = now.ToUnixTimeMilliseconds();
            // The stored instant is re-read as wall-clock time in the offset in force at that instant,
            // with seconds and milliseconds dropped, so the next slot keeps the same local hour and minute.
            var anchor = DateTimeOffset.FromUnixTimeMilliseconds(reminderUtcMs).ToOffset(InstantOffset(reminderUtcMs, now));
            var dt = anchor.DateTime;
            dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, DateTimeKind.Unspecified);
            var dayOfMonth = DateTime.TryParseExact(dueDateIso?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var due)
                && dt.Day == Math.Min(due.Day, DateTime.DaysInMonth(dt.Year, dt.Month)) ? due.Day : dt.Day;
            dt = AdvanceLocalByRule(dt, rule, dayOfMonth);
            var result = new DateTimeOffset(dt, SlotOffset(dt, now));
            // A daily or weekday reminder more than one step behind is rebuilt from today.
            // Example: a daily 08:00 reminder last fired three days ago, with now at 10:00. One
            // step is still in the past, so today at 08:00 is tried, and tomorrow at 08:00 is
            // returned.
            if (result.ToUnixTimeMilliseconds() <= nowMs && ImmediateDailyRules.Contains(rule))
            {
                return CalculateInitialReminderUtcMs(dt.Hour, dt.Minute, null, rule, now);
            }

            // Weekly and monthly rules step whole periods, keeping their weekday or day of month,
            // under the same 400-step cap.
            var bound = 0;
            while (result.ToUnixTimeMilliseconds() <= nowMs && bound++ < 400)
            {
                dt = AdvanceLocalByRule(dt, rule, dayOfMonth);
                result = new DateTimeOffset(dt, SlotOffset(dt, now));
            }

            return result.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Normalizes persisted reminder timestamps for the background scheduler.
        /// Overdue one-shot rows are dropped; stale recurring rows advance to a future fire time.
        /// </summary>
        public static long? ResolveSchedulableReminderUtcMs(
            long? reminderUtcMs,
            string? recurrence,
            string? dueDateIso,
            DateTimeOffset? nowLocal = null)
        {
            // A missing, zero or negative stored time means there is nothing to schedule.
            if (!reminderUtcMs.HasValue || reminderUtcMs.Value <= 0)
            {
                return null;
            }

            var rule = NormalizeRule(recurrence);
            var now = nowLocal ?? DateTimeOffset.Now;
            var nowMs = now.ToUnixTimeMilliseconds();

            if (rule == "NONE")
            {
                // An overdue one-shot reminder returns null, so it is dropped rather than fired
                // late.
                return reminderUtcMs.Value <= nowMs ? null : reminderUtcMs.Value;
            }

            if (ImmediateDailyRules.Contains(rule))
            {
                // Only the stored local hour and minute are kept; expected is the next future slot
                // at that clock time, counted from today.
                var anchor = DateTimeOffset.FromUnixTimeMilliseconds(reminderUtcMs.Value).ToOffset(InstantOffset(reminderUtcMs.Value, now)).DateTime;
                var expected = CalculateInitialReminderUtcMs(anchor.Hour, anchor.Minute, null, rule, now);
                if (reminderUtcMs.Value <= nowMs)
                {
                    return expected;
                }

                // Stored wall-clock for daily/weekdays alarms must stay on today's template time.
                var skewMs = reminderUtcMs.Value - expected;
                // A future stored time more than 12 hours after expected is pulled back to it.
                // Example: with now Monday 10:00, a daily reminder stored for Wednesday 08:00
                // expects Tuesday 08:00, a skew of 24 hours, so Tuesday 08:00 is returned. A
                // stored time at or before expected is kept.
                if (skewMs > 12L * 60L * 60L * 1000L)
                {
                    return expected;
                }

                return reminderUtcMs.Value;
            }

            // Weekly and monthly rows still in the future are kept; past ones advance by whole
            // periods.
            if (reminderUtcMs.Value > nowMs)
            {
                return reminderUtcMs.Value;
            }

            return CalculateNextRecurringTriggerAfterFireUtcMs(reminderUtcMs.Value, rule, dueDateIso, now);
        }

        /// <summary>Working days from tomorrow through <paramref name="toDate"/> inclusive (Mon–Fri).</summary>
        public static int CountWorkingDaysInclusiveEnd(DateTime fromDate, DateTime toDate)
        {
            var start = fromDate.Date;
            var end = toDate.Date;
            // Counts weekdays after the start day up to and including the end day, e.g. Monday to
            // Friday gives 4. Equal or reversed dates give 0.
            if (start >= end)
            {
                return 0;
            }

            var count = 0;
            var cursor = start;
            while (cursor < end)
            {
                cursor = cursor.AddDays(1);
                if (cursor.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
                {
                    count++;
                }
            }

            // Any forward range gives at least 1, so Friday to Sunday, which covers only a
            // weekend, still returns 1.
            return Math.Max(1, count);
        }

        /// <summary>Match source message <c>PROJECT_FILE</c> to a registered project id, or treat as non-project.</summary>
        public static (int? ProjectId, string ProjectName) ResolveProjectMatch(
            string? projectFileOrName,
            IReadOnlyList<DiscussProjectItem>? projects)
        {
            // A blank reference or an empty project list gives no match, shown as a null id and an
            // empty name.
            if (string.IsNullOrWhiteSpace(projectFileOrName)
                || projects == null
                || projects.Count == 0)
            {
                return (null, string.Empty);
            }

            var raw = projectFileOrName.Trim();
            // These markers name the non-project scope and never match a project.
            if (string.Equals(raw, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "NON-PROJECT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "INDIVIDUAL", StringComparison.OrdinalIgnoreCase))
            {
                return (null, string.Empty);
            }

            // Both sides go through the same slash normalisation, so backslash and forward-slash
            // paths compare equal.
            var rawKey = NormalizePathKey(raw);
            var rawFileName = Path.GetFileName(rawKey);
            var rawFileBase = Path.GetFileNameWithoutExtension(rawFileName);

            foreach (var project in projects)
            {
                // Null entries, the non-project scope item and ids of zero or less are skipped, so
                // a returned id is always positive. Projects are tried in list order, and the
                // first match wins.
                if (project == null || project.IsNonProjectScope || project.Id <= 0)
                {
                    continue;
                }

                var displayName = !string.IsNullOrWhiteSpace(project.DisplayTitle)
                    ? project.DisplayTitle
                    : project.Name;

                var scheduleKey = NormalizePathKey(project.ScheduleFile);
                var nameKey = NormalizePathKey(project.Name);
                var displayKey = NormalizePathKey(project.DisplayName);

                // Matching ignores case and uses the full schedule path, the Name key or the
                // DisplayName key, or else the schedule file's name or base name. For example,
                // "Jobs\Tower.mpp" matches "Archive/Tower.xml" through the base name Tower. The
                // name returned is DisplayTitle, or Name when DisplayTitle is blank.
                if (string.Equals(scheduleKey, rawKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nameKey, rawKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(displayKey, rawKey, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(scheduleKey)
                        && (string.Equals(Path.GetFileName(scheduleKey), rawFileName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Path.GetFileNameWithoutExtension(scheduleKey), rawFileBase, StringComparison.OrdinalIgnoreCase))))
                {
                    return (project.Id, displayName);
                }

                // Revision files match by full key or by file name, but not by base name.
                if (project.RevisionFiles != null)
                {
                    foreach (var revision in project.RevisionFiles)
                    {
                        var revKey = NormalizePathKey(revision);
                        if (string.IsNullOrEmpty(revKey))
                        {
                            continue;
                        }

                        if (string.Equals(revKey, rawKey, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Path.GetFileName(revKey), rawFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            return (project.Id, displayName);
                        }
                    }
                }
            }

            return (null, string.Empty);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null message; the dialog, task context and project
        /// list may all be null.
        /// </summary>
        public static DiscussTodoDraft BuildDraftFromMessage(
            DiscussMessageItem msg,
            DiscussDialogItem? dialog,
            TaskContextCardInfo? taskCtx,
            IReadOnlyList<DiscussProjectItem>? projects)
        {
            if (msg == null)
            {
                throw new ArgumentNullException(nameof(msg));
            }

            // Use the same translation-aware plain text view users see in the discussion.
            var plain = (msg.GetTranslatablePlainText() ?? msg.Content ?? string.Empty).Trim();
            var transcript = (msg.Transcription ?? string.Empty).Trim();
            // Leading @ characters are stripped so that exactly one is added in the description; a
            // blank sender becomes "teammate" only in the media titles.
            var sender = (msg.Sender ?? string.Empty).Trim().TrimStart('@');
            var senderLabel = string.IsNullOrWhiteSpace(sender) ? "teammate" : sender;
            var fileName = (msg.FileName ?? string.Empty).Trim();

            // Reminder titles are capped at 160 characters.
            string titleRaw;
            // The title comes from the first usable source: plain text, then the voice transcript,
            // then "Review" with the file name, then fixed wording for audio, image or any other
            // message.
            if (!string.IsNullOrWhiteSpace(plain))
            {
                titleRaw = plain.Length > 160 ? plain[..160] : plain;
            }
            else if (!string.IsNullOrWhiteSpace(transcript))
            {
                titleRaw = transcript.Length > 160 ? transcript[..160] : transcript;
            }
            else if (!string.IsNullOrWhiteSpace(fileName))
            {
                var name = $"Review {fileName}";
                titleRaw = name.Length > 160 ? name[..160] : name;
            }
            else if (msg.IsAudioMedia)
            {
                titleRaw = $"Follow up on voice memo from @{senderLabel}";
            }
            else if (msg.IsImageMedia)
            {
                titleRaw = $"Inspect site photo from @{senderLabel}";
            }
            else
            {
                titleRaw = "Follow up on discussion message";
            }

            // The audio and image titles embed the sender name, so the 160-character cap is
            // applied again to every branch.
            if (titleRaw.Length > 160)
            {
                titleRaw = titleRaw[..160];
            }

            // Task context wins over the dialog for both WBS and task name; a missing task name
            // falls back to the dialog title.
            var wbs = (taskCtx?.Wbs ?? dialog?.Wbs ?? string.Empty).Trim();
            var taskName = (taskCtx?.TaskName ?? dialog?.TaskName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(taskName) && dialog != null)
            {
                taskName = (dialog.DisplayTitle ?? string.Empty).Trim();
            }

            var descriptionParts = new List<string>();
            var contextPrefix = string.Empty;
            // WBS values ALL and DM get no bracketed prefix; otherwise the description reads e.g.
            // "[1.2.3] Pour slab · From @sender".
            if (!string.IsNullOrWhiteSpace(wbs)
                && !string.Equals(wbs, "ALL", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(wbs, "DM", StringComparison.OrdinalIgnoreCase))
            {
                contextPrefix = $"[{wbs}] ";
            }

            if (!string.IsNullOrWhiteSpace(taskName))
            {
                descriptionParts.Add($"{contextPrefix}{taskName}".Trim());
            }
            else if (!string.IsNullOrWhiteSpace(contextPrefix))
            {
                descriptionParts.Add(contextPrefix.Trim());
            }

            if (!string.IsNullOrWhiteSpace(sender))
            {
                descriptionParts.Add($"From @{sender}");
            }

            // The message's own project file wins, then the dialog's, then the task context's.
            var projectFile = string.IsNullOrWhiteSpace(msg.ProjectFile)
                ? (dialog?.ProjectFile ?? taskCtx?.ProjectFile ?? string.Empty)
                : msg.ProjectFile;

            var (matchedProjectId, projectName) = ResolveProjectMatch(projectFile, projects);
            // If no file matched but the task context has a positive project id, that id is used.
            // Its name comes from the list, or stays empty when the id is not listed.
            if (!matchedProjectId.HasValue
                && taskCtx is { ProjectId: > 0 })
            {
                matchedProjectId = taskCtx.ProjectId;
                var match = projects?.FirstOrDefault(p => p != null && p.Id == taskCtx.ProjectId);
                if (match != null)
                {
                    projectName = !string.IsNullOrWhiteSpace(match.DisplayTitle)
                        ? match.DisplayTitle
                        : match.Name;
                }
            }

            // Snippet falls back to the reply preview when the message has no plain text.
            var snippet = !string.IsNullOrWhiteSpace(plain)
                ? plain
                : DiscussMessageItem.BuildReplyPreviewSnippet(msg);
            // Snippets over 200 characters are cut to 197 plus an ellipsis, so the result is
            // exactly 200 characters.
            if (snippet.Length > 200)
            {
                snippet = snippet[..197] + "...";
            }

            // Line breaks become spaces after truncation, so the title can be shorter than 160
            // characters. The due date is the machine's today, and the category is Site only when
            // a project was found.
            return new DiscussTodoDraft
            {
                Title = titleRaw.Replace('\r', ' ').Replace('\n', ' ').Trim(),
                Description = string.Join(" · ", descriptionParts),
                DueDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Priority = "HIGH",
                Category = matchedProjectId.HasValue ? "Site" : "General",
                Recurrence = "NONE",
                ReminderTimeUtcMs = null,
                ProjectId = matchedProjectId,
                ProjectName = projectName,
                IsCompleted = false,
                SourceMessagePreview = snippet,
                SourceMessageSender = sender
            };
        }

        /// <summary>
        /// Backslashes become forward slashes, then spaces and outer slashes are trimmed, so "
        /// \Jobs\Tower.mpp " gives "Jobs/Tower.mpp"; null or blank gives an empty string.
        /// </summary>
        private static string NormalizePathKey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Replace('\\', '/').Trim().Trim('/');
        }
    }
}
