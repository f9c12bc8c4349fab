/*
 * Stand-in for the maker's backend: analytics computed from what was stored. The S-curve cut-offs
 * and the revision compare read the task rows of the published project files (an XML project file
 * with Task elements holding UID, Name, WBS, Start, Finish, PercentComplete, Milestone, Summary,
 * Critical as child elements or attributes, in any case, as MS Project's XML format and the host
 * stand-in's file name them); the delay Pareto groups the field-progress
 * reports that fall behind plan by their delay category.
 */
using System.Globalization;
using System.Xml.Linq;

namespace EVTAREL.ServerStandIn;

public sealed class TaskRow
{
    public string Uid, Name, Wbs;
    public DateTime? Start, Finish;
    public double Percent;
    public bool Milestone, Critical;

    /// <summary>Leaf tasks of a stored project file; null when the file is not a readable XML project.</summary>
    public static List<TaskRow> Read(string path)
    {
        XDocument doc;
        try { doc = XDocument.Load(path); }
        catch (Exception) { return null; }
        string Value(XElement task, string name) =>
            task.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value
            ?? task.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        bool Flag(XElement task, string name) => Value(task, name) is string v && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        DateTime? Date(XElement task, string name) =>
            DateTime.TryParse(Value(task, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        var rows = new List<TaskRow>();
        var tasks = doc.Descendants().Where(e => e.Name.LocalName == "Task").ToList();
        for (int i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            string uid = Value(task, "UID") ?? Value(task, "UniqueID");
            // A task whose next row lies deeper in the outline is a summary (the host stand-in's file names only levels).
            bool parent = i + 1 < tasks.Count && int.TryParse(Value(task, "level") ?? Value(task, "OutlineLevel"), out int level)
                && int.TryParse(Value(tasks[i + 1], "level") ?? Value(tasks[i + 1], "OutlineLevel"), out int next) && next > level;
            if (string.IsNullOrEmpty(uid) || uid == "0" || Flag(task, "Summary") || parent) continue;
            rows.Add(new TaskRow
            {
                Uid = uid,
                Name = Value(task, "Name"),
                Wbs = Value(task, "WBS"),
                Start = Date(task, "Start"),
                Finish = Date(task, "Finish"),
                Percent = double.TryParse(Value(task, "PercentComplete"), NumberStyles.Float, CultureInfo.InvariantCulture, out double pc) ? pc : 0,
                Milestone = Flag(task, "Milestone"),
                Critical = Flag(task, "Critical")
            });
        }
        return rows;
    }

    public double Weight => Start.HasValue && Finish.HasValue ? Math.Max(1, (Finish.Value - Start.Value).TotalDays) : 1;

    public double PlannedFraction(DateTime at)
    {
        if (!Start.HasValue || !Finish.HasValue) return 0;
        if (at >= Finish.Value) return 1;
        if (at <= Start.Value) return 0;
        return (at - Start.Value).TotalDays / Math.Max(1e-9, (Finish.Value - Start.Value).TotalDays);
    }
}

public static class AnalyticsRoutes
{
    private static string Day(DateTime? d) => d?.ToString("yyyy-MM-dd");

    public static void Map(RouteGroupBuilder api, Store store)
    {
        // Cut-off points of the S-curve: one per published revision, at its status date.
        IResult Cutoffs(string folder)
        {
            lock (store.Gate)
            {
                var p = store.ProjectByFolder(folder);
                if (p == null) return Http.Error(404, "No cloud project named " + folder + ".");
                var points = new List<object>();
                foreach (var r in store.Revisions.Where(r => r.Folder == p.Folder))
                {
                    DateTime at = DateTime.TryParse(r.CutoffDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var c) ? c : DateTime.Parse(r.PublishedAt, CultureInfo.InvariantCulture).Date;
                    var rows = TaskRow.Read(store.FilePath(r.FileId));
                    double? actual = null, planned = null;
                    if (rows != null && rows.Count > 0)
                    {
                        double total = rows.Sum(t => t.Weight);
                        actual = Math.Round(rows.Sum(t => t.Weight * t.Percent) / total, 1);
                        planned = Math.Round(rows.Sum(t => t.Weight * t.PlannedFraction(at)) * 100 / total, 1);
                    }
                    double? variance = actual - planned;
                    points.Add(new
                    {
                        cutoffDate = Day(at),
                        actual,
                        planned,
                        varianceText = variance.HasValue ? variance.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%" : "",
                        statusText = variance == null ? "No task data" : variance < -5 ? "Behind" : variance > 5 ? "Ahead" : "On track",
                        statusColor = variance == null ? "#95A5A6" : variance < -5 ? "#E74C3C" : variance > 5 ? "#27AE60" : "#3498DB",
                        source = r.RevisionCode
                    });
                }
                return Http.Ok(new { success = true, projectId = p.Id, projectName = p.DisplayName, projectFolder = p.Folder, totalCutoffs = points.Count, cutoffs = points });
            }
        }
        api.MapGet("/api/integration/projects/{folder}/cutoffs", (string folder) => Cutoffs(folder));

        api.MapGet("/api/analytics/revisions/compare", (HttpContext http) =>
        {
            lock (store.Gate)
            {
                Revision Find(string id) => store.Revisions.FirstOrDefault(r => r.Id.ToString() == id);
                Revision a = Find(Http.Query(http, "rev_a")), b = Find(Http.Query(http, "rev_b"));
                if (a == null || b == null) return Http.Error(404, "Both revisions must exist.");
                var rowsA = TaskRow.Read(store.FilePath(a.FileId));
                var rowsB = TaskRow.Read(store.FilePath(b.FileId));
                if (rowsA == null || rowsB == null) return Http.Error(422, "A revision file is not a readable XML project file.");
                var byA = rowsA.GroupBy(t => t.Uid).ToDictionary(g => g.Key, g => g.First());
                var byB = rowsB.GroupBy(t => t.Uid).ToDictionary(g => g.Key, g => g.First());
                object Side(TaskRow t) => t == null ? null : new { name = t.Name, start = Day(t.Start), finish = Day(t.Finish), actualPercent = t.Percent, critical = t.Critical };
                int? Delta(DateTime? x, DateTime? y) => x.HasValue && y.HasValue ? (int)Math.Round((y.Value - x.Value).TotalDays) : null;

                var diff = new List<object>();
                int added = 0, deleted = 0, modified = 0, delayed = 0, ahead = 0, msDelayed = 0, critAdded = 0, critRemoved = 0, critDelayed = 0;
                foreach (string uid in byA.Keys.Union(byB.Keys))
                {
                    byA.TryGetValue(uid, out var ta);
                    byB.TryGetValue(uid, out var tb);
                    int? dStart = Delta(ta?.Start, tb?.Start), dFinish = Delta(ta?.Finish, tb?.Finish);
                    double? dPct = ta != null && tb != null ? tb.Percent - ta.Percent : null;
                    bool renamed = ta != null && tb != null && ta.Name != tb.Name;
                    string type = ta == null ? "ADDED" : tb == null ? "DELETED"
                        : renamed || dStart != 0 || dFinish != 0 || dPct != 0 ? "MODIFIED" : "UNCHANGED";
                    string impact = dFinish > 0 ? "DELAYED" : dFinish < 0 ? "AHEAD" : "NO_CHANGE";
                    if (type == "ADDED") added++; else if (type == "DELETED") deleted++; else if (type == "MODIFIED") modified++;
                    if (impact == "DELAYED") { delayed++; if (tb.Milestone) msDelayed++; if (tb.Critical) critDelayed++; }
                    if (impact == "AHEAD") ahead++;
                    if (tb?.Critical == true && ta?.Critical != true) critAdded++;
                    if (ta?.Critical == true && tb?.Critical != true) critRemoved++;
                    diff.Add(new
                    {
                        wbs = (tb ?? ta).Wbs,
                        name = (tb ?? ta).Name,
                        milestone = (tb ?? ta).Milestone,
                        nameChangeType = renamed ? "RENAMED" : null,
                        diffType = type,
                        statusImpact = impact,
                        deltaStartDays = dStart,
                        deltaFinishDays = dFinish,
                        deltaActualPercent = dPct,
                        taskA = Side(ta),
                        taskB = Side(tb)
                    });
                }
                DateTime? finishA = rowsA.Max(t => t.Finish), finishB = rowsB.Max(t => t.Finish);
                int? finishShift = Delta(finishA, finishB);
                int changed = added + deleted + modified;
                string status = finishShift > 0 ? "DELAYED" : finishShift < 0 ? "AHEAD" : "ON_TRACK";
                // ScheduleAnalyticsApiClient reads the comparison itself (CloudRevisionCompareDto), not a wrapper.
                return Http.Ok(new
                {
                    labelA = a.RevisionCode,
                    labelB = b.RevisionCode,
                    revA = new { label = a.RevisionCode, taskCount = rowsA.Count, finish = Day(finishA) },
                    revB = new { label = b.RevisionCode, taskCount = rowsB.Count, finish = Day(finishB) },
                    variance = new
                    {
                        finishDateDeltaDays = finishShift,
                        overallStatus = status,
                        executiveSummary = string.Format("{0} → {1}: finish {2} days, {3} added, {4} removed, {5} modified, {6} delayed.",
                            a.RevisionCode, b.RevisionCode, finishShift?.ToString("+0;-0;0") ?? "?", added, deleted, modified, delayed),
                        totalChangedTasks = changed,
                        tasksAddedCount = added,
                        tasksDeletedCount = deleted,
                        tasksModifiedCount = modified,
                        delayedTasksCount = delayed,
                        aheadTasksCount = ahead,
                        milestonesCount = rowsB.Count(t => t.Milestone),
                        milestonesDelayedCount = msDelayed,
                        criticalAddedCount = critAdded,
                        criticalRemovedCount = critRemoved,
                        criticalDelayedCount = critDelayed,
                        churnRatePct = diff.Count == 0 ? 0 : Math.Round(changed * 100.0 / diff.Count, 1)
                    },
                    tasksDiff = diff
                });
            }
        });

        // Delay Pareto: the latest report of each task that is behind plan, grouped by delay category.
        IResult Delays(HttpContext http, string folder)
        {
            string statusDate = Http.Query(http, "statusDate");
            lock (store.Gate)
            {
                var behind = store.Submissions
                    .Where(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase) && s.Status != "rejected"
                             && (statusDate == null || s.StatusDate == statusDate))
                    .GroupBy(s => s.TaskId).Select(g => g.OrderBy(s => s.Id).Last())
                    .Where(s => s.NewPercent < s.PlannedPercent || !string.IsNullOrWhiteSpace(s.DelayCategory))
                    .ToList();
                var groups = behind.GroupBy(s => string.IsNullOrWhiteSpace(s.DelayCategory) ? "unspecified" : s.DelayCategory.Trim())
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
                double cumulative = 0;
                var categories = new List<object>();
                var vitalFew = new List<string>();
                foreach (var g in groups)
                {
                    double share = Math.Round(g.Count() * 100.0 / behind.Count, 1);
                    bool vital = cumulative < 80;
                    cumulative = Math.Min(100, cumulative + share);
                    if (vital) vitalFew.Add(g.Key);
                    categories.Add(new
                    {
                        code = g.Key,
                        label = g.Key,
                        count = g.Count(),
                        percentage = share,
                        cumulativePercentage = cumulative,
                        varianceSum = g.Sum(s => s.NewPercent - s.PlannedPercent),
                        isVitalFew = vital,
                        tasks = g.Select(s => new
                        {
                            taskId = s.TaskId,
                            taskName = s.TaskName,
                            wbs = s.Wbs,
                            fieldPercent = s.NewPercent,
                            plannedPercent = s.PlannedPercent,
                            variance = s.NewPercent - s.PlannedPercent,
                            delayReason = s.DelayReason,
                            submittedBy = s.SubmittedBy,
                            statusDate = s.StatusDate
                        }).ToList()
                    });
                }
                return Http.Ok(new
                {
                    success = true,
                    projectFolder = folder,
                    totalDelayedTasks = behind.Count,
                    // The slippage as a positive sum: DelayParetoAnalysisDialog puts the minus sign before it.
                    totalDelayVariance = behind.Sum(s => s.PlannedPercent - s.NewPercent),
                    vitalFew,
                    categories
                });
            }
        }
        // CloudSyncApiClient.GetDelayAnalyticsAsync hands "/projects/{folder}/delay-analytics" to
        // HttpClientProvider.MakeApiRequestAsync, which puts the server's address before it.
        api.MapGet("/projects/{folder}/delay-analytics", (HttpContext http, string folder) => Delays(http, folder));
    }
}
