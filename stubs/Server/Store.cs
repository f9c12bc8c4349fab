/*
 * Stand-in for the maker's backend: what the server keeps. Users and sessions from sign-in, cloud
 * projects with their published revisions, field-progress reports with their photos, drawings,
 * discussion messages, copilot chat history, and the records of error reports, call telemetry and
 * photo-scan evidence. Everything is held in memory and written to state.json in the data folder
 * after each change; uploaded files lie beside it under files/.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EVTAREL.ServerStandIn;

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; }
    public string Role { get; set; } = "member";
    public string FirstSeenAt { get; set; }
}

public sealed class Session
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string Username { get; set; }
    public string MachineId { get; set; }
    public string CreatedAt { get; set; }
}

public sealed class Project
{
    public int Id { get; set; }
    public string Folder { get; set; }
    public string Code { get; set; }
    public string DisplayName { get; set; }
    public string ActiveSchedule { get; set; }
    public string ActiveRevCode { get; set; }
    public int ActiveRevNumber { get; set; }
    public string ActiveFileHash { get; set; }
    public long FileSizeBytes { get; set; }
    public string LastPublishedAt { get; set; }
    public string LastPublishedBy { get; set; }
    /// <summary>Local file names the Scheduler reported for this folder (check-status), by which the drawing routes find it.</summary>
    public List<string> LocalFiles { get; set; } = new();
}

public sealed class Revision
{
    public int Id { get; set; }
    public string Folder { get; set; }
    public string RevisionCode { get; set; }
    public string RevisionType { get; set; }
    public int RevNumber { get; set; }
    public string CutoffDate { get; set; }
    public string PublishedBy { get; set; }
    public string PublishedAt { get; set; }
    public string Notes { get; set; }
    public string BackupFilename { get; set; }
    public long FileSizeBytes { get; set; }
    public string FileSha256 { get; set; }
    public string UploadDestination { get; set; }
    public int FileId { get; set; }
}

public sealed class Submission
{
    public int Id { get; set; }
    public string Folder { get; set; }
    public string ScheduleFile { get; set; }
    public string TaskId { get; set; }
    public string RowTaskId { get; set; }
    public string Wbs { get; set; }
    public string TaskName { get; set; }
    public string StatusDate { get; set; }
    public double NewPercent { get; set; }
    public double CurrentPercent { get; set; }
    public double PlannedPercent { get; set; }
    public string Notes { get; set; }
    public string DelayCategory { get; set; }
    public string DelayReason { get; set; }
    public List<int> PhotoIds { get; set; } = new();
    public string SubmittedBy { get; set; }
    public string SubmittedAt { get; set; }
    public string Status { get; set; } = "pending";
    public string ReviewNotes { get; set; }
    public string ReviewedBy { get; set; }
    public string ReviewedAt { get; set; }
}

public sealed class StoredFile
{
    public int Id { get; set; }
    public string FileName { get; set; }
    public string ContentType { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
    public string UploadedBy { get; set; }
    public string UploadedAt { get; set; }
}

public sealed class Drawing
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string ProjectFile { get; set; }
    public string TaskWbs { get; set; }
    public int FileId { get; set; }
    public string DrawingCode { get; set; }
    public string DrawingTitle { get; set; }
    public string Revision { get; set; }
    public string Discipline { get; set; }
    public string Notes { get; set; }
}

public sealed class Message
{
    public int Id { get; set; }
    public string ThreadId { get; set; }
    public string Folder { get; set; }
    public string TaskId { get; set; }
    public string TaskName { get; set; }
    public string Wbs { get; set; }
    public string Sender { get; set; }
    public string SenderRole { get; set; }
    public string MessageType { get; set; } = "text";
    public string Content { get; set; }
    public string MediaUrl { get; set; }
    public string FileName { get; set; }
    public string LocalTempId { get; set; }
    public int? SubmissionId { get; set; }
    public long CreatedAt { get; set; }
}

public sealed class ChatEntry
{
    public string Filename { get; set; }
    public string Username { get; set; }
    public string Role { get; set; }
    public string Text { get; set; }
    public string Timestamp { get; set; }
}

/// <summary>A report kept as it came: error reports, call telemetry, photo-scan evidence.</summary>
public sealed class Record
{
    public int Id { get; set; }
    public string Kind { get; set; }
    public string Username { get; set; }
    public string ReceivedAt { get; set; }
    public string Json { get; set; }
}

public sealed class Store
{
    public int NextId { get; set; } = 1;
    public List<User> Users { get; set; } = new();
    public List<Session> Sessions { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public List<Revision> Revisions { get; set; } = new();
    public List<Submission> Submissions { get; set; } = new();
    public List<StoredFile> Files { get; set; } = new();
    public List<Drawing> Drawings { get; set; } = new();
    public List<Message> Messages { get; set; } = new();
    public List<ChatEntry> Chat { get; set; } = new();
    public List<Record> Records { get; set; } = new();

    private string _dir;
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    public static Store Open(string dataDir)
    {
        Directory.CreateDirectory(Path.Combine(dataDir, "files"));
        string statePath = Path.Combine(dataDir, "state.json");
        var store = File.Exists(statePath)
            ? JsonSerializer.Deserialize<Store>(File.ReadAllText(statePath)) ?? new Store()
            : new Store();
        store._dir = dataDir;
        return store;
    }

    /// <summary>Every route runs its reads and writes under this lock, then saves.</summary>
    public readonly object Gate = new();

    public int NewId() => NextId++;

    public void Save()
    {
        string tmp = Path.Combine(_dir, "state.json.tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, FileJson));
        File.Move(tmp, Path.Combine(_dir, "state.json"), true);
    }

    public string FilePath(int fileId) => Path.Combine(_dir, "files", fileId.ToString());

    public StoredFile AddFile(byte[] bytes, string fileName, string contentType, string uploadedBy)
    {
        var file = new StoredFile
        {
            Id = NewId(),
            FileName = fileName,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType,
            Size = bytes.LongLength,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            UploadedBy = uploadedBy,
            UploadedAt = Now()
        };
        File.WriteAllBytes(FilePath(file.Id), bytes);
        Files.Add(file);
        return file;
    }

    public User UserNamed(string username) =>
        Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public Project ProjectByFolder(string folder) =>
        Projects.FirstOrDefault(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase));

    public Project EnsureProject(string folder)
    {
        var project = ProjectByFolder(folder);
        if (project != null) return project;
        project = new Project
        {
            Id = NewId(),
            Folder = folder,
            Code = new string(folder.Where(char.IsLetterOrDigit).Take(8).ToArray()).ToUpperInvariant(),
            DisplayName = folder
        };
        Projects.Add(project);
        return project;
    }

    /// <summary>
    /// Discuss names a schedule as "folder/file.mpp" (only the first segment is the folder, as its
    /// own acknowledge call cuts it), or by the folder or the active file alone.
    /// </summary>
    public (string Folder, string ScheduleFile) ResolveProjectFile(string projectFile)
    {
        string value = (projectFile ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        int slash = value.IndexOf('/');
        if (slash > 0) return (value.Substring(0, slash), value.Substring(slash + 1));
        if (ProjectByFolder(value) != null) return (value, null);
        var byFile = Projects.FirstOrDefault(p => string.Equals(p.ActiveSchedule, value, StringComparison.OrdinalIgnoreCase))
            ?? Projects.FirstOrDefault(p => p.LocalFiles.Contains(value, StringComparer.OrdinalIgnoreCase));
        return byFile != null ? (byFile.Folder, value) : (value, null);
    }

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
}
