/*
 * Talks to the discussion endpoints of the server: it reads, pins and unpins thread messages and
 * deletes single messages, and it turns the server's JSON into result objects. Each pin call
 * follows the same path. It checks and path-encodes the thread id, builds a URL under
 * `_auth.ServerUrl` and sends through `SendWithBestTokenAsync`. It handles 401/403 itself, reads a
 * size-capped body, and hands body and status to `ParsePinApiResponse`, which maps 2xx, 409 and
 * other codes to statuses. The static builders and parsers for delete and clear-history fall back
 * to the request's own values when the body is empty or a field is missing. All calls share
 * `_auth` for the base URL and username, and `_clientId` for the client id sent with each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// HTTP client wrapping calls to /api/mobile/v1/discussion/*
    /// </summary>
    public sealed partial class DiscussApiClient : IDisposable
    {
        #region API – Thread pins

        /// <summary>
        /// Gets pin state and data for a discussion thread.
        /// </summary>
        /// <param name="threadId">The thread id.</param>
        /// <param name="projectFile">The project file.</param>
        /// <param name="taskId">The task id.</param>
        public async Task<DiscussPinApiResult> GetThreadPinsAsync(
            string threadId, string projectFile, string taskId, CancellationToken ct = default)
        {
            // Null or whitespace ids are rejected before `Trim` is called, so `Trim` never runs on
            // null; this early result carries no `ThreadId` because there is nothing usable to
            // echo back.
            if (string.IsNullOrWhiteSpace(threadId))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ErrorMessage = "Invalid thread id." };
            // The trimmed id is what results report back, while `segTid` is only the path-encoded
            // form placed in the URL.
            string rawTid   = threadId.Trim();
            string segTid   = EncodeThreadIdPathSegments(rawTid);
            // An id that encodes to nothing would give a URL with an empty segment, so it is
            // refused here instead of being sent.
            if (string.IsNullOrEmpty(segTid))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Invalid thread id." };
            // Trimming the trailing slash keeps the join single: a base of "host/" plus "/api/..."
            // gives "host/api/..." and not "host//api/...".
            string baseUrl  = _auth.ServerUrl.TrimEnd('/');
            string url      = baseUrl + "/api/mobile/v1/discussion/threads/" + segTid + "/pins";

            try
            {
                // A factory is passed instead of a ready message because an `HttpRequestMessage`
                // can be sent only once, so a sender that sends more than once needs a new one
                // each time; `using` disposes the response on every exit path.
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    ct);

                // Auth failures end here with a fixed message and never reach the parser, so the
                // caller sees `Error` and not `UnsupportedOrOffline` for a 401 or 403.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct);
                    return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Authentication required." };
                }

                // The body is read for every non-auth status, error statuses included, because
                // `ParsePinApiResponse` pulls its limit data and error detail out of that body.
                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                // `rawTid` is passed as the fallback thread id, and the parser may replace it with
                // the `thread_id` the server returns on success.
                return ParsePinApiResponse(json, resp.StatusCode, rawTid, projectFile, taskId, _auth.Username);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (
                ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                // This branch runs only when the caller's token was not cancelled, so a timeout or
                // transport failure surfaces as `UnsupportedOrOffline`. A cancel requested by the
                // caller was already rethrown by the filter above.
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.UnsupportedOrOffline, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                // Any other exception ends here, including a `JsonException` that the parser's
                // success branch throws on a malformed 2xx body; it becomes a plain `Error`.
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Pins a message to the comment thread.
        /// </summary>
        /// <param name="threadId">The thread id.</param>
        /// <param name="projectFile">The project file.</param>
        /// <param name="taskId">The task id.</param>
        /// <param name="messageId">The message id.</param>
        /// <param name="replaceOldest">The replace oldest.</param>
        public async Task<DiscussPinApiResult> PinThreadMessageAsync(
            string threadId, string projectFile, string taskId, long messageId, bool replaceOldest = false, CancellationToken ct = default)
        {
            // A message id of zero or below is refused together with a blank thread id, under one
            // shared error text.
            if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ErrorMessage = "Invalid pin request." };
            string rawTid   = threadId.Trim();
            string segTid   = EncodeThreadIdPathSegments(rawTid);
            if (string.IsNullOrEmpty(segTid))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Invalid thread id." };
            string baseUrl  = _auth.ServerUrl.TrimEnd('/');
            string url      = baseUrl + "/api/mobile/v1/discussion/threads/" + segTid + "/pins";

            // The anonymous object's member names become the JSON keys exactly as written, for
            // example {"message_id":42,"replace_oldest":false,"client_id":…}; `replace_oldest`
            // asks the server to drop the oldest pin when the limit is full.
            var payload = new { message_id = messageId, replace_oldest = replaceOldest, client_id = _clientId };
            // The body is serialized once, before the try, so every request the factory builds
            // carries the same JSON string.
            string bodyJson = JsonSerializer.Serialize(payload);

            try
            {
                // A new `StringContent` is made inside the lambda because content belongs to one
                // request message and cannot be shared between sends.
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json") },
                    ct);

                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct);
                    return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Authentication required." };
                }

                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                return ParsePinApiResponse(json, resp.StatusCode, rawTid, projectFile, taskId, _auth.Username);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (
                ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.UnsupportedOrOffline, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Unpins a message from the comment thread.
        /// </summary>
        /// <param name="threadId">The thread id.</param>
        /// <param name="projectFile">The project file.</param>
        /// <param name="taskId">The task id.</param>
        /// <param name="messageId">The message id.</param>
        public async Task<DiscussPinApiResult> UnpinThreadMessageAsync(
            string threadId, string projectFile, string taskId, long messageId, CancellationToken ct = default)
        {
            // Same rule as pinning: both a non-blank thread id and a positive message id are
            // required before any URL is built.
            if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ErrorMessage = "Invalid unpin request." };
            string rawTid   = threadId.Trim();
            string segTid   = EncodeThreadIdPathSegments(rawTid);
            if (string.IsNullOrEmpty(segTid))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Invalid thread id." };
            string baseUrl  = _auth.ServerUrl.TrimEnd('/');
            // The message to unpin goes in the path and the client id in the escaped query, for
            // example threads/{segTid}/pins/42?client_id=…; DELETE takes no body here.
            string url      = $"{baseUrl}/api/mobile/v1/discussion/threads/{segTid}/pins/{messageId}?client_id={Uri.EscapeDataString(_clientId)}";

            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, url),
                    ct);

                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct);
                    return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Authentication required." };
                }

                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                return ParsePinApiResponse(json, resp.StatusCode, rawTid, projectFile, taskId, _auth.Username);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (
                ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.UnsupportedOrOffline, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Unpins all messages from the comment thread.
        /// </summary>
        /// <param name="threadId">The thread id.</param>
        /// <param name="projectFile">The project file.</param>
        /// <param name="taskId">The task id.</param>
        public async Task<DiscussPinApiResult> UnpinAllThreadMessagesAsync(
            string threadId, string projectFile, string taskId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ErrorMessage = "Invalid thread id." };
            string rawTid    = threadId.Trim();
            string segTid    = EncodeThreadIdPathSegments(rawTid);
            if (string.IsNullOrEmpty(segTid))
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Invalid thread id." };
            string baseUrl   = _auth.ServerUrl.TrimEnd('/');
            // DELETE on the pins collection itself, with no message id segment, is the unpin-all
            // call; only the client id travels in the query.
            string url       = $"{baseUrl}/api/mobile/v1/discussion/threads/{segTid}/pins?client_id={Uri.EscapeDataString(_clientId)}";

            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, url),
                    ct);

                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct);
                    return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = "Authentication required." };
                }

                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                return ParsePinApiResponse(json, resp.StatusCode, rawTid, projectFile, taskId, _auth.Username);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (
                ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.UnsupportedOrOffline, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new DiscussPinApiResult { Status = DiscussPinApiStatus.Error, ThreadId = rawTid, ErrorMessage = ex.Message };
            }
        }

        #endregion

        #region Pin response parsing

        /// <summary>
        /// Parses response for pin w/ it.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="statusCode">The status code.</param>
        /// <param name="threadId">The thread id.</param>
        /// <param name="projectFile">The project file.</param>
        /// <param name="taskId">The task id.</param>
        /// <param name="currentUsername">The current username.</param>
        internal static DiscussPinApiResult ParsePinApiResponse(
            string json, HttpStatusCode statusCode, string threadId,
            string projectFile, string taskId, string currentUsername)
        {
            // Any status from 200 to 299 counts as success, so 200, 201 and 204 take the same
            // path.
            if ((int)statusCode >= 200 && (int)statusCode < 300)
            {
                var pinnedIds = new List<long>();
                var pinnedMessages = new List<DiscussMessageItem>();
                // Three is the default limit, kept when the body is empty or `max_pins` is missing
                // or not positive.
                int maxPins = 3;
                long? replacedId = null;
                DiscussMessageItem systemMessage = null;
                string tidResult = threadId;

                // An empty or whitespace body still yields `Success`, with empty id and message
                // lists, a limit of 3 and no replaced id.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Parsing is not guarded here, so a malformed 2xx body throws to the caller,
                    // which turns it into `Error`.
                    using var doc  = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        string rtid = GetStr(root, "thread_id", "");
                        // A non-blank `thread_id` from the server replaces the requested id, and
                        // the messages parsed below are tagged with that replacement.
                        if (!string.IsNullOrWhiteSpace(rtid)) tidResult = rtid;
                        // `GetInt` returns 0 when the key is missing, and 0 fails the `> 0` test,
                        // so a missing key leaves the default of 3 unchanged.
                        int mp = GetInt(root, "max_pins", 0); if (mp > 0) maxPins = mp;
                        // `replaced_message_id` is kept only when positive; otherwise
                        // `ReplacedMessageId` stays null, meaning no pin was pushed out.
                        long rid = GetLong(root, "replaced_message_id", 0); if (rid > 0) replacedId = rid;

                        if (root.TryGetProperty("pinned_message_ids", out var pidArr) && pidArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in pidArr.EnumerateArray())
                            {
                                // Ids are accepted as JSON numbers or numeric strings and only
                                // when positive, so [5,"7",0,"x",-2] yields [5,7]; order and
                                // duplicates are kept.
                                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long id) && id > 0) pinnedIds.Add(id);
                                else if (item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(), out long id2) && id2 > 0) pinnedIds.Add(id2);
                            }
                        }

                        // Every array element is handed to `ParseMessageElementStatic` along with
                        // the thread, project, task and current user context; elements are not
                        // filtered by kind first.
                        if (root.TryGetProperty("pinned_messages", out var pmsgArr) && pmsgArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in pmsgArr.EnumerateArray())
                                pinnedMessages.Add(ParseMessageElementStatic(item, tidResult, projectFile, taskId, currentUsername));
                        }

                        // `system_message` is used only when it is an object; any other kind
                        // leaves `SystemMessage` null.
                        if (root.TryGetProperty("system_message", out var sysEl) && sysEl.ValueKind == JsonValueKind.Object)
                            systemMessage = ParseMessageElementStatic(sysEl, tidResult, projectFile, taskId, currentUsername);
                    }
                }

                return new DiscussPinApiResult
                {
                    Status           = DiscussPinApiStatus.Success,
                    ThreadId          = tidResult,
                    MaxPins          = maxPins,
                    PinnedMessageIds = pinnedIds,
                    PinnedMessages   = pinnedMessages,
                    ReplacedMessageId = replacedId,
                    SystemMessage    = systemMessage
                };
            }
            else if (statusCode == HttpStatusCode.Conflict)
            {
                // 409 is the pin-limit reply. The defaults here apply when the body is empty,
                // unreadable or missing fields.
                var limitIds = new List<long>();
                int maxPins = 3;
                string msg  = "Maximum pinned messages reached.";

                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Unlike the success branch, parsing here is guarded, so a bad 409 body is
                    // logged through `TraceSwallowed` and still yields `LimitReached` with the
                    // defaults.
                    try
                    {
                        using var doc  = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        // `detail` may be an object carrying message, limit and current pins, or a
                        // plain string that only replaces the message; other kinds are ignored.
                        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var detailEl))
                        {
                            if (detailEl.ValueKind == JsonValueKind.Object)
                            {
                                string m = GetStr(detailEl, "message", "");  if (!string.IsNullOrWhiteSpace(m)) msg = m;
                                int mp   = GetInt(detailEl, "max_pins", 0);  if (mp > 0) maxPins = mp;
                                // The pins currently held are read with the same number-or-string
                                // rule as the success branch, so the caller can offer which pin to
                                // replace.
                                if (detailEl.TryGetProperty("pinned_message_ids", out var idArr) && idArr.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var item in idArr.EnumerateArray())
                                    {
                                        if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long id) && id > 0) limitIds.Add(id);
                                        else if (item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(), out long id2) && id2 > 0) limitIds.Add(id2);
                                    }
                                }
                            }
                            else if (detailEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(detailEl.GetString()))
                            {
                                msg = detailEl.GetString();
                            }
                        }
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("api", "parse_pin_api_response", ex); }
                }

                // This result echoes the requested thread id and not one from the body;
                // `PinnedMessageIds` is null when no ids were found, while the success branch
                // always returns a list.
                return new DiscussPinApiResult
                {
                    Status           = DiscussPinApiStatus.LimitReached,
                    ThreadId         = threadId,
                    MaxPins          = maxPins,
                    PinnedMessageIds = limitIds.Count > 0 ? limitIds : null,
                    ErrorMessage     = msg
                };
            }
            else
            {
                // `TryExtractDetail` may return null, so the result is normalized to an empty
                // string before the `Contains` checks run.
                string extracted = TryExtractDetail(json) ?? string.Empty;

                // 405 always means the endpoint is unavailable. 404 counts as unavailable unless
                // its detail says the message or thread was not found, which means the endpoint
                // exists and only the target is missing. So a 404 with an empty body gives
                // `UnsupportedOrOffline`, and a 404 saying "Message not found" gives `Error`.
                bool isUnsupported = statusCode == HttpStatusCode.MethodNotAllowed ||
                                     (statusCode == HttpStatusCode.NotFound &&
                                      !extracted.Contains("message not found", StringComparison.OrdinalIgnoreCase) &&
                                      !extracted.Contains("discussion thread not found", StringComparison.OrdinalIgnoreCase));

                if (isUnsupported)
                    return new DiscussPinApiResult { Status = DiscussPinApiStatus.UnsupportedOrOffline, ThreadId = threadId, ErrorMessage = extracted };

                // The error text prefers the extracted detail and falls back to the raw body,
                // which `SanitizeAndTruncateError` then cuts to at most 300 characters.
                string raw = extracted;
                if (string.IsNullOrWhiteSpace(raw)) raw = json;
                return new DiscussPinApiResult
                {
                    Status       = DiscussPinApiStatus.Error,
                    ThreadId     = threadId,
                    ErrorMessage = SanitizeAndTruncateError(raw, 300)
                };
            }
        }
        #endregion

        #region Response parsers

        /// <summary>
        /// Builds the url for delete message.
        /// </summary>
        /// <param name="baseUrl">The base url.</param>
        /// <param name="messageId">The message id.</param>
        /// <param name="deleteForAll">The delete for all.</param>
        /// <param name="clientId">The client id.</param>
        internal static string BuildDeleteMessageUrl(string baseUrl, long messageId, bool deleteForAll, string clientId)
        {
            // A null base becomes empty, so the result is just the path and query; no check is
            // made that the base is an absolute URL.
            string root = (baseUrl ?? string.Empty).TrimEnd('/');
            // Literal lowercase words are used because `bool.ToString()` yields "True"/"False".
            string deleteFlag = deleteForAll ? "true" : "false";
            string encodedClientId = Uri.EscapeDataString(clientId ?? string.Empty);
            // For example, a base ending in "/", id 42, delete-for-all true and client "c1" give
            // "…/api/mobile/v1/discussion/messages/42?delete_for_all=true&client_id=c1".
            return $"{root}/api/mobile/v1/discussion/messages/{messageId}" +
                   $"?delete_for_all={deleteFlag}&client_id={encodedClientId}";
        }

        /// <summary>
        /// Builds the JSON body for a batch delete request.
        /// </summary>
        /// <param name="messageIds">The message ids.</param>
        /// <param name="deleteForAll">The delete for all.</param>
        /// <param name="clientId">The client id.</param>
        internal static string BuildBatchDeleteRequestJson(IReadOnlyList<long> messageIds, bool deleteForAll, string clientId)
        {
            // Null input becomes empty, and non-positive ids and repeats are dropped in first-seen
            // order, so [3,0,3,9] yields [3,9]; an empty list is still serialized as
            // "message_ids":[].
            var ids = (messageIds ?? Array.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            // A null client id is sent as an empty string and not as JSON null, so the key is
            // always present.
            var payload = new { message_ids = ids, delete_for_all = deleteForAll, client_id = clientId ?? string.Empty };
            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Parses response for delete w/ it.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="fallbackMessageId">The fallback message id.</param>
        /// <param name="fallbackDeleteForAll">The fallback delete for all.</param>
        internal static DiscussDeleteMessageResult ParseDeleteMessageResponse(
            string json, long fallbackMessageId, bool fallbackDeleteForAll)
        {
            // An empty body after a successful DELETE is taken as success built from the request's
            // own id and flag, stamped with the current UTC time in milliseconds.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DiscussDeleteMessageResult
                {
                    Success       = true,
                    MessageId     = fallbackMessageId,
                    MessageIds    = fallbackMessageId > 0 ? new List<long> { fallbackMessageId } : new List<long>(),
                    DeleteForAll  = fallbackDeleteForAll,
                    DeletedAtMs   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
            }

            // This parse is not guarded; malformed JSON throws a `JsonException` to the caller.
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing `message_id` falls back to the requested id.
            long messageId = GetLong(root, "message_id", fallbackMessageId);

            var messageIds = new List<long>();
            // Only positive JSON numbers are taken from `message_ids`; unlike the pin parser,
            // numeric strings are skipped here.
            if (root.TryGetProperty("message_ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in idsEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long id) && id > 0)
                        messageIds.Add(id);
                }
            }
            // When the server lists no ids, the single `messageId` stands in, so a success result
            // names at least one id whenever any positive id is known.
            if (messageIds.Count == 0 && messageId > 0)
                messageIds.Add(messageId);

            // `thread_ids` comes back already trimmed and deduplicated without regard to case; a
            // distinct `thread_id` is then put at the front, so ["B"] with thread_id "A" yields
            // ["A","B"].
            var threadIds = ExtractStringArray(root, "thread_ids");
            string singleThread = GetStr(root, "thread_id", "");
            if (!string.IsNullOrWhiteSpace(singleThread) && !threadIds.Contains(singleThread, StringComparer.OrdinalIgnoreCase))
                threadIds.Insert(0, singleThread);

            // `deleted_at` is tried first, then `deleted_at_ms`, then the current time; the chosen
            // value is stored in `DeletedAtMs` as is, with no unit conversion.
            long deletedAt = GetLong(root, "deleted_at", 0);
            if (deletedAt <= 0) deletedAt = GetLong(root, "deleted_at_ms", 0);
            if (deletedAt <= 0) deletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // `MessageId` falls back to the first listed id, and to 0 if the list is empty;
            // `delete_for_all` is used only when it is a JSON true or false, otherwise the
            // request's flag is kept.
            return new DiscussDeleteMessageResult
            {
                Success      = true,
                MessageId    = messageId > 0 ? messageId : messageIds.FirstOrDefault(),
                MessageIds   = messageIds,
                ThreadId     = singleThread,
                ThreadIds    = threadIds,
                DeleteForAll = root.TryGetProperty("delete_for_all", out var dfa) &&
                               (dfa.ValueKind == JsonValueKind.True || dfa.ValueKind == JsonValueKind.False)
                               ? dfa.GetBoolean() : fallbackDeleteForAll,
                DeletedAtMs  = deletedAt,
                AlreadyDeleted = GetBool(root, "already_deleted", false),
            };
        }

        /// <summary>
        /// Builds the url for clear thread history.
        /// </summary>
        /// <param name="baseUrl">The base url.</param>
        /// <param name="threadId">The thread id.</param>
        /// <param name="forEveryone">The for everyone.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="deleteChat">The delete chat.</param>
        internal static string BuildClearThreadHistoryUrl(
            string baseUrl, string threadId, bool forEveryone, string clientId, bool deleteChat = false)
        {
            string root      = (baseUrl ?? string.Empty).TrimEnd('/');
            // A thread id that encodes to nothing makes the method return an empty string and not
            // a URL, so callers must check for empty before sending.
            string encodedId = EncodeThreadIdPathSegments(threadId);
            if (string.IsNullOrEmpty(encodedId)) return string.Empty;
            string everyone  = forEveryone ? "true" : "false";
            // `delete_chat` is added only when true, so for an encoded segment E, everyone true
            // and `deleteChat` false, the result ends with
            // "/threads/E/clear?for_everyone=true&client_id=…".
            string delChat   = deleteChat ? "&delete_chat=true" : string.Empty;
            string clientQ   = Uri.EscapeDataString(clientId ?? string.Empty);
            return $"{root}/api/mobile/v1/discussion/threads/{encodedId}/clear?for_everyone={everyone}{delChat}&client_id={clientQ}";
        }

        /// <summary>
        /// Parses response for clear thread history w/ it.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="fallbackThreadId">The fallback thread id.</param>
        /// <param name="fallbackForEveryone">The fallback for everyone.</param>
        /// <param name="fallbackDeleteChat">The fallback delete chat.</param>
        internal static DiscussClearHistoryResult ParseClearThreadHistoryResponse(
            string json, string fallbackThreadId, bool fallbackForEveryone, bool fallbackDeleteChat = false)
        {
            // As with delete, an empty body is taken as success. It echoes the requested thread
            // and flags and is stamped with the current UTC time.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DiscussClearHistoryResult
                {
                    Success     = true,
                    ThreadId    = fallbackThreadId,
                    ThreadIds   = !string.IsNullOrWhiteSpace(fallbackThreadId)
                        ? new List<string> { fallbackThreadId } : new List<string>(),
                    ForEveryone = fallbackForEveryone,
                    DeleteChat  = fallbackDeleteChat,
                    ClearedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
            }

            // This parse is not guarded either; malformed JSON throws to the caller.
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing or empty `thread_id` falls back to the requested id, so `ThreadId` is the
            // server's value when it sends one.
            string singleThread = GetStr(root, "thread_id", fallbackThreadId);
            var threadIds = ExtractStringArray(root, "thread_ids");
            // The server's thread goes in first and the requested thread is put in front of it
            // afterwards. So thread_id "A", thread_ids ["B"] and fallback "C" yield ["C","A","B"],
            // and a fallback equal to "A" in any case yields ["A","B"].
            if (!string.IsNullOrWhiteSpace(singleThread) && !threadIds.Contains(singleThread, StringComparer.OrdinalIgnoreCase))
                threadIds.Insert(0, singleThread);
            if (!string.IsNullOrWhiteSpace(fallbackThreadId) && !threadIds.Contains(fallbackThreadId, StringComparer.OrdinalIgnoreCase))
                threadIds.Insert(0, fallbackThreadId);

            // The timestamp comes from `cleared_at`, then `cleared_at_ms`, then the current time,
            // with the same no-conversion rule as delete.
            long clearedAt = GetLong(root, "cleared_at", 0);
            if (clearedAt <= 0) clearedAt = GetLong(root, "cleared_at_ms", 0);
            if (clearedAt <= 0) clearedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Each flag is taken from the body only when it is a JSON boolean; a string "true" or
            // a number falls back to the requested value.
            bool forEveryone = root.TryGetProperty("for_everyone", out var fe)
                && (fe.ValueKind == JsonValueKind.True || fe.ValueKind == JsonValueKind.False)
                ? fe.GetBoolean() : fallbackForEveryone;

            bool deleteChat = root.TryGetProperty("delete_chat", out var dc)
                && (dc.ValueKind == JsonValueKind.True || dc.ValueKind == JsonValueKind.False)
                ? dc.GetBoolean() : fallbackDeleteChat;

            return new DiscussClearHistoryResult
            {
                Success     = true,
                ThreadId    = singleThread,
                ThreadIds   = threadIds,
                ForEveryone = forEveryone,
                DeleteChat  = deleteChat,
                ClearedAtMs = clearedAt,
            };
        }

        /// <summary>
        /// Extracts string array.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <param name="prop">The prop.</param>
        private static List<string> ExtractStringArray(JsonElement root, string prop)
        {
            // An empty list is returned whenever the root is not an object or the property is
            // missing or not an array, so callers never get null.
            var result = new List<string>();
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(prop, out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return result;

            foreach (var item in arr.EnumerateArray())
            {
                // Non-string items are skipped. Strings are trimmed, and a repeat that differs
                // only in case is dropped, so ["a"," A ","b"] yields ["a","b"].
                if (item.ValueKind == JsonValueKind.String)
                {
                    string s = item.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(s) && !result.Contains(s, StringComparer.OrdinalIgnoreCase))
                        result.Add(s);
                }
            }
            return result;
        }
        #endregion

        #region API – Delete message(s)

        /// <summary>
        /// Extracts the detail from an error response and returns a short diagnostic.
        /// </summary>
        private async Task<string> ReadOperationErrorAsync(
            HttpResponseMessage resp, string operation, CancellationToken ct)
        {
            // Auth failures get the same inspection as in the pin calls, but the response is still
            // read below so its detail can go into the message.
            if (resp.StatusCode == HttpStatusCode.Unauthorized
                || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                await InspectSingleAuthFailureAsync(resp, ct);
            }

            string body = await SafeReadBodyAsync(resp, ct);
            // The server's `detail` field is preferred and the whole body is the fallback; either
            // one is sanitized and cut to 300 characters.
            string detail = SanitizeAndTruncateError(TryExtractDetail(body) ?? body, 300);
            if (string.IsNullOrWhiteSpace(detail))
                detail = LastSyncError;
            // For example, a 500 with no detail gives "Delete message failed (500)", while a 404
            // with detail "gone" gives "Delete message failed (404): gone".
            return string.IsNullOrWhiteSpace(detail)
                ? $"{operation} failed ({(int)resp.StatusCode})"
                : $"{operation} failed ({(int)resp.StatusCode}): {detail}";
        }

        /// <summary>
        /// Deletes a message from the comment thread.
        /// </summary>
        /// <param name="messageId">The message id.</param>
        /// <param name="deleteForAll">The delete for all.</param>
        public async Task<DiscussDeleteMessageResult> DeleteMessageAsync(
            long messageId,
            bool deleteForAll,
            CancellationToken ct = default)
        {
            // Ids of zero or below are refused before any request is made.
            if (messageId <= 0)
                return new DiscussDeleteMessageResult { Success = false, ErrorMessage = "Invalid message id." };

            // The URL always carries the client id and the delete-for-all flag, so the server
            // knows who deleted and for whom.
            string url = BuildDeleteMessageUrl(_auth.ServerUrl, messageId, deleteForAll, _clientId);

            // The send happens outside any catch, so unlike the pin calls a transport failure or
            // cancellation here propagates to the caller as an exception.
            var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, url),
                ct);
            try
            {
                // Every non-2xx status, 401 and 403 included, becomes a failed result that keeps
                // the requested id and flag so the caller can tell which delete failed.
                if (!resp.IsSuccessStatusCode)
                {
                    string err = await ReadOperationErrorAsync(resp, "Delete message", ct);
                    return new DiscussDeleteMessageResult
                    {
                        Success      = false,
                        ErrorMessage = err,
                        MessageId    = messageId,
                        DeleteForAll = deleteForAll,
                    };
                }

                // Only success bodies are parsed; an empty one yields a success built from the
                // request, while malformed JSON throws after the `finally` has run.
                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                return ParseDeleteMessageResponse(json, messageId, deleteForAll);
            }
            finally
            {
                // The response was not declared with `using`, so it is disposed here on every
                // exit: normal returns, error reads, and throws from reading or parsing.
                resp?.Dispose();
            }
        }
        #endregion
    }
}
