/*
 * Implements the server calls of the discussion client: toggling reactions, batch-deleting
 * messages, clearing or deleting a thread's history, discarding calls, loading per-project
 * previews, and creating, updating and deleting to-do items. Each public method first checks its
 * input and returns a failed result without any request when the input is unusable. It then builds
 * the URL from _auth.ServerUrl with trailing slashes removed and sends through
 * SendWithBestTokenAsync, passing a factory that builds the request. Bodies are read through
 * ReadBoundedStringAsync with the MaxJsonResponseBytes limit and parsed with JsonDocument or
 * handed to shared parsers. The static helpers check and percent-encode thread ids as URL path
 * segments and turn preview JSON into DiscussProjectPreviewDto values or project snapshots.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient
    {
        /// <summary>Toggle an emoji reaction on a message.</summary>
        public async Task<DiscussReactionToggleResult> ToggleReactionAsync(long messageId, string emoji, CancellationToken ct = default)
        {
            // A non-positive id or a blank emoji returns a failed result at once, with no request
            // and with MessageId left unset.
            if (messageId <= 0 || string.IsNullOrWhiteSpace(emoji))
            {
                return new DiscussReactionToggleResult
                {
                    Success = false,
                    ErrorMessage = "Invalid reaction request.",
                };
            }

            // Surrounding whitespace is removed before the emoji is serialized into the body,
            // while the message id goes into the URL path as a number.
            var safeEmoji = emoji.Trim();
            var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/reactions";
            var body = new { emoji = safeEmoji };
            var bodyJson = JsonSerializer.Serialize(body);

            // The request is passed as a factory, so each call yields a new HttpRequestMessage,
            // since HttpClient cannot send one message instance twice. The body JSON is built once
            // above and reused by every request the factory creates.
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                },
                ct);

            // A non-success status becomes a failed result whose text comes from
            // ReadOperationErrorAsync with the "Toggle reaction" label, and the body is not
            // parsed.
            if (!resp.IsSuccessStatusCode)
            {
                var failError = await ReadOperationErrorAsync(resp, "Toggle reaction", ct);
                return new DiscussReactionToggleResult
                {
                    Success = false,
                    ErrorMessage = failError,
                    MessageId = messageId,
                };
            }

            // Only the parsing below is inside the try, so exceptions from sending or reading the
            // body reach the caller. Malformed JSON instead becomes a failed result carrying the
            // exception message.
            var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
            try
            {
                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;

                // A missing "success" field counts as success. Otherwise only JSON true, or the
                // string "true" in any case, does: {"success":"TRUE"} gives true, while
                // {"success":false} or {"success":1} gives false.
                var success = !root.TryGetProperty("success", out var okEl)
                    || okEl.ValueKind == JsonValueKind.True
                    || (okEl.ValueKind == JsonValueKind.String
                        && string.Equals(okEl.GetString(), "true", StringComparison.OrdinalIgnoreCase));

                // message_id falls back to the requested id when the response omits it, and the
                // reaction list is read from the root by ParseReactions.
                return new DiscussReactionToggleResult
                {
                    Success = success,
                    MessageId = GetLong(root, "message_id", messageId),
                    ThreadId = GetStr(root, "thread_id"),
                    Reactions = ParseReactions(root),
                };
            }
            catch (Exception ex)
            {
                return new DiscussReactionToggleResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    MessageId = messageId,
                };
            }
        }

        /// <summary>Batch-delete multiple messages.</summary>
        public async Task<DiscussDeleteMessageResult> BatchDeleteMessagesAsync(IReadOnlyList<long> messageIds, bool deleteForAll, CancellationToken ct = default)
        {
            // Null input counts as empty, non-positive ids are dropped, and duplicates are removed
            // in first-seen order, so [5, -1, 5, 7] becomes [5, 7]. If nothing is left, the method
            // returns "No messages selected." and sends no request.
            var validIds = (messageIds ?? Array.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            if (validIds.Count == 0)
                return new DiscussDeleteMessageResult { Success = false, ErrorMessage = "No messages selected." };

            var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/batch-delete";
            // BuildBatchDeleteRequestJson receives the cleaned ids, the deleteForAll flag and this
            // client's _clientId.
            var bodyJson = BuildBatchDeleteRequestJson(validIds, deleteForAll, _clientId);

            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                },
                ct);

            // On failure the result echoes the whole cleaned list, with its first id in MessageId,
            // so the caller sees which selection failed.
            if (!resp.IsSuccessStatusCode)
            {
                var failError = await ReadOperationErrorAsync(resp, "Delete messages", ct);
                return new DiscussDeleteMessageResult
                {
                    Success = false,
                    ErrorMessage = failError,
                    MessageId = validIds[0],
                    MessageIds = validIds,
                    DeleteForAll = deleteForAll,
                };
            }

            // ParseDeleteMessageResponse gets only the first id as its message id. validIds cannot
            // be empty here, because the empty case returned earlier.
            var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
            return ParseDeleteMessageResponse(jsonStr, validIds[0], deleteForAll);
        }

        /// <summary>Clear or delete all messages in a thread.</summary>
        public async Task<DiscussClearHistoryResult> ClearThreadHistoryAsync(
            string threadId,
            bool forEveryone,
            CancellationToken ct = default,
            bool deleteChat = false)
        {
            // A blank thread id is rejected before any URL is built.
            if (string.IsNullOrWhiteSpace(threadId))
                return new DiscussClearHistoryResult { Success = false, ErrorMessage = "Conversation id is required." };

            // If BuildClearThreadHistoryUrl returns null or empty, the call ends with "Invalid
            // conversation id." and no request is sent.
            var url = BuildClearThreadHistoryUrl(_auth.ServerUrl, threadId, forEveryone, _clientId, deleteChat);
            if (string.IsNullOrEmpty(url))
                return new DiscussClearHistoryResult
                {
                    Success = false,
                    ErrorMessage = "Invalid conversation id.",
                    ThreadId = threadId,
                    ForEveryone = forEveryone,
                    DeleteChat = deleteChat,
                };

            // The POST carries no body, so forEveryone, deleteChat and the client id reach the
            // server only through the URL builder.
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url),
                ct);

            if (!resp.IsSuccessStatusCode)
            {
                // The label follows deleteChat, so the error text names "Delete chat" or "Clear
                // history" to match the operation attempted.
                var failError = await ReadOperationErrorAsync(
                    resp,
                    deleteChat ? "Delete chat" : "Clear history",
                    ct);
                return new DiscussClearHistoryResult
                {
                    Success = false,
                    ErrorMessage = failError,
                    ThreadId = threadId,
                    ForEveryone = forEveryone,
                    DeleteChat = deleteChat,
                };
            }

            // Success bodies go to ParseClearThreadHistoryResponse together with the request
            // flags.
            var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
            return ParseClearThreadHistoryResponse(jsonStr, threadId, forEveryone, deleteChat);
        }

        /// <summary>Best-effort call discard over HTTP, limited to 8 seconds; failures are only traced.</summary>
        public async Task DiscardCallHttpAsync(
            string callId,
            string targetUsername,
            string reason,
            string? projectFile,
            string? taskId,
            bool isVideo,
            CancellationToken ct = default)
        {
            // A blank call id ends the method with no request. Nothing is returned either way.
            if (string.IsNullOrWhiteSpace(callId))
                return;
            try
            {
                // The linked source fires when either the caller's token is cancelled or eight
                // seconds pass. Its combined token covers both the send and the auth inspection.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
                var baseUrl = _auth.ServerUrl.TrimEnd('/');
                var url = baseUrl + "/api/v1/calls/discard";
                // The anonymous property names become the JSON keys as written, and a null
                // projectFile or taskId is serialized as JSON null.
                var body = JsonSerializer.Serialize(new
                {
                    call_id = callId,
                    target_username = targetUsername,
                    reason,
                    project_file = projectFile,
                    task_id = taskId,
                    is_video = isVideo,
                });
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json"),
                    },
                    timeoutCts.Token);
                // Only 401 and 403 are examined, through InspectSingleAuthFailureAsync. Every
                // other status, success or failure, is ignored.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, timeoutCts.Token);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the eight-second timeout and caller cancellation, is
                // traced with DiscussDiagnosticLogger.TraceSwallowed and never rethrown.
                DiscussDiagnosticLogger.TraceSwallowed("api", "discard_call_http_async", ex);
            }
        }

        /// <summary>
        /// Rejects blank text, "." and "..", and any text containing a slash, a backslash or a
        /// control character. Each pass checks the current text and then percent-decodes it once.
        /// There are at most three passes, and the loop stops early when decoding changes nothing.
        /// The final text is checked once more for being empty, "." or "..".
        /// </summary>
        internal static bool IsSafePathSegmentToken(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var candidate = value.Trim();

            // For example, "%252e%252e" decodes to "%2e%2e" in the first pass and to ".." in the
            // second, and the third pass rejects it. A plain "abc" decodes to itself, so the loop
            // breaks after one pass.
            for (var i = 0; i < 3; i++)
            {
                if (string.IsNullOrEmpty(candidate) || candidate == "." || candidate == "..")
                    return false;
                foreach (var ch in candidate)
                {
                    if (ch == '/' || ch == '\\' || ch < ' ' || ch == '\u007f')
                        return false;
                }

                string next;
                // A decoding error counts as an unsafe token.
                try { next = Uri.UnescapeDataString(candidate).Trim(); }
                catch (UriFormatException) { return false; }
                if (string.Equals(next, candidate, StringComparison.Ordinal)) break;
                candidate = next;
            }

            return !string.IsNullOrEmpty(candidate) && candidate != "." && candidate != "..";
        }

        /// <summary>
        /// Turns a thread id of one or more slash-separated parts into an escaped relative path. It
        /// returns string.Empty when the id is blank or any part is rejected.
        /// </summary>
        internal static string EncodeSafeThreadIdPathSegmentsCore(string? threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return string.Empty;

            // This check runs on the raw id before trimming, so an id ending in a newline is
            // rejected even though Trim would have removed the newline.
            foreach (var ch in threadId)
            {
                if (ch == '\\' || ch < ' ' || ch == '\u007f')
                    return string.Empty;
            }

            // Outer whitespace and slashes are dropped, and the empty parts left by doubled
            // slashes are skipped, so " /proj//a b/ " splits into ["proj", "a b"].
            var normalized = threadId.Trim().Trim('/');
            if (string.IsNullOrEmpty(normalized))
                return string.Empty;

            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return string.Empty;

            for (var i = 0; i < parts.Length; i++)
            {
                if (!IsSafePathSegmentToken(parts[i]))
                    return string.Empty;
                // Each accepted part is trimmed and fully percent-escaped, so the example above
                // yields "proj/a%20b", and the joining slashes are the only unescaped slashes in
                // the result.
                parts[i] = Uri.EscapeDataString(parts[i].Trim());
            }

            return string.Join("/", parts);
        }

        internal static DiscussProjectPreviewDto ParseProjectPreviewElement(JsonElement el, int? fallbackUnread = null)
        {
            // The default handed to GetInt for unread_count is fallbackUnread, or 0 when that is
            // null.
            var unread = GetInt(el, "unread_count", fallbackUnread ?? 0);
            return new DiscussProjectPreviewDto(
                GetStr(el, "thread_id"),
                GetStr(el, "task_id"),
                GetStr(el, "task_name"),
                GetStr(el, "wbs"),
                GetStr(el, "sender"),
                GetStr(el, "content"),
                GetStr(el, "message_type"),
                GetLong(el, "timestamp_ms"),
                GetBool(el, "is_self"),
                unread);
        }

        internal static void ApplyLastChatJson(DiscussProjectItem? proj, JsonElement lastChatEl)
        {
            // Nothing happens for a null project or for an element that is not an object.
            if (proj is null || lastChatEl.ValueKind != JsonValueKind.Object) return;
            var parsed = ParseProjectPreviewElement(lastChatEl, proj.UnreadCount);
            // Parsing uses the project's current UnreadCount as its fallback, but the count passed
            // on is null unless unread_count is actually present. A missing key therefore arrives
            // as no count rather than as the old value.
            proj.ApplyPreviewSnapshot(
                parsed.ThreadId,
                parsed.TaskId,
                parsed.TaskName,
                parsed.Wbs,
                parsed.Sender,
                parsed.Content,
                parsed.MessageType,
                parsed.TimestampMs,
                parsed.IsSelf,
                lastChatEl.TryGetProperty("unread_count", out _) ? parsed.UnreadCount : null);
        }

        /// <summary>
        /// Project-level message previews keyed by PM <c>schedule_file</c> (normalized) and by <c>id:{projectId}</c>.
        /// Returns an empty dictionary when the request fails or the response holds no previews.
        /// </summary>
        public async Task<Dictionary<string, (DiscussProjectPreviewDto? Last, int UnreadCount)>> GetProjectPreviewsAsync(
            CancellationToken ct = default)
        {
            // Keys compare case-insensitively, so "Plans/A.xml" and "plans/a.xml" share one entry.
            var map = new Dictionary<string, (DiscussProjectPreviewDto? Last, int UnreadCount)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var baseUrl = _auth.ServerUrl.TrimEnd('/');
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/mobile/v1/discussion/project-previews"),
                    ct).ConfigureAwait(false);
                // Any non-success status yields the empty map, and nothing is thrown.
                if (!resp.IsSuccessStatusCode)
                {
                    return map;
                }

                var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // An empty body, a root that is not an object, or a missing or non-array
                // "previews" all yield the empty map.
                if (string.IsNullOrWhiteSpace(jsonStr)) return map;

                using var doc = JsonDocument.Parse(jsonStr);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return map;

                if (!doc.RootElement.TryGetProperty("previews", out var pvs) || pvs.ValueKind != JsonValueKind.Array)
                {
                    return map;
                }

                foreach (var el in pvs.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;

                    // Each preview can be stored twice with the same tuple: under its normalized
                    // schedule_file and under "id:" plus its project id. A later preview with the
                    // same key overwrites an earlier one.
                    var projectId = GetInt(el, "project_id");
                    // Backslashes become slashes and outer slashes are trimmed, so "\Plans\A.xml"
                    // is stored as "Plans/A.xml". A missing value becomes "" and gets no key.
                    var sf = (GetStr(el, "schedule_file") ?? "").Replace('\\', '/').Trim('/');
                    var unreadCount = GetInt(el, "unread_count", 0);
                    DiscussProjectPreviewDto? previewDto = null;
                    if (el.TryGetProperty("last_chat", out var lc) && lc.ValueKind == JsonValueKind.Object)
                    {
                        previewDto = ParseProjectPreviewElement(lc, unreadCount);
                        // The larger count wins. An outer unread_count of 3 with last_chat
                        // reporting 5 gives 5. When last_chat gives no count of its own, the
                        // fallback of 3 passed above comes back and 3 is kept.
                        unreadCount = Math.Max(unreadCount, previewDto?.UnreadCount ?? 0);
                    }
                    var value = (previewDto, unreadCount);

                    if (!string.IsNullOrWhiteSpace(sf))
                        map[sf] = value;
                    // A project_id of zero or less gets no id key.
                    if (projectId > 0)
                        map[$"id:{projectId}"] = value;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's own token propagates.
                throw;
            }
            catch (Exception)
            {
                // Any other exception, such as a JSON error, returns the map as filled so far,
                // which may already hold entries from earlier previews.
                return map;
            }

            return map;
        }

        // ── Todo Network APIs ────────────────────────────────────────────────

        public async Task<(bool ok, DiscussTodoItem? todo, int statusCode, string Message)> CreateTodoAsync(DiscussTodoItem? item, CancellationToken ct = default)
        {
            // A null item fails with a 400 made up locally, and no request is sent.
            if (item is null) return (false, null, 400, "Invalid To-Do item.");
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = baseUrl + "/api/mobile/v1/todos";

            // The title is trimmed, and a blank due date becomes null. Priority, category and
            // recurrence go through the DiscussTodoRecurrenceHelper normalizers, and a project id
            // of zero or less is sent as null. local_id is sent only here, not in the update
            // payload.
            var payload = new Dictionary<string, object?>
            {
                ["title"] = (item.Title ?? string.Empty).Trim(),
                ["description"] = item.Description ?? string.Empty,
                ["due_date"] = string.IsNullOrWhiteSpace(item.DueDate) ? null : item.DueDate.Trim(),
                ["priority"] = DiscussTodoRecurrenceHelper.NormalizePriority(item.Priority),
                ["category"] = DiscussTodoRecurrenceHelper.NormalizeCategory(item.Category),
                ["recurrence"] = DiscussTodoRecurrenceHelper.NormalizeRule(item.Recurrence),
                ["reminder_time"] = FormatUtcIsoTimestamp(item.ReminderTimeUtcMs),
                ["is_completed"] = item.IsCompleted,
                ["project_id"] = (item.ProjectId.HasValue && item.ProjectId.Value > 0) ? item.ProjectId.Value : null,
                ["local_id"] = item.LocalId,
            };

            var json = JsonSerializer.Serialize(payload);
            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    // Every request the factory builds carries X-Client-Id set to this client's
                    // _clientId.
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);
                // A 401 is inspected before the body is read, and the response is still handled as
                // an ordinary failure afterwards.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                }
                // The body is read in both cases: on failure it supplies the error detail, and on
                // success it supplies the created to-do.
                var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // The error text comes from TryExtractDetail and passes through
                    // SanitizeAndTruncateError with a limit of 300. When the result is blank, a
                    // status-based fallback is used instead, such as "Failed to create To-Do (HTTP
                    // 422)."
                    var err = SanitizeAndTruncateError(TryExtractDetail(jsonStr), 300);
                    return (false, null, (int)resp.StatusCode, string.IsNullOrWhiteSpace(err) ? $"Failed to create To-Do (HTTP {(int)resp.StatusCode})." : err);
                }

                DiscussTodoItem? created = null;
                if (!string.IsNullOrWhiteSpace(jsonStr))
                {
                    using var doc = JsonDocument.Parse(jsonStr);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        JsonElement todoEl;
                        if (doc.RootElement.TryGetProperty("todo", out todoEl))
                        {
                            created = ParseTodoJson(todoEl, item.LocalId);
                        }
                    }
                }
                return (true, created, (int)resp.StatusCode, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any exception other than caller cancellation, including a JSON error on a
                // success response, returns failure with status code 0 and the processed exception
                // message.
                return (false, null, 0, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        public async Task<(bool ok, DiscussTodoItem? serverTodo, int statusCode, string Message)> UpdateTodoAsync(int serverId, DiscussTodoItem? item, CancellationToken ct = default)
        {
            // A non-positive server id or a null item fails with a local 400, and no request is
            // sent.
            if (serverId <= 0 || item is null) return (false, null, 400, "Invalid To-Do update target.");
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/mobile/v1/todos/{serverId}";

            // The field rules match creation except that local_id is left out. The to-do is
            // addressed by serverId in the URL and sent with PUT.
            var payload = new Dictionary<string, object?>
            {
                ["title"] = (item.Title ?? string.Empty).Trim(),
                ["description"] = item.Description ?? string.Empty,
                ["due_date"] = string.IsNullOrWhiteSpace(item.DueDate) ? null : item.DueDate.Trim(),
                ["priority"] = DiscussTodoRecurrenceHelper.NormalizePriority(item.Priority),
                ["category"] = DiscussTodoRecurrenceHelper.NormalizeCategory(item.Category),
                ["recurrence"] = DiscussTodoRecurrenceHelper.NormalizeRule(item.Recurrence),
                ["reminder_time"] = FormatUtcIsoTimestamp(item.ReminderTimeUtcMs),
                ["is_completed"] = item.IsCompleted,
                ["project_id"] = (item.ProjectId.HasValue && item.ProjectId.Value > 0) ? item.ProjectId.Value : null,
            };

            var json = JsonSerializer.Serialize(payload);
            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                }
                var jsonStr = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var err = SanitizeAndTruncateError(TryExtractDetail(jsonStr), 300);
                    // The failure text follows the creation rules, falling back to "Failed to
                    // update To-Do (HTTP n)." when the server gives no usable detail.
                    return (false, null, (int)resp.StatusCode, string.IsNullOrWhiteSpace(err) ? $"Failed to update To-Do (HTTP {(int)resp.StatusCode})." : err);
                }

                DiscussTodoItem? updated = null;
                if (!string.IsNullOrWhiteSpace(jsonStr))
                {
                    using var doc = JsonDocument.Parse(jsonStr);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        JsonElement todoEl;
                        if (doc.RootElement.TryGetProperty("todo", out todoEl))
                        {
                            updated = ParseTodoJson(todoEl, item.LocalId);
                        }
                    }
                }
                return (true, updated, (int)resp.StatusCode, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Status code 0 marks a failure raised as an exception rather than reported by an
                // HTTP status.
                return (false, null, 0, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        public async Task<(bool ok, int StatusCode)> DeleteTodoAsync(int serverId, CancellationToken ct = default)
        {
            // A non-positive id is reported as deleted with status 200, and no request is sent.
            if (serverId <= 0) return (true, 200);
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/mobile/v1/todos/{serverId}";
            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Delete, url);
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                }
                // A 404 also counts as success, so a to-do the server no longer has is treated as
                // deleted. The real status code is still returned.
                return (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound, (int)resp.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // Exceptions other than caller cancellation give (false, 0).
                return (false, 0);
            }
        }
    }
}
