/*
 * Stand-in for the maker's backend: the cloud-sync routes of CloudSyncApiClient (projects, hash
 * lookup, publish, history, revision download, sync status, task discussion, team, calls,
 * transmittals, stored files), each under the route its built caller uses. Keys are
 * camelCase, which JavaScriptSerializer matches to the PascalCase DTO properties; where a reader
 * looks up snake_case keys by name (CloudHistoryParser, the status fields of .cs), those are sent
 * too.
 */
using System.Text.Json;

namespace EVTAREL.ServerStandIn;

/// <summary>
/// Maps the project, revision, discussion, team, telemetry and stored-file routes onto one shared
/// Store, holding store.Gate around every use of the store's lists and calling store.Save after
/// each change. Upload reads a multipart form, stores the bytes with AddFile, checks any sent
/// file_sha256 against the stored hash, and adds a revision numbered by the count of that folder's
/// earlier revisions, so a folder's first upload is REV 0, or BL 0 when rev_type is baseline. The
/// project's active fields then point at that revision, and lookup-hash, history, download and
/// check-status read them back. Check-status also records each new local_filename it is sent.
/// AddMessage gives task messages the thread id task:folder:taskId and other messages
/// project:folder, which the discussion and transmittal routes share.
/// </summary>
public static class CloudSyncRoutes
{
    public static object ProjectJson(Project p) => new
    {
        projectId = p.Id,
        folderName = p.Folder,
        folder = p.Folder,
        projectCode = p.Code,
        displayName = p.DisplayName,
        projectName = p.DisplayName,
        activeSchedule = p.ActiveSchedule,
        activeRevCode = p.ActiveRevCode,
        activeRevNumber = p.ActiveRevNumber,
        activeFileHash = p.ActiveFileHash,
        fileSizeBytes = p.FileSizeBytes,
        lastModified = p.LastPublishedAt
    };

    public static object MessageJson(Message m) => new
    {
        id = m.Id,
        threadId = m.ThreadId,
        projectFile = m.Folder,
        taskId = m.TaskId,
        localTempId = m.LocalTempId,
        senderUsername = m.Sender,
        senderRole = m.SenderRole,
        messageType = m.MessageType,
        content = m.Content,
        mediaUrl = m.MediaUrl,
        fileName = m.FileName,
        createdAt = m.CreatedAt
    };

