/*
 * DiscussApiClient calls that the other partial files and the session call and no file held: the
 * projects list, the detailed field-progress submit and the batch review it and the approve/reject
 * wrappers use, the resumable attachment upload (intent, parts, complete), the PUT request builder
 * of the video upload, and the server-side proxy fetch of external preview images.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>Outcome of one progress submit: the positional part is what the session deconstructs.</summary>
public sealed record FieldProgressSubmitApiResult(bool ok, int submissionId, string respStatus, string error, bool queueEligible)
{
    /// <summary>
    /// Kept outside the positional parameters, so deconstructing the result never yields it. It is
    /// set only where the server answered; the exception paths leave it at 0.
    /// </summary>
    public int statusCode { get; init; }
}

public sealed partial class DiscussApiClient
{
    /// <summary>The user's projects (GET /api/desktop/v1/projects), each with its last chat preview when the server sends one.</summary>
    public async Task<DiscussFetchResult<DiscussProjectItem>> GetProjectsWithStatusAsync(CancellationToken ct = default)
    {
        string url = _auth.ServerUrl.TrimEnd('/') + "/api/desktop/v1/projects";
        // A factory is passed instead of a message because an HttpRequestMessage can be sent only
        // once, so the helper can build a fresh one for each send.
        using var response = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        int statusCode = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // Unlike the submit and review calls, this inspects every non-success answer, not just
            // 401 and 403. ErrorMessage then reports LastSyncError as it stands after that call.
            await InspectSingleAuthFailureAsync(response, ct, false).ConfigureAwait(false);
            // The transient flag marks retryable failures. For example, 408, 429, 503 and a status
            // of 0 count as transient; 404 does not.
            return new DiscussFetchResult<DiscussProjectItem>
            {
                Success = false,
                HttpStatusCode = statusCode,
                IsTransientError = statusCode == 408 || statusCode == 429 || statusCode >= 500 || statusCode == 0,
                ErrorMessage = LastSyncError
            };
        }

        // A body over MaxJsonResponseBytes reads as an empty string. That gives a successful
        // result with no projects rather than an error.
        string json = await ReadBoundedStringAsync(response.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        var items = new List<DiscussProjectItem>();
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON is not caught here, so JsonException reaches the caller.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The server may send either a bare array or an object that wraps the array under
            // "projects". Any other root shape yields an empty list.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("projects", out var inner))
                root = inner;
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in root.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var proj = new DiscussProjectItem
                    {
                        Id = GetInt(el, "id", 0),
                        Name = GetStr(el, "name", ""),
                        ScheduleFile = GetStr(el, "schedule_file", ""),
                        RevCode = GetStr(el, "rev_code", ""),
                        UnreadCount = GetInt(el, "unread_count", 0)
                    };
                    // Only non-blank string entries are kept. Nulls, numbers and empty strings in
                    // revision_files are dropped.
                    if (el.TryGetProperty("revision_files", out var revs) && revs.ValueKind == JsonValueKind.Array)
                        foreach (var r in revs.EnumerateArray())
                            if (r.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(r.GetString()))
                                proj.RevisionFiles.Add(r.GetString()!);
                    if (el.TryGetProperty("last_chat", out var lc))
                        ApplyLastChatJson(proj, lc);
                    // A project is listed only when its EffectiveFileKey is non-blank, after the
                    // revision files and last chat have been applied.
                    if (!string.IsNullOrWhiteSpace(proj.EffectiveFileKey))
                        items.Add(proj);
                }
            }
        }
        return new DiscussFetchResult<DiscussProjectItem> { Success = true, Items = items, HttpStatusCode = statusCode };
    }

    /// <summary>Signs out every other device of this account (each one through TerminateSessionAsync); answers how many.</summary>
    public async Task<(bool Success, int Count, string Error)> TerminateOtherSessionsAsync(CancellationToken ct = default)
    {
        var list = await GetActiveSessionsAsync(ct).ConfigureAwait(false);
        if (!list.Success) return (false, 0, string.IsNullOrWhiteSpace(list.ErrorMessage) ? "Could not load the signed-in devices." : list.ErrorMessage);
        int count = 0;
        string error = string.Empty;
        // The current device is skipped if either its IsCurrent flag is set or its id matches
        // CurrentSessionId, so one of the two is enough.
        foreach (var s in list.Sessions.Where(s => !s.IsCurrent && !string.Equals(s.Id, list.CurrentSessionId, StringComparison.Ordinal)))
        {
            var (ok, msg) = await TerminateSessionAsync(s.Id, ct).ConfigureAwait(false);
            if (ok) count++;
            else error = msg;
        }
        // Partial success still counts as success. With three other sessions, two ended and one
        // refused, the result is (true, 2, message of the refusal). If all three fail, it is
        // (false, 0, the last message). If there are no other sessions, it is (true, 0, ""). Only
        // the last failure message is kept.
        return (error.Length == 0 || count > 0, count, error);
    }

    /// <summary>
    /// POST /api/mobile/v1/schedule/progress/submit. Answers the server's submission id and status;
    /// a failure says whether it may be queued for a later resend (transient network or status).
    /// </summary>
    public async Task<FieldProgressSubmitApiResult> SubmitFieldProgressDetailedAsync(
        FieldProgressSubmitRequestModel req, string clientRequestId, CancellationToken ct = default)
    {
        // The anonymous object's property names are the snake_case wire names. client_request_id
        // travels with every submit.
        string payloadJson = JsonSerializer.Serialize(new
        {
            project_file = req.ProjectFile,
            task_id = req.TaskId,
            row_task_id = req.RowTaskId,
            wbs = req.Wbs,
            task_name = req.TaskName,
            status_date_iso = req.StatusDateIso,
            new_percent = req.NewPercent,
            current_percent = req.CurrentPercent,
            planned_percent = req.PlannedPercent,
            notes = req.Notes,
            delay_category = req.DelayCategory,
            delay_reason = req.DelayReason,
            photo_evidence_uri = req.PhotoEvidenceUri,
            apply_to_ms_project = req.ApplyToMsProject,
            post_summary_to_chat = req.PostSummaryToChat,
            previous_percent = req.PreviousPercent,
            start_percent = req.StartPct,
            submitted_by = req.SubmittedBy,
            planned_start_date = req.PlannedStartDate,
            planned_finish_date = req.PlannedFinishDate,
            is_automatic_monthly_update = req.IsAutomaticMonthlyUpdate,
            client_request_id = clientRequestId
        });
        string url = BuildScheduleProgressSubmitUrl(_auth.ServerUrl);
        try
        {
            using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
            }, ct).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                // Only 401 and 403 go through the auth inspection. Other error statuses just
                // produce a message.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                // The server's detail text is extracted from the body and cut to 300 characters. A
                // blank detail falls back to a generic message carrying the HTTP code.
                string detail = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, ct).ConfigureAwait(false)), 300);
                return new FieldProgressSubmitApiResult(false, 0, string.Empty,
                    string.IsNullOrWhiteSpace(detail) ? $"Progress submit returned HTTP {code}." : detail,
                    IsTransientProgressSubmitFailure(null, resp.StatusCode)) { statusCode = code };
            }

            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            int submissionId = 0;
            string status = "submitted";
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // The id comes from submission_id, else id, else 0. For example, {"id": 42}
                    // gives 42.
                    submissionId = GetInt(doc.RootElement, "submission_id", GetInt(doc.RootElement, "id", 0));
                    // A success body without a status, or an empty body, reports "submitted".
                    status = GetStr(doc.RootElement, "status", status);
                }
            }
            return new FieldProgressSubmitApiResult(true, submissionId, status, string.Empty, false) { statusCode = code };
        }
        catch (JsonException)
        {
            // Reached when the success body cannot be parsed. This is not queue-eligible, because
            // the server did answer, and statusCode stays 0.
            return new FieldProgressSubmitApiResult(false, 0, string.Empty, "Server returned an unreadable progress answer.", false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && IsTransientProgressSubmitFailure(ex, null))
        {
            // Only transient exceptions become a queue-eligible result. Cancellation by ct and
            // non-transient exceptions propagate to the caller.
            return new FieldProgressSubmitApiResult(false, 0, string.Empty, "Cloud is not reachable. " + SanitizeAndTruncateError(ex.Message, 200), true);
        }
    }

    /// <summary>POST /api/mobile/v1/schedule/progress/approve with one action ("approve"/"reject") for all ids.</summary>
    private async Task<(bool ok, string error)> ReviewFieldProgressBatchAsync(
        string projectFile, string? statusDateIso, IReadOnlyList<int> submissionIds, string action,
        string? reviewNotes, string clientRequestId, CancellationToken ct = default)
    {
        // Non-positive and repeated ids are removed before sending. For example, [3, 0, 3, -1, 5]
        // becomes [3, 5].
        var ids = (submissionIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToArray();
        // Nothing is sent when no valid id remains or the project file is blank.
        if (ids.Length == 0 || string.IsNullOrWhiteSpace(projectFile))
            return (false, "Missing project or submission ID.");
        // The action string is sent under the property name "action", and null review notes are
        // sent as an empty string.
        string payloadJson = JsonSerializer.Serialize(new
        {
            project_file = projectFile.Trim(),
            status_date = statusDateIso,
            submission_ids = ids,
            action,
            review_notes = reviewNotes ?? string.Empty,
            client_request_id = clientRequestId
        });
        string url = BuildScheduleProgressApproveUrl(_auth.ServerUrl);
        try
        {
            using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
            }, ct).ConfigureAwait(false);
            // Any 2xx counts as done, and the body is not read.
            if (resp.IsSuccessStatusCode) return (true, string.Empty);
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            string detail = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, ct).ConfigureAwait(false)), 300);
            return (false, string.IsNullOrWhiteSpace(detail) ? $"Progress review returned HTTP {(int)resp.StatusCode}." : detail);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && IsTransientProgressSubmitFailure(ex, null))
        {
            // A transient exception gives a fixed message without the exception text. Other
            // exceptions and caller cancellation propagate.
            return (false, "Cloud is not reachable. Try again when connected.");
        }
    }

    /// <summary>A PUT of the whole pinned stream with the upload headers the server handed out (Content-Type on the content).</summary>
    private static HttpRequestMessage BuildStreamPutRequest(
        string url, IReadOnlyDictionary<string, string> headers, Stream stream, long length, int bufferMultiplier)
    {
        // The buffer is 81920 bytes times the multiplier, with a floor of one. For example, a
        // multiplier of 4 gives 327680, and 0 or a negative value gives 81920.
        var content = new StreamContent(new NonClosingStream(stream), 81920 * Math.Max(1, bufferMultiplier));
        // The exact key "Content-Type" is looked up, so matching depends on the dictionary's
        // comparer. A missing or unparseable value becomes application/octet-stream.
        var contentType = headers.TryGetValue("Content-Type", out var ctype) ? ctype : "application/octet-stream";
        content.Headers.ContentType = MediaTypeHeaderValue.TryParse(contentType, out var mt)
            ? mt
            : new MediaTypeHeaderValue("application/octet-stream");
        // The length is set explicitly instead of being derived from the stream.
        content.Headers.ContentLength = length;
        var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
        foreach (var kv in headers)
        {
            // Content-Type is skipped case-insensitively because it is already on the content. Any
            // other content-level header is refused by TryAddWithoutValidation on request headers
            // and dropped without error.
            if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }
        return req;
    }

    /// <summary>
    /// Uploads the record's local file as a resumable multipart upload: an intent
    /// (POST /discussion/attachments/upload-intent) or the stored one, its part URLs, each part not yet
    /// in <see cref="OutboxWalRecord.UploadedPartETags"/> (checkpointed after every part), then
    /// POST /discussion/attachments/{id}/complete. A server without upload intents (404/405) takes the
    /// plain multipart upload.
    /// </summary>
    public async Task<DiscussUploadResult> UploadAttachmentViaIntentAsync(
        OutboxWalRecord record,
        IProgress<(long bytesRead, long totalBytes)>? progress,
        Action<string, int, IReadOnlyDictionary<int, string>>? checkpoint,
        CancellationToken ct = default)
    {
        // A null path becomes empty and so fails the existence check. UNC and network paths are
        // reported as not found before the file system is touched.
        string path = record.LocalFilePath ?? string.Empty;
        if (IsUncOrNetworkPath(path) || !File.Exists(path))
            return new DiscussUploadResult { Success = false, ErrorMessage = "File not found." };
        var fullPath = Path.GetFullPath(path.Trim());
        // Symlinks, junctions and disallowed extensions are refused using the normalized full
        // path.
        if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fullPath)
            || !DiscussAttachmentPolicy.IsAllowedUploadExtension(Path.GetExtension(fullPath)))
            return new DiscussUploadResult { Success = false, ErrorMessage = "File extension is blocked by security policy." };

        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var safeName = SanitizeUploadFileName(!string.IsNullOrWhiteSpace(record.FileName) ? record.FileName : Path.GetFileName(fullPath));
        // One read handle is kept open for the whole upload. Every part, and the plain-upload
        // fallback, reads from it, and the size check uses its length.
        await using var pinned = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        long total = pinned.Length;
        // The limit is shown in whole MB by integer division.
        if (total <= 0 || total > MaxMediaDownloadBytes)
            return new DiscussUploadResult { Success = false, ErrorMessage = $"File must be between 1 byte and {MaxMediaDownloadBytes / (1024 * 1024)} MB." };

        // ETags already stored on the record let a retried upload skip parts the server has.
        var etags = record.UploadedPartETags ?? new Dictionary<int, string>();
        Dictionary<int, string> partUrls;
        if (string.IsNullOrWhiteSpace(record.UploadIntentId))
        {
            string intentJson = JsonSerializer.Serialize(new
            {
                thread_id = record.ThreadId,
                file_name = safeName,
                file_size_bytes = total,
                content_type = GuessMimeType(safeName),
                message_type = record.MessageType,
                sha256 = record.LocalFileSha256
            });
            using var intentResp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/mobile/v1/discussion/attachments/upload-intent")
            {
                Content = new StringContent(intentJson, Encoding.UTF8, "application/json")
            }, ct).ConfigureAwait(false);
            // A server answering 404 or 405 to the intent gets the plain multipart upload from the
            // same open stream. No intent state is written to the record in that case.
            if (intentResp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
                return await UploadMediaFromPinnedStreamAsync(record.ThreadId, fullPath, pinned, record.MessageType, ct,
                    record.LocalFileSha256, safeName).ConfigureAwait(false);
            if (!intentResp.IsSuccessStatusCode)
            {
                if (intentResp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(intentResp, ct).ConfigureAwait(false);
                var err = await SafeReadBodyAsync(intentResp, ct).ConfigureAwait(false);
                return new DiscussUploadResult { Success = false, ErrorMessage = $"Upload failed ({(int)intentResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(err) ?? err, 300)}" };
            }
            // A missing part_size_bytes means 8 MiB parts.
            using var intentDoc = JsonDocument.Parse(await ReadBoundedStringAsync(intentResp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false));
            record.UploadIntentId = GetStr(intentDoc.RootElement, "upload_id", "");
            record.UploadPartSizeBytes = GetInt(intentDoc.RootElement, "part_size_bytes", 8 * 1024 * 1024);
            partUrls = ParsePartUrlMap(intentDoc.RootElement);
            // A new intent makes any earlier ETags meaningless, so they are dropped before any
            // part is sent.
            etags.Clear();
            // By this point the record's intent id and part size have already been overwritten
            // with the server's values.
            if (string.IsNullOrWhiteSpace(record.UploadIntentId))
                return new DiscussUploadResult { Success = false, ErrorMessage = "Upload failed: the server gave no upload id." };
        }
        else
        {
            // A stored intent keeps its ETags, and only fresh part URLs are requested.
            partUrls = await RefreshAttachmentPartUrlsAsync(record.UploadIntentId, ct).ConfigureAwait(false);
        }
        // The record holds this same dictionary, so each part added below also shows in the record
        // and in the checkpoint callback.
        record.UploadedPartETags = etags;

        // A part size of zero or less means the whole file is sent as one part. The floor of 1
        // prevents division by zero.
        long partSize = Math.Max(1, record.UploadPartSizeBytes > 0 ? record.UploadPartSizeBytes : total);
        // Ceiling division. For example, a 20 MiB file with 8 MiB parts gives 3 parts, the last
        // one 4 MiB.
        int partCount = (int)((total + partSize - 1) / partSize);
        // Resumed progress counts only finished parts within range, using the real size of a short
        // last part. In the example above, with parts 1 and 3 done, the count is 8 + 4 = 12 MiB.
        long sent = etags.Keys.Where(p => p >= 1 && p <= partCount).Sum(p => Math.Min(partSize, total - (p - 1) * partSize));
        progress?.Report((sent, total));
        // The lock is handed to every slice upload that reads the shared stream.
        using var streamLock = new SemaphoreSlim(1, 1);
        for (int part = 1; part <= partCount; part++)
        {
            if (etags.ContainsKey(part)) continue;
            // A part with no URL triggers one refresh of the URL map. If the part is still missing
            // after that, the upload fails.
            if (!partUrls.TryGetValue(part, out var partUrl))
            {
                partUrls = await RefreshAttachmentPartUrlsAsync(record.UploadIntentId, ct).ConfigureAwait(false);
                if (!partUrls.TryGetValue(part, out partUrl))
                    return new DiscussUploadResult { Success = false, ErrorMessage = $"Upload failed: no URL for part {part}." };
            }
            long offset = (part - 1) * partSize;
            long length = Math.Min(partSize, total - offset);
            try
            {
                // The last flag tells the slice upload whether the part URL has the configured
                // server's scheme, host and port. Each progress delta is added to the running
                // total.
                var etag = await UploadSliceToUrlAsync(partUrl, pinned, streamLock, offset, length, IsSameServerOrigin(partUrl),
                    delta => { sent += delta; progress?.Report((sent, total)); }, ct).ConfigureAwait(false);
                // A null ETag is stored as an empty string, so the part still counts as uploaded.
                etags[part] = etag ?? string.Empty;
            }
            catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
            {
                // Before rethrowing, the failure is checkpointed with the error text and the retry
                // count plus one. Other exception types propagate without a checkpoint.
                checkpoint?.Invoke(ex.Message, record.RetryCount + 1, etags);
                throw;
            }
            // After every part, the finished ETags are checkpointed with no error and the retry
            // count unchanged, so a restart resumes after this part.
            checkpoint?.Invoke(string.Empty, record.RetryCount, etags);
        }

        // Parts are listed in ascending part-number order, whatever order they finished in.
        string completeJson = JsonSerializer.Serialize(new
        {
            parts = etags.OrderBy(kv => kv.Key).Select(kv => new { part_number = kv.Key, etag = kv.Value }).ToArray()
        });
        // The complete call goes through the 15-minute media client, with the upload id escaped as
        // a single path segment.
        using var completeResp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Post,
            baseUrl + "/api/mobile/v1/discussion/attachments/" + Uri.EscapeDataString(record.UploadIntentId) + "/complete")
        {
            Content = new StringContent(completeJson, Encoding.UTF8, "application/json")
        }, ct, _mediaHttp).ConfigureAwait(false);
        if (!completeResp.IsSuccessStatusCode)
        {
            if (completeResp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(completeResp, ct).ConfigureAwait(false);
            var err = await SafeReadBodyAsync(completeResp, ct).ConfigureAwait(false);
            return new DiscussUploadResult { Success = false, ErrorMessage = $"Upload failed ({(int)completeResp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(err) ?? err, 300)}" };
        }
        // An empty or over-cap body reads as "", and JsonDocument.Parse throws JsonException on
        // it.
        using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(completeResp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false));
        var root = doc.RootElement;
        // The size reported is the local file's length, and the file name falls back to the
        // sanitized name when the server sends none.
        return new DiscussUploadResult
        {
            Success = true,
            MediaUrl = GetStr(root, "media_url", ""),
            FileName = GetStr(root, "file_name", safeName),
            FileSizeBytes = total,
            MediaWidth = GetInt(root, "media_width", 0),
            MediaHeight = GetInt(root, "media_height", 0),
            BlurThumbB64 = GetStr(root, "blur_thumb_b64", ""),
            ImageThumbUrl = GetStr(root, "image_thumb_url", "")
        };
    }

    /// <summary>
    /// One external preview image through the server's proxy (GET /api/v1/chat/link-preview/image?url=).
    /// shouldStopFallback is set when the answer is final for every candidate: refused (401/403/429)
    /// or the time limit ran out.
    /// </summary>
    private async Task<(byte[]? bytes, bool shouldStopFallback)> TryFetchPreviewImageViaProxyAsync(
        string baseUrl, string imageUrl, CancellationToken callerCt, CancellationToken timedCt)
    {
        // The external URL is escaped as one query value, so its own '?' and '&' do not split the
        // proxy query.
        string url = baseUrl + "/api/v1/chat/link-preview/image?url=" + Uri.EscapeDataString(imageUrl);
        try
        {
            // The time-limited token governs the send, and headers-read completion lets the body
            // be validated as it streams.
            using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), timedCt,
                _mediaHttp, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (await ReadValidatedRasterImageResponseAsync(resp, timedCt).ConfigureAwait(false), false);
            // Only 401, 403 and 429 stop the fallback. For example, 404 or 500 leaves the caller
            // free to try its next candidate.
            return (null, resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests);
        }
        catch (OperationCanceledException) when (!callerCt.IsCancellationRequested)
        {
            // Cancellation that did not come from the caller is taken to be the time limit, which
            // ends all candidates. Caller cancellation is not caught and propagates.
            return (null, true);
        }
        catch (HttpRequestException)
        {
            // A network failure on this candidate does not stop the caller from trying others.
            return (null, false);
        }
    }
}
