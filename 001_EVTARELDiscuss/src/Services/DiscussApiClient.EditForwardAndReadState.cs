/*
 * Wraps the discussion endpoints of the mobile API: editing and forwarding messages, marking
 * threads, reactions and voice notes as read, and reading and setting thread mutes. It also turns
 * message JSON into DiscussMessageItem objects. Each network method builds a URL from
 * _auth.ServerUrl with its trailing slash removed, sends through SendWithBestTokenAsync, and
 * passes any 401 or 403 response to InspectSingleAuthFailureAsync. Edit and forward throw on
 * failure and return parsed messages, while the mark and mute calls report failure as false or
 * null. Message parsing is static and needs only the current username, so one parser serves edit
 * responses, forwarded pages and single elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Client for the mobile discussion API.
    /// </summary>
    public sealed partial class DiscussApiClient : IDisposable
    {
        // =====================================================================
        // EDIT A MESSAGE
        // PUT /api/mobile/v1/discussion/messages/{messageId}   body: { content, client_id }
        // Returns the updated message.
        // =====================================================================
        // =====================================================================
        // JSON REQUEST BODIES
        // Every body below is serialized with System.Text.Json.JsonSerializer.Serialize on a strongly-typed
        // anonymous object.  JsonSerializer escapes EVERYTHING the JSON grammar requires — double quotes,
        // backslashes, control characters (\b \f \n \r \t \u0000..\u001F), and any other non-ASCII bytes that
        // appear inside a JSON string —  so users can type arbitrary text without breaking the server's parser.
        //
        public async Task<DiscussMessageItem> EditMessageAsync(
            long messageId, string newContent,
            string fallbackThreadId = "", string fallbackProjectFile = "", string fallbackTaskId = "",
            CancellationToken ct = default)
        {
            // Ids of zero or less are rejected before any request is built, so the URL always
            // carries a positive server id.
            if (messageId <= 0) throw new ArgumentOutOfRangeException(nameof(messageId), "Message ID must be positive.");
            string url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}";
            // A null newContent is sent as an empty string, never as JSON null, and the client id
            // goes with every edit.
            var bodyObj = new { content = newContent ?? string.Empty, client_id = _clientId };
            // The body is serialized once, outside the request factory, so each request the
            // factory builds reuses the same JSON text.
            string bodyJson = System.Text.Json.JsonSerializer.Serialize(bodyObj);

            // The factory builds a new HttpRequestMessage on each call, because a request object
            // that has been sent cannot be sent again.
            HttpResponseMessage resp = await SendWithBestTokenAsync(() =>
            {
                var req = new HttpRequestMessage(HttpMethod.Put, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                };
                return req;
            }, ct);
            // The response is disposed whether the method throws the failure exception or returns
            // a parsed message.
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // Only 401 and 403 go to the auth inspection step; every non-success status,
                    // these two included, still ends in the exception below.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized
                        || resp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        await InspectSingleAuthFailureAsync(resp, ct);
                    }
                    // The error text prefers the detail pulled out of the body and falls back to
                    // the raw body, cut to 300 characters after sanitizing, so a long server page
                    // cannot flood the exception message.
                    string err = await SafeReadBodyAsync(resp, ct);
                    throw new InvalidOperationException($"Edit failed ({(int)resp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(err) ?? err, 300)}");
                }

                // The read is capped at MaxJsonResponseBytes, and a blank success body returns
                // null rather than throwing, so callers must handle a null item.
                string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                if (string.IsNullOrWhiteSpace(body)) return null;
                using var outerDoc = JsonDocument.Parse(body);
                // The fallbacks fill thread, project and task only when the returned element lacks
                // those fields.
                return ParseMessageElement(outerDoc.RootElement, fallbackThreadId, fallbackProjectFile, fallbackTaskId);
            }
        }

        /// <summary>
        /// Returns true for anything that looks like a UNC or network location, and also for blank
        /// input and for paths that cannot be resolved. Callers therefore get "network" whenever
        /// the answer is unclear.
        /// </summary>
        private static bool IsUncOrNetworkPath(string rawPath)
        {
            // Blank input counts as a network path, so callers treat it the same way as a rejected
            // path.
            if (string.IsNullOrWhiteSpace(rawPath)) return true;

            string trimmed = rawPath.Trim();
            // All four mixed slash prefixes are checked, so "\/server/share" and "/\server/share"
            // are caught before Path.GetFullPath normalizes them.
            if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) ||
                trimmed.StartsWith("//", StringComparison.Ordinal) ||
                trimmed.StartsWith(@"\/", StringComparison.Ordinal) ||
                trimmed.StartsWith(@"/\", StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                // A relative path is resolved against the current directory. If that directory is
                // a network share, the full path starts with a double slash and is caught here.
                string full = Path.GetFullPath(trimmed);
                return full.StartsWith(@"\\", StringComparison.Ordinal) ||
                       full.StartsWith("//", StringComparison.Ordinal);
            }
            catch
            {
                // GetFullPath throws on malformed or unsupported paths, and any such failure is
                // reported as a network path.
                return true;
            }
        }

        /// <summary>
        /// Builds the forward payload as a dictionary so the snake_case keys are written exactly as
        /// given. Blank optional target fields become JSON null, and a blank project becomes
        /// "NON_PROJECT".
        /// </summary>
        internal static string BuildForwardRequestJson(string sourceThreadId,
            IReadOnlyList<long> messageIds, ForwardTargetOption target, bool dropAuthor, string comment, string clientId,
            bool dropCaptions = false)
        {
            List<Dictionary<string, object?>> items = new(messageIds.Count);
            // Non-positive ids are skipped instead of rejected, so a list mixing unsent local ids
            // with server ids forwards only the server ones.
            foreach (long id in messageIds)
            {
                if (id <= 0) continue;
                // Each random_id is cut to 24 characters. For id 1234 the prefix "fwd_1234_" takes
                // 9 characters, which leaves 15 hex digits of the GUID, and a longer id leaves
                // fewer.
                items.Add(new Dictionary<string, object?>
                {
                    ["message_id"] = id,
                    ["random_id"] = $"fwd_{id}_{Guid.NewGuid():N}".Substring(0, 24),
                });
            }

            // A blank comment is sent as null, and a non-blank one is trimmed first. Wbs is never
            // null: a missing value becomes an empty string.
            Dictionary<string, object?> payload = new()
            {
                ["source_thread_id"] = sourceThreadId,
                ["target_thread_id"] = target.ThreadId,
                ["target_project_file"] = string.IsNullOrWhiteSpace(target.ProjectFile) ? "NON_PROJECT" : target.ProjectFile,
                ["target_task_id"] = string.IsNullOrWhiteSpace(target.TaskId) ? null : target.TaskId,
                ["target_task_name"] = string.IsNullOrWhiteSpace(target.TaskName) ? null : target.TaskName,
                ["target_wbs"] = target.Wbs ?? string.Empty,
                ["items"] = items,
                ["drop_author"] = dropAuthor,
                ["drop_captions"] = dropCaptions,
                ["comment"] = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
                ["client_id"] = clientId,
            };
            // JsonSerializer writes the nested item dictionaries and the nulls as they stand, so
            // null-valued keys appear in the body as explicit nulls.
            return System.Text.Json.JsonSerializer.Serialize(payload);
        }
        /// <summary>
        /// This overload keeps captions by passing dropCaptions = false and forwards everything
        /// else unchanged.
        /// </summary>
        public Task<List<DiscussMessageItem>> ForwardMessagesAsync(string sourceThreadId,
            IReadOnlyList<long> messageIds, ForwardTargetOption target,
            bool dropAuthor = false, string comment = null, CancellationToken ct = default)
        {
            return ForwardMessagesAsync(sourceThreadId, messageIds, target, dropAuthor, false, comment, ct);
        }

        /// <summary>
        /// Sends the forward request and returns the messages the server created in the target
        /// thread, parsed with the target as the fallback location.
        /// </summary>
        public async Task<List<DiscussMessageItem>> ForwardMessagesAsync(string sourceThreadId,
            IReadOnlyList<long> messageIds, ForwardTargetOption target,
            bool dropAuthor, bool dropCaptions, string comment = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(sourceThreadId)) throw new ArgumentException("Source thread id is required.", nameof(sourceThreadId));
            // This check matches the builder's filter: it requires at least one id above zero, so
            // the items array is never empty.
            if (messageIds == null || messageIds.Count == 0 || !messageIds.Any(id => id > 0))
                throw new ArgumentException("At least one sent server message id is required.", nameof(messageIds));
            if (target == null || string.IsNullOrWhiteSpace(target.ThreadId))
                throw new ArgumentException("Forward target is required.", nameof(target));
            // This URL has no thread segment: both source and target travel in the JSON body.
            string url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/forward";
            // The request body is built once before sending, so a bad target shape fails here
            // without any network call.
            string bodyJson = BuildForwardRequestJson(sourceThreadId, messageIds, target, dropAuthor, comment, _clientId, dropCaptions);
            HttpResponseMessage resp = await SendWithBestTokenAsync(() =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                };
                return req;
            }, ct);
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    if (resp.StatusCode == HttpStatusCode.Unauthorized
                        || resp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        await InspectSingleAuthFailureAsync(resp, ct);
                    }
                    string err = await SafeReadBodyAsync(resp, ct);
                    throw new InvalidOperationException($"Forward failed ({(int)resp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(err) ?? err, 300)}");
                }
                string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                // The parser gets the same "NON_PROJECT" default the payload used, so parsed
                // messages report the project the forward was sent to.
                string fallbackProject = string.IsNullOrWhiteSpace(target.ProjectFile) ? "NON_PROJECT" : target.ProjectFile;
                // The current username lets the parser flag the forwarded copies as the user's own
                // messages. The fallback thread and task come from the target, not the source.
                var page = ParseMessagesPageFromJson(body, target.ThreadId, fallbackProject, target.TaskId ?? "", _auth.Username, 50, false);
                return page.Messages;
            }
        }

        /// <summary>
        /// Sends a best-effort read marker and reports nothing back. Any exception, cancellation
        /// included, is logged and swallowed, and non-auth failure statuses are ignored.
        /// </summary>
        public async Task MarkThreadReadAsync(string threadId, CancellationToken ct = default)
        {
            // Blank ids and an empty encoded id return before any request is made.
            if (string.IsNullOrWhiteSpace(threadId)) return;
            try
            {
                // The thread id goes through EncodeThreadIdPathSegments before it is put into the
                // path. An empty result stops the call.
                string encodedThread = EncodeThreadIdPathSegments(threadId);
                if (string.IsNullOrEmpty(encodedThread)) return;
                string url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/threads/" + encodedThread + "/read";
                using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Post, url), ct);
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct);
            }
            catch (Exception ex)
            {
                // Logging under "api" and "mark_thread_read_async" keeps the swallowed failure
                // traceable.
                DiscussDiagnosticLogger.TraceSwallowed("api", "mark_thread_read_async", ex);
            }
        }

        /// <summary>
        /// Mark every thread the authenticated user has access to as read in one bulk call
        /// via POST /api/mobile/v1/discussion/read-all.
        ///
        /// Pass projectFile to restrict to a single project; leave null/empty for all projects.
        /// Returns true on success (2xx), false on any non-2xx or transport failure.
        /// </summary>
        public async Task<bool> MarkAllDiscussionsReadAsync(string? projectFile = null, CancellationToken ct = default)
        {
            // Without a server URL there is nothing to call, so the method reports failure without
            // throwing.
            if (string.IsNullOrWhiteSpace(_auth.ServerUrl)) return false;
            try
            {
                string url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/read-all";
                // Both query parameters are optional. With project " A B " and a client id the
                // query becomes "?project_file=A%20B&client_id=...", and with neither set no "?"
                // is added.
                var qs = new System.Collections.Generic.List<string>(2);
                if (!string.IsNullOrWhiteSpace(projectFile))
                    qs.Add("project_file=" + Uri.EscapeDataString(projectFile.Trim()));
                if (!string.IsNullOrWhiteSpace(_clientId))
                    qs.Add("client_id=" + Uri.EscapeDataString(_clientId));
                // The parameters are joined with "&" only after both were checked, so a lone
                // client_id still gets a leading "?".
                if (qs.Count > 0) url += "?" + string.Join("&", qs);
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url), ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                    return false;
                }
                // A 401 or 403 returns false after inspection, so true comes only from a 2xx
                // status. The catch rethrows cancellation only when it came from the caller's
                // token, and other cancellations, such as timeouts, return false.
                return resp.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetch the server-side set of currently muted threads for the authenticated user.
        /// Accepts both {muted_threads:[{thread_id,muted_until_ms}]} and legacy {muted_thread_ids:[...]} shapes.
        /// </summary>
        public async Task<HashSet<string>?> GetMutedThreadsAsync(CancellationToken ct = default)
        {
            // Builds on the details map, so a null from that call still means the fetch failed,
            // and an empty set means nothing is muted.
            var details = await GetMutedThreadDetailsAsync(ct).ConfigureAwait(false);
            if (details == null) return null;
            // The clock is read again here because time passes between the fetch and this filter.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var activeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A value of zero or less means a mute with no end, and a value after now is a mute
            // still in force. A mute that ended at or before now is left out, and matching ignores
            // case.
            foreach (var kv in details)
                if (kv.Value <= 0 || kv.Value > nowMs)
                    activeSet.Add(kv.Key);
            return activeSet;
        }

        /// <summary>
        /// Fetch the thread-id → muted-until timestamp map from GET /api/mobile/v1/discussion/mutes.
        /// Returns NULL on transport / parse failure.
        /// </summary>
        public async Task<Dictionary<string, long>?> GetMutedThreadDetailsAsync(CancellationToken ct = default)
        {
            // No server URL returns null, the same value as a failed fetch, not an empty map.
            if (string.IsNullOrWhiteSpace(_auth.ServerUrl)) return null;
            try
            {
                string url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/mutes";
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                    return null;
                }
                if (!resp.IsSuccessStatusCode) return null;
                string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // A blank 2xx body is treated as "no mutes" and returns the empty map, not null.
                if (string.IsNullOrWhiteSpace(body)) return result;
                using var doc = JsonDocument.Parse(body);
                // The timestamp is taken once, so every entry in this response is judged against
                // the same instant.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var root = doc.RootElement;
                // In the object-array shape, entries that are not objects or have a blank thread
                // id are skipped. A repeated id keeps the last entry that passes the filter.
                if (root.TryGetProperty("muted_threads", out var mutedThreads)
                    && mutedThreads.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in mutedThreads.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        string tid = GetStr(el, "thread_id", "").Trim();
                        if (string.IsNullOrEmpty(tid)) continue;
                        long mutedUntilMs = GetLong(el, "muted_until_ms", 0L);
                        // Expired mutes are dropped here, and a negative until-value is stored as
                        // 0, so 0 is the only marker for a mute with no end. For example, -5
                        // stores 0 and a past 1000 is skipped.
                        if (mutedUntilMs <= 0 || mutedUntilMs > nowMs)
                            result[tid] = mutedUntilMs > 0 ? mutedUntilMs : 0L;
                    }
                }
                // Both shapes are read from the same root, so a response may carry both arrays and
                // the results merge.
                root = doc.RootElement;
                if (root.TryGetProperty("muted_thread_ids", out var mutedIds)
                    && mutedIds.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in mutedIds.EnumerateArray())
                    {
                        // The legacy array is read only for string elements, and numbers or
                        // objects in it are skipped.
                        if (el.ValueKind != JsonValueKind.String) continue;
                        string tid = el.GetString();
                        // Legacy ids never overwrite a timed entry from the first array. They are
                        // trimmed, and a new one is added with 0, meaning no end.
                        if (!string.IsNullOrWhiteSpace(tid) && !result.ContainsKey(tid.Trim()))
                            result[tid.Trim()] = 0L;
                    }
                }
                // Any parse or transport failure other than caller cancellation returns null, so
                // callers can tell a failed fetch from an empty result.
                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Toggle the mute state of a discussion thread on the server by PUTting to:
        ///   /api/mobile/v1/discussion/threads/{id}/mute   body {is_muted: bool, muted_until_ms: long|null, client_id}
        /// Returns true on 2xx, false on any other status or transport error.
        /// </summary>
        public async Task<bool> SetThreadMuteAsync(
            string threadId, bool isMuted, long? mutedUntilMs = null, CancellationToken ct = default)
        {
            // Blank thread ids and a missing server URL fail fast with false and no request.
            if (string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return false;
            try
            {
                string encodedThread = EncodeThreadIdPathSegments(threadId);
                if (string.IsNullOrEmpty(encodedThread)) return false;
                string url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/threads/" + encodedThread + "/mute";
                // A null mutedUntilMs is written as JSON null, so the server receives the mute
                // with no end time, not zero.
                string payloadJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    is_muted       = isMuted,
                    muted_until_ms = mutedUntilMs,
                    client_id      = _clientId,
                });
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = new StringContent(payloadJson, Encoding.UTF8, "application/json"),
                    };
                    return req;
                }, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                    return false;
                }
                return resp.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the server's listened_by value, or its status text, or "ok". It returns null on
        /// invalid input, auth failure, a non-2xx status or a parse error, so null always means the
        /// mark did not succeed.
        /// </summary>
        public async Task<string?> MarkVoiceMessageListenedAsync(
            long messageId, CancellationToken ct = default)
        {
            if (messageId <= 0 || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return null;
            try
            {
                string url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/listened";
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url), ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                    return null;
                }
                if (!resp.IsSuccessStatusCode) return null;
                string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // A 2xx response with an empty body still counts as success and returns "ok".
                if (string.IsNullOrWhiteSpace(body)) return "ok";
                using var doc = JsonDocument.Parse(body);
                // A non-blank listened_by wins. Otherwise the status field is returned, with "ok"
                // given to GetStr as the default.
                string listenedBy = GetStr(doc.RootElement, "listened_by", "");
                if (!string.IsNullOrWhiteSpace(listenedBy)) return listenedBy;
                return GetStr(doc.RootElement, "status", "ok");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Marks reactions as read for a whole thread, or for a single message when a positive
        /// messageId is given.
        /// </summary>
        public async Task<bool> MarkThreadReactionsReadAsync(
            string threadId, long? messageId = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return false;
            try
            {
                string encodedThread = EncodeThreadIdPathSegments(threadId);
                if (string.IsNullOrEmpty(encodedThread)) return false;
                string url = _auth.ServerUrl.TrimEnd('/')
                             + "/api/mobile/v1/discussion/threads/" + encodedThread + "/read-reactions";
                // The message_id parameter is added only for a positive value, so null, zero or
                // negative falls back to the whole thread.
                if (messageId.HasValue && messageId.Value > 0)
                    url += $"?message_id={messageId.Value}";
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url), ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                    return false;
                }
                return resp.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// The instance wrapper passes the signed-in username so that the own-message flag is set.
        /// The static parser can be called with any username.
        /// </summary>
        public DiscussMessageItem ParseMessageElement(JsonElement el,
            string fallbackThreadId, string fallbackProject, string fallbackTaskId)
        {
            return ParseMessageElementStatic(el, fallbackThreadId, fallbackProject, fallbackTaskId, _auth.Username);
        }

        /// <summary>
        /// Parses a discussion message JSON element into a <see cref="DiscussMessageItem"/>.
        /// Deleted rows keep their id and timestamps but drop transcription, replies, drawing links
        /// and progress data.
        /// </summary>
        internal static DiscussMessageItem ParseMessageElementStatic(
            JsonElement el, string fallbackThreadId, string fallbackProject,
            string fallbackTaskId, string myUser)
        {
            // The sender and the current user are compared case-insensitively after trimming
            // spaces and leading "@", so "@Alice" matches "alice ". A blank myUser never marks a
            // message as own.
            string senderUser = GetStr(el, "sender_username", "");
            bool isOwn = !string.IsNullOrWhiteSpace(myUser)
                         && string.Equals(senderUser.Trim().TrimStart('@'), myUser.Trim().TrimStart('@'),
                             StringComparison.OrdinalIgnoreCase);

            bool isDeleted = GetBool(el, "is_deleted", false);

            // Each timestamp is used only when it is a JSON number that fits in Int64. Strings,
            // nulls and overflowing values leave it null.
            long? deletedAt = el.TryGetProperty("deleted_at", out var deletedAtEl)
                              && deletedAtEl.ValueKind == JsonValueKind.Number
                              && deletedAtEl.TryGetInt64(out long delMs) ? delMs : (long?)null;
            long? editedAt = el.TryGetProperty("edited_at", out var editedAtEl)
                             && editedAtEl.ValueKind == JsonValueKind.Number
                             && editedAtEl.TryGetInt64(out long editMs) ? editMs : (long?)null;

            // A missing type defaults to "TEXT", which lets the video block below upgrade it to
            // "VIDEO".
            string messageType = GetStr(el, "message_type", "TEXT");
            string mediaUrl = GetStr(el, "media_url", "");
            string posterUrl = GetStr(el, "poster_url", "");
            // poster_url is preferred and thumbnail_url is the fallback. A poster inside the video
            // object replaces both.
            if (string.IsNullOrWhiteSpace(posterUrl))
                posterUrl = GetStr(el, "thumbnail_url", "");
            string imageThumbUrl = GetStr(el, "image_thumb_url", "");
            string blurThumbB64  = GetStr(el, "blur_thumb_b64", "");
            int mediaWidth = GetInt(el, "media_width", 0);
            int mediaHeight = GetInt(el, "media_height", 0);

            long videoDurationMs = GetLong(el, "video_duration_ms", 0L);
            int videoWidth = GetInt(el, "video_width", 0);
            int videoHeight = GetInt(el, "video_height", 0);
            long fileSizeBytes = GetLong(el, "file_size_bytes", 0L);

            // The nested video object fills gaps only. It supplies the media URL when none is set,
            // and each dimension, duration or size only when the top-level value is zero or less.
            if (el.TryGetProperty("video", out var video) && video.ValueKind == JsonValueKind.Object)
            {
                string videoUrl = GetStr(video, "url", "");
                if (string.IsNullOrWhiteSpace(mediaUrl) && !string.IsNullOrWhiteSpace(videoUrl))
                    mediaUrl = videoUrl;
                string videoPosterUrl = GetStr(video, "poster_url", "");
                if (!string.IsNullOrWhiteSpace(videoPosterUrl))
                    posterUrl = videoPosterUrl;
                // Each field is checked on its own, so a top-level width can stand alongside a
                // height taken from the video object.
                if (videoDurationMs <= 0) videoDurationMs = GetLong(video, "duration_ms", 0L);
                if (videoWidth <= 0) videoWidth = GetInt(video, "width", 0);
                if (videoHeight <= 0) videoHeight = GetInt(video, "height", 0);
                if (fileSizeBytes <= 0) fileSizeBytes = GetLong(video, "size", 0L);
                // An explicit non-TEXT type such as "IMAGE" is kept even when a video object is
                // present.
                if (string.IsNullOrWhiteSpace(messageType) ||
                    messageType.Equals("TEXT", StringComparison.OrdinalIgnoreCase))
                    messageType = "VIDEO";
            }

            // Derive a missing poster URL from a discussion video URL: the poster is served from
            // `/api/mobile/v1/discussion/videos/{videoId}/poster` and the bytes from
            // `/api/mobile/v1/discussion/videos/{videoId}/file`. If the URL doesn't end in /file
            // we leave it alone (it may point at an HLS playlist or some other resource).
            if (string.IsNullOrWhiteSpace(posterUrl)
                && !string.IsNullOrWhiteSpace(mediaUrl)
                && mediaUrl.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase))
            {
                // Trailing whitespace is trimmed before the suffix test. For example,
                // ".../discussion/videos/42/file" becomes ".../discussion/videos/42/poster".
                string trimmed = mediaUrl.TrimEnd();
                if (trimmed.EndsWith("/file", StringComparison.OrdinalIgnoreCase))
                    posterUrl = trimmed.Substring(0, trimmed.Length - "/file".Length) + "/poster";
            }

            // A deleted message gets a drawing id of 0, and every drawing and pin field below is
            // keyed on that id, so deleted rows carry no drawing citation.
            int linkedDrawingId = isDeleted ? 0 : GetInt(el, "linked_drawing_id", 0);

            // The same item is built for both deleted and live messages. Id, timestamps, sender
            // and the deleted flags stay on deleted rows so they keep their place in the thread.
            var deletedMsg = new DiscussMessageItem
            {
                Id               = GetLong(el, "id", 0L),
                LocalTempId      = GetStr(el, "local_temp_id", ""),
                ThreadId         = GetStr(el, "thread_id", fallbackThreadId),
                ProjectFile      = GetStr(el, "project_file", fallbackProject),
                TaskId           = GetStr(el, "task_id", fallbackTaskId),
                Sender           = senderUser,
                SenderRole       = GetStr(el, "sender_role", ""),
                MessageType      = messageType,
                Content          = GetStr(el, "content", ""),
                QuickTag         = GetStr(el, "quick_tag", ""),
                MediaUrl         = mediaUrl,
                PosterUrl        = posterUrl,
                ImageThumbUrl    = imageThumbUrl,
                BlurThumbB64     = blurThumbB64,
                MediaWidth       = mediaWidth,
                MediaHeight      = mediaHeight,
                VideoDurationMs  = videoDurationMs,
                VideoWidth       = videoWidth,
                VideoHeight      = videoHeight,
                FileName         = GetStr(el, "file_name", ""),
                FileSizeBytes    = fileSizeBytes,
                AudioDurationSeconds = GetInt(el, "audio_duration_seconds", 0),
                Transcription    = isDeleted ? string.Empty : GetStr(el, "transcription", ""),
                TranscriptionLangs = isDeleted ? string.Empty : GetStr(el, "transcription_langs", ""),
                CreatedAt        = GetLong(el, "created_at", 0L),
                IsOwnMessage     = isOwn,
                DeliveryState    = MessageDeliveryState.Sent,
                DeliveryStatus   = GetStr(el, "delivery_status", "SENT"),
                ReadBy           = GetStr(el, "read_by", ""),
                ListenedBy       = GetStr(el, "listened_by", ""),
                SenderAvatarUrl  = GetStr(el, "sender_avatar_url", ""),
                IsDeleted        = isDeleted,
                DeletedAt        = deletedAt,
                DeletedByUsername = GetStr(el, "deleted_by_username", ""),
                IsEdited         = GetBool(el, "is_edited", false),
                EditedAt         = editedAt,
                IsSilent         = GetBool(el, "is_silent", false) || GetBool(el, "silent", false),
                // Reply chain
                ReplyToId        = GetNullableLong(el, "reply_to_id")
                                  ?? GetNullableLong(el, "reply_to")      // legacy/alt field name
                                  ?? GetNullableLong(el, "parent_id"),    // another alt
                ReplyToSender    = GetStr(el, "reply_to_sender", ""),
                ReplyToContent   = GetStr(el, "reply_to_content", ""),
                ReplyCount       = isDeleted ? 0 : Math.Max(0, GetInt(el, "reply_count", 0)),
                ReplyPreviewSenders = isDeleted ? string.Empty : ParseReplyPreviewSenders(el),
                // Forward
                ForwardedFromUsername = GetStr(el, "forwarded_from_username", ""),
                ForwardedFromDate     = GetNullableLong(el, "forwarded_from_date"),
                // Drawing citation
                LinkedDrawingId       = (linkedDrawingId > 0)
                                          ? (int?)linkedDrawingId
                                          : null,
                LinkedDrawingCode     = linkedDrawingId > 0
                                          ? GetStr(el, "linked_drawing_code", "")
                                          : string.Empty,
                LinkedDrawingTitle    = linkedDrawingId > 0
                                          ? GetStr(el, "linked_drawing_title", "")
                                          : string.Empty,
                LinkedDrawingRevision = linkedDrawingId > 0
                                          ? GetStr(el, "linked_drawing_revision", "")
                                          : string.Empty,
                LinkedDrawingDiscipline = linkedDrawingId > 0
                                          ? GetStr(el, "linked_drawing_discipline", "")
                                          : string.Empty,
                // Pinned-drawing region.
                PinnedDrawingPinId    = (linkedDrawingId > 0
                                          && GetInt(el, "pinned_drawing_pin_id", 0) > 0)
                                          ? (int?)GetInt(el, "pinned_drawing_pin_id", 0)
                                          : null,
                PinnedDrawingPage     = (linkedDrawingId > 0
                                          && GetInt(el, "pinned_drawing_page", 0) > 0)
                                          ? (int?)GetInt(el, "pinned_drawing_page", 0)
                                          : null,
                PinnedDrawingZone     = linkedDrawingId > 0
                                          ? GetStr(el, "pinned_drawing_zone", "")
                                          : string.Empty,
            };

            // Submission link: a deleted message never claims one.
            int parsedSubmissionId = isDeleted ? 0 : GetInt(el, "submission_id", 0);
            // Inline progress card embedded by the server; absent means null.
            FieldProgressCardInfo? parsedProgressCard = null;
            // The progress card is parsed only for live messages whose field is a JSON object, and
            // any other shape leaves it null.
            if (!isDeleted
                && el.TryGetProperty("progress_card", out var cardEl)
                && cardEl.ValueKind == JsonValueKind.Object)
            {
                parsedProgressCard = ParseProgressCardElementStatic(cardEl);
                // Fallback: an embedded card IS the origin's submission even when the bare
                // submission_id rollup is absent.
                if (parsedSubmissionId <= 0 && parsedProgressCard != null && parsedProgressCard.SubmissionId > 0)
                    parsedSubmissionId = parsedProgressCard.SubmissionId;
            }

            // Deleted messages get a null batch id directly, without reading the field.
            string? parsedBatchId = isDeleted ? null : GetNullableStrProp(el, "progress_batch_id");
            ProgressBatchCardInfo? parsedBatchCard = null;
            // As with the single card, only an object value is parsed. Its BatchId fills the batch
            // id when the bare field is blank.
            if (!isDeleted
                && el.TryGetProperty("progress_batch_card", out var batchCardEl)
                && batchCardEl.ValueKind == JsonValueKind.Object)
            {
                parsedBatchCard = ParseProgressBatchCardElementStatic(batchCardEl);
                // Fallback: take the batch id from the embedded card when the bare field is absent.
                if (string.IsNullOrWhiteSpace(parsedBatchId) && !string.IsNullOrWhiteSpace(parsedBatchCard?.BatchId))
                    parsedBatchId = parsedBatchCard.BatchId;
            }

            // A submission id of zero or less, whether from the field or from the card fallback,
            // is stored as null, not as 0.
            deletedMsg.SubmissionId = parsedSubmissionId > 0 ? (int?)parsedSubmissionId : null;
            deletedMsg.ProgressCard = parsedProgressCard;
            deletedMsg.ProgressBatchId = parsedBatchId;
            deletedMsg.ProgressBatchCard = parsedBatchCard;
            // Reactions are parsed even for deleted messages, unlike replies, drawing links and
            // progress data.
            deletedMsg.Reactions = ParseReactions(el);

            // Every message, deleted or not, returns with delivery state Sent, because it came
            // from the server.
            return deletedMsg;
        }
    }
}
