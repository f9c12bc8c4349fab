/*
 * Stand-in for the maker's backend: drawings attached to tasks (the task pane's drawings card and
 * the pull dialog's attachment hints). The UI names only the browser links /api/drawings/{id}/view,
 * /static/pdf-viewer/index.html?drawing_id= and /schedule; the other routes here are the ones the
 * missing DrawingApiClient is written against. Drawings are kept per cloud folder and task WBS,
 * within a storage quota per project. The title-block scan is an AI stand-in that reads nothing.
 * The browser pages need no token: a browser carries none. A schedule is named by its local file
 * name (file=), which the server learns from the Scheduler's check-status calls.
 */
using System.Net;

namespace EVTAREL.ServerStandIn;

/// <summary>
/// Maps the drawing routes, which find their project by a numeric project_id query or by a file or
/// project_file query, and do all their reads and writes of the shared Store under store.Gate. Used
/// storage is the sum of the stored file sizes of a project's drawings. An upload is refused with
/// 413 when that sum plus the new bytes would pass 500 MiB. The quota status is ok below 80
/// percent, warning from 80 and full from 100, so 400 MiB used gives 80.0 percent and warning. The
/// view, pdf-viewer and /schedule routes are mapped on app, and all other routes on the api group.
/// </summary>
public static class DrawingRoutes
{
    private const long QuotaBytes = 500L * 1024 * 1024;

    private static string Size(long bytes) =>
        bytes < 1024 ? bytes + " B"
        : bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0.0") + " KB" : (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";

    private static object DrawingJson(Store store, Drawing d)
    {
        var f = store.Files.First(x => x.Id == d.FileId);
        return new
        {
            id = d.Id,
            filename = f.FileName,
            fileType = f.ContentType,
            fileUrl = "",
            drawingCode = d.DrawingCode,
            drawingTitle = d.DrawingTitle,
            revision = d.Revision,
            fileSize = f.Size,
            uploader = f.UploadedBy,
            createdAt = f.UploadedAt,
            pageNumber = 1,
            notes = d.Notes,
            taskWbs = d.TaskWbs,
            discipline = d.Discipline
        };
    }

    private static object QuotaJson(Store store, Project p)
    {
        long used = store.Drawings.Where(d => d.ProjectId == p.Id).Sum(d => store.Files.First(f => f.Id == d.FileId).Size);
        double percent = Math.Round(used * 100.0 / QuotaBytes, 1);
        return new
        {
            projectId = p.Id,
            quotaBytes = QuotaBytes,
            usedBytes = used,
            percentUsed = percent,
            status = percent >= 100 ? "full" : percent >= 80 ? "warning" : "ok",
            usedFormatted = Size(used),
            quotaFormatted = Size(QuotaBytes),
            remainingFormatted = Size(Math.Max(0, QuotaBytes - used))
        };
    }