    public static Message AddMessage(Store store, string folder, string taskId, string taskName, string wbs,
        string sender, string type, string content, string threadId = null)
    {
        var message = new Message
        {
            Id = store.NewId(),
            Folder = folder,
            TaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim(),
            TaskName = taskName,
            Wbs = wbs,
            ThreadId = threadId ?? (string.IsNullOrWhiteSpace(taskId) ? "project:" + folder : "task:" + folder + ":" + taskId.Trim()),
            Sender = sender,
            SenderRole = store.UserNamed(sender)?.Role ?? "member",
            MessageType = type,
            Content = content,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        store.Messages.Add(message);
        return message;
    }

    public static void Map(RouteGroupBuilder api, Store store)
    {
        // One shared workspace: every signed-in user sees every project.
        api.MapGet("/api/cloud-sync/my-projects", () =>
        {
            lock (store.Gate) return Http.Ok(store.Projects.Select(ProjectJson).ToList());
        });

        api.MapGet("/api/cloud-sync/projects/lookup-hash/{hash}", (string hash) =>
        {
            lock (store.Gate)
            {
                var p = store.Projects.FirstOrDefault(x => string.Equals(x.ActiveFileHash, hash, StringComparison.OrdinalIgnoreCase));
                if (p == null) return Http.Ok(new { found = false });
                return Http.Ok(new
                {
                    found = true,
                    folderName = p.Folder,
                    projectFolder = p.Folder,
                    projectName = p.DisplayName,
                    projectId = p.Id,
                    projectCode = p.Code,
                    revCode = p.ActiveRevCode,
                    revNumber = p.ActiveRevNumber,
                    isActive = true,
                    fileName = p.ActiveSchedule
                });
            }
        });

        api.MapPost("/api/cloud-sync/upload-schedule", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            string folder = form["folder_name"].ToString().Trim();
            var part = form.Files.GetFile("file");
            if (string.IsNullOrEmpty(folder) || part == null) return Http.Error(400, "folder_name and file are required.");
            byte[] bytes;
            using (var ms = new MemoryStream()) { await part.CopyToAsync(ms); bytes = ms.ToArray(); }
            string user = Http.User(http);
            lock (store.Gate)
            {
                var file = store.AddFile(bytes, part.FileName, part.ContentType, user);
                string sent = form["file_sha256"].ToString();
                if (!string.IsNullOrEmpty(sent) && !string.Equals(sent, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Http.Error(400, "file_sha256 does not match the uploaded file.");
                var project = store.EnsureProject(folder);
                string revType = string.IsNullOrWhiteSpace(form["rev_type"]) ? "routine" : form["rev_type"].ToString();
                int number = store.Revisions.Count(r => r.Folder == project.Folder);
                string code = (revType == "baseline" ? "BL " : "REV ") + number;
                string statusDate = form["status_date"].ToString();
                string datePart = DateTime.TryParse(statusDate, out var sd) ? sd.ToString("yyyyMMdd") : DateTime.UtcNow.ToString("yyyyMMdd");
                string ext = Path.GetExtension(part.FileName);
                var revision = new Revision
                {
                    Id = store.NewId(),
                    Folder = project.Folder,
                    RevisionCode = code,
                    RevisionType = revType,
                    RevNumber = number,
                    CutoffDate = string.IsNullOrWhiteSpace(statusDate) ? null : statusDate,
                    PublishedBy = user,
                    PublishedAt = Store.Now(),
                    Notes = form["rev_notes"].ToString(),
                    BackupFilename = datePart + "_" + project.Code + "_" + code.Replace(" ", "") + (string.IsNullOrEmpty(ext) ? ".mpp" : ext),
                    FileSizeBytes = file.Size,
                    FileSha256 = file.Sha256,
                    UploadDestination = form["uploadDestination"].ToString(),
                    FileId = file.Id
                };
                store.Revisions.Add(revision);
                project.ActiveSchedule = revision.BackupFilename;
                project.ActiveRevCode = code;
                project.ActiveRevNumber = number;
                project.ActiveFileHash = file.Sha256;
                project.FileSizeBytes = file.Size;
                project.LastPublishedAt = revision.PublishedAt;
                project.LastPublishedBy = user;
                store.Save();
                return Http.Ok(new
                {
                    success = true,
                    projectFolder = project.Folder,
                    projectId = project.Id,
                    projectCode = project.Code,
                    revisionId = revision.Id,
                    revisionCode = code,
                    revNumber = number,
                    activeSchedule = project.ActiveSchedule,
                    backupFilename = revision.BackupFilename,
                    fileSha256 = file.Sha256,
                    fileSizeBytes = file.Size,
                    publishedAt = revision.PublishedAt
                });
            }
        });

        IResult History(string folder)
        {
            lock (store.Gate)
            {
                var p = store.ProjectByFolder(folder);
                if (p == null) return Http.Error(404, "No cloud project named " + folder + ".");
                var revisions = store.Revisions.Where(r => r.Folder == p.Folder).OrderByDescending(r => r.Id).ToList();
                return Http.Ok(new
                {
                    success = true,
                    projectFolder = p.Folder,
                    projectCode = p.Code,
                    project_code = p.Code,
                    displayName = p.DisplayName,
                    display_name = p.DisplayName,
                    activeSchedule = p.ActiveSchedule,
                    active_schedule = p.ActiveSchedule,
                    revisionsCount = revisions.Count,
                    revisions = revisions.Select(r => new
                    {
                        id = r.Id,
                        revisionCode = r.RevisionCode,
                        revisionType = r.RevisionType,
                        revision_type = r.RevisionType,
                        cutoffDate = r.CutoffDate,
                        cutoff_date = r.CutoffDate,
                        publishedBy = r.PublishedBy,
                        publishedAt = r.PublishedAt,
                        notes = r.Notes,
                        backupFilename = r.BackupFilename,
                        fileSizeBytes = r.FileSizeBytes,
                        is_active = r.BackupFilename == p.ActiveSchedule
                    }).ToList(),
                    backups = revisions.Select(r => new
                    {
                        filename = r.BackupFilename,
                        fileSizeBytes = r.FileSizeBytes,
                        modifiedAt = r.PublishedAt,
                        modified_at = r.PublishedAt
                    }).ToList()
                });
            }
        }
        api.MapGet("/api/integration/projects/{folder}/history", (string folder) => History(folder));

        // A revision is named by its id (history's revision tab) or its backup file (backups tab).
        IResult Download(string folder, string revId)
        {
            lock (store.Gate)
            {
                var revision = store.Revisions.FirstOrDefault(r => string.Equals(r.Folder, folder, StringComparison.OrdinalIgnoreCase)
                    && (r.Id.ToString() == revId || string.Equals(r.BackupFilename, revId, StringComparison.OrdinalIgnoreCase)));
                if (revision == null) return Http.Error(404, "No such revision.");
                return Results.File(store.FilePath(revision.FileId), "application/octet-stream", revision.BackupFilename);
            }
        }
        api.MapGet("/api/sync/projects/{folder}/pull-revision/{rev}/file", (string folder, string rev) => Download(folder, rev));

        api.MapGet("/api/cloud-sync/check-status/{folder}", (HttpContext http, string folder) =>
        {
            lock (store.Gate)
            {
                var p = store.ProjectByFolder(folder);
                string local = Http.Query(http, "local_filename");
                if (p != null && local != null && !p.LocalFiles.Contains(local, StringComparer.OrdinalIgnoreCase))
                {
                    p.LocalFiles.Add(local);
                    store.Save();
                }
                int pending = store.Submissions.Count(s => string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase) && s.Status == "pending");
                bool published = p?.ActiveSchedule != null;
                string state = !published ? "not_published" : pending > 0 ? "pending_updates" : "synced";
                return Http.Ok(new
                {
                    is_authenticated = true,
                    is_synced = published,
                    status = state,
                    syncState = state,
                    projectFolder = p?.Folder ?? folder,
                    projectName = p?.DisplayName ?? folder,
                    projectId = p?.Id,
                    projectCode = p?.Code,
                    activeSchedule = p?.ActiveSchedule,
                    activeRevCode = p?.ActiveRevCode,
                    activeRevNumber = p?.ActiveRevNumber ?? 0,
                    activeFileHash = p?.ActiveFileHash,
                    lastPublishedAt = p?.LastPublishedAt,
                    lastPublishedBy = p?.LastPublishedBy,
                    pendingSubmissionsCount = pending,
                    isCloudNewer = false
                });
            }
        });

        api.MapGet("/api/cloud-sync/task-discussion/{taskId}", (HttpContext http, string taskId) =>
        {
            string folder = Http.Query(http, "folder");
            lock (store.Gate)
            {
                var messages = store.Messages.Where(m => string.Equals(m.Folder, folder, StringComparison.OrdinalIgnoreCase) && m.TaskId == taskId)
                    .OrderBy(m => m.Id).ToList();
                var first = messages.FirstOrDefault();
                return Http.Ok(new
                {
                    threadId = "task:" + folder + ":" + taskId,
                    projectFile = folder,
                    taskId,
                    taskName = messages.Select(m => m.TaskName).LastOrDefault(n => !string.IsNullOrEmpty(n)),
                    wbs = first?.Wbs,
                    unreadCount = 0,
                    status = "Open",
                    messages = messages.Select(MessageJson).ToList()
                });
            }
        });

        api.MapPost("/api/cloud-sync/task-discussion-message", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string folder = Http.Str(body, "project_folder"), taskId = Http.Str(body, "task_id"), content = Http.Str(body, "content");
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(taskId) || string.IsNullOrWhiteSpace(content))
                return Http.Error(400, "project_folder, task_id and content are required.");
            lock (store.Gate)
            {
                store.EnsureProject(folder);
                var m = AddMessage(store, folder, taskId, Http.Str(body, "task_name"), Http.Str(body, "wbs"), Http.User(http), "text", content);
                store.Save();
                return Http.Ok(MessageJson(m));
            }
        });

