/*
 * The command line Discuss reads and the single-instance pipe other processes talk to it through.
 * The pipe is per Windows user: "EVTAREL_Discuss_IPC_" plus 12 hex of the user SID hash, the same
 * scheme as the Scheduler's pipe. Each connection carries one UTF-8 message with no terminator:
 *   LOGIN:[user]  the suite signed in (the Scheduler's SuiteAuthCoordinator sends "LOGIN:")
 *   LOGOUT        the suite signed out
 *   ACTIVATE      bring the window forward
 *   PERF_TRACE    start a performance trace in the running instance
 *   OPEN_TASK|file|taskId|wbs|nameB64|account|threadId|activate|draftB64|uri
 *                 select a task discussion (activate 1 = bring to front; uri 1 = from a link);
 *                 the task name and the draft prompt are Base64 UTF-8, the other fields have any
 *                 '|' and line breaks replaced by spaces.
 * A second Discuss process forwards its own command line this way and exits. App names the pipe
 * and the instance mutex for the current user; this file holds only the message rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Discuss;

/// <summary>What the command line asks for.</summary>
public sealed record DiscussLaunchOptions(
    bool StartMinimized,
    bool PerfTrace,
    bool IsExternalUri,
    LaunchTarget? Target);

public enum DiscussPipeCommandKind
{
    Unknown,
    Login,
    Logout,
    Activate,
    PerfTrace,
    OpenTask
}

/// <summary>One parsed pipe message; Target is set for OpenTask.</summary>
public sealed record DiscussPipeCommand(DiscussPipeCommandKind Kind, LaunchTarget? Target = null);

public static class DiscussInstanceIpc
{
    public const string PipeNamePrefix = "EVTAREL_Discuss_IPC";
    public const string LoginMessage = "LOGIN:";
    public const string LogoutMessage = "LOGOUT";
    public const string ActivateMessage = "ACTIVATE";
    public const string PerfTraceMessage = "PERF_TRACE";
    public const string OpenTaskPrefix = "OPEN_TASK|";

    /// <summary>Messages longer than this are not read to the end (a task target is far shorter).</summary>
    public const int MaxMessageBytes = 64 * 1024;

    public const string InstanceMutexPrefix = "EVTAREL_Discuss_Instance";

    /// <summary>
    /// Reads the arguments case-insensitively in one pass; a later duplicate wins and unknown ones
    /// are ignored. A target exists when a project, task or thread is named, on the command line
    /// or in the query of an external link (project, task, wbs, name, thread, account, draft).
    /// </summary>
    public static DiscussLaunchOptions ParseCommandLine(IReadOnlyList<string?>? args)
    {
        bool minimized = false, perf = false, isUri = false;
        string project = string.Empty, taskId = string.Empty, wbs = string.Empty, taskName = string.Empty;
        string account = string.Empty, threadId = string.Empty, draft = string.Empty;

        foreach (var raw in args ?? Array.Empty<string?>())
        {
            var arg = (raw ?? string.Empty).Trim();
            if (arg.Length == 0)
                continue;
            if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
                minimized = true;
            else if (arg.Equals("--perf-trace", StringComparison.OrdinalIgnoreCase))
                perf = true;
            else if (TryValue(arg, "--project=", out var v)) project = v;
            else if (TryValue(arg, "--task-id=", out v)) taskId = v;
            else if (TryValue(arg, "--wbs=", out v)) wbs = v;
            else if (TryValue(arg, "--task-name=", out v)) taskName = v;
            else if (TryValue(arg, "--account=", out v)) account = v;
            else if (TryValue(arg, "--thread-id=", out v)) threadId = v;
            else if (TryValue(arg, "--draft=", out v)) draft = v;
            else if (IsExternalLink(arg, out var uri))
            {
                isUri = true;
                var query = ParseQuery(uri!.Query);
                project = Get(query, "project", project);
                taskId = Get(query, "task", taskId);
                wbs = Get(query, "wbs", wbs);
                taskName = Get(query, "name", taskName);
                threadId = Get(query, "thread", threadId);
                account = Get(query, "account", account);
                draft = Get(query, "draft", draft);
            }
        }

        LaunchTarget? target = null;
        if (project.Length > 0 || taskId.Length > 0 || threadId.Length > 0)
        {
            target = new LaunchTarget(project, taskId, wbs, taskName, ShouldActivate: !minimized,
                StartMinimized: minimized, AccountUsername: account, ThreadId: threadId, IsExternalUri: isUri, DraftPrompt: draft);
        }

        return new DiscussLaunchOptions(minimized, perf && !isUri, isUri, target);
    }

    /// <summary>
    /// What a second process sends to the running one: its target (or a plain activation when it
    /// was started without --minimized), preceded by a trace request when --perf-trace was given.
    /// </summary>
    public static IReadOnlyList<string> BuildForwardMessages(DiscussLaunchOptions options)
    {
        var messages = new List<string>(2);
        if (options.PerfTrace)
            messages.Add(PerfTraceMessage);
        if (options.Target != null)
            messages.Add(BuildOpenTaskMessage(options.Target));
        else if (!options.StartMinimized)
            messages.Add(ActivateMessage);
        return messages;
    }

    public static string BuildOpenTaskMessage(LaunchTarget target)
    {
        return OpenTaskPrefix + string.Join("|",
            Segment(target.ProjectFile),
            Segment(target.TaskId),
            Segment(target.Wbs),
            Base64(target.TaskName),
            Segment(target.AccountUsername),
            Segment(target.ThreadId),
            target.ShouldActivate ? "1" : "0",
            Base64(target.DraftPrompt),
            target.IsExternalUri ? "1" : "0");
    }

    /// <summary>
    /// Kind Unknown for anything else, including an OPEN_TASK with fewer than nine fields or with a
    /// field that is not valid Base64 where Base64 is expected.
    /// </summary>
    public static DiscussPipeCommand ParseMessage(string? message)
    {
        var text = (message ?? string.Empty).Trim('\0', ' ', '\r', '\n', '\t');
        if (text.StartsWith(LoginMessage, StringComparison.Ordinal))
            return new DiscussPipeCommand(DiscussPipeCommandKind.Login);
        if (text.Equals(LogoutMessage, StringComparison.Ordinal))
            return new DiscussPipeCommand(DiscussPipeCommandKind.Logout);
        if (text.Equals(ActivateMessage, StringComparison.Ordinal))
            return new DiscussPipeCommand(DiscussPipeCommandKind.Activate);
        if (text.Equals(PerfTraceMessage, StringComparison.Ordinal))
            return new DiscussPipeCommand(DiscussPipeCommandKind.PerfTrace);
        if (!text.StartsWith(OpenTaskPrefix, StringComparison.Ordinal))
            return new DiscussPipeCommand(DiscussPipeCommandKind.Unknown);

        var parts = text.Substring(OpenTaskPrefix.Length).Split('|');
        if (parts.Length < 9 || !TryFromBase64(parts[3], out var taskName) || !TryFromBase64(parts[7], out var draft))
            return new DiscussPipeCommand(DiscussPipeCommandKind.Unknown);
        var activate = parts[6] == "1";
        var target = new LaunchTarget(parts[0], parts[1], parts[2], taskName, ShouldActivate: activate,
            AccountUsername: parts[4], ThreadId: parts[5], IsExternalUri: parts[8] == "1", DraftPrompt: draft);
        return new DiscussPipeCommand(DiscussPipeCommandKind.OpenTask, target);
    }

    /// <summary>Reads one message: everything the client writes before it closes its end, up to MaxMessageBytes.</summary>
    public static async Task<string> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while (buffer.Length < MaxMessageBytes && (read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            buffer.Write(chunk, 0, (int)Math.Min(read, MaxMessageBytes - buffer.Length));
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>Writes one message to the running instance; false when none answers within the timeout.</summary>
    public static bool TrySend(string message, string pipeName, int timeoutMs = 1500)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(message);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool TryValue(string arg, string prefix, out string value)
    {
        value = string.Empty;
        if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        value = arg.Substring(prefix.Length).Trim().Trim('"');
        return true;
    }

    /// <summary>An absolute URI that is not a web page or a file: the link form of a launch.</summary>
    private static bool IsExternalLink(string arg, out Uri? uri)
    {
        uri = null;
        if (!arg.Contains("://", StringComparison.Ordinal) || !Uri.TryCreate(arg, UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme is "http" or "https" or "file")
            return false;
        uri = parsed;
        return true;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
                map[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }

        return map;
    }

    private static string Get(Dictionary<string, string> map, string key, string fallback)
        => map.TryGetValue(key, out var v) ? v.Trim() : fallback;

    private static string Segment(string? value)
        => (value ?? string.Empty).Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    private static string Base64(string? value)
        => string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static bool TryFromBase64(string value, out string text)
    {
        text = string.Empty;
        if (value.Length == 0)
            return true;
        try
        {
            text = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
