/*
 * Stand-in for the maker's backend: field progress. Discuss posts reports (with a photo uploaded
 * first, as its field-progress overlay does) and discussion messages; the Scheduler pulls the
 * pending reports of a cloud folder, acknowledges the ones it merged and sends others back for
 * revision. Report items use the camelCase keys CloudSyncApiClient.ProgressIceAndHistory reads; their photo urls point
 * at /api/files/{id}.
 */
using System.Globalization;
using System.Text.Json;

namespace EVTAREL.ServerStandIn;

public static class FieldProgressRoutes
{
    private static object ItemJson(Store store, Submission s) => new
    {
        id = s.Id,
        taskId = int.TryParse(s.TaskId, out int uid) ? uid : 0,
        taskName = s.TaskName,
        wbs = s.Wbs,
        fieldPercent = s.NewPercent,
        previousPercent = s.CurrentPercent,
        plannedPercent = s.PlannedPercent,
        variance = s.NewPercent - s.PlannedPercent,
        statusDate = s.StatusDate,
        submittedBy = s.SubmittedBy,
        submitterRole = store.UserNamed(s.SubmittedBy)?.Role ?? "member",
        notes = s.Notes,
        delayCategory = s.DelayCategory,
        delayLabel = s.DelayCategory,
        delayReason = s.DelayReason,
        status = s.Status,
        submittedAt = s.SubmittedAt,
        photosCount = s.PhotoIds.Count,
        photos = s.PhotoIds.Select(id => PhotoJson(store, id, s.SubmittedBy)).ToList()
    };

    public static object PhotoJson(Store store, int fileId, string sender)
    {
        var f = store.Files.FirstOrDefault(x => x.Id == fileId);
        return new
        {
            id = fileId,
            source = "url",
            url = "/api/files/" + fileId,
            photoUrl = "/api/files/" + fileId,
            caption = f?.FileName ?? "",
            sender,
            capturedAt = f?.UploadedAt,
            updatedAt = f?.UploadedAt
        };
    }