        api.MapGet("/api/integration/team-members", (HttpContext http) =>
        {
            string folder = Http.Query(http, "projectFolder");
            string self = Http.User(http);
            lock (store.Gate)
            {
                bool InFolder(string user) => folder != null && (
                    store.Revisions.Any(r => r.PublishedBy == user && string.Equals(r.Folder, folder, StringComparison.OrdinalIgnoreCase))
                    || store.Submissions.Any(s => s.SubmittedBy == user && string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase))
                    || store.Messages.Any(m => m.Sender == user && string.Equals(m.Folder, folder, StringComparison.OrdinalIgnoreCase)));
                return Http.Ok(store.Users.Select(u => new
                {
                    id = u.Id,
                    username = u.Username,
                    displayName = u.Username,
                    role = u.Role,
                    email = "",
                    phoneNumber = "",
                    avatarUrl = (string)null,
                    online = store.Sessions.Any(s => s.Username == u.Username),
                    isSelf = u.Username == self,
                    isProjectMember = InFolder(u.Username),
                    isAdmin = false
                }).ToList());
            }
        });

        // Group calls are started over the realtime connection, whose path is hidden, so none
        // reaches this server and the list is always empty.
        api.MapGet("/api/cloud-sync/group-calls/active", () => Http.Ok(new { success = true, calls = Array.Empty<object>() }));

        api.MapPost("/api/cloud-sync/telemetry/call/discard", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            lock (store.Gate)
            {
                store.Records.Add(new Record { Id = store.NewId(), Kind = "call-discard", Username = Http.User(http), ReceivedAt = Store.Now(), Json = body.GetRawText() });
                store.Save();
            }
            return Http.Ok(new { success = true });
        });

        // SchedulerSentinelService: one masked error report (SchedulerDesktopErrorReportDto keys).
        api.MapPost("/api/v1/desktop-errors", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            if (Http.Str(body, "message") == null) return Http.Error(422, "message is required.");
            lock (store.Gate)
            {
                var r = new Record { Id = store.NewId(), Kind = "desktop-error", Username = Http.User(http), ReceivedAt = Store.Now(), Json = body.GetRawText() };
                store.Records.Add(r);
                store.Save();
                return Http.Ok(new { success = true, id = r.Id }, 201);
            }
        });

        // The revision transmittal is kept as a project message.
        async Task<IResult> Transmittal(HttpContext http)
        {
            var body = await Http.Body(http);
            string folder = Http.Str(body, "projectFolder");
            if (string.IsNullOrWhiteSpace(folder)) return Http.Error(400, "projectFolder is required.");
            string text = string.Format("Transmittal {0} for {1}: {2} of {3} tasks changed. {4}",
                Http.Str(body, "revCode"), Http.Str(body, "projectName") ?? folder,
                Http.Num(body, "changedTasks") ?? 0, Http.Num(body, "totalTasks") ?? 0, Http.Str(body, "notes")).Trim();
            lock (store.Gate)
            {
                store.EnsureProject(folder);
                var m = AddMessage(store, folder, null, null, null, Http.User(http), "transmittal", text);
                store.Save();
                return Http.Ok(new { success = true, messageId = m.Id });
            }
        }
        api.MapPost("/api/v1/chat/broadcast_transmittal", (Delegate)Transmittal);

        // Photos and other uploads, named by the url the progress items and task photos carry.
        api.MapGet("/api/files/{id:int}", (int id) =>
        {
            lock (store.Gate)
            {
                var f = store.Files.FirstOrDefault(x => x.Id == id);
                return f == null ? Http.Error(404, "No such file.") : Results.File(store.FilePath(f.Id), f.ContentType, f.FileName);
            }
        });
    }
}
