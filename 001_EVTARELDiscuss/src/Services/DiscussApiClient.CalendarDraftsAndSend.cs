/*
 * Turns the discussion server's JSON into client model objects and makes the HTTP calls for thread
 * calendars, message drafts and sending messages. The static parsers are separate from the network
 * calls, so they can run on raw response text. The async methods build a URL from
 * `_auth.ServerUrl` and hand a request factory to `SendWithBestTokenAsync`. On 401 or 403 they
 * pass the response to the auth-failure inspectors, and they read bodies through
 * `ReadBoundedStringAsync` capped at `MaxJsonResponseBytes`. `SendMessageAsync` tries the mobile
 * messages endpoint first and, for task messages, retries once on a project/task-scoped desktop
 * endpoint.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// HTTP client for EVTAREL Desktop discussion API.
/// </summary>
public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Builds a search result from threads and message hits; `currentUsername` is passed to each
    /// message parse, and thread parsing gets an empty string. Malformed JSON is not caught here,
    /// so the exception from `JsonDocument.Parse` reaches the caller.
    /// </summary>
    internal static DiscussSearchResponse ParseSearchDiscussionResponse(string? json, string currentUsername)
    {
        // An empty, blank or null body, and any non-object root further down, still counts as a
        // successful search with no hits.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new DiscussSearchResponse { Success = true };
        }

        var threads = new List<DiscussDialogItem>();
        var messages = new List<DiscussSearchMessageHit>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new DiscussSearchResponse { Success = true };
        }

        // The array is only used as a presence check; `ParseThreadsFromJson` is given the whole
        // JSON text and finds the threads itself.
        if (root.TryGetProperty("threads", out var threadsArr) && threadsArr.ValueKind == JsonValueKind.Array)
        {
            threads = ParseThreadsFromJson(json, string.Empty);
        }

        if (root.TryGetProperty("messages", out var msgsArr) && msgsArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in msgsArr.EnumerateArray())
            {
                var tid = GetStr(item, "thread_id", "");
                var pf = GetStr(item, "project_file", "");
                var tid2 = GetStr(item, "task_id", "");
                var tn = GetStr(item, "task_name", "");
                var wb = GetStr(item, "wbs", "");
                // A hit counts as a direct message if any one of three signals holds: the explicit
                // flag, the `NON_PROJECT` project marker, or a thread id beginning with `dm_` in
                // any letter case.
                var isDm = GetBool(item, "is_direct_message", false)
                           || string.Equals(pf, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                           || tid.StartsWith("dm_", StringComparison.OrdinalIgnoreCase);
                var peer = GetStr(item, "peer_name", "");
                // Each hit's message is parsed with its own thread, project and task values, so
                // hits from different threads keep their own context.
                var msg = ParseMessageElementStatic(item, tid, pf, tid2, currentUsername);
                messages.Add(new DiscussSearchMessageHit
                {
                    Message = msg,
                    ProjectFile = pf,
                    TaskId = tid2,
                    TaskName = tn,
                    Wbs = wb,
                    IsDirectMessage = isDm,
                    PeerName = peer,
                });
            }
        }

        // Cursor values of zero or less mean there is no cursor and become null below, so the
        // caller can test for null instead of zero.
        var hasMore = GetBool(root, "has_more", false);
        var nextBefMs = GetLong(root, "next_before_ms", 0L);
        var nextBefId = GetLong(root, "next_before_id", 0L);
        // The clamp keeps an oversized or negative estimate inside int range before the cast. When
        // the estimate is absent or zero, the number of hits on this page is used instead; for
        // example, 7 hits with no estimate gives a TotalEstimate of 7.
        var totalEst = (int)Math.Clamp(GetLong(root, "total_estimate", 0L), 0L, int.MaxValue);
        return new DiscussSearchResponse
        {
            Success = true,
            Threads = threads,
            Messages = messages,
            HasMore = hasMore,
            NextBeforeMs = nextBefMs > 0 ? nextBefMs : null,
            NextBeforeId = nextBefId > 0 ? nextBefId : null,
            TotalEstimate = totalEst > 0 ? totalEst : messages.Count,
        };
    }

    /// <summary>
    /// Parses one page of thread messages. The root may be an object with paging and pin data, or a
    /// bare array of messages. `requestedLimit` and `isAroundQuery` only matter when the server
    /// leaves out the explicit older/newer flags.
    /// </summary>
    internal static DiscussMessagesPageResult ParseMessagesPageFromJson(
        string? json,
        string threadId,
        string projectFile,
        string? taskId,
        string currentUsername,
        int requestedLimit = 100,
        bool isAroundQuery = false)
    {
        var messages = new List<DiscussMessageItem>();
        long clearedAtMs = 0;
        long serverSyncMs = 0;
        var hasMore = false;
        // These stay null unless the server sends a real JSON boolean, so a missing flag or a
        // string "true" falls back to the count-based guesses below.
        bool? hasMoreOlderFlag = null;
        bool? hasMoreNewerFlag = null;
        List<long>? pinnedMessageIds = null;
        List<DiscussMessageItem>? pinnedMessages = null;
        // The pin limit is 3 unless the server sends a positive `max_pins`.
        var maxPins = 3;
        // With an empty body, the page has no messages, zero timestamps, both directions false
        // (zero is below any threshold), no pin lists and a pin limit of 3.
        if (!string.IsNullOrWhiteSpace(json))
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                clearedAtMs = GetLong(root, "cleared_at_ms", 0);
                serverSyncMs = GetLong(root, "server_sync_ms", 0);
                hasMore = GetBool(root, "has_more", false);
                if (root.TryGetProperty("has_more_older", out var hmoEl))
                {
                    if (hmoEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        hasMoreOlderFlag = hmoEl.GetBoolean();
                }

                if (root.TryGetProperty("has_more_newer", out var hmnEl))
                {
                    if (hmnEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        hasMoreNewerFlag = hmnEl.GetBoolean();
                }

                if (root.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in msgs.EnumerateArray())
                        messages.Add(ParseMessageElementStatic(
                            item, threadId, projectFile, taskId, currentUsername));
                }

                // The pin id list is created only when the array is present, so null means the
                // server sent no pin data, while an empty list means it sent none pinned.
                if (root.TryGetProperty("pinned_message_ids", out var pidsArr) && pidsArr.ValueKind == JsonValueKind.Array)
                {
                    pinnedMessageIds = new List<long>();
                    foreach (var v in pidsArr.EnumerateArray())
                    {
                        // An id may be a JSON number or a numeric string; zero, negative and
                        // unparsable entries are dropped.
                        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var lv) && lv > 0)
                            pinnedMessageIds.Add(lv);
                        else if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var sv) && sv > 0)
                            pinnedMessageIds.Add(sv);
                    }
                }

                // Pinned messages are parsed with the same thread context as normal messages, and
                // the list follows the same null-versus-empty rule as the pin ids.
                if (root.TryGetProperty("pinned_messages", out var pinsArr) && pinsArr.ValueKind == JsonValueKind.Array)
                {
                    pinnedMessages = new List<DiscussMessageItem>();
                    foreach (var item in pinsArr.EnumerateArray())
                        pinnedMessages.Add(ParseMessageElementStatic(
                            item, threadId, projectFile, taskId, currentUsername));
                }

                // A zero or negative `max_pins`, or a missing one, keeps the limit of 3.
                var mp = GetInt(root, "max_pins", 0);
                if (mp is > 0)
                    maxPins = mp;
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                // In the bare-array form there are no pins, cursors or flags, so the paging
                // directions come only from the message count.
                foreach (var item in root.EnumerateArray())
                {
                    messages.Add(ParseMessageElementStatic(
                        item, threadId, projectFile, taskId, currentUsername));
                }
            }
        }

        // For a query around an anchor message, each side is expected to get about half the limit.
        // `Math.Max` keeps the threshold at least 1 when the limit is 1 or less, because integer
        // division would otherwise give 0.
        var halfRequested = Math.Max(1, requestedLimit / 2);
        // Example with `requestedLimit` 100: an around query that returns 60 messages gives older
        // true (60 ≥ 50). A normal query that returns 80 messages gives older false (80 < 100).
        var hasMoreOlder = hasMoreOlderFlag ?? (isAroundQuery ? messages.Count >= halfRequested : messages.Count >= requestedLimit);
        // Newer also takes the `has_more` flag into account for normal queries. So 80 messages
        // with `has_more` true gives newer true, even though older was false.
        var hasMoreNewer = hasMoreNewerFlag ?? (isAroundQuery ? messages.Count >= halfRequested : hasMore || messages.Count >= requestedLimit);

        return new DiscussMessagesPageResult
        {
            Messages = messages,
            ClearedAtMs = clearedAtMs,
            ServerSyncMs = serverSyncMs,
            HasMoreOlder = hasMoreOlder,
            HasMoreNewer = hasMoreNewer,
            PinnedMessageIds = pinnedMessageIds,
            PinnedMessages = pinnedMessages,
            MaxPins = maxPins,
        };
    }

    /// <summary>
    /// Thread ids go into URLs only through this encoder. Callers treat an empty result as an id
    /// that must not be used.
    /// </summary>
    internal static string EncodeThreadIdPathSegments(string? threadId)
        => EncodeSafeThreadIdPathSegmentsCore(threadId);

    /// <summary>
    /// Returns an empty string instead of a URL when the thread id encodes to nothing, and callers
    /// must check for that. Trailing slashes on the base are trimmed so the path joins with exactly
    /// one slash.
    /// </summary>
    internal static string BuildThreadCalendarUrl(string? baseUrl, string? threadId, int year, int month, int tzOffsetMinutes)
    {
        var baseResolved = (baseUrl ?? string.Empty).TrimEnd('/');
        var tidPath = EncodeThreadIdPathSegments(threadId);
        if (string.IsNullOrEmpty(tidPath))
            return string.Empty;
        return $"{baseResolved}/api/mobile/v1/discussion/threads/{tidPath}/calendar" +
               $"?year={year}&month={month}&tz_offset_minutes={tzOffsetMinutes}";
    }

    /// <summary>
    /// Loads one month of per-day activity for a thread. Every early exit returns
    /// `HasServerCoverage` false, while a parsed response always has it true, so callers can tell
    /// "no data fetched" apart from "an empty month".
    /// </summary>
    public async Task<DiscussCalendarMonthResult> GetThreadCalendarMonthAsync(
        string threadId,
        int year,
        int month,
        int tzOffsetMinutes,
        CancellationToken ct = default)
    {
        // Without a token or a thread id no request is made. A null id becomes an empty string, so
        // the result never carries a null ThreadId.
        if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(threadId))
        {
            return new DiscussCalendarMonthResult
            {
                ThreadId = threadId ?? string.Empty,
                Year = year,
                Month = month,
                TimezoneOffsetMinutes = tzOffsetMinutes,
                HasServerCoverage = false,
            };
        }

        // The id is trimmed before encoding, so surrounding spaces never reach the path.
        var url = BuildThreadCalendarUrl(_auth.ServerUrl, threadId.Trim(), year, month, tzOffsetMinutes);
        if (string.IsNullOrEmpty(url))
        {
            return new DiscussCalendarMonthResult
            {
                ThreadId = threadId,
                Year = year,
                Month = month,
                TimezoneOffsetMinutes = tzOffsetMinutes,
                HasServerCoverage = false,
            };
        }

        // A factory is passed instead of a request because an HttpRequestMessage can be sent only
        // once, so the helper can build a new one for each send. `ResponseContentRead` buffers the
        // body before returning.
        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            ct,
            completionOption: HttpCompletionOption.ResponseContentRead);
        // Only 401 and 403 are passed to the auth inspector; other failures such as 404 or 500
        // just give an uncovered month.
        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                await InspectSingleAuthFailureAsync(resp, ct);
            }

            return new DiscussCalendarMonthResult
            {
                ThreadId = threadId,
                Year = year,
                Month = month,
                TimezoneOffsetMinutes = tzOffsetMinutes,
                HasServerCoverage = false,
            };
        }

        return ParseThreadCalendarMonthResponse(
            await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct),
            threadId,
            year,
            month,
            tzOffsetMinutes);
    }

    /// <summary>
    /// Parses a calendar month. The `fallback*` arguments are used whenever the server leaves a
    /// field out or sends one outside the accepted range, so the result always has usable year,
    /// month and offset values.
    /// </summary>
    internal static DiscussCalendarMonthResult ParseThreadCalendarMonthResponse(
        string? json,
        string threadId,
        int fallbackYear,
        int fallbackMonth,
        int fallbackTzOffset)
    {
        // Days are keyed by their exact `yyyy-MM-dd` string. If a date repeats in the array, the
        // later entry replaces the earlier one.
        var days = new Dictionary<string, DiscussCalendarDaySummary>(StringComparer.Ordinal);
        var activeMonths = new HashSet<string>(StringComparer.Ordinal);
        long minCreatedAt = 0;
        long maxCreatedAt = 0;
        // The request's year, month and offset are kept unless the response holds valid values of
        // its own.
        var year = fallbackYear;
        var month = fallbackMonth;
        var tz = fallbackTzOffset;

        if (!string.IsNullOrWhiteSpace(json))
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var parsedYear = (int)GetLong(root, "year", 0);
                var parsedMonth = (int)GetLong(root, "month", 0);
                // A year outside 1970 to 2100 or a month outside 1 to 12 is ignored; a missing
                // field reads as 0 and so also keeps the fallback.
                if (parsedYear is >= 1970 and <= 2100)
                    year = parsedYear;
                if (parsedMonth is >= 1 and <= 12)
                    month = parsedMonth;

                // Only an integer offset overrides the fallback, so 0 is accepted as a valid
                // offset here, unlike year and month.
                if (root.TryGetProperty("tz_offset_minutes", out var tzEl) && tzEl.TryGetInt32(out var parsedTz))
                    tz = parsedTz;

                minCreatedAt = GetLong(root, "min_created_at", 0);
                maxCreatedAt = GetLong(root, "max_created_at", 0);

                // Month keys are kept as trimmed strings without format checks. Blank and
                // non-string entries are skipped, and duplicates collapse in the set.
                if (root.TryGetProperty("active_months", out var monthsArr) && monthsArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in monthsArr.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String)
                            continue;
                        var m = item.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(m))
                            activeMonths.Add(m.Trim());
                    }
                }

                // A day is kept only if its date matches `yyyy-MM-dd` exactly and its count is
                // positive. A single-digit month without a leading zero, or a day with count 0, is
                // dropped.
                if (root.TryGetProperty("days", out var daysArr) && daysArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in daysArr.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                            continue;
                        var dk = GetStr(item, "date", string.Empty).Trim();
                        if (!DateTime.TryParseExact(dk, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                            continue;
                        // Negative counts are clamped to 0 before the cast, which means they are
                        // dropped by the positive-count rule.
                        var count = (int)Math.Max(0, GetLong(item, "count", 0));
                        if (count <= 0)
                            continue;
                        var previewMediaUrl = GetStr(item, "preview_media_url", string.Empty).Trim();
                        // The preview media type is upper-cased, so comparisons against it can use
                        // upper-case names. The media count is clamped at zero like the message
                        // count.
                        days[dk] = new DiscussCalendarDaySummary
                        {
                            Date = parsedDate.Date,
                            DateKey = dk,
                            MessageCount = count,
                            MediaCount = (int)Math.Max(0, GetLong(item, "media_count", 0)),
                            FirstMessageId = GetLong(item, "first_message_id", 0),
                            FirstCreatedAtMs = GetLong(item, "first_created_at", 0),
                            LastMessageId = GetLong(item, "last_message_id", 0),
                            LastCreatedAtMs = GetLong(item, "last_created_at", 0),
                            PreviewMediaUrl = previewMediaUrl,
                            PreviewMediaType = GetStr(item, "preview_media_type", string.Empty).Trim().ToUpperInvariant(),
                        };
                    }
                }
            }
        }

        // Coverage is reported true even when the body was empty or not an object, because the
        // request itself succeeded.
        return new DiscussCalendarMonthResult
        {
            ThreadId = threadId,
            Year = year,
            Month = month,
            TimezoneOffsetMinutes = tz,
            HasServerCoverage = true,
            MinCreatedAtMs = minCreatedAt,
            MaxCreatedAtMs = maxCreatedAt,
            ActiveMonths = activeMonths,
            Days = days,
        };
    }

    /// <summary>
    /// Fetches the user's saved drafts changed since `sinceMs`. It returns a map keyed by thread
    /// id, ignoring letter case, and never throws: any failure gives whatever was gathered so far,
    /// possibly nothing.
    /// </summary>
    public async Task<Dictionary<string, (string DraftText, long UpdatedAtMs)>> GetUserDraftsAsync(
        long sinceMs = 0,
        CancellationToken ct = default)
    {
        // Case-insensitive keys mean thread ids differing only in letter case share one entry, and
        // the later row wins.
        var result = new Dictionary<string, (string DraftText, long UpdatedAtMs)>(StringComparer.OrdinalIgnoreCase);
        if (!_auth.HasAnyToken)
            return result;

        // Exceptions, including cancellation and malformed JSON, are logged by the catch below
        // rather than rethrown. So a failure partway through the loop returns the rows already
        // added.
        try
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/mobile/v1/discussion/drafts?since_ms={Math.Max(0, sinceMs)}";
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct,
                completionOption: HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                }

                return result;
            }

            var respJson = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(respJson))
                return result;

            using var doc = JsonDocument.Parse(respJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return result;
            if (!doc.RootElement.TryGetProperty("drafts", out var drafts) || drafts.ValueKind != JsonValueKind.Array)
                return result;

            foreach (var row in drafts.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                    continue;
                // A missing `draft_text` reads as an empty string, so the entry still records that
                // the draft was cleared.
                var threadId = GetStr(row, "thread_id", "").Trim();
                var draftText = GetStr(row, "draft_text", "");
                var updatedAt = GetLong(row, "updated_at_ms", 0);
                // `updated_at_ms` wins; `updated_at` is read only when that is missing or not
                // positive. If both are absent the stored time is 0.
                if (updatedAt <= 0)
                    updatedAt = GetLong(row, "updated_at", 0);
                // Rows without a usable thread id are skipped because the thread id is the
                // dictionary key.
                if (string.IsNullOrWhiteSpace(threadId))
                    continue;
                result[threadId] = (draftText ?? string.Empty, updatedAt);
            }
        }
        catch (Exception ex)
        {
            // The exception is recorded for diagnostics, and the method still returns normally
            // with the partial map.
            DiscussDiagnosticLogger.TraceSwallowed("api", "get_user_drafts_async", ex);
        }

        return result;
    }

    /// <summary>
    /// Saves or replaces one thread's draft on the server and reports true only for a 2xx response.
    /// A missing token, a blank thread id or any exception, including cancellation, gives false.
    /// </summary>
    public async Task<bool> UpsertDiscussionDraftAsync(
        string threadId,
        string projectFile,
        string? taskId,
        string? draftText,
        long updatedAtMs = 0,
        CancellationToken ct = default)
    {
        // No request is sent without a token or thread id, so the caller gets false without a
        // network call.
        if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(threadId))
            return false;
        try
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = baseUrl + "/api/mobile/v1/discussion/drafts";
            // A blank project becomes `NON_PROJECT`, a null task becomes an empty string, and a
            // timestamp of zero or less is replaced with the current UTC time in Unix
            // milliseconds. A null draft is sent as empty text.
            var body = new Dictionary<string, object?>
            {
                ["thread_id"] = threadId.Trim(),
                ["project_file"] = string.IsNullOrWhiteSpace(projectFile) ? "NON_PROJECT" : projectFile.Trim(),
                ["task_id"] = taskId?.Trim() ?? string.Empty,
                ["draft_text"] = draftText ?? string.Empty,
                ["client_id"] = _clientId,
                ["updated_at_ms"] = updatedAtMs > 0 ? updatedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The body is serialized once; the factory below wraps the same string each time it is
            // called.
            var bodyJson = JsonSerializer.Serialize(body);
            using var resp = await SendWithBestTokenAsync(
                () =>
                {
                    return new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                    };
                },
                ct,
                completionOption: HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            // Auth failures are inspected before the result is returned, but the caller still only
            // sees false.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            }
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Does a plain case-insensitive substring check for three messenger link hosts anywhere in the
    /// text. It does not parse the text as a URL, so a host name inside other text also matches.
    /// </summary>
    internal static bool ContainsTelegramMessageUrl(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return false;

        return content.Contains("t.me/", StringComparison.OrdinalIgnoreCase)
            || content.Contains("telegram.me/", StringComparison.OrdinalIgnoreCase)
            || content.Contains("telegram.dog/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Posts an outbox record as a message and returns the server's copy. Failures throw an
    /// InvalidOperationException with the status code and a cleaned-up error detail of at most 300
    /// characters. A 401 or 404 for a message tied to a real project task gets one retry on the
    /// task-scoped desktop endpoint.
    /// </summary>
    public async Task<DiscussMessageItem> SendMessageAsync(OutboxWalRecord record, CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var mobileUrl = $"{baseUrl}/api/mobile/v1/discussion/messages";
        var body = new Dictionary<string, object?>
        {
            ["thread_id"] = record.ThreadId,
            ["local_temp_id"] = record.LocalTempId,
            ["message_type"] = record.MessageType,
            ["content"] = record.Content,
            ["media_url"] = string.IsNullOrWhiteSpace(record.MediaUrl) ? null : record.MediaUrl,
            ["file_name"] = string.IsNullOrWhiteSpace(record.FileName) ? null : record.FileName,
            ["file_size_bytes"] = record.FileSizeBytes,
            ["audio_duration_seconds"] = record.AudioDurationSeconds,
            ["quick_tag"] = string.IsNullOrWhiteSpace(record.QuickTag) ? null : record.QuickTag,
            ["project_file"] = record.ProjectFile,
            ["task_id"] = record.TaskId,
            ["task_name"] = record.TaskName,
            ["wbs"] = record.Wbs,
            ["client_id"] = _clientId,
            ["silent"] = record.IsSilent,
            ["is_silent"] = record.IsSilent,
        };
        // Only a positive reply id adds reply fields; the id is sent under three keys. Sender and
        // content snippets are added only when they are not blank.
        if (record.ReplyToId is > 0)
        {
            body["reply_to_id"] = record.ReplyToId.Value;
            body["reply_to"] = record.ReplyToId.Value;
            body["parent_id"] = record.ReplyToId.Value;
            if (!string.IsNullOrWhiteSpace(record.ReplyToSender))
                body["reply_to_sender"] = record.ReplyToSender;
            if (!string.IsNullOrWhiteSpace(record.ReplyToContent))
                body["reply_to_content"] = record.ReplyToContent;
        }

        // A null, zero or negative submission id leaves the key out of the body.
        if (record.SubmissionId is > 0)
        {
            body["submission_id"] = record.SubmissionId.Value;
        }

        var bodyJson = JsonSerializer.Serialize(body);
        // Only plain text messages with no media whose content holds one of those link hosts get
        // the longer path, for example a TEXT message pasting such a link.
        var needsLongerTimeout = string.IsNullOrWhiteSpace(record.MediaUrl)
            && string.Equals(record.MessageType, "TEXT", StringComparison.OrdinalIgnoreCase)
            && ContainsTelegramMessageUrl(record.Content);
        // The linked source still cancels when the caller's token does, and it also cancels by
        // itself after 90 seconds. `using` disposes it when the method ends, and it is null in the
        // normal case.
        using var unfurlTimeoutCts = needsLongerTimeout
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : null;
        if (unfurlTimeoutCts is not null)
        {
            unfurlTimeoutCts.CancelAfter(TimeSpan.FromSeconds(90));
        }

        // `sendCt` is used for the mobile request and its body read. The desktop retry below uses
        // the caller's `ct`, so the 90-second limit does not apply there.
        var sendCt = unfurlTimeoutCts?.Token ?? ct;

        // For link messages the `_mediaHttp` client is passed; otherwise null is passed and the
        // helper picks its client.
        using var resp = await SendWithBestTokenAsync(
            () =>
            {
                return new HttpRequestMessage(HttpMethod.Post, mobileUrl)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                };
            },
            sendCt,
            needsLongerTimeout ? _mediaHttp : null,
            completionOption: HttpCompletionOption.ResponseContentRead);
        // A successful response with an empty body counts as a failure and throws, so callers
        // never get a message built from nothing.
        if (resp.IsSuccessStatusCode)
        {
            var respJson = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, sendCt);
            if (string.IsNullOrWhiteSpace(respJson))
                throw new InvalidOperationException("Server returned an empty message payload.");
            using var doc = JsonDocument.Parse(respJson);
            var parsed = ParseMessageElement(doc.RootElement, record.ThreadId, record.ProjectFile, record.TaskId);
            // Follow-up replies are looked for only when the root is an object. They use the
            // server's thread id when present, else the record's.
            if (parsed is not null && doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var tidContext = !string.IsNullOrWhiteSpace(parsed.ThreadId)
                    ? parsed.ThreadId
                    : record.ThreadId;
                // A pending reply takes precedence; the error reply is read only when no pending
                // reply object exists.
                if (doc.RootElement.TryGetProperty("unfurl_pending_reply", out var fupEl)
                    && fupEl.ValueKind == JsonValueKind.Object)
                {
                    parsed.UnfurlFollowUpReply = ParseMessageElement(
                        fupEl,
                        tidContext,
                        record.ProjectFile,
                        record.TaskId);
                }
                else if (doc.RootElement.TryGetProperty("unfurl_error_reply", out var errEl)
                         && errEl.ValueKind == JsonValueKind.Object)
                {
                    parsed.UnfurlFollowUpReply = ParseMessageElement(
                        errEl,
                        tidContext,
                        record.ProjectFile,
                        record.TaskId);
                }
            }

            return parsed!;
        }

        // 403 is not retried on the desktop endpoint; it falls through to the error at the end. A
        // 401 or 404 that fails the project/task checks also falls through.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // The retry needs a real project, not `NON_PROJECT`, a task id, and both values
            // accepted by `IsSafePathSegmentToken`, because both become URL path segments.
            if (!string.IsNullOrWhiteSpace(record.ProjectFile)
                && !record.ProjectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(record.TaskId)
                && IsSafePathSegmentToken(record.ProjectFile)
                && IsSafePathSegmentToken(record.TaskId))
            {
                // Each segment is escaped even after the safety check.
                var desktopUrl =
                    $"{baseUrl}/api/desktop/v1/projects/{Uri.EscapeDataString(record.ProjectFile)}/tasks/{Uri.EscapeDataString(record.TaskId)}/discussion/messages";
                // Reply fields are sent only for a positive reply id, and blank sender or content
                // snippets become null.
                var replyToId = record.ReplyToId is > 0 ? record.ReplyToId : null;
                var replyToSender = record.ReplyToId is > 0 && !string.IsNullOrWhiteSpace(record.ReplyToSender) ? record.ReplyToSender : null;
                var replyToContent = record.ReplyToId is > 0 && !string.IsNullOrWhiteSpace(record.ReplyToContent) ? record.ReplyToContent : null;
                // The desktop payload carries only content, media, file name, task details and
                // reply fields. The message type, temp id, client id, silent flag and submission
                // id from the mobile body are not part of it.
                var payloadObj = new
                {
                    content = record.Content,
                    media_url = string.IsNullOrWhiteSpace(record.MediaUrl) ? null : record.MediaUrl,
                    file_name = string.IsNullOrWhiteSpace(record.FileName) ? null : record.FileName,
                    task_name = record.TaskName,
                    wbs = record.Wbs,
                    reply_to_id = replyToId,
                    reply_to_sender = replyToSender,
                    reply_to_content = replyToContent,
                };
                var payload = JsonSerializer.Serialize(payloadObj);
                // Unlike the first request, the retry passes no explicit client, so the helper
                // chooses one.
                using var desktopResp = await SendWithBestTokenAsync(
                    () =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, desktopUrl)
                        {
                            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
                        };
                    },
                    ct,
                    completionOption: HttpCompletionOption.ResponseContentRead);
                if (desktopResp.IsSuccessStatusCode)
                {
                    var respJson = await ReadBoundedStringAsync(desktopResp.Content, MaxJsonResponseBytes, ct);
                    if (string.IsNullOrWhiteSpace(respJson))
                        throw new InvalidOperationException("Server returned an empty message payload.");
                    using var doc = JsonDocument.Parse(respJson);
                    return ParseMessageElement(doc.RootElement, record.ThreadId, record.ProjectFile, record.TaskId);
                }

                // When the retry is also refused for auth, both responses go to the pair inspector
                // together.
                if (desktopResp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    desktopResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await InspectPairAuthFailureAsync(resp, desktopResp, ct);
                }

                // The thrown message reports the desktop status and body, not the first
                // response's.
                var desktopBody = await SafeReadBodyAsync(desktopResp, ct);
                throw new InvalidOperationException(
                    $"Send failed ({(int)desktopResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(desktopBody) ?? desktopBody, 300)}");
            }
        }

        // This point is reached when the mobile request failed and no desktop retry was made. Only
        // 401 and 403 are inspected before the error is thrown.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            await InspectSingleAuthFailureAsync(resp, ct);
        }

        // The JSON `detail` is preferred when one can be extracted; otherwise the raw body is
        // cleaned up and cut to 300 characters.
        var body2 = await SafeReadBodyAsync(resp, ct);
        throw new InvalidOperationException(
            $"Send failed ({(int)resp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(body2) ?? body2, 300)}");
    }
}