    public static void Map(RouteGroupBuilder api, Store store)
    {
        // statusDate: blank = the latest date with reports, "all" = every date. includeApplied
        // adds reports already merged. fileName keeps reports for that file or for no file.
        IResult Pull(HttpContext http, string folder)
        {
            string statusDate = Http.Query(http, "statusDate");
            string fileName = Http.Query(http, "fileName");
            string applied = Http.Query(http, "includeApplied");
            bool includeApplied = applied == "1" || string.Equals(applied, "true", StringComparison.OrdinalIgnoreCase);
            lock (store.Gate)
            {
                var p = store.ProjectByFolder(folder);
                var open = store.Submissions.Where(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase)
                        && (s.Status == "pending" || (includeApplied && s.Status == "applied"))
                        && (fileName == null || string.IsNullOrEmpty(s.ScheduleFile) || string.Equals(s.ScheduleFile, fileName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                var dates = open.Select(s => s.StatusDate).Distinct().OrderByDescending(d => d, StringComparer.Ordinal).ToList();
                string chosen = string.Equals(statusDate, "all", StringComparison.OrdinalIgnoreCase) ? null : statusDate ?? dates.FirstOrDefault();
                var items = open.Where(s => chosen == null || s.StatusDate == chosen).OrderBy(s => s.Id).ToList();
                return Http.Ok(new
                {
                    success = true,
                    projectFolder = p?.Folder ?? folder,
                    projectCode = p?.Code ?? "",
                    displayName = p?.DisplayName ?? folder,
                    statusDate = chosen,
                    totalSubmissions = items.Count,
                    availableStatusDates = dates,
                    items = items.Select(s => ItemJson(store, s)).ToList()
                });
            }
        }
        api.MapGet("/api/integration/projects/{folder}/field-progress", (HttpContext http, string folder) => Pull(http, folder));

        // Merged reports become "applied". The count covers each id once, as the .2 client checks.
        IResult Acknowledge(HttpContext http, string folder, JsonElement body)
        {
            var ids = Http.Ints(body, "submission_ids").Distinct().ToList();
            lock (store.Gate)
            {
                var found = store.Submissions.Where(s => ids.Contains(s.Id) && string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase)
                                                        && s.Status != "rejected").ToList();
                foreach (var s in found)
                {
                    s.Status = "applied";
                    s.ReviewNotes = Http.Str(body, "notes");
                    s.ReviewedBy = Http.User(http);
                    s.ReviewedAt = Store.Now();
                }
                store.Save();
                return Http.Ok(new { success = true, acknowledged_count = found.Count });
            }
        }
        api.MapPost("/api/sync/projects/{folder}/acknowledge-field-progress", async (HttpContext http, string folder) =>
            Acknowledge(http, folder, await Http.Body(http)));

        // Sent back for revision: the reports leave the pending list with the reviewer's reason.
        // CloudSyncApiClient.HashLookupPublishAndReject posts the rejection to {server}/field-progress/reject.
        async Task<IResult> Reject(HttpContext http)
        {
            var body = await Http.Body(http);
            var ids = Http.Ints(body, "submission_ids");
            lock (store.Gate)
            {
                var found = store.Submissions.Where(s => ids.Contains(s.Id) && s.Status == "pending").ToList();
                foreach (var s in found)
                {
                    s.Status = "rejected";
                    s.ReviewNotes = Http.Str(body, "notes");
                    s.ReviewedBy = Http.User(http);
                    s.ReviewedAt = Store.Now();
                    CloudSyncRoutes.AddMessage(store, s.Folder, s.TaskId, s.TaskName, s.Wbs, Http.User(http), "text",
                        "Progress report sent back for revision: " + s.ReviewNotes);
                }
                store.Save();
                return Http.Ok(new { success = true, rejected_count = found.Count });
            }
        }
        api.MapPost("/field-progress/reject", (Delegate)Reject);

        // Discuss: a field-progress report for one task. Percents come whole (new_percent) or as
        // fractions (progress), the way Discuss's submission list reads them back.
        api.MapPost("/api/mobile/v1/schedule/progress/submit", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string projectFile = Http.Str(body, "project_file", "file");
            string taskId = Http.Str(body, "task_id");
            if (string.IsNullOrWhiteSpace(projectFile) || string.IsNullOrWhiteSpace(taskId))
                return Http.Error(400, "project_file and task_id are required.");
            double Percent(string whole, string fraction) =>
                Http.Num(body, whole) ?? (Http.Num(body, fraction) is double f ? f * 100.0 : 0);
            string user = Http.User(http);
            lock (store.Gate)
            {
                var (folder, scheduleFile) = store.ResolveProjectFile(projectFile);
                store.EnsureProject(folder);
                var s = new Submission
                {
                    Id = store.NewId(),
                    Folder = folder,
                    ScheduleFile = scheduleFile,
                    TaskId = taskId.Trim(),
                    RowTaskId = Http.Str(body, "row_task_id"),
                    Wbs = Http.Str(body, "wbs"),
                    TaskName = Http.Str(body, "task_name"),
                    StatusDate = DateTime.TryParse(Http.Str(body, "status_date_iso", "status_date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                        ? d.ToString("yyyy-MM-dd") : DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    NewPercent = Math.Clamp(Percent("new_percent", "progress"), 0, 100),
                    CurrentPercent = Math.Clamp(Percent("current_percent", "current_progress"), 0, 100),
                    PlannedPercent = Math.Clamp(Percent("planned_percent", "planned_progress"), 0, 100),
                    Notes = Http.Str(body, "notes"),
                    DelayCategory = Http.Str(body, "delay_category"),
                    DelayReason = Http.Str(body, "delay_reason"),
                    SubmittedBy = user,
                    SubmittedAt = Store.Now()
                };
                string photo = Http.Str(body, "photo_evidence_uri");
                int marker = photo?.IndexOf("/api/files/", StringComparison.Ordinal) ?? -1;
                if (marker >= 0 && int.TryParse(photo.Substring(marker + 11).Split('?', '/')[0], out int fileId)
                    && store.Files.Any(f => f.Id == fileId))
                    s.PhotoIds.Add(fileId);
                store.Submissions.Add(s);
                if (Http.Find(body, "post_summary_to_chat") == null || Http.Bool(body, "post_summary_to_chat"))
                {
                    var m = CloudSyncRoutes.AddMessage(store, folder, s.TaskId, s.TaskName, s.Wbs, user, "progress",
                        string.Format(CultureInfo.InvariantCulture, "{0}% reported on {1} for {2}. {3}", s.NewPercent, s.TaskName ?? s.TaskId, s.StatusDate, s.Notes).Trim());
                    m.SubmissionId = s.Id;
                }
                store.Save();
                return Http.Ok(new { success = true, id = s.Id, submission_id = s.Id, status = s.Status, message = "Progress submitted for review." });
            }
        });

        // Discuss: a file for a message (the photo evidence of a report is uploaded this way).
        api.MapPost("/api/mobile/v1/discussion/upload", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var part = form.Files.GetFile("file");
            if (part == null) return Http.Error(400, "file is required.");
            byte[] bytes;
            using (var ms = new MemoryStream()) { await part.CopyToAsync(ms); bytes = ms.ToArray(); }
            lock (store.Gate)
            {
                var f = store.AddFile(bytes, part.FileName, part.ContentType, Http.User(http));
                store.Save();
                return Http.Ok(new
                {
                    media_url = "/api/files/" + f.Id,
                    file_name = f.FileName,
                    file_size_bytes = f.Size,
                    media_width = 0,
                    media_height = 0,
                    image_thumb_url = f.ContentType.StartsWith("image/") ? "/api/files/" + f.Id : ""
                });
            }
        });

        // Discuss: a message in a thread, kept under its project and task.
        api.MapPost("/api/mobile/v1/discussion/messages", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string content = Http.Str(body, "content");
            string media = Http.Str(body, "media_url");
            if (string.IsNullOrWhiteSpace(content) && string.IsNullOrWhiteSpace(media)) return Http.Error(400, "content or media_url is required.");
            string user = Http.User(http);
            lock (store.Gate)
            {
                var (folder, _) = store.ResolveProjectFile(Http.Str(body, "project_file") ?? "NON_PROJECT");
                var m = CloudSyncRoutes.AddMessage(store, folder, Http.Str(body, "task_id"), Http.Str(body, "task_name"), Http.Str(body, "wbs"),
                    user, (Http.Str(body, "message_type") ?? "TEXT").ToLowerInvariant(), content, Http.Str(body, "thread_id"));
                m.MediaUrl = media;
                m.FileName = Http.Str(body, "file_name");
                m.LocalTempId = Http.Str(body, "local_temp_id");
                if (Http.Num(body, "submission_id") is double sid) m.SubmissionId = (int)sid;
                store.Save();
                return Http.Ok(new
                {
                    id = m.Id,
                    thread_id = m.ThreadId,
                    local_temp_id = m.LocalTempId,
                    message_type = Http.Str(body, "message_type") ?? "TEXT",
                    content = m.Content,
                    media_url = m.MediaUrl,
                    file_name = m.FileName,
                    sender_username = m.Sender,
                    sender_role = m.SenderRole,
                    project_file = Http.Str(body, "project_file"),
                    task_id = m.TaskId,
                    created_at = m.CreatedAt
                });
            }
        });
    }
}
