/*
 * Turns a day's task cards into one chat-ready Markdown string. FormatShareMarkdown first keeps
 * only the cards planned for the day. If any exist, it writes either a morning plan or an evening
 * close-out with a hit rate; if none exist, it falls back to a summary of every card. Each branch
 * lists at most 25 cards and adds a count of the rest, and the final text has its trailing
 * whitespace trimmed.
 */
namespace EVTAREL.Discuss.Models;

/// <summary>
/// Markdown body for copy/paste (Discuss chat, etc.). Plan = morning snapshot; Progress = evening close-out;
/// otherwise = Today Tasks list (schedule-aware status).
/// </summary>
public static class DailyWorkPlanMarkdownFormatter
{
    /// <summary>
    /// Phase only matters when at least one card is planned for the day; with none, the task
    /// summary is returned for every phase, including Plan.
    /// </summary>
    public static string FormatShareMarkdown(
        string projectName,
        DateTime planDate,
        DailyPlanReportPhase phase,
        DailyWorkPlanSnapshot? plan,
        IReadOnlyList<TodayTaskCardItem> items,
        string activeFilterLabel = "All")
    {
        var name = string.IsNullOrWhiteSpace(projectName) ? "Project" : projectName.Trim();
        // Invariant culture fixes the day and month abbreviations, so the shared text is the same
        // whatever the user's locale.
        var dateDisplay = planDate.ToString("ddd, dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // A null list is treated as empty; null entries are kept out of the planned set below.
        var source = items ?? Array.Empty<TodayTaskCardItem>();
        var planned = source.Where(c => c is not null && c.IsPlannedForDay).ToList();

        var sb = new System.Text.StringBuilder();
        if (planned.Count > 0)
        {
            // Outcomes are matched case-sensitively, so only the exact lowercase strings count;
            // any other value, including null, is neither hit nor partial.
            var hit = planned.Count(c => string.Equals(c.PlanOutcome, "hit", StringComparison.Ordinal));
            var partial = planned.Count(c => string.Equals(c.PlanOutcome, "partial", StringComparison.Ordinal));
            // Daily PPC is hits over all planned cards, rounded to one decimal, and partials add
            // nothing: 2 hits of 3 planned gives 66.666… and shows 66.7. The count is non-zero in
            // this branch, so the division is always defined.
            var daily = Math.Round(hit * 100.0 / planned.Count, 1);

            // Any phase other than Morning produces the evening close-out.
            if (phase == DailyPlanReportPhase.Morning)
            {
                sb.AppendLine($"📋 **Daily Work Plan (Morning) — {name}**");
                sb.AppendLine($"📅 Date: {dateDisplay} · Committed Tasks: **{planned.Count}**");
                if (plan is not null && !string.IsNullOrWhiteSpace(plan.SummaryNotes))
                {
                    sb.AppendLine($"📝 **Site Briefing:** {plan.SummaryNotes.Trim()}");
                }

                if (plan is not null && plan.YesterdayCarryoverCount > 0)
                {
                    sb.AppendLine($"↺ Prior Unfinished Available for Carry-Over: {plan.YesterdayCarryoverCount}");
                }

                sb.AppendLine();
                sb.AppendLine("**Planned Tasks Today:**");
                foreach (var card in planned.Take(25))
                {
                    var wbs = !string.IsNullOrWhiteSpace(card.Task.Wbs) ? $"WBS {card.Task.Wbs} · " : string.Empty;
                    var planStart = card.PlanStartPct;
                    // Clamped at zero so a target below the start never shows a negative gain:
                    // start 40 and target 30 prints +0%.
                    var deltaToTarget = Math.Max(0, card.PlanTargetPct - planStart);
                    var carry = card.HasCarriedFromBadge ? $" · _{card.CarriedBadgeText}_" : string.Empty;
                    var note = !string.IsNullOrWhiteSpace(card.PlanNote) ? $" — Note: {card.PlanNote}" : string.Empty;
                    sb.AppendLine($"• {wbs}**{card.Task.Name}** — Start {planStart}% → Target **{card.PlanTargetPct}%** (+{deltaToTarget}%){carry}{note}");
                }
            }
            else
            {
                sb.AppendLine($"✅ **Daily Progress Close-Out (Evening) — {name}**");
                // Invariant culture makes the PPC use a dot as the decimal separator in every
                // locale.
                sb.AppendLine(string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"📅 Date: {dateDisplay} · Daily PPC: **{daily:0.0}%** ({hit}/{planned.Count} Hit, {partial} Partial)"));
                if (plan is not null && !string.IsNullOrWhiteSpace(plan.SummaryNotes))
                {
                    sb.AppendLine($"📝 **Site Briefing:** {plan.SummaryNotes.Trim()}");
                }

                sb.AppendLine();
                sb.AppendLine("**Plan vs. Actual Close-Out:**");
                foreach (var card in planned.Take(25))
                {
                    var outcomeIcon = card.PlanOutcome switch
                    {
                        "hit" => "✅",
                        "partial" => "🟡",
                        _ => "⏳",
                    };
                    var wbs = !string.IsNullOrWhiteSpace(card.Task.Wbs) ? $"WBS {card.Task.Wbs} · " : string.Empty;
                    // The delta is negative when actual falls below the start, and only
                    // non-negative values get an explicit plus: start 50 and actual 45 prints -5%.
                    var dayDelta = card.ActualPct - card.PlanStartPct;
                    var deltaLabel = dayDelta >= 0 ? $"+{dayDelta}%" : $"{dayDelta}%";
                    var blocker = !string.IsNullOrWhiteSpace(card.PlanVarianceReason) ? $" `[Blocker: {card.PlanVarianceReason}]`" : string.Empty;
                    // The evening note wins; the morning plan note shows only when the evening
                    // note is blank.
                    var noteSuffix = !string.IsNullOrWhiteSpace(card.PlanEveningNote)
                        ? $" — _{card.PlanEveningNote}_"
                        : !string.IsNullOrWhiteSpace(card.PlanNote) ? $" — _{card.PlanNote}_" : string.Empty;
                    sb.AppendLine($"{outcomeIcon} {wbs}**{card.Task.Name}** — Start {card.PlanStartPct}% → Actual **{card.ActualPct}%** / Target {card.PlanTargetPct}% ({deltaLabel}){blocker}{noteSuffix}");
                }

                // Counts cards that are not a hit and are below 100% actual, so a partial card
                // already at 100% is not a candidate.
                var carryOverTasks = planned.Count(c => !string.Equals(c.PlanOutcome, "hit", StringComparison.Ordinal) && c.ActualPct < 100);
                if (carryOverTasks > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"🔁 **Carry-Over Candidates for Tomorrow:** {carryOverTasks} unfinished task(s)");
                }
            }

            // Both phases cut their lists at 25, so 30 planned cards ends with a line for 5 more.
            if (planned.Count > 25)
            {
                sb.AppendLine($"…and {planned.Count - 25} more planned task(s)");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        // These counts cover every card passed in, not only the 25 listed below.
        var overdue = source.Count(c => c.IsOverdue);
        var today = source.Count(c => c.TimingKind == TodayTaskTimingKind.HappeningToday);
        var done = source.Count(c => c.IsDone);
        sb.AppendLine($"📅 **Today Tasks Summary — {name}**");
        // The filter label is only a caption; no filtering happens here, and the count is of the
        // items as given.
        sb.AppendLine($"Status Date: {dateDisplay} · Filter: {activeFilterLabel} ({source.Count} tasks) · Overdue: {overdue} · Today: {today} · Done: {done}");

        // With no cards, the result is just the header and the counts line.
        if (source.Count > 0)
        {
            sb.AppendLine();
            foreach (var card in source.Take(25))
            {
                // Done takes precedence over overdue, and every other card gets the blue marker.
                var statusIcon = card.IsDone ? "✅" : card.IsOverdue ? "🔴" : "🔵";
                var wbs = !string.IsNullOrWhiteSpace(card.Task.Wbs) ? $"WBS {card.Task.Wbs} · " : string.Empty;
                sb.AppendLine($"{statusIcon} {wbs}**{card.Task.Name}** — Actual {card.ActualPct}% / Plan {card.PlannedPct}% ({card.TimingBadgeText})");
            }

            if (source.Count > 25)
            {
                sb.AppendLine($"…and {source.Count - 25} more task(s)");
            }
        }

        return sb.ToString().TrimEnd();
    }
}
