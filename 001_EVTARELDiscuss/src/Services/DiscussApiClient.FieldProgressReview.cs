/*
 * Reads schedule-progress, percent, day-count, date and reminder values out of loosely typed JSON
 * and drives the cloud review steps for field progress reports. Each parser tries its keys in
 * order and falls back to null, 0 or an empty list rather than throwing, so callers can treat
 * missing data as "nothing found". The network methods read the server URL and tokens from _auth
 * and send through SendWithBestTokenAsync. A report is listed, then approved or rejected (single
 * IDs go through the batch path), then its merge target is fetched and checked, and finally the
 * merge is acknowledged. The merge target carries updated_at, and the acknowledgement can send an
 * expected_updated_at value back with it.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Reads a signed percent value. Plain fractions of the "number8" field are scaled to percent;
    /// values with a '%' suffix are taken as they are.
    /// </summary>
    private static double? ParseSignedPercentValue(JsonElement el, params string[] keys)
    {
        // Keys are tried in the order given and the first one that yields a finite number wins; a
        // key that is missing, null, blank or unparseable just moves on to the next key.
        foreach (var key in keys)
        {
            if (!el.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) continue;
            // Only the "number8" key, in any letter case, gets fraction-to-percent scaling; every
            // other key is assumed to already hold a percent.
            bool decimalFieldFamily = key.Equals("number8", StringComparison.OrdinalIgnoreCase);

            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
                && !double.IsNaN(d) && !double.IsInfinity(d))
            {
                // Worked values for number8: 0.456 becomes 45.6, 1.0 becomes 100, -0.2 becomes
                // -20, but 45 stays 45 because it is above the 1.0001 bound. For any other key,
                // 0.5 stays 0.5.
                double scaled = decimalFieldFamily && Math.Abs(d) <= 1.0001 ? d * 100.0 : d;
                // Rounds to one decimal with midpoints away from zero, so 12.25 gives 12.3 and
                // -12.25 gives -12.3.
                return Math.Round(scaled, 1, MidpointRounding.AwayFromZero);
            }
            if (v.ValueKind == JsonValueKind.String)
            {
                string raw = (v.GetString() ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw)) continue;
                // A '%' anywhere marks the text as already a percent, and every '%' is removed
                // before parsing. So "0.5%" under number8 gives 0.5, while "0.5" under number8
                // gives 50.
                bool percentSuffix = raw.Contains('%');
                // Parsing uses the invariant culture, so a comma decimal such as "12,5" fails and
                // the loop tries the next key.
                if (double.TryParse(
                        raw.Replace("%", string.Empty, StringComparison.Ordinal).Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double p)
                    && !double.IsNaN(p) && !double.IsInfinity(p))
                {
                    double normalized = percentSuffix
                        ? p
                        : (decimalFieldFamily && Math.Abs(p) <= 1.0001 ? p * 100.0 : p);
                    return Math.Round(normalized, 1, MidpointRounding.AwayFromZero);
                }
            }
        }
        // Null, not 0, so callers can tell "no value" apart from a real 0%.
        return null;
    }

    /// <summary>
    /// Reads day counts rounded to whole days. Negative values are kept.
    /// </summary>
    private static int? ParseSignedIntDays(JsonElement el, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!el.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) continue;

            // Numbers round to whole days with midpoints away from zero: 2.5 gives 3 and -2.5
            // gives -3.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
                && !double.IsNaN(d) && !double.IsInfinity(d))
                return (int)Math.Round(d, MidpointRounding.AwayFromZero);

            if (v.ValueKind == JsonValueKind.String)
            {
                string raw = (v.GetString() ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw)) continue;
                // Takes the first signed number anywhere in the text, so "-3 days" gives -3 and
                // "late by 4.5d" gives 5.
                var m = Regex.Match(raw, @"[-+]?\d+(?:\.\d+)?");
                if (m.Success
                    && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
                    && !double.IsNaN(p) && !double.IsInfinity(p))
                    return (int)Math.Round(p, MidpointRounding.AwayFromZero);
            }
        }
        // Null means no key held a usable day count; 0 stays a real value.
        return null;
    }

    /// <summary>Parses positive numeric fields; <c>0</c> when none is found.</summary>
    private static double ParsePositiveNumberField(JsonElement el, params string[] keys)
    {
        foreach (var key in keys)
        {
            // Zero and negative numbers are passed over like missing keys, so the method only ever
            // returns a positive value or the 0 fallback.
            if (!el.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null
                                                   || v.ValueKind == JsonValueKind.Undefined) continue;

            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
                && !double.IsNaN(d) && d > 0) return d;

            if (v.ValueKind == JsonValueKind.String)
            {
                string raw = (v.GetString() ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw)) continue;
                // The pattern takes an optional sign and the first run of digits, with an optional
                // decimal part, from the text, so "12.5 h" gives 12.5.
                var m = Regex.Match(raw, @"[-+]?[\d]+(?:\.\d+)?");
                if (m.Success
                    && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
                    && !double.IsNaN(p) && p > 0) return p;
            }
        }
        // 0 is the "not found" marker; it cannot be mistaken for a found value because only values
        // above 0 are returned.
        return 0;
    }

    /// <summary>
    /// Reads schedule dates given either as unix-epoch seconds / millis or as date strings.
    /// Normalized to UTC milliseconds; <c>0</c> when missing or unparseable.
    /// </summary>
    internal static long ParseScheduleDateToUtcMs(JsonElement el, params string[] keys)
    {
        // TryParseExact tries these formats in array order and takes the first match. "dd/MM/yyyy"
        // comes before "MM/dd/yyyy", so "03/04/2025" is read as 3 April, while "04/13/2025" only
        // fits the month-first form.
        string[] formats =
        {
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "dd-MM-yyyy",
            "dd-MM-yyyy HH:mm:ss",
            "dd-MM-yyyy HH:mm",
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "yyyy/MM/dd",
        };

        foreach (var key in keys)
        {
            if (!el.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null
                                                   || v.ValueKind == JsonValueKind.Undefined) continue;

            // A number with a fractional part fails TryGetInt64 and is neither returned nor read
            // as text, so the loop moves to the next key.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long unix))
            {
                // Values in the millisecond range are returned as they are; values in the second range are scaled.
                if (unix >= 946684800000L && unix <= 2524608000000L) return unix;
                // A value inside the seconds window is scaled to milliseconds, for example
                // 1700000000 becomes 1700000000000.
                if (unix >= 946684800L && unix <= 2524608000L) return unix * 1000L;
                // Integers outside both windows, such as 0 or small counts, are not taken as
                // dates; the next key is tried.
                continue;
            }

            if (v.ValueKind == JsonValueKind.String)
            {
                string raw = (v.GetString() ?? string.Empty).Trim();
                // The literal text "null", in any letter case, counts as missing.
                if (string.IsNullOrEmpty(raw) || raw.Equals("null", StringComparison.OrdinalIgnoreCase)) continue;

                // Digit-only strings are checked against the same two windows. If they fit neither
                // window, they go on to date-string parsing.
                if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long unix2))
                {
                    if (unix2 >= 946684800000L && unix2 <= 2524608000000L) return unix2;
                    if (unix2 >= 946684800L && unix2 <= 2524608000L) return unix2 * 1000L;
                }

                // With AssumeUniversal and AdjustToUniversal, a string with no offset is read as
                // UTC rather than local time, so "2024-03-05" means midnight UTC.
                if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                {
                    // SpecifyKind pins the kind to UTC so the DateTimeOffset is built with a zero
                    // offset and no local conversion.
                    return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                }

                // General fallback for strings outside the fixed list, for example ISO text with
                // an offset. "2024-03-05T10:00:00+02:00" becomes 08:00 UTC.
                if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
                {
                    return dto.ToUnixTimeMilliseconds();
                }
            }
        }

        // 0 means no key held a date inside the accepted windows or in a parseable format.
        return 0;
    }

    internal static string BuildScheduleProgressSubmissionsUrl(string baseUrl, string projectFile, string? statusDateIso = null)
    {
        // Trailing slashes on the base are trimmed so the path is not doubled. The file name is
        // trimmed and escaped so spaces and '&' cannot break the query.
        string url = (baseUrl ?? string.Empty).TrimEnd('/')
            + "/api/mobile/v1/schedule/progress/submissions?file="
            + Uri.EscapeDataString((projectFile ?? string.Empty).Trim());
        // status_date is added only when it is non-blank; otherwise no date filter is sent.
        if (!string.IsNullOrWhiteSpace(statusDateIso))
            url += "&status_date=" + Uri.EscapeDataString(statusDateIso.Trim());
        return url;
    }

    /// <summary>Parses progress submission rows.</summary>
    public static List<ScheduleProgressSubmissionSnapshot> ParseProgressSubmissionsFromJson(string json)
    {
        // This method never throws. A blank body, a non-object root, a missing or non-array
        // "submissions" value, or malformed JSON all give an empty list.
        var list = new List<ScheduleProgressSubmissionSnapshot>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return list;
            if (!doc.RootElement.TryGetProperty("submissions", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return list;

            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                string taskId = GetStr(el, "task_id", "").Trim();
                // Rows without a task_id are skipped, because a report cannot be matched to a task
                // without one.
                if (string.IsNullOrWhiteSpace(taskId)) continue;
                // A missing or unparseable fraction becomes 0. All three fractions are then
                // clamped to the 0–1 range when the snapshot is built.
                double progress = ParseScheduleProgressFraction(el, "progress") ?? 0;
                double currentProgress = ParseScheduleProgressFraction(el, "current_progress") ?? 0;
                double plannedProgress = ParseScheduleProgressFraction(el, "planned_progress") ?? 0;
                list.Add(new ScheduleProgressSubmissionSnapshot
                {
                    Id = GetInt(el, "id", 0),
                    TaskId = taskId,
                    TaskName = GetStr(el, "task_name", "").Trim(),
                    Wbs = GetStr(el, "wbs", "").Trim(),
                    StatusDate = GetStr(el, "status_date", "").Trim(),
                    Progress = Math.Clamp(progress, 0, 1),
                    CurrentProgress = Math.Clamp(currentProgress, 0, 1),
                    PlannedProgress = Math.Clamp(plannedProgress, 0, 1),
                    Status = GetStr(el, "status", "pending").Trim().ToLowerInvariant(),
                    Notes = GetStr(el, "notes", "").Trim(),
                    SubmittedBy = GetStr(el, "submitted_by", "").Trim(),
                });
            }
        }
        catch (Exception)
        {
        }

        // Any rows added before an exception are still returned along with the rest of the list.
        return list;
    }

    /// <summary>Loads pending (or filtered) task progress reports for the project/status date.</summary>
    public async Task<List<ScheduleProgressSubmissionSnapshot>> GetProgressSubmissionsAsync(
        string projectFile,
        string? statusDateIso = null,
        CancellationToken ct = default)
    {
        // No request is sent for a blank or "NON_PROJECT" file, when there is no token, or when no
        // server URL is set; the caller gets an empty list.
        if (string.IsNullOrWhiteSpace(projectFile)
            || projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
            || !_auth.HasAnyToken
            || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return new List<ScheduleProgressSubmissionSnapshot>();

        string url = BuildScheduleProgressSubmissionsUrl(_auth.ServerUrl, projectFile, statusDateIso);

        try
        {
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // 401 and 403 responses are handed to the auth-failure check before the empty
                // result is returned; every other non-success status just gives an empty list.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                return new List<ScheduleProgressSubmissionSnapshot>();
            }

            // The body read is capped at MaxJsonResponseBytes before it is parsed.
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            return ParseProgressSubmissionsFromJson(body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation asked for through ct is rethrown. Other cancellations, such as a
            // timeout, fall to the general catch and give an empty list.
            throw;
        }
        catch (Exception)
        {
            return new List<ScheduleProgressSubmissionSnapshot>();
        }
    }

    internal static string BuildScheduleProgressSubmitUrl(string baseUrl) =>
        (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/schedule/progress/submit";

    internal static string BuildScheduleProgressApproveUrl(string baseUrl) =>
        (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/schedule/progress/approve";

    internal static bool IsTransientProgressSubmitFailure(Exception? ex, HttpStatusCode? statusCode)
    {
        // Network-level exceptions count as transient. TaskCanceledException also counts, because
        // HttpClient reports timeouts this way.
        if (ex is HttpRequestException or IOException or TimeoutException)
            return true;
        if (ex is TaskCanceledException)
            return true;
        if (statusCode is { } sc)
        {
            int code = (int)sc;
            // Worked values: 408, 429 and 503 are transient; 400, 401 and 404 are not. With no
            // exception and no status, the result is false.
            return code is 408 or 429 or >= 500;
        }
        return false;
    }

    /// <summary>
    /// Submits a progress report and returns the HTTP outcome together with the status the server reported.
    /// </summary>
    public async Task<(bool ok, int statusCode, string error, string respStatus)> SubmitFieldProgressAsync(
        FieldProgressSubmitRequestModel req,
        string clientRequestId,
        CancellationToken ct = default)
    {
        // Keeps only the four values the callers of this overload need from the detailed result.
        var detailed = await SubmitFieldProgressDetailedAsync(req, clientRequestId, ct).ConfigureAwait(false);
        return (detailed.ok, detailed.statusCode, detailed.error, detailed.respStatus);
    }

    /// <summary>Approves a pending progress submission.</summary>
    public Task<(bool ok, string error)> ApproveFieldProgressAsync(
        string projectFile, string? statusDateIso, int submissionId, string? reviewNotes,
        string clientRequestId, CancellationToken ct = default) =>
        ReviewFieldProgressAsync(projectFile, statusDateIso, submissionId, "approve", reviewNotes, clientRequestId, ct);

    /// <summary>
    /// Uses the same review path as approval, with the action "reject".
    /// </summary>
    public Task<(bool ok, string error)> RejectFieldProgressAsync(
        string projectFile, string? statusDateIso, int submissionId, string? reviewNotes,
        string clientRequestId, CancellationToken ct = default) =>
        ReviewFieldProgressAsync(projectFile, statusDateIso, submissionId, "reject", reviewNotes, clientRequestId, ct);

    /// <summary>
    /// Sends several submission IDs in one approve request through the batch path.
    /// </summary>
    public Task<(bool ok, string error)> ApproveProgressBatchAsync(
        string projectFile, string? statusDateIso, IReadOnlyList<int> submissionIds,
        string? reviewNotes, string clientRequestId, CancellationToken ct = default) =>
        ReviewFieldProgressBatchAsync(projectFile, statusDateIso, submissionIds, "approve", reviewNotes, clientRequestId, ct);

    /// <summary>
    /// A single ID is wrapped in a one-item array. A non-positive ID becomes an empty array, and
    /// the batch method decides what to do with it.
    /// </summary>
    private Task<(bool ok, string error)> ReviewFieldProgressAsync(
        string projectFile, string? statusDateIso, int submissionId, string action, string? reviewNotes,
        string clientRequestId, CancellationToken ct = default) =>
        ReviewFieldProgressBatchAsync(projectFile, statusDateIso,
            submissionId > 0 ? new[] { submissionId } : Array.Empty<int>(),
            action, reviewNotes, clientRequestId, ct);

    internal async Task<(FieldProgressMergeTarget? Target, string Error)> GetFieldProgressMergeTargetAsync(
        string projectFolder, int submissionId, CancellationToken ct)
    {
        // The folder must pass the path-segment check and the ID must be positive before any
        // request is sent.
        if (!IsSafePathSegmentToken(projectFolder) || submissionId <= 0)
            return (null, "Missing project folder or submission ID.");

        // Invariant formatting keeps the numeric ID in the path free of culture-specific
        // characters.
        string url = string.Format(CultureInfo.InvariantCulture,
            "{0}/api/desktop/v1/projects/{1}/field-progress/{2}/merge-target",
            _auth.ServerUrl.TrimEnd('/'),
            Uri.EscapeDataString(projectFolder), submissionId);
        try
        {
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                // 404 gets a fixed message. Other failures show the server's detail, trimmed to
                // 300 characters, or a generic message when there is none.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    return (null, "Cloud could not verify this submission. Open Pull Field Progress to review it.");
                string detail = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, ct).ConfigureAwait(false)), 300);
                return (null, string.IsNullOrWhiteSpace(detail) ? "Cloud could not authorize this submission." : detail);
            }

            // A malformed body makes JsonDocument.Parse throw JsonException, which is caught below
            // and reported as unverified.
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, "Cloud did not return a verified progress submission.");
            int returnedId = GetInt(root, "submission_id", 0);
            string status = GetStr(root, "status", "").ToLowerInvariant();
            string updatedAt = GetStr(root, "updated_at", "");
            // "applied" and "merged" both mean the report is already in the schedule; any other
            // status must be exactly "approved".
            bool alreadyMerged = status is "applied" or "merged";
            // The server must echo the same submission ID (asking for 42 and getting 41 back is
            // refused), report an accepted status, and send an updated_at that parses as a date.
            if (returnedId != submissionId || (!alreadyMerged && status != "approved") || string.IsNullOrWhiteSpace(updatedAt)
                || !DateTimeOffset.TryParse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return (null, "Cloud did not return a verified progress submission.");

            // Progress must be a JSON number from 0 to 1. A quoted value such as "0.5" is refused.
            if (!root.TryGetProperty("progress", out var progressEl) || progressEl.ValueKind != JsonValueKind.Number
                || !progressEl.TryGetDouble(out double progress) || progress < 0 || progress > 1)
                return (null, "Cloud did not return a verified progress submission.");

            // The fraction becomes a whole percent using Math.Round's default to-even rule, so
            // 0.125 gives 12 and 0.375 gives 38.
            return (new FieldProgressMergeTarget(
                GetStr(root, "schedule_file", ""),
                GetStr(root, "task_id", ""),
                GetStr(root, "wbs", ""),
                (int)Math.Round(progress * 100.0),
                GetStr(root, "notes", ""),
                alreadyMerged,
                GetInt(root, "project_id", 0),
                updatedAt), string.Empty);
        }
        catch (JsonException)
        {
            return (null, "Cloud did not return a verified progress submission.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && IsTransientProgressSubmitFailure(ex, null))
        {
            // Only transient network failures are turned into this message while the caller has
            // not cancelled. Other exceptions, and cancellation asked for through ct, still
            // propagate.
            return (null, "Cloud could not verify this submission. Try again when connected.");
        }
    }

    /// <summary>
    /// Acknowledges that an approved submission has been merged into the schedule.
    /// Succeeds only when the server reports exactly one applied submission.
    /// </summary>
    public async Task<(bool ok, string error)> AcknowledgeFieldProgressAsync(
        string projectFolder, int submissionId, string? notes = null,
        CancellationToken ct = default, string? expectedUpdatedAt = null)
    {
        // Unlike the merge-target lookup, this method checks the folder here and also after it is
        // split below.
        if (string.IsNullOrWhiteSpace(projectFolder) || submissionId <= 0)
            return (false, "Missing project folder or submission ID.");

        string encodedProject = projectFolder.Trim();
        // A folder that starts with a slash or backslash, or that contains ".." or any backslash,
        // is refused before a URL is built.
        if (encodedProject.StartsWith("/", StringComparison.Ordinal)
            || encodedProject.StartsWith("\\", StringComparison.Ordinal)
            || encodedProject.Contains("..", StringComparison.Ordinal)
            || encodedProject.IndexOf('\\') >= 0)
            return (false, "Invalid project folder.");

        // Only the first '/'-separated segment is used, so "projA/sub" is sent as "projA", and it
        // must still pass the path-segment check.
        string safeProject = encodedProject.Split('/')[0].Trim();
        if (!IsSafePathSegmentToken(safeProject))
            return (false, "Invalid project folder.");

        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = baseUrl + "/api/desktop/v1/projects/"
                   + Uri.EscapeDataString(safeProject) + "/field-progress/ack";
        // The anonymous type is serialized with these snake_case names exactly as written. A blank
        // note is replaced by a default text, and a null expected_updated_at is sent as JSON null.
        var body = new
        {
            submission_ids = new[] { submissionId },
            notes = string.IsNullOrWhiteSpace(notes) ? "Merged into MS Project via EVTAREL Discuss" : notes.Trim(),
            expected_updated_at = expectedUpdatedAt,
        };
        // The payload is serialized once, outside the factory, so every request the factory builds
        // carries the same JSON.
        string payloadJson = JsonSerializer.Serialize(body);

        // The factory builds a new message and new content each time it is called.
        using var resp = await SendWithBestTokenAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json"),
            };
            return req;
        }, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            // The failure text is the server's sanitized detail, cut to 300 characters, or else
            // the HTTP status code.
            string detail = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, ct).ConfigureAwait(false)), 300);
            return (false, string.IsNullOrWhiteSpace(detail)
                ? $"Desktop ack returned HTTP {(int)resp.StatusCode}."
                : detail);
        }

        string successBody = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(successBody))
        {
            try
            {
                using var doc = JsonDocument.Parse(successBody);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("applied_count", out var appEl)
                    && appEl.ValueKind == JsonValueKind.Number
                    && appEl.TryGetInt32(out int applied))
                {
                    // Only applied_count equal to 1 counts as success. Values of 0, or of 2 or
                    // more, return the server's message or a generic "not eligible" text.
                    if (applied == 1) return (true, string.Empty);
                    string msg = GetStr(doc.RootElement, "message", "");
                    return (false, string.IsNullOrWhiteSpace(msg)
                        ? "Submission was not eligible to be merged into MS Project."
                        : msg);
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged and end in the unconfirmed result below.
                DiscussDiagnosticLogger.TraceSwallowed("api", "acknowledge_field_progress_async", ex);
            }
        }

        // Reached when the body is empty, is not an object, has no integer applied_count, or could
        // not be parsed.
        return (false, "Cloud did not confirm the progress status.");
    }

    internal static string BuildDiscussionRemindersUrl(
        string baseUrl,
        long sinceMs = 0,
        bool includeDone = false,
        int limit = 200)
    {
        string url = (baseUrl ?? string.Empty).TrimEnd('/');
        string includeDoneStr = includeDone ? "true" : "false";
        // since_ms is floored at 0 and limit is clamped to 1–500, so a limit of 1000 becomes 500,
        // 0 becomes 1, and a since of -5 becomes 0. include_done is written as lowercase "true" or
        // "false".
        return $"{url}/api/mobile/v1/discussion/reminders?since_ms={Math.Max(0L, sinceMs)}&include_done={includeDoneStr}&limit={Math.Clamp(limit, 1, 500)}";
    }

    /// <summary>
    /// Single reminder object → model.
    /// Accepts both the *_at_ms and *_utc_ms spellings of the time fields.
    /// </summary>
    public static DiscussMessageReminder? ParseReminderElementStatic(JsonElement el)
    {
        // Returns null for non-object elements and for reminders with a blank id, so callers can
        // skip bad entries.
        if (el.ValueKind != JsonValueKind.Object) return null;
        string id = GetStr(el, "id", "").Trim();
        if (string.IsNullOrWhiteSpace(id)) return null;

        // Each time field uses the *_at_ms spelling first and falls back to *_utc_ms only when the
        // first is missing or not positive.
        long dueMs = GetLong(el, "due_at_ms", 0);
        if (dueMs <= 0) dueMs = GetLong(el, "due_utc_ms", 0);
        long createdAtMs = GetLong(el, "created_at_ms", 0);
        if (createdAtMs <= 0) createdAtMs = GetLong(el, "created_utc_ms", 0);
        long updatedAtMs = GetLong(el, "updated_at_ms", 0);
        if (updatedAtMs <= 0) updatedAtMs = GetLong(el, "updated_utc_ms", 0);
        long notifiedAtMs = GetLong(el, "notified_at_ms", 0);
        if (notifiedAtMs <= 0) notifiedAtMs = GetLong(el, "notified_utc_ms", 0);
        // A missing or blank status defaults to "pending"; every status is lowercased so later
        // comparisons can be exact.
        string statusRaw = GetStr(el, "status", "pending").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(statusRaw)) statusRaw = "pending";

        return new DiscussMessageReminder
        {
            Id = id,
            ThreadId = GetStr(el, "thread_id", "").Trim(),
            MessageId = GetLong(el, "message_id", 0),
            ProjectFile = GetStr(el, "project_file", "").Trim(),
            TaskId = GetStr(el, "task_id", "").Trim(),
            Wbs = GetStr(el, "wbs", "").Trim(),
            ThreadTitle = GetStr(el, "thread_title", "Discussion").Trim(),
            SenderName = GetStr(el, "sender_name", "").Trim(),
            PreviewText = GetStr(el, "preview_text", ""),
            Note = GetStr(el, "note", ""),
            DueUtcMs = dueMs,
            Status = statusRaw,
            CreatedUtcMs = createdAtMs,
            UpdatedUtcMs = updatedAtMs,
            NotifiedUtcMs = notifiedAtMs,
        };
    }
}