    public static void Map(WebApplication app, RouteGroupBuilder api, Store store)
    {
        Project ProjectOf(HttpContext http)
        {
            if (int.TryParse(Http.Query(http, "project_id"), out int id)) return store.Projects.FirstOrDefault(p => p.Id == id);
            string file = Http.Query(http, "file", "project_file");
            return file == null ? null : store.ProjectByFolder(store.ResolveProjectFile(file).Folder);
        }

        api.MapGet("/api/drawings/resolve-project", (HttpContext http) =>
        {
            lock (store.Gate) return Http.Ok(new { projectId = ProjectOf(http)?.Id });
        });

        IResult Quota(Project p)
        {
            lock (store.Gate)
                return p == null ? Http.Error(404, "No cloud project for this schedule.") : Http.Ok(QuotaJson(store, p));
        }
        api.MapGet("/api/drawings/quota", (HttpContext http) => Quota(ProjectOf(http)));
        api.MapGet("/api/drawings/quota/{id:int}", (int id) => Quota(store.Projects.FirstOrDefault(p => p.Id == id)));

        IResult List(HttpContext http)
        {
            string wbs = Http.Query(http, "wbs", "task_wbs");
            lock (store.Gate)
            {
                var p = ProjectOf(http);
                if (p == null) return Http.Ok(Array.Empty<object>());
                return Http.Ok(store.Drawings.Where(d => d.ProjectId == p.Id && (wbs == null || d.TaskWbs == wbs))
                    .OrderBy(d => d.Id).Select(d => DrawingJson(store, d)).ToList());
            }
        }
        api.MapGet("/api/drawings", (Delegate)List);
        api.MapGet("/api/drawings/task", (Delegate)List);

        // Drawing counts by task WBS.
        IResult Summary(HttpContext http)
        {
            lock (store.Gate)
            {
                var p = ProjectOf(http);
                if (p == null) return Http.Ok(new Dictionary<string, int>());
                return Http.Ok(store.Drawings.Where(d => d.ProjectId == p.Id && !string.IsNullOrEmpty(d.TaskWbs))
                    .GroupBy(d => d.TaskWbs).ToDictionary(g => g.Key, g => g.Count()));
            }
        }
        api.MapGet("/api/drawings/attachment-summary", (Delegate)Summary);
        api.MapGet("/api/drawings/summary", (Delegate)Summary);

        api.MapPost("/api/drawings/upload", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var part = form.Files.GetFile("file");
            string projectFile = form["project_file"].ToString();
            if (part == null || string.IsNullOrWhiteSpace(projectFile)) return Http.Error(400, "project_file and file are required.");
            byte[] bytes;
            using (var ms = new MemoryStream()) { await part.CopyToAsync(ms); bytes = ms.ToArray(); }
            lock (store.Gate)
            {
                var p = store.EnsureProject(store.ResolveProjectFile(projectFile).Folder);
                long used = store.Drawings.Where(d => d.ProjectId == p.Id).Sum(d => store.Files.First(f => f.Id == d.FileId).Size);
                if (used + bytes.LongLength > QuotaBytes) return Http.Error(413, "The project's drawing storage is full.");
                var file = store.AddFile(bytes, Path.GetFileName(part.FileName), part.ContentType, Http.User(http));
                var drawing = new Drawing
                {
                    Id = store.NewId(),
                    ProjectId = p.Id,
                    ProjectFile = projectFile,
                    TaskWbs = form["task_wbs"].ToString(),
                    FileId = file.Id,
                    DrawingTitle = Path.GetFileNameWithoutExtension(file.FileName)
                };
                store.Drawings.Add(drawing);
                store.Save();
                return Http.Ok(new { success = true, drawing = DrawingJson(store, drawing) });
            }
        });

        IResult Content(int id, bool inline)
        {
            lock (store.Gate)
            {
                var d = store.Drawings.FirstOrDefault(x => x.Id == id);
                if (d == null) return Http.Error(404, "No such drawing.");
                var f = store.Files.First(x => x.Id == d.FileId);
                return inline
                    ? Results.File(store.FilePath(f.Id), f.ContentType)
                    : Results.File(store.FilePath(f.Id), f.ContentType, f.FileName);
            }
        }
        app.MapGet("/api/drawings/{id:int}/view", (int id) => Content(id, true));
        api.MapGet("/api/drawings/{id:int}/file", (int id) => Content(id, false));

        // Title-block scan: no AI here, so no sheet fields are read and nothing is saved.
        api.MapPost("/api/drawings/{id:int}/ai-scan", (int id) =>
        {
            lock (store.Gate)
            {
                if (!store.Drawings.Any(d => d.Id == id)) return Http.Error(404, "No such drawing.");
                return Http.Ok(new { success = true, saved = false, notes = "The title-block scan is a stand-in on this server: no sheet fields were read." });
            }
        });

        app.MapGet("/static/pdf-viewer/index.html", (HttpContext http) =>
            Results.Content("<html><body style='margin:0'><embed src='/api/drawings/" + WebUtility.HtmlEncode(Http.Query(http, "drawing_id") ?? "0")
                + "/view' type='application/pdf' width='100%' height='100%'></body></html>", "text/html"));

        // The drawings web page: every cloud project with its revisions and drawings.
        app.MapGet("/schedule", () =>
        {
            var html = new System.Text.StringBuilder("<html><body><h2>EVTAREL server stand-in: schedules</h2>");
            lock (store.Gate)
            {
                foreach (var p in store.Projects)
                {
                    html.Append("<h3>").Append(WebUtility.HtmlEncode(p.DisplayName)).Append("</h3><p>Active: ")
                        .Append(WebUtility.HtmlEncode(p.ActiveSchedule ?? "-")).Append(" (").Append(WebUtility.HtmlEncode(p.ActiveRevCode ?? "-")).Append(")</p><ul>");
                    foreach (var d in store.Drawings.Where(d => d.ProjectId == p.Id))
                        html.Append("<li><a href='/api/drawings/").Append(d.Id).Append("/view'>")
                            .Append(WebUtility.HtmlEncode(store.Files.First(f => f.Id == d.FileId).FileName)).Append("</a> (WBS ")
                            .Append(WebUtility.HtmlEncode(d.TaskWbs)).Append(")</li>");
                    html.Append("</ul>");
                }
            }
            return Results.Content(html.Append("</body></html>").ToString(), "text/html");
        });
    }
}
