/*
 * Uploads a locally staged video to the discussion server and posts it as a message, and reads and
 * writes inspection checklists and their templates. The video path runs in a fixed order: check
 * and hash the file, ask for an upload intent, PUT the bytes when the server answers UPLOADING,
 * mark the upload complete, poll until the asset is READY, then send it with a caption and an
 * optional reply. Every request goes through SendWithBestTokenAsync as a factory that builds a new
 * message, except a PUT to an upload URL on another origin. The video steps throw on any failure.
 * The checklist methods return an (Ok, value, Error) tuple and rethrow only cancellation of the
 * caller's token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Turns one outbox record into a posted video message. The stream opened below stays open for
    /// the whole method, so the bytes that are hashed come from the same open file that is later
    /// uploaded. The returned message is parsed from the send response, with the record's thread,
    /// project and task as context.
    /// </summary>
    public async Task<DiscussMessageItem> SendPrivateVideoAsync(OutboxWalRecord record, CancellationToken ct = default)
    {
        // Paths flagged by IsUncOrNetworkPath and missing files both end in the same
        // FileNotFoundException, before anything is opened.
        if (IsUncOrNetworkPath(record.LocalFilePath) || !File.Exists(record.LocalFilePath))
            throw new FileNotFoundException("Video file not found.", record.LocalFilePath);

        // The full path is resolved from the trimmed value. That resolved path is the one checked
        // for links, opened and used for the upload name.
        var fullVideoPath = Path.GetFullPath(record.LocalFilePath.Trim());
        if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fullVideoPath))
            throw new InvalidOperationException("Symbolic link or junction video upload rejected.");

        // FileShare.Read lets others open the file only for reading while this handle is held, so
        // the content cannot be rewritten between hashing and upload.
        await using var pinnedVideoStream = new FileStream(
            fullVideoPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var fileLength = pinnedVideoStream.Length;
        // Size is taken from the open stream, not the path. The upper bound is 128 × 1024 × 1024 =
        // 134,217,728 bytes, so an empty file or one a single byte over this bound fails here.
        if (fileLength <= 0 || fileLength > 128L * 1024 * 1024)
            throw new InvalidOperationException("Video file must be between 1 byte and 128 MB.");

        pinnedVideoStream.Position = 0;
        // Hashing reads the stream to its end, so every later use must rewind it. The hex digest
        // is lowercased and is the same value sent as sha256 in the intent.
        var videoSha256 = Convert.ToHexString(await SHA256.HashDataAsync(pinnedVideoStream, ct)).ToLowerInvariant();
        // The staged hash is checked only when the record carries one. It is trimmed and compared
        // without regard to case, so an uppercase staged digest still matches.
        if (!string.IsNullOrWhiteSpace(record.LocalFileSha256)
            && !string.Equals(videoSha256, record.LocalFileSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Video upload aborted: staged file hash mismatch.");
        }

        var originalName = SanitizeUploadFileName(Path.GetFileName(fullVideoPath));
        
        // 1. Request upload intent
        string clientVideoId;
        // request_id must be a GUID string. A LocalTempId that already parses is rewritten in the
        // hyphenated D form, so a braced uppercase value becomes lowercase without braces.
        if (Guid.TryParse(record.LocalTempId, out var parsedGuid))
        {
            clientVideoId = parsedGuid.ToString("D");
        }
        else
        {
            // Any other id is hashed, and the first 16 bytes, with bits masked in bytes 6 and 8,
            // become the GUID. The same LocalTempId therefore always gives the same request_id;
            // only a null LocalTempId gives a random one on each call.
            var idBytes = SHA256.HashData(Encoding.UTF8.GetBytes(record.LocalTempId ?? Guid.NewGuid().ToString("N")))[..16];
            idBytes[6] = (byte)((idBytes[6] & 0x0F) | 0x40);
            idBytes[8] = (byte)((idBytes[8] & 0x3F) | 0x80);
            clientVideoId = new Guid(idBytes).ToString("D");
        }

        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        // Null context values are sent as empty strings, and a blank ProjectFile is sent as
        // NON_PROJECT.
        var intentPayload = new
        {
            request_id = clientVideoId,
            context = new
            {
                kind = "discussion",
                thread_id = record.ThreadId ?? string.Empty,
                project_file = string.IsNullOrWhiteSpace(record.ProjectFile) ? "NON_PROJECT" : record.ProjectFile,
                task_id = record.TaskId ?? string.Empty,
                task_name = record.TaskName ?? string.Empty,
                wbs = record.Wbs ?? string.Empty
            },
            file_name = originalName,
            size = fileLength,
            sha256 = videoSha256
        };

        // The payload is serialized inside the factory, so every request message the factory
        // builds carries its own content object.
        using var intentResp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/mobile/v1/discussion/videos/upload-intent")
            {
                Content = new StringContent(JsonSerializer.Serialize(intentPayload), Encoding.UTF8, "application/json")
            }, ct, null, HttpCompletionOption.ResponseContentRead);

        if (!intentResp.IsSuccessStatusCode)
        {
            // On 401 or 403 the auth inspection runs first; then the status code and the server's
            // detail text are thrown.
            if (intentResp.StatusCode == HttpStatusCode.Unauthorized || intentResp.StatusCode == HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(intentResp, ct);
            var body = await SafeReadBodyAsync(intentResp, ct);
            throw new InvalidOperationException($"Video intent failed ({(int)intentResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(body) ?? body, 300)}");
        }

        // The body is read under the MaxJsonResponseBytes cap before it is parsed.
        var intentBody = await ReadBoundedStringAsync(intentResp.Content, MaxJsonResponseBytes, ct);
        if (string.IsNullOrWhiteSpace(intentBody))
            throw new InvalidOperationException("Video intent returned an empty response.");

        using var intentDoc = JsonDocument.Parse(intentBody);
        var intentRoot = intentDoc.RootElement;
        var assetId = GetStr(intentRoot, "id");
        var status = GetStr(intentRoot, "state");
        // The state decides the next step: UPLOADING means the bytes must be sent, and any other
        // value skips upload and completion and goes straight to polling.
        var uploadUrl = GetStr(intentRoot, "upload_url");

        // Every later URL is built from this id, so nothing can proceed without it.
        if (string.IsNullOrWhiteSpace(assetId))
            throw new InvalidOperationException("Missing video asset id from server.");

        // 2. Upload if needed
        if (string.Equals(status, "UPLOADING", StringComparison.OrdinalIgnoreCase))
        {
            // A blank result from ResolveAbsoluteUrl is the only way the returned upload URL is
            // rejected at this point.
            var absUploadUrl = ResolveAbsoluteUrl(uploadUrl);
            if (string.IsNullOrWhiteSpace(absUploadUrl))
                throw new InvalidOperationException("Server returned an untrusted video upload URL.");

            var uploadHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A header is copied only if its value is a non-blank string, free of CR, LF and NUL,
            // and IsAllowedUploadHeaderName accepts its name. The dictionary ignores case, so a
            // later name that differs only in case replaces an earlier one.
            if (intentRoot.TryGetProperty("upload_headers", out var headersEl) && headersEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in headersEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(value)
                            && IsAllowedUploadHeaderName(prop.Name)
                            && value.IndexOfAny(['\r', '\n', '\0']) < 0)
                        {
                            uploadHeaders[prop.Name] = value.Trim();
                        }
                    }
                }
            }

            HttpResponseMessage? putResp;
            // Uploads to the server's own origin go through SendWithBestTokenAsync on _mediaHttp.
            // Uploads to any other origin are sent directly with _mediaHttp and never pass through
            // that method.
            if (IsSameServerOrigin(absUploadUrl))
            {
                putResp = await SendWithBestTokenAsync(
                    () =>
                    {
                        // Rewinding inside the factory makes every request it builds read the file
                        // from byte zero, not from where hashing or an earlier send left the
                        // stream.
                        pinnedVideoStream.Position = 0;
                        return BuildStreamPutRequest(absUploadUrl, uploadHeaders, pinnedVideoStream, fileLength, 1);
                    },
                    ct,
                    _mediaHttp,
                    HttpCompletionOption.ResponseContentRead);
            }
            else
            {
                // Rewinds after hashing so the PUT body starts at byte zero.
                pinnedVideoStream.Position = 0;
                using var req = new HttpRequestMessage(HttpMethod.Put, absUploadUrl);
                var sc = new StreamContent(new NonClosingStream(pinnedVideoStream), 81920);
                // The server's Content-Type is used when it is given and parses. A missing or
                // unparseable value falls back to application/octet-stream.
                var putContentType = uploadHeaders.TryGetValue("Content-Type", out var ct1) ? ct1 : "application/octet-stream";
                sc.Headers.ContentType = MediaTypeHeaderValue.TryParse(putContentType, out var mediaType)
                    ? mediaType
                    : new MediaTypeHeaderValue("application/octet-stream");
                foreach (var kv in uploadHeaders)
                {
                    // Content-Type is already set on the content headers, so it is left out of the
                    // request headers.
                    if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                req.Content = sc;
                putResp = await _mediaHttp.SendAsync(req, ct);
            }

            // Both branches lead here, so the PUT response is disposed whichever path produced it.
            using (putResp)
            {
                if (!putResp.IsSuccessStatusCode)
                {
                    // Auth inspection runs only for same-origin failures. A failure from another
                    // origin throws with the status code alone and no body.
                    if (IsSameServerOrigin(absUploadUrl)
                        && (putResp.StatusCode == HttpStatusCode.Unauthorized || putResp.StatusCode == HttpStatusCode.Forbidden))
                    {
                        await InspectSingleAuthFailureAsync(putResp, ct).ConfigureAwait(false);
                    }

                    throw new InvalidOperationException($"Video upload failed ({(int)putResp.StatusCode}).");
                }
            }

            // 3. Complete
            using var completeResp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/mobile/v1/discussion/videos/{Uri.EscapeDataString(assetId)}/complete"),
                ct, _mediaHttp, HttpCompletionOption.ResponseContentRead);
            
            // Completion is requested only when this client uploaded the bytes itself.
            if (!completeResp.IsSuccessStatusCode)
            {
                if (completeResp.StatusCode == HttpStatusCode.Unauthorized || completeResp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(completeResp, ct);
                var body = await SafeReadBodyAsync(completeResp, ct);
                throw new InvalidOperationException($"Video completion failed ({(int)completeResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(body) ?? body, 300)}");
            }
        }

        // 4. Poll for READY state (up to 90 attempts, one second apart)
        bool isReady = false;
        // Polls at most 90 times, waiting one second after each answer that is not final, so a
        // stuck asset fails after roughly 90 seconds plus request time. Any state other than
        // READY, FAILED or CANCELED, including a missing state, keeps the loop going.
        for (int attempt = 0; attempt < 90; attempt++)
        {
            using var statusResp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/mobile/v1/discussion/videos/{Uri.EscapeDataString(assetId)}"),
                ct);
            
            if (!statusResp.IsSuccessStatusCode)
            {
                if (statusResp.StatusCode == HttpStatusCode.Unauthorized || statusResp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(statusResp, ct);
                // A failed status check ends the whole send without reading the response body.
                throw new InvalidOperationException($"Video status check failed ({(int)statusResp.StatusCode}).");
            }

            var statusBody = await ReadBoundedStringAsync(statusResp.Content, MaxJsonResponseBytes, ct);
            if (string.IsNullOrWhiteSpace(statusBody))
                throw new InvalidOperationException("Video status returned an empty response.");
            using var statusDoc = JsonDocument.Parse(statusBody);
            var state = GetStr(statusDoc.RootElement, "state");

            if (string.Equals(state, "READY", StringComparison.OrdinalIgnoreCase))
            {
                isReady = true;
                break;
            }
            if (string.Equals(state, "FAILED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "CANCELED", StringComparison.OrdinalIgnoreCase))
            {
                // The server's error text is used when present, otherwise the default message;
                // either one is cut to 300 characters.
                throw new InvalidOperationException(SanitizeAndTruncateError(GetStr(statusDoc.RootElement, "error", "Video processing failed."), 300));
            }

            // The delay observes ct, so cancelling during polling throws at once instead of
            // waiting out the loop.
            await Task.Delay(1000, ct);
        }

        // isReady stays false only when all 90 attempts ran without seeing READY.
        if (!isReady)
            throw new TimeoutException("Timed out waiting for server video processing.");

        // 5. Send
        var sendPayload = new Dictionary<string, object?>()
        {
            ["caption"] = record.Content ?? string.Empty
        };
        // Attach reply target when set.
        var hasReply = record.ReplyToId.HasValue && record.ReplyToId.Value > 0;
        if (hasReply)
        {
            // The ! is covered by the HasValue check above. A ReplyToId of zero or below leaves
            // the payload with the caption only.
            sendPayload["reply_to_id"] = record.ReplyToId!.Value;
            if (!string.IsNullOrWhiteSpace(record.ReplyToSender))
                sendPayload["reply_to_sender"] = record.ReplyToSender;
            if (!string.IsNullOrWhiteSpace(record.ReplyToContent))
                sendPayload["reply_to_content"] = record.ReplyToContent;
        }

        // The URL is built once and shared by the first send and the retry.
        var sendUrl = $"{baseUrl}/api/mobile/v1/discussion/videos/{Uri.EscapeDataString(assetId)}/send";
        using var sendResp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, sendUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(sendPayload), Encoding.UTF8, "application/json")
            }, ct);

        // Compatibility: if an older server rejects reply_to_id on this endpoint, retry
        // without reply metadata so video send still succeeds.
        if (hasReply && sendResp.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            // The 422 response is disposed before the retry. The using declaration disposes it
            // again when the method exits, which has no further effect.
            sendResp.Dispose();
            // The retry body holds only the caption, so reply_to_id, the sender and the quoted
            // content are all dropped.
            var minimalBody = JsonSerializer.Serialize(new
            {
                caption = record.Content ?? string.Empty
            });
            using var retryResp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, sendUrl)
                {
                    Content = new StringContent(minimalBody, Encoding.UTF8, "application/json")
                }, ct);
            // The retry gets a single attempt; any failure, including a second 422, throws.
            if (!retryResp.IsSuccessStatusCode)
            {
                if (retryResp.StatusCode == HttpStatusCode.Unauthorized || retryResp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(retryResp, ct);
                var retryBody = await SafeReadBodyAsync(retryResp, ct);
                throw new InvalidOperationException($"Video send failed ({(int)retryResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(retryBody) ?? retryBody, 300)}");
            }

            var retryRespBody = await ReadBoundedStringAsync(retryResp.Content, MaxJsonResponseBytes, ct);
            if (string.IsNullOrWhiteSpace(retryRespBody))
                throw new InvalidOperationException("Video send returned an empty response.");
            using var retryDoc = JsonDocument.Parse(retryRespBody);
            return ParseMessageElement(retryDoc.RootElement, record.ThreadId ?? string.Empty, record.ProjectFile ?? string.Empty, record.TaskId ?? string.Empty);
        }

        // -- Common error path on non-retry send --
        if (!sendResp.IsSuccessStatusCode)
        {
            // A 422 on a send without reply metadata ends up here like any other failure.
            if (sendResp.StatusCode == HttpStatusCode.Unauthorized || sendResp.StatusCode == HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(sendResp, ct);
            var body = await SafeReadBodyAsync(sendResp, ct);
            throw new InvalidOperationException($"Video send failed ({(int)sendResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(body) ?? body, 300)}");
        }

        var sendBody = await ReadBoundedStringAsync(sendResp.Content, MaxJsonResponseBytes, ct);
        if (string.IsNullOrWhiteSpace(sendBody))
            throw new InvalidOperationException("Video send returned an empty response.");
        using var sendDoc = JsonDocument.Parse(sendBody);

        // ThreadId, ProjectFile and TaskId are passed with nulls turned into empty strings, the
        // same as on the retry path.
        return ParseMessageElement(sendDoc.RootElement, record.ThreadId ?? string.Empty, record.ProjectFile ?? string.Empty, record.TaskId ?? string.Empty);
    }

        /// <summary>
        /// Lists templates, filtered by whichever arguments are non-blank. A failure comes back as
        /// Ok false with an empty list and a message, not as an exception.
        /// </summary>
        public async Task<(bool Ok, List<InspectionTemplateDto> Templates, string Error)> GetInspectionTemplatesAsync(
        string? taskName = null,
        string? taskWbs = null,
        string? trade = null,
        string? search = null,
        CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var queryParts = new List<string>();

        if (!string.IsNullOrWhiteSpace(taskName)) queryParts.Add("task_name=" + Uri.EscapeDataString(taskName.Trim()));
        if (!string.IsNullOrWhiteSpace(taskWbs)) queryParts.Add("task_wbs=" + Uri.EscapeDataString(taskWbs.Trim()));
        // A trade of "all", in any letter case, means no filter and is left out of the query.
        if (!string.IsNullOrWhiteSpace(trade) && !string.Equals(trade, "all", StringComparison.OrdinalIgnoreCase))
            queryParts.Add("trade=" + Uri.EscapeDataString(trade.Trim()));
        if (!string.IsNullOrWhiteSpace(search)) queryParts.Add("search=" + Uri.EscapeDataString(search.Trim()));

        // Example: taskName " Pour slab " with trade "all" gives
        // .../api/v1/checklists/templates?task_name=Pour%20slab. With no filters, the URL has no
        // query string.
        var url = $"{baseUrl}/api/v1/checklists/templates" + (queryParts.Count > 0 ? "?" + string.Join("&", queryParts) : string.Empty);

        try
        {
            using (var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct, null, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                // The auth inspection does not stop the method: a 401 or 403 still reads the body
                // and returns an error tuple.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);

                // The body is read before the status check so that ExtractChecklistError can use
                // it.
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ExtractChecklistError(body, resp.StatusCode);
                    return (false, new List<InspectionTemplateDto>(), errMsg);
                }

                using var doc = JsonDocument.Parse(body);
                var templates = new List<InspectionTemplateDto>();
                // A reply without a templates array still counts as success, with an empty list.
                if (doc.RootElement.TryGetProperty("templates", out var tplElem) && tplElem.ValueKind == JsonValueKind.Array)
                {
                    templates = JsonSerializer.Deserialize<List<InspectionTemplateDto>>(tplElem.GetRawText()) ?? new List<InspectionTemplateDto>();
                }
                return (true, templates, string.Empty);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token is rethrown. A cancellation from any
            // other source, such as a timeout, fails the filter and is returned as an error tuple.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, malformed JSON included, is logged, and its message is cut to 300
            // characters for the tuple.
            DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(GetInspectionTemplatesAsync), ex);
            return (false, new List<InspectionTemplateDto>(), SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Lists the checklists for a project, task or thread. It builds its query and handles errors
    /// the same way as the template lookup.
    /// </summary>
    public async Task<(bool Ok, List<InspectionChecklistSummaryDto> Checklists, string Error)> GetTaskChecklistsAsync(
        int? projectId = null,
        string? projectFile = null,
        string? taskId = null,
        string? taskWbs = null,
        string? threadId = null,
        CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var queryParts = new List<string>();

        // A projectId of zero or below counts as absent. For example, projectId 12 with taskId "T
        // 1" gives ?project_id=12&task_id=T%201.
        if (projectId.HasValue && projectId.Value > 0) queryParts.Add($"project_id={projectId.Value}");
        if (!string.IsNullOrWhiteSpace(projectFile)) queryParts.Add("project_file=" + Uri.EscapeDataString(projectFile.Trim()));
        if (!string.IsNullOrWhiteSpace(taskId)) queryParts.Add("task_id=" + Uri.EscapeDataString(taskId.Trim()));
        if (!string.IsNullOrWhiteSpace(taskWbs)) queryParts.Add("task_wbs=" + Uri.EscapeDataString(taskWbs.Trim()));
        if (!string.IsNullOrWhiteSpace(threadId)) queryParts.Add("thread_id=" + Uri.EscapeDataString(threadId.Trim()));

        var url = $"{baseUrl}/api/v1/checklists" + (queryParts.Count > 0 ? "?" + string.Join("&", queryParts) : string.Empty);

        try
        {
            using (var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct, null, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);

                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ExtractChecklistError(body, resp.StatusCode);
                    return (false, new List<InspectionChecklistSummaryDto>(), errMsg);
                }

                using var doc = JsonDocument.Parse(body);
                var checklists = new List<InspectionChecklistSummaryDto>();
                // A missing or non-array checklists property gives Ok true with an empty list.
                if (doc.RootElement.TryGetProperty("checklists", out var clElem) && clElem.ValueKind == JsonValueKind.Array)
                {
                    checklists = JsonSerializer.Deserialize<List<InspectionChecklistSummaryDto>>(clElem.GetRawText()) ?? new List<InspectionChecklistSummaryDto>();
                }
                return (true, checklists, string.Empty);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(GetTaskChecklistsAsync), ex);
            return (false, new List<InspectionChecklistSummaryDto>(), SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Fetches one checklist. An id of zero or below returns an error at once, without sending any
    /// request.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistDetailDto? Checklist, string Error)> GetChecklistDetailAsync(int checklistId, CancellationToken ct = default)
    {
        if (checklistId <= 0)
            return (false, null, "Invalid checklist ID.");

        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/v1/checklists/{checklistId}";

        try
        {
            // Unlike the list methods, a 401 or 403 here goes straight to the error tuple with no
            // auth inspection.
            using (var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct, null, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ExtractChecklistError(body, resp.StatusCode);
                    return (false, null, errMsg);
                }

                // ExtractChecklistObject turns the success body into the returned detail.
                return (true, ExtractChecklistObject(body), string.Empty);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(GetChecklistDetailAsync), ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Creates a checklist. The request is serialized once, outside the try block, so a
    /// serialization exception reaches the caller instead of becoming an error tuple.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistDetailDto? Checklist, string Error)> CreateChecklistAsync(CreateInspectionChecklistRequest request, CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/v1/checklists";
        var json = JsonSerializer.Serialize(request);

        try
        {
            using (var resp = await SendWithBestTokenAsync(() => {
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // Every request the factory builds gets the X-Client-Id header from _clientId,
                // along with the shared JSON body string.
                req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                return req;
            }, ct, null, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ExtractChecklistError(body, resp.StatusCode);
                    return (false, null, errMsg);
                }

                return (true, ExtractChecklistObject(body), string.Empty);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(CreateChecklistAsync), ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Replaces a checklist by id with a PUT. checklistId has no range check here and goes into the
    /// URL as given; serialization and error handling match CreateChecklistAsync.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistDetailDto? Checklist, string Error)> UpdateChecklistAsync(int checklistId, UpdateInspectionChecklistRequest request, CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/v1/checklists/{checklistId}";
        var json = JsonSerializer.Serialize(request);

        try
        {
            using (var resp = await SendWithBestTokenAsync(() => {
                var req = new HttpRequestMessage(HttpMethod.Put, url)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                return req;
            }, ct, null, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var errMsg = ExtractChecklistError(body, resp.StatusCode);
                    return (false, null, errMsg);
                }

                // The returned checklist is read from the response body, not taken from the
                // request that was sent.
                return (true, ExtractChecklistObject(body), string.Empty);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(UpdateChecklistAsync), ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }
}
