/*
 * Stand-in for the maker's backend: the AI routes (AiCopilotApiClient, PhotoScanApiClient). There
 * is no model behind them: the copilot and the photo scan answer with no actions and no matches,
 * saying so in their summary. What they are sent is kept: the copilot's chat history per schedule
 * and the photo-scan evidence the Scheduler saves after a merge. Task photos are the photos of the
 * field-progress reports stored for that task.
 */
using System.Text.Json;

namespace EVTAREL.ServerStandIn;

public static class AiRoutes
{
    public static void Map(RouteGroupBuilder api, Store store)
    {
        api.MapPost("/api/ai-chatbot/execute", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string filename = Http.Str(body, "filename") ?? "";
            var tasks = Http.Find(body, "tasks_context");
            int taskCount = tasks?.ValueKind == JsonValueKind.Array ? tasks.Value.GetArrayLength() : 0;
            string summary = "The AI copilot is a stand-in on this server: it read " + taskCount + " tasks and proposes no changes.";
            lock (store.Gate)
            {
                string now = Store.Now();
                store.Chat.Add(new ChatEntry { Filename = filename, Username = Http.User(http), Role = "user", Text = Http.Str(body, "prompt") ?? "", Timestamp = now });
                store.Chat.Add(new ChatEntry { Filename = filename, Username = Http.User(http), Role = "model", Text = summary, Timestamp = now });
                store.Save();
            }
            return Http.Ok(new
            {
                success = true,
                data = new { summary, suggestions = Array.Empty<string>(), actions = Array.Empty<object>() }
            });
        });

        api.MapGet("/api/ai-chatbot/chat-history", (HttpContext http) =>
        {
            string filename = Http.Query(http, "filename") ?? "";
            int limit = int.TryParse(Http.Query(http, "limit"), out int l) ? Math.Max(1, l) : 60;
            int offset = int.TryParse(Http.Query(http, "offset"), out int o) ? Math.Max(0, o) : 0;
            lock (store.Gate)
            {
                var all = store.Chat.Where(c => c.Filename == filename && c.Username == Http.User(http)).ToList();
                // offset counts back from the newest entry; the page is returned oldest first.
                int end = Math.Max(0, all.Count - offset);
                var page = all.Skip(Math.Max(0, end - limit)).Take(end - Math.Max(0, end - limit));
                return Http.Ok(new
                {
                    success = true,
                    total = all.Count,
                    hasMore = end - limit > 0,
                    messages = page.Select(c => new { role = c.Role, text = c.Text, timestamp = c.Timestamp, actions = Array.Empty<object>() }).ToList()
                });
            }
        });

        // The stand-in copilot never changed a schedule, so there is nothing to undo or redo.
        api.MapPost("/api/ai-chatbot/undo", () => Http.Ok(new { success = false, message = "Nothing to undo: the copilot stand-in made no changes." }));
        api.MapPost("/api/ai-chatbot/redo", () => Http.Ok(new { success = false, message = "Nothing to redo: the copilot stand-in made no changes." }));

        api.MapGet("/api/hvac-tracker/task-photos", (HttpContext http) =>
        {
            string folder = Http.Query(http, "filename") ?? "";
            string taskId = Http.Query(http, "task_id") ?? "";
            lock (store.Gate)
            {
                var photos = store.Submissions
                    .Where(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase) && s.TaskId == taskId)
                    .SelectMany(s => s.PhotoIds.Select(id => FieldProgressRoutes.PhotoJson(store, id, s.SubmittedBy)))
                    .ToList();
                return Http.Ok(new { success = true, projectFolder = folder, taskId, totalPhotos = photos.Count, photos });
            }
        });

        api.MapPost("/api/photo-scan", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            var attachments = Http.Find(body, "attachments");
            int count = attachments?.ValueKind == JsonValueKind.Array ? attachments.Value.GetArrayLength() : 0;
            return Http.Ok(new
            {
                success = true,
                photo_summary = "The photo-scan AI is a stand-in on this server: no progress was read from the " + count + " photo(s).",
                matches = Array.Empty<object>()
            });
        });

        api.MapPost("/api/photo-scan/save-progress", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            if (Http.Str(body, "filename") == null) return Http.Error(400, "filename is required.");
            lock (store.Gate)
            {
                var r = new Record { Id = store.NewId(), Kind = "photo-scan-evidence", Username = Http.User(http), ReceivedAt = Store.Now(), Json = body.GetRawText() };
                store.Records.Add(r);
                store.Save();
                return Http.Ok(new { success = true, id = r.Id });
            }
        });
    }
}
