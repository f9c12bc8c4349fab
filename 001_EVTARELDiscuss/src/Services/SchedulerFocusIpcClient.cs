/*
 * Builds single-line, pipe-separated commands for a scheduling add-in and sends each one over a
 * named pipe scoped to the current Windows user. It then turns the one-line reply into a result
 * record. Each public call checks its inputs, builds a command with the Build* methods and sends
 * it through SendPipeRoundTripAsync, which opens a fresh connection for every request. The reply
 * goes to the matching Parse* method. When the add-in cannot be reached, the call returns the
 * offline text it passed in rather than throwing. The only shared state is the cached user key,
 * plus two delegates that replace the ping and apply round-trips when set.
 */
using EVTAREL.Discuss.Models;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services
{
    public static class SchedulerFocusIpcClient
    {
        /// <summary>
        /// Holds the raw user SID string, or the user-name fallback, not a hash; it is filled on
        /// first use and then reused for the life of the process.
        /// </summary>
        private static string? _cachedUserSidHash;

        public static string PipeName => GetUserScopedPipeName("EVTAREL_Scheduler_IPC");

        /// <summary>
        /// Appends the first 12 lowercase hex characters of the SHA-256 of the user key, giving a
        /// name such as "EVTAREL_Scheduler_IPC_" plus 12 hex characters. Each Windows user gets a
        /// different pipe name, and the client and server agree on it without sharing any state.
        /// </summary>
        internal static string GetUserScopedPipeName(string basePrefix, string? sidOverride = null)
        {
            // A blank or whitespace override is ignored and the current user's key is used
            // instead, so both a null and an all-space override give the same name.
            var source = !string.IsNullOrWhiteSpace(sidOverride)
                ? sidOverride.Trim()
                : GetCurrentUserSidKey();
            // Convert.ToHexString returns uppercase, so the value is lowercased before slicing;
            // any other casing would give a different pipe name from the one the add-in creates.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant()[..12];
            return $"{basePrefix}_{hash}";
        }

        /// <summary>
        /// Prefers the Windows account SID and falls back to the user name, or to "default" if that
        /// is null, when the identity cannot be read; any exception is logged and swallowed so that
        /// naming the pipe never fails.
        /// </summary>
        private static string GetCurrentUserSidKey()
        {
            if (!string.IsNullOrEmpty(_cachedUserSidHash))
                return _cachedUserSidHash!;
            var fallback = Environment.UserName ?? "default";
            try
            {
                // WindowsIdentity is disposable; only its SID string is kept.
                using var identity = WindowsIdentity.GetCurrent();
                if (identity?.User != null && !string.IsNullOrWhiteSpace(identity.User.Value))
                    fallback = identity.User.Value;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("ipc", "get_current_user_sid_key", ex);
            }
            _cachedUserSidHash = fallback;
            return fallback;
        }

        /// <summary>
        /// The reply to this command is read by ParseFocusResponse.
        /// </summary>
        public static string BuildFocusTaskCommand(string projectFile, string taskId, string wbs)
        {
            return $"FOCUS_TASK|{SanitizeSegment(projectFile)}|{SanitizeSegment(taskId)}|{SanitizeSegment(wbs)}";
        }

        public static string BuildPingTaskCommand(string projectFile, string taskId, string wbs)
        {
            return $"PING_TASK|{SanitizeSegment(projectFile)}|{SanitizeSegment(taskId)}|{SanitizeSegment(wbs)}";
        }

        /// <summary>
        /// Builds ten fields in a fixed order: command, file, task id, WBS, percent, Base64 note,
        /// update flag, caller, submission id and project id. The reader on the other end relies on
        /// each field's position, so adding or moving a field changes the protocol.
        /// </summary>
        public static string BuildApplyProgressCommand(
            string projectFile,
            string taskId,
            string wbs,
            int percentComplete,
            string? noteText,
            bool updateText2 = true,
            string? callerUsername = null,
            int submissionId = 0,
            int projectId = 0)
        {
            // Out-of-range percentages are clamped instead of rejected; for example 130 is sent as
            // 100 and -5 as 0.
            var pct = Math.Clamp(percentComplete, 0, 100);
            var note = (noteText ?? string.Empty).Trim();
            // The trimmed note is cut to 2000 characters before encoding, so a 2500-character note
            // sends only its first 2000 characters.
            if (note.Length > 2000)
                note = note[..2000];
            // The note is Base64-encoded instead of sanitized, so pipes and line breaks in it
            // survive intact without breaking the line framing. An empty note becomes an empty
            // field.
            var noteBase64 = note.Length > 0
                ? Convert.ToBase64String(Encoding.UTF8.GetBytes(note))
                : string.Empty;
            var upd = updateText2 ? "1" : "0";
            // Invariant formatting keeps the integers free of culture-specific digits or
            // separators.
            return FormattableString.Invariant($"APPLY_VERIFIED_PROGRESS|{SanitizeSegment(projectFile)}|{SanitizeSegment(taskId)}|{SanitizeSegment(wbs)}|{pct}|{noteBase64}|{upd}|{SanitizeSegment(callerUsername)}|{submissionId}|{projectId}");
        }

        public static string BuildOpenPullProgressCommand(string projectFile, string taskId)
        {
            return $"OPEN_PULL_PROGRESS|{SanitizeSegment(projectFile)}|{SanitizeSegment(taskId)}";
        }

        public static string BuildAuthCommand(bool signedIn)
        {
            return signedIn ? "AUTH_SYNC" : "AUTH_LOGOUT";
        }

        /// <summary>
        /// The timeout is clamped to 200–3000 ms. The call succeeds only if the pipe round-trip
        /// completed and the reply starts with "OK" in any case, so "ok" and "OK_SAVED" both count
        /// as true.
        /// </summary>
        public static async Task<bool> NotifyAuthChangedAsync(bool signedIn, int timeoutMs = 800, CancellationToken ct = default)
        {
            var (ok, response) = await SendCommandAsync(BuildAuthCommand(signedIn), Math.Clamp(timeoutMs, 200, 3000), ct).ConfigureAwait(false);
            return ok && !string.IsNullOrWhiteSpace(response) && response.Trim().StartsWith("OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a focus reply into a success flag and display text. A null or blank reply is
        /// reported as no response.
        /// </summary>
        public static SchedulerFocusResult ParseFocusResponse(string? responseLine)
        {
            if (string.IsNullOrWhiteSpace(responseLine))
                return new SchedulerFocusResult(false, "No response from Microsoft Project add-in.");

            // Splitting into at most two parts keeps any pipes inside the message. For example,
            // "OK|Task 12" yields the message "Task 12", which is shown as "Focused Task 12 in MS
            // Project".
            var parts = responseLine.Split('|', 2);
            var status = parts[0].Trim();
            var message = parts.Length > 1 ? parts[1].Trim() : string.Empty;

            if (string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
                return new SchedulerFocusResult(true, string.IsNullOrWhiteSpace(message) ? "Focused task in MS Project" : $"Focused {message} in MS Project");

            return new SchedulerFocusResult(false, string.IsNullOrWhiteSpace(message) ? "Could not focus task in MS Project." : message);
        }

        /// <summary>
        /// An OK reply must have at least nine fields: status, four text fields, percent, hard-lock
        /// flag, actuals flag and resource names. An optional tenth field holds the actual-work
        /// display, and an optional eleventh holds a more precise percent.
        /// </summary>
        public static SchedulerLiveTaskInfo ParsePingTaskResponse(string? responseLine)
        {
            if (string.IsNullOrWhiteSpace(responseLine))
                return new SchedulerLiveTaskInfo(false, "No response from MS Project add-in.", string.Empty, string.Empty, string.Empty, string.Empty, 0, false, false, string.Empty);

            var parts = responseLine.Split('|');
            var status = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            if (!string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
            {
                // On a failed status, the rest of the fields are joined back with pipes, so an
                // error message that contains pipes is shown whole.
                var message = parts.Length > 1 ? string.Join("|", parts[1..]).Trim() : "Task not found in open MS Project.";
                return new SchedulerLiveTaskInfo(false, message, string.Empty, string.Empty, string.Empty, string.Empty, 0, false, false, string.Empty);
            }

            // Short replies are rejected, because indexing up to parts[8] would otherwise throw.
            if (parts.Length < 9)
                return new SchedulerLiveTaskInfo(false, "Unexpected response from MS Project.", string.Empty, string.Empty, string.Empty, string.Empty, 0, false, false, string.Empty);

            // If the percent cannot be parsed, TryParse leaves it at 0, so the task is reported as
            // 0% instead of failing.
            double.TryParse(parts[5].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percentRaw);
            // Rounding goes away from zero, so a raw value of "62.5" gives 63 here and 62.5 as the
            // precise value.
            var percentCompleteRounded = (int)Math.Round(Math.Clamp(percentRaw, 0, 100), MidpointRounding.AwayFromZero);
            // Only the exact string "1" sets a flag; "true", "yes" or a blank field all read as
            // false.
            var isHardLocked = string.Equals(parts[6].Trim(), "1", StringComparison.Ordinal);
            var hasActuals = string.Equals(parts[7].Trim(), "1", StringComparison.Ordinal);
            var resourceNames = parts[8].Trim();
            var actualWorkDisplay = parts.Length > 9 ? parts[9].Trim() : string.Empty;
            var percentCompletePrecise = Math.Round(Math.Clamp(percentRaw, 0, 100), 1, MidpointRounding.AwayFromZero);
            // The eleventh field replaces the precise percent only if it parses and is finite;
            // otherwise the value derived from the sixth field stays.
            if (parts.Length > 10 && double.TryParse(parts[10].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percentPrecise)
                && !double.IsNaN(percentPrecise) && !double.IsInfinity(percentPrecise))
            {
                percentCompletePrecise = Math.Round(Math.Clamp(percentPrecise, 0, 100), 1, MidpointRounding.AwayFromZero);
            }

            return new SchedulerLiveTaskInfo(
                true,
                "MS Project Linked",
                parts[1].Trim(),
                parts[2].Trim(),
                parts[3].Trim(),
                parts[4].Trim(),
                percentCompleteRounded,
                isHardLocked,
                hasActuals,
                resourceNames,
                actualWorkDisplay,
                percentCompletePrecise);
        }

        /// <summary>
        /// Success needs the status "OK_SAVED" and exactly five fields: status, submission id,
        /// applied percent, task name and project file. For example, "OK_SAVED|42|75|Pour
        /// slab|plan.mpp" gives success with submission 42 at 75%.
        /// </summary>
        public static SchedulerApplyProgressResult ParseApplyProgressResponse(string? responseLine)
        {
            if (string.IsNullOrWhiteSpace(responseLine))
                return new SchedulerApplyProgressResult(false, "No response from Microsoft Project add-in.", 0, 0, string.Empty, string.Empty);

            var parts = responseLine.Split('|');
            var status = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            if (!string.Equals(status, "OK_SAVED", StringComparison.OrdinalIgnoreCase))
            {
                var message = parts.Length > 1 ? string.Join("|", parts[1..]).Trim() : "Could not update MS Project task.";
                return new SchedulerApplyProgressResult(false, message, 0, 0, string.Empty, string.Empty);
            }

            // A missing field, an extra field, a non-numeric id or a percent outside 0–100 is
            // treated as an unconfirmed save, and zeros are returned in place of the parsed
            // numbers.
            if (parts.Length != 5
                || !int.TryParse(parts[1].Trim(), out var appliedSubmissionId)
                || !int.TryParse(parts[2].Trim(), out var appliedPercent)
                || appliedPercent < 0 || appliedPercent > 100)
            {
                return new SchedulerApplyProgressResult(false, "MS Project did not return a valid save confirmation.", 0, 0, string.Empty, string.Empty);
            }

            var taskName = parts[3].Trim();
            var projectFile = parts[4].Trim();
            var message2 = string.IsNullOrWhiteSpace(taskName)
                ? $"Updated MS Project to {appliedPercent}%"
                : $"Updated {taskName} in MS Project to {appliedPercent}%";
            return new SchedulerApplyProgressResult(true, message2, appliedSubmissionId, appliedPercent, taskName, projectFile);
        }

        /// <summary>
        /// Needs either a task id or a WBS code; the timeout is clamped to 300–5000 ms.
        /// </summary>
        public static async Task<SchedulerFocusResult> FocusTaskAsync(
            string? projectFile,
            string? taskId,
            string? wbs,
            int timeoutMs = 1500,
            CancellationToken ct = default)
        {
            var normalizedTaskId = (taskId ?? string.Empty).Trim();
            var normalizedWbs = (wbs ?? string.Empty).Trim();
            // A lookup needs at least one key; with neither, nothing is sent over the pipe.
            if (string.IsNullOrWhiteSpace(normalizedTaskId) && string.IsNullOrWhiteSpace(normalizedWbs))
                return new SchedulerFocusResult(false, "No schedule task ID is associated with this conversation.");

            var (sent, response, offline) = await SendPipeRoundTripAsync(
                BuildFocusTaskCommand(projectFile ?? string.Empty, normalizedTaskId, normalizedWbs),
                Math.Clamp(timeoutMs, 300, 5000),
                "Open MS Project with EVTAREL Scheduler to jump directly to this task.",
                ct).ConfigureAwait(false);
            if (!sent)
                return new SchedulerFocusResult(false, offline);
            return ParseFocusResponse(response);
        }

        /// <summary>Test hook: when set, PingTaskAsync delegates to avoid a live named-pipe round-trip.</summary>
        internal static Func<string?, string?, string?, CancellationToken, Task<SchedulerLiveTaskInfo>>? PingTaskOverrideForTests { get; set; }

        /// <summary>Test hook: when set, ApplyProgressAsync delegates to avoid a live named-pipe round-trip.</summary>
        internal static Func<string?, string?, string?, int, string?, bool, CancellationToken, Task<SchedulerApplyProgressResult>>? ApplyProgressOverrideForTests { get; set; }

        public static async Task<SchedulerLiveTaskInfo> PingTaskAsync(
            string? projectFile,
            string? taskId,
            string? wbs,
            int timeoutMs = 1200,
            CancellationToken ct = default)
        {
            // The hook is read into a local once, so the delegate that was checked is the one that
            // is called. It runs before any validation, so the delegate receives the raw
            // arguments.
            var pingOverride = PingTaskOverrideForTests;
            if (pingOverride is not null)
                return await pingOverride(projectFile, taskId, wbs, ct).ConfigureAwait(false);

            var normalizedTaskId = (taskId ?? string.Empty).Trim();
            var normalizedWbs = (wbs ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedTaskId) && string.IsNullOrWhiteSpace(normalizedWbs))
                return new SchedulerLiveTaskInfo(false, "No task selected.", string.Empty, string.Empty, string.Empty, string.Empty, 0, false, false, string.Empty);

            var (sent, response, offline) = await SendPipeRoundTripAsync(
                BuildPingTaskCommand(projectFile ?? string.Empty, normalizedTaskId, normalizedWbs),
                Math.Clamp(timeoutMs, 300, 3000),
                "MS Project not open.",
                ct).ConfigureAwait(false);
            if (!sent)
                return new SchedulerLiveTaskInfo(false, offline, string.Empty, string.Empty, string.Empty, string.Empty, 0, false, false, string.Empty);
            return ParsePingTaskResponse(response);
        }

        /// <summary>
        /// Unlike focus and ping, this call writes to the schedule, so it requires a reviewed
        /// submission, a numeric task id, a specific WBS code and a signed-in caller before
        /// anything is sent.
        /// </summary>
        public static async Task<SchedulerApplyProgressResult> ApplyProgressAsync(
            string? projectFile,
            string? taskId,
            string? wbs,
            int percentComplete,
            string? noteText,
            bool updateText2 = true,
            int timeoutMs = 12000,
            CancellationToken ct = default,
            string? callerUsername = null,
            int submissionId = 0,
            int projectId = 0)
        {
            // The override receives only the first six arguments and the token; the caller,
            // submission id and project id are not passed to it.
            var applyOverride = ApplyProgressOverrideForTests;
            if (applyOverride is not null)
                return await applyOverride(
                    projectFile,
                    taskId,
                    wbs,
                    percentComplete,
                    noteText,
                    updateText2,
                    ct).ConfigureAwait(false);

            var normalizedTaskId = (taskId ?? string.Empty).Trim();
            var normalizedWbs = (wbs ?? string.Empty).Trim();
            // Each condition rejects a run that cannot be tied to one reviewed task. For example,
            // task "17" with WBS "1.2.3" and submission 42 passes, but WBS "all", task id "0" or
            // "abc", or submission 0 is refused.
            if (submissionId <= 0
                || !int.TryParse(normalizedTaskId, out var msProjectTaskId)
                || msProjectTaskId <= 0
                || string.IsNullOrWhiteSpace(normalizedWbs)
                || normalizedWbs.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                return new SchedulerApplyProgressResult(false, "Open Pull Field Progress to review this submission and identify the task.", 0, 0, string.Empty, string.Empty);
            }

            // The trimmed caller name is also what is sanitized into the command.
            var caller = (callerUsername ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(caller))
                return new SchedulerApplyProgressResult(false, "Sign in to EVTAREL Discuss before applying field progress to MS Project.", 0, 0, string.Empty, string.Empty);

            // The timeout is clamped to 3–20 seconds, with a default of 12 seconds. The same
            // timeout also limits waiting for the reply, so a timeout after the command was
            // written does not prove the add-in skipped the save; the offline text tells the user
            // to check before retrying.
            var (sent, response, offline) = await SendPipeRoundTripAsync(
                BuildApplyProgressCommand(
                    projectFile ?? string.Empty,
                    normalizedTaskId,
                    normalizedWbs,
                    percentComplete,
                    noteText,
                    updateText2,
                    caller,
                    submissionId,
                    projectId),
                Math.Clamp(timeoutMs, 3000, 20000),
                "MS Project did not confirm the save. Check the open schedule before retrying.",
                ct).ConfigureAwait(false);
            if (!sent)
                return new SchedulerApplyProgressResult(false, offline, 0, 0, string.Empty, string.Empty);
            return ParseApplyProgressResponse(response);
        }

        /// <summary>
        /// Sends the file and task id without checking them, so a blank task id is still forwarded
        /// to the add-in.
        /// </summary>
        public static async Task<SchedulerFocusResult> OpenPullProgressAsync(
            string? projectFile,
            string? taskId,
            int timeoutMs = 1500,
            CancellationToken ct = default)
        {
            var (sent, response, offline) = await SendPipeRoundTripAsync(
                BuildOpenPullProgressCommand(projectFile ?? string.Empty, taskId ?? string.Empty),
                Math.Clamp(timeoutMs, 300, 5000),
                "Open MS Project with EVTAREL Scheduler first.",
                ct).ConfigureAwait(false);
            if (!sent)
                return new SchedulerFocusResult(false, offline);

            // The response is never null here, because the round-trip turns a missing line into an
            // empty string. An empty reply splits into one blank status and is reported as a
            // failure.
            var parts = response.Split('|', 2);
            var status = parts[0].Trim();
            var message = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            if (string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
                return new SchedulerFocusResult(true, string.IsNullOrWhiteSpace(message) ? "Opened Pull Field Progress in MS Project" : message);
            return new SchedulerFocusResult(false, string.IsNullOrWhiteSpace(message) ? "Could not open Pull Field Progress." : message);
        }

        /// <summary>
        /// Used where only success and the reply text matter, so no offline text is supplied and
        /// any text returned is thrown away.
        /// </summary>
        private static async Task<(bool Success, string Response)> SendCommandAsync(string command, int timeoutMs, CancellationToken ct)
        {
            var (sent, response, _) = await SendPipeRoundTripAsync(command, timeoutMs, string.Empty, ct).ConfigureAwait(false);
            return (sent, response);
        }

        /// <summary>
        /// One connection carries one command line and one reply line. A timeout or I/O error
        /// returns the caller's offline text, and any other exception returns its own message. A
        /// cancellation requested by the caller is not caught, so it propagates.
        /// </summary>
        private static async Task<(bool Sent, string Response, string OfflineMessage)> SendPipeRoundTripAsync(
            string command,
            int timeoutMs,
            string offlineMessage,
            CancellationToken ct)
        {
            try
            {
                // CurrentUserOnly makes the client accept only a pipe server owned by the same
                // user, and no impersonation level means the server cannot act as this user.
                using var pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                    TokenImpersonationLevel.None);

                // The linked source fires on either caller cancellation or the timeout. Its token
                // is also passed to the read, so one budget covers both connecting and waiting for
                // the reply.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(timeoutMs);
                await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);

                // Writing UTF-8 without a BOM keeps extra bytes off the start of the command line.
                // AutoFlush pushes the line out before the read starts; without it the server
                // would never see the command and the read would wait until the timeout.
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                // leaveOpen lets the pipe's own using statement close the stream after the reader
                // and writer are disposed.
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);

                await writer.WriteLineAsync(command).ConfigureAwait(false);
                // A null here means the server closed the pipe without replying. It becomes an
                // empty string, which each Parse* method reports as no response.
                var response = await reader.ReadLineAsync(connectCts.Token).ConfigureAwait(false);
                return (true, response ?? string.Empty, string.Empty);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (false, string.Empty, offlineMessage);
            }
            catch (IOException)
            {
                return (false, string.Empty, offlineMessage);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return (false, string.Empty, $"Could not reach MS Project: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps each field on one line and inside its slot: CR and LF become spaces and pipes
        /// become slashes. For example, "A|B\nC" becomes "A/B C", and null becomes an empty field.
        /// </summary>
        private static string SanitizeSegment(string? value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
        }
    }
}
