/*
 * Wraps the service's inspection checklist, chat command and weekly progress endpoints as async
 * methods on the partial client. Every call builds an absolute URL from _auth.ServerUrl and hands
 * SendWithBestTokenAsync a factory that creates a fresh HttpRequestMessage. It then reads a
 * size-bounded body and reports the outcome as a tuple or result object instead of throwing.
 * Checklist mutations share SendChecklistJsonAsync, and they and the uploads all unwrap the
 * updated checklist from the reply's "checklist" property. The checklist methods rethrow the
 * caller's cancellation and log other failures, while the progress fetch returns every exception,
 * cancellation included, as a failed result.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Discuss.Models;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient : IDisposable
    {
        /// <summary>
        /// Reads the whole method statement file into memory, checks its size, then posts it as
        /// multipart form data with the project and task context; use_ai is always sent as true. It
        /// returns (false, null, message) for a missing file, an oversized file, a non-success
        /// status or any exception other than caller cancellation. Otherwise it returns (true,
        /// checklist, empty), and Data can still be null on success when the reply has no checklist
        /// object.
        /// </summary>
        public async Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> CreateChecklistFromWmsUploadAsync(string filePath, int? projectId, string projectFile, string projectName, string taskId, string taskWbs, string taskName, string threadId, string locationZone, string drawingRef, string wmsRef, CancellationToken ct = default)
        {
            // A blank path or a path that does not exist on disk fails before any file or network
            // work.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return (false, null, "Selected WMS file was not found.");
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(CreateChecklistFromWmsUploadAsync), ex);
                return (false, null, SanitizeAndTruncateError(ex.Message, 300));
            }
            // The limit is checked after reading, so a 20 MB file is fully loaded and then
            // rejected. 15 * 1024 * 1024 is 15,728,640 bytes, and a file of exactly that size is
            // still accepted.
            if (bytes.Length > 15 * 1024 * 1024)
                return (false, null, "WMS upload exceeds 15 MB limit.");
            var fileName = Path.GetFileName(filePath);
            // Only a .docx extension gets the Word content type, matched case-insensitively so
            // Plan.DOCX counts. Every other name, including .doc, is labelled application/pdf.
            var mime = fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                : "application/pdf";
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/v1/checklists/generate-from-wms/upload";
            try
            {
                // The delegate builds a new request and new multipart content each time it runs,
                // reusing only the byte array already read, so no request or content object is
                // shared between invocations.
                using var resp = await SendWithBestTokenAsync(
                    () =>
                    {
                        var mp = new MultipartFormDataContent();
                        var filePart = new ByteArrayContent(bytes);
                        filePart.Headers.ContentType = new MediaTypeHeaderValue(mime);
                        mp.Add(filePart, "file", fileName);
                        // project_id is left out entirely when it is null, zero or negative. The
                        // text fields below are always sent, as empty strings when null.
                        if (projectId.HasValue && projectId.Value > 0)
                            mp.Add(new StringContent(projectId.Value.ToString()), "project_id");
                        mp.Add(new StringContent(projectFile ?? string.Empty), "project_file");
                        mp.Add(new StringContent(projectName ?? string.Empty), "project_name");
                        mp.Add(new StringContent(taskId ?? string.Empty), "task_id");
                        mp.Add(new StringContent(taskWbs ?? string.Empty), "task_wbs");
                        mp.Add(new StringContent(taskName ?? string.Empty), "task_name");
                        mp.Add(new StringContent(threadId ?? string.Empty), "thread_id");
                        mp.Add(new StringContent(locationZone ?? string.Empty), "location_zone");
                        mp.Add(new StringContent(drawingRef ?? string.Empty), "drawing_ref");
                        mp.Add(new StringContent(wmsRef ?? string.Empty), "wms_ref");
                        mp.Add(new StringContent("true"), "use_ai");

                        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = mp };
                        // TryAddWithoutValidation adds the client id without throwing on a value
                        // the header parser would reject.
                        request.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                        return request;
                    },
                    ct).ConfigureAwait(false);
                // The body is read with the MaxJsonResponseBytes cap before the status is checked,
                // so both the error detail and the success payload come from the same bounded
                // read.
                var payload = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, null, ExtractChecklistError(payload, resp.StatusCode));
                return (true, ExtractChecklistObject(payload), string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The exception is traced under the checklists category with the method name, and
                // its message is passed through SanitizeAndTruncateError with a limit of 300
                // before it reaches the caller.
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(CreateChecklistFromWmsUploadAsync), ex);
                return (false, null, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        /// <summary>
        /// The checklist mutation methods below are thin wrappers over SendChecklistJsonAsync, each
        /// choosing the verb and a path with the ids interpolated. The dossier metadata update
        /// reuses IssuePourPermitRequest as its body type.
        /// </summary>
        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> UpdateDossierMetaAsync(int checklistId, IssuePourPermitRequest metaPayload, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Put, $"/api/v1/checklists/{checklistId}/dossier-meta", metaPayload, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> IssuePourPermitAsync(int checklistId, IssuePourPermitRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Post, $"/api/v1/checklists/{checklistId}/pour-permit/issue", request, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> RevalidatePourPermitAsync(int checklistId, RevalidatePourPermitRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Post, $"/api/v1/checklists/{checklistId}/pour-permit/revalidate", request, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> UpdatePourPermitStatusAsync(int checklistId, UpdatePourPermitStatusRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Post, $"/api/v1/checklists/{checklistId}/pour-permit/status", request, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> AddConcreteLogAsync(int checklistId, CreateConcreteLogRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Post, $"/api/v1/checklists/{checklistId}/concrete-logs", request, ct); }

        /// <summary>
        /// Deletes pass a null object payload, so the DELETE goes out with no body. The reply is
        /// still parsed for an updated checklist like any other mutation.
        /// </summary>
        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> DeleteConcreteLogAsync(int checklistId, int logId, CancellationToken ct = default)
        { return SendChecklistJsonAsync<object>(HttpMethod.Delete, $"/api/v1/checklists/{checklistId}/concrete-logs/{logId}", null, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> CreateNcrAsync(int checklistId, CreateNcrRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(HttpMethod.Post, $"/api/v1/checklists/{checklistId}/ncrs", request, ct); }

        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> UpdateNcrAsync(int checklistId, int ncrId, UpdateNcrRequest request, CancellationToken ct = default)
        { return SendChecklistJsonAsync(new HttpMethod("PATCH"), $"/api/v1/checklists/{checklistId}/ncrs/{ncrId}", request, ct); }

        /// <summary>
        /// Fetches the server-rendered PDF for one NCR, writes it to targetFilePath and returns
        /// that path on success. On a non-success reply, at most 32 KiB of the body is read to
        /// build the error text. Cancellation and logging follow the same rules as the uploads.
        /// </summary>
        public async Task<(bool Success, string SavedPath, string ErrorMessage)> DownloadStandaloneNcrPdfAsync(int checklistId, int ncrId, string targetFilePath, CancellationToken ct = default)
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/v1/checklists/{checklistId}/export/ncr/{ncrId}/pdf";
            try
            {
                using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var errorPayload = await ReadBoundedStringAsync(resp.Content, 32 * 1024, ct).ConfigureAwait(false);
                    return (false, string.Empty, ExtractChecklistError(errorPayload, resp.StatusCode));
                }
                // A bare file name gives an empty directory, so no folder is created and the file
                // is written relative to the current working directory.
                var directory = Path.GetDirectoryName(targetFilePath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // The whole PDF is buffered in memory and written in one call, which replaces any
                // existing file at the target path.
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                await File.WriteAllBytesAsync(targetFilePath, bytes, ct).ConfigureAwait(false);
                return (true, targetFilePath, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(DownloadStandaloneNcrPdfAsync), ex);
                return (false, string.Empty, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        /// <summary>
        /// Posts one image as multipart data to the checklist's photo collection, optionally tied
        /// to a checklist item or an NCR. It returns the updated checklist the same way the WMS
        /// upload does. category defaults to hold_point, and caption and location tag are sent as
        /// empty strings when null.
        /// </summary>
        public async Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> UploadInspectionPhotoAsync(int checklistId, string filePath, string category = "hold_point", string caption = "", string locationTag = "", int? itemId = null, int? ncrId = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return (false, null, "Selected image file was not found.");
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(UploadInspectionPhotoAsync), ex);
                return (false, null, SanitizeAndTruncateError(ex.Message, 300));
            }
            // The limit is 10,485,760 bytes and, as with the WMS upload, it is checked only after
            // the file has been read.
            if (bytes.Length > 10 * 1024 * 1024)
                return (false, null, "Photo exceeds 10 MB upload limit.");
            var fileName = Path.GetFileName(filePath);
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // The extension is lowercased first, so .PNG maps to image/png and .WEBP to
            // image/webp. Names ending in .jpg or .heic, or with no extension at all, fall through
            // to image/jpeg.
            var mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";

            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/v1/checklists/{checklistId}/photos";
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () =>
                    {
                        var mp = new MultipartFormDataContent();
                        var filePart = new ByteArrayContent(bytes);
                        filePart.Headers.ContentType = new MediaTypeHeaderValue(mime);
                        mp.Add(filePart, "file", fileName);
                        mp.Add(new StringContent(category), "category");
                        mp.Add(new StringContent(caption ?? string.Empty), "caption");
                        mp.Add(new StringContent(locationTag ?? string.Empty), "location_tag");
                        // Ids of zero or below are treated as absent and their fields are left
                        // out, so passing 0 never links the photo to an item or NCR.
                        if (itemId.HasValue && itemId.Value > 0)
                            mp.Add(new StringContent(itemId.Value.ToString()), "item_id");
                        if (ncrId.HasValue && ncrId.Value > 0)
                            mp.Add(new StringContent(ncrId.Value.ToString()), "ncr_id");

                        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = mp };
                        request.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                        return request;
                    },
                    ct).ConfigureAwait(false);
                var payload = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, null, ExtractChecklistError(payload, resp.StatusCode));
                return (true, ExtractChecklistObject(payload), string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(UploadInspectionPhotoAsync), ex);
                return (false, null, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        /// <summary>
        /// Returns the raw image bytes. On a non-success status only the numeric code is reported,
        /// for example "HTTP 404", and the error body is not read. Failures return an empty array
        /// rather than null, so callers can test Length without a null check.
        /// </summary>
        public async Task<(bool Success, byte[] Bytes, string ErrorMessage)> DownloadInspectionPhotoBytesAsync(int checklistId, int photoId, CancellationToken ct = default)
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/v1/checklists/{checklistId}/photos/{photoId}/file";
            try
            {
                using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, Array.Empty<byte>(), $"HTTP {(int)resp.StatusCode}");
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                return (true, bytes, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(DownloadInspectionPhotoBytesAsync), ex);
                return (false, Array.Empty<byte>(), SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        /// <summary>
        /// Uses the same body-less delete path as DeleteConcreteLogAsync.
        /// </summary>
        public Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> DeleteInspectionPhotoAsync(int checklistId, int photoId, CancellationToken ct = default)
        { return SendChecklistJsonAsync<object>(HttpMethod.Delete, $"/api/v1/checklists/{checklistId}/photos/{photoId}", null, ct); }

        /// <summary>
        /// Shared JSON path for the checklist mutations, returning the same tuple shape as the
        /// upload methods. The payload is serialized once before sending, so every request the
        /// factory builds carries the same text, and a null payload means no content at all.
        /// Failures are logged under the relative path rather than a method name, which is what
        /// identifies the endpoint in the trace.
        /// </summary>
        async Task<(bool Success, InspectionChecklistDetailDto Data, string ErrorMessage)> SendChecklistJsonAsync<T>(HttpMethod method, string relativePath, T payload, CancellationToken ct)
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = baseUrl + relativePath;
            // Default JsonSerializer options are used, so property names go out exactly as the
            // request types define them.
            var json = payload != null ? JsonSerializer.Serialize(payload) : null;
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () =>
                    {
                        var request = new HttpRequestMessage(method, url);
                        if (json != null)
                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        request.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                        return request;
                    },
                    ct).ConfigureAwait(false);
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, null, ExtractChecklistError(body, resp.StatusCode));
                return (true, ExtractChecklistObject(body), string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", relativePath, ex);
                return (false, null, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        /// <summary>
        /// Expects an envelope such as {"checklist": {...}} and deserializes only that inner
        /// object, using default options that match property names case-sensitively. A blank body,
        /// a missing key, or a checklist value that is an array or null all give null. Malformed
        /// JSON throws, and the calling methods catch it and return a failed result.
        /// </summary>
        static InspectionChecklistDetailDto ExtractChecklistObject(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("checklist", out var cl) && cl.ValueKind == JsonValueKind.Object)
            {
                return JsonSerializer.Deserialize<InspectionChecklistDetailDto>(cl.GetRawText());
            }
            return null;
        }

        /// <summary>
        /// Prefers the detail text extracted from the error body. When none is found it falls back
        /// to a generic message carrying the status, so 422 gives "Inspection checklist request
        /// failed (HTTP 422).".
        /// </summary>
        string ExtractChecklistError(string body, HttpStatusCode code)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(body), 300);
            if (!string.IsNullOrWhiteSpace(detail)) return detail;
            return $"Inspection checklist request failed (HTTP {(int)code}).";
        }

        /// <summary>
        /// Static so the URL can be built without a client instance. A null base URL yields only
        /// the relative path.
        /// </summary>
        internal static string BuildRunSlashCommandUrl(string baseUrl)
            => (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/discussion/commands/run";

        /// <summary>
        /// Runs a chat command on the server for a thread and returns a DiscussSlashCommandResult.
        /// The request uses _mediaHttp with a 90-second limit linked to the caller's token.
        /// Exceptions from sending or from reading an error body are not caught here and reach the
        /// caller, while errors in parsing the reply become failed results.
        /// </summary>
        public async Task<DiscussSlashCommandResult> RunDiscussionSlashCommandAsync(string threadId, string projectFile, string taskId, string command, string args = null, CancellationToken ct = default)
        {
            // This early failure leaves Command unset, unlike the later failures, which all fill
            // it in.
            if (string.IsNullOrWhiteSpace(command)) return new DiscussSlashCommandResult { Success = false, ErrorMessage = "Command is required." };
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = BuildRunSlashCommandUrl(baseUrl);
            // A blank taskId becomes GENERAL, the same task later used to parse the returned
            // message. Here the client id travels in the JSON body rather than in the X-Client-Id
            // header used by the checklist calls.
            var bodyJson = JsonSerializer.Serialize(new
            {
                command = command.Trim(),
                args = (args ?? string.Empty).Trim(),
                thread_id = (threadId ?? string.Empty).Trim(),
                project_file = (projectFile ?? string.Empty).Trim(),
                task_id = string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId.Trim(),
                client_id = _clientId,
            });
            // The linked source cancels when the caller cancels or 90 seconds pass, whichever
            // comes first, and it is disposed when the method ends.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));
            var runCt = timeoutCts.Token;
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
                },
                runCt,
                clientOverride: _mediaHttp).ConfigureAwait(false);
            // A 401 goes to InspectSingleAuthFailureAsync first and then still falls through to
            // the generic failure result below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                await InspectSingleAuthFailureAsync(resp, runCt).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read through SafeReadBodyAsync and reduced to its detail text
                // with a limit of 300. An empty result selects the status-based fallback, and a
                // 403 gets the role message.
                var errBody = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, runCt).ConfigureAwait(false)), 300);
                var fallback = resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Only Tenant Admins, Project Managers, and Planners can run this command."
                    : $"Command failed ({(int)resp.StatusCode}).";
                // Command is normalized by trimming, dropping leading slashes and lowercasing, so
                // " /Export " is reported as "export".
                return new DiscussSlashCommandResult
                {
                    Success = false,
                    Command = command.Trim().TrimStart('/').ToLowerInvariant(),
                    ErrorMessage = string.IsNullOrWhiteSpace(errBody) ? fallback : errBody,
                };
            }
            var payload = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, runCt).ConfigureAwait(false);
            // A success status with a blank body is still a failure, because there is nothing to
            // parse.
            if (string.IsNullOrWhiteSpace(payload))
                return new DiscussSlashCommandResult { Success = false, Command = command.Trim().TrimStart('/').ToLowerInvariant(), ErrorMessage = "Server returned an empty response." };
            try
            {
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // The command echoed by the server wins when present; otherwise the normalized
                // input is used.
                var resultCommand = GetStr(root, "command", command.Trim().TrimStart('/').ToLowerInvariant());
                var fileName = GetStr(root, "file_name", string.Empty);
                long fileSize = GetLong(root, "file_size_bytes", 0);
                DiscussMessageItem msg = null;
                // A message is parsed only when "message" is an object, using the request's
                // thread, project and GENERAL-defaulted task plus the current username. Otherwise
                // Message stays null on a successful result.
                if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object)
                    msg = ParseMessageElementStatic(m, threadId ?? string.Empty, projectFile ?? string.Empty,
                        string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId.Trim(),
                        _auth.Username);
                return new DiscussSlashCommandResult
                {
                    Success = true,
                    Command = resultCommand,
                    FileName = fileName,
                    FileSizeBytes = fileSize,
                    Message = msg,
                };
            }
            catch (Exception ex)
            {
                return new DiscussSlashCommandResult
                {
                    Success = false,
                    Command = command.Trim().TrimStart('/').ToLowerInvariant(),
                    ErrorMessage = SanitizeAndTruncateError(ex.Message, 300),
                };
            }
        }

        /// <summary>
        /// Builds the GET URL for the weekly progress snapshot, escaping every caller-supplied
        /// value. For thread "t 1", project "a&amp;b.mpp", a null task and the defaults, it gives
        /// .../progress?thread_id=t%201&amp;project_file=a%26b.mpp&amp;task_id=GENERAL&amp;refresh=false.
        /// rev_id is appended only when positive, and as_of_date only when it is not blank.
        /// </summary>
        internal static string BuildWeeklyProgressUrl(string baseUrl, string threadId, string projectFile, string taskId = "GENERAL", bool forceRefresh = false, int? revId = null, string asOfDate = null)
        {
            var bu = (baseUrl ?? string.Empty).TrimEnd('/');
            var qsThread = Uri.EscapeDataString((threadId ?? string.Empty).Trim());
            var qsProject = Uri.EscapeDataString((projectFile ?? string.Empty).Trim());
            var qsTask = Uri.EscapeDataString(string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId.Trim());
            var qsRefresh = forceRefresh ? "true" : "false";
            var sb = new System.Text.StringBuilder($"{bu}/api/mobile/v1/discussion/commands/progress?thread_id={qsThread}&project_file={qsProject}&task_id={qsTask}&refresh={qsRefresh}");
            if (revId.HasValue && revId.Value > 0)
            {
                sb.Append($"&rev_id={revId.Value}");
            }
            if (!string.IsNullOrWhiteSpace(asOfDate))
            {
                sb.Append($"&as_of_date={Uri.EscapeDataString(asOfDate.Trim())}");
            }
            return sb.ToString();
        }

#if STALE_REPEAT // Stale repeat of DiscussApiClient.WeeklyProgressAndGroupCall GetWeeklyProgressResultAsync (uses WeeklyProgressWeek and fields the model lacks); kept out of the build.
        /// <summary>
        /// Fetches a weekly progress snapshot, with its weekly series, overall summary, document
        /// header fields and revision list, and maps the JSON into a WeeklyProgressFetchResult.
        /// Everything after building the URL runs inside one catch-all. Transport errors, malformed
        /// JSON and cancellation by the caller or the 90-second limit therefore all come back as
        /// Success = false with the exception message.
        /// </summary>
        public async Task<WeeklyProgressFetchResult> FetchWeeklyProgressSnapshotAsync(string threadId, string projectFile, string taskId = "GENERAL", bool forceRefresh = false, CancellationToken ct = default, int? revId = null, string asOfDate = null)
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = BuildWeeklyProgressUrl(baseUrl, threadId, projectFile, taskId, forceRefresh, revId, asOfDate);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    timeoutCts.Token,
                    clientOverride: _mediaHttp).ConfigureAwait(false);
                // As with slash commands, a 401 is inspected first and then reported through the
                // normal failure path.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    await InspectSingleAuthFailureAsync(resp, timeoutCts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var code = (int)resp.StatusCode;
                    // Unlike the other calls, the raw error body becomes the message whenever it
                    // is not blank, rather than an extracted detail field. Only an empty body
                    // falls back to the status hint.
                    var err = SanitizeAndTruncateError(await SafeReadBodyAsync(resp, timeoutCts.Token).ConfigureAwait(false), 300);
                    // Statuses 404 and 403 get specific hints, and any other code gets the generic
                    // text, so 500 yields "Failed to send progress uploader link (500).".
                    var hint = code switch
                    {
                        404 => "Progress tracker endpoint not found. Server update is required.",
                        403 => "Only Tenant Admins, Project Managers, and Planners can upload progress.",
                        _ => $"Failed to send progress uploader link ({code}).",
                    };
                    return new WeeklyProgressFetchResult
                    {
                        Success = false,
                        ErrorMessage = string.IsNullOrWhiteSpace(err) ? hint : err,
                    };
                }

                var payload = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, timeoutCts.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(payload))
                    return new WeeklyProgressFetchResult { Success = false, ErrorMessage = "Server returned an empty response." };

                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;

                WeeklyProgressOverall overall = null;
                // overall stays null when the key is missing or is not an object, so callers must
                // check it before use.
                if (root.TryGetProperty("overall", out var ovEl) && ovEl.ValueKind == JsonValueKind.Object)
                    overall = ParseWeeklyProgressOverall(ovEl);

                var weeks = new List<WeeklyProgressWeek>();
                if (root.TryGetProperty("weeks", out var wksEl) && wksEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var wEl in wksEl.EnumerateArray())
                    {
                        // Non-object entries in weeks are skipped, so a null element does not
                        // break the list. Missing fields take the given defaults, with status
                        // falling back to ontime.
                        if (wEl.ValueKind != JsonValueKind.Object) continue;
                        weeks.Add(new WeeklyProgressWeek
                        {
                            WeekNum = GetInt(wEl, "week_num", 0),
                            WeekLabel = GetStr(wEl, "week_label", string.Empty),
                            PlannedPct = GetDouble(wEl, "planned_pct", 0),
                            ActualPct = GetDouble(wEl, "actual_pct", 0),
                            ActualPctExact = GetNullableDouble(wEl, "actual_pct_exact"),
                            PrevActualPctExact = GetNullableDouble(wEl, "prev_actual_pct_exact"),
                            VariancePct = GetDouble(wEl, "variance_pct", 0),
                            AheadDelayDays = GetNullableInt(wEl, "ahead_delay_days"),
                            CalendarAheadDelayDays = GetNullableInt(wEl, "calendar_ahead_delay_days"),
                            DaysPastPlannedFinish = GetInt(wEl, "days_past_planned_finish", 0),
                            PlannedFinishDate = GetStr(wEl, "planned_finish_date", string.Empty),
                            PlannedFinishDisplay = GetStr(wEl, "planned_finish_display", string.Empty),
                            Status = GetStr(wEl, "status", "ontime"),
                            StatusLabel = GetStr(wEl, "status_label", string.Empty),
                            WeeklyIncrementPct = GetDouble(wEl, "weekly_increment_pct", 0),
                            IncrementTaskCount = GetInt(wEl, "increment_task_count", 0),
                            OverdueTaskCount = GetInt(wEl, "overdue_task_count", 0),
                            DelayedTaskCount = GetInt(wEl, "delayed_task_count", 0),
                        });
                    }
                }

                // esn is read once because it also serves as the fallback for DocumentNumber.
                var esn = GetStr(root, "esn", string.Empty);
                // Each inner lookup is the fallback for the outer one: OpenUrl tries upload_url,
                // then url, then weekly_progress_url; ClientEsn tries client_doc_no, then
                // client_esn; PreparedBy falls back to actual_by. RevNo defaults to -1 rather than
                // 0, and RevId is nullable, so an absent revision reads differently from revision
                // 0.
                var result = new WeeklyProgressFetchResult
                {
                    Success = true,
                    AsOfDate = GetStr(root, "as_of_date", string.Empty),
                    AnchorSource = GetStr(root, "anchor_source", string.Empty),
                    Weeks = weeks,
                    TotalWeeks = GetInt(root, "total_weeks", 0),
                    WeeksCompleted = GetInt(root, "weeks_completed", 0),
                    OpenUrl = GetStr(root, "upload_url", GetStr(root, "url", GetStr(root, "weekly_progress_url", string.Empty))),
                    Overall = overall,
                    Esn = esn,
                    ProjectName = GetStr(root, "project_name", string.Empty),
                    DocumentNumber = GetStr(root, "document_number", esn),
                    DocumentRevision = GetStr(root, "document_revision", string.Empty),
                    DocumentTitle = GetStr(root, "document_title", string.Empty),
                    ChartPdfAvailable = GetBool(root, "chart_pdf_available", false),
                    ChartPdfUrl = GetStr(root, "chart_pdf_url", string.Empty),
                    DocumentSubtitle = GetStr(root, "document_subtitle", string.Empty),
                    DisplayDocumentNumber = GetStr(root, "display_document_number", string.Empty),
                    ClientEsn = GetStr(root, "client_doc_no", GetStr(root, "client_esn", string.Empty)),
                    ClientName = GetStr(root, "client_name", string.Empty),
                    ClientRepresentative = GetStr(root, "client_representative", string.Empty),
                    ContractorName = GetStr(root, "contractor_name", string.Empty),
                    ContractorLogoUpdatedAt = GetStr(root, "contractor_logo_updated_at", string.Empty),
                    Consultant = GetStr(root, "consultant", string.Empty),
                    Location = GetStr(root, "location", string.Empty),
                    ProjectStart = GetStr(root, "project_start", string.Empty),
                    ProjectFinish = GetStr(root, "project_finish", string.Empty),
                    NotificationBrief = GetStr(root, "notification_brief", string.Empty),
                    ReportType = GetStr(root, "report_type", string.Empty),
                    PreparedBy = GetStr(root, "prepared_by", GetStr(root, "actual_by", string.Empty)),
                    ReviewedBy = GetStr(root, "reviewed_by", string.Empty),
                    ApprovedBy = GetStr(root, "approved_by", string.Empty),
                    ActualBy = GetStr(root, "actual_by", string.Empty),
                    RevId = GetNullableInt(root, "rev_id"),
                    RevNo = GetInt(root, "rev_no", -1),
                    RevLabel = GetStr(root, "rev_label", string.Empty),
                    RevCreatedBy = GetStr(root, "rev_created_by", string.Empty),
                    RevCreatedAt = GetStr(root, "rev_created_at", string.Empty),
                    RevEsn = GetStr(root, "rev_esn", string.Empty),
                    PinnedAt = GetStr(root, "pinned_at", string.Empty),
                };

                // Revisions is assigned only when the reply holds a revisions array; otherwise it
                // keeps whatever the result type starts with. Each item's esn key maps to RevEsn,
                // and its rev_no defaults to 0 rather than -1.
                if (root.TryGetProperty("revisions", out var revsEl) && revsEl.ValueKind == JsonValueKind.Array)
                {
                    var revs = new List<WeeklyProgressRevisionItem>();
                    foreach (var rEl in revsEl.EnumerateArray())
                    {
                        if (rEl.ValueKind != JsonValueKind.Object) continue;
                        revs.Add(new WeeklyProgressRevisionItem
                        {
                            Id = GetInt(rEl, "id", 0),
                            RevNo = GetInt(rEl, "rev_no", 0),
                            RevLabel = GetStr(rEl, "rev_label", string.Empty),
                            CreatedBy = GetStr(rEl, "created_by", string.Empty),
                            CreatedAt = GetStr(rEl, "created_at", string.Empty),
                            ActualAsOfDate = GetStr(rEl, "actual_as_of_date", string.Empty),
                            IsApproved = GetBool(rEl, "is_approved", false),
                            IsPinned = GetBool(rEl, "is_pinned", false),
                            IsCurrent = GetBool(rEl, "is_current", false),
                            ApprovedBy = GetStr(rEl, "approved_by", string.Empty),
                            RevEsn = GetStr(rEl, "esn", string.Empty),
                        });
                    }
                    result.Revisions = revs;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Every failure here, cancellation included, is returned as a result and is not
                // traced, unlike in the checklist methods.
                return new WeeklyProgressFetchResult { Success = false, ErrorMessage = SanitizeAndTruncateError(ex.Message, 300) };
            }
        }
#endif

        /// <summary>
        /// Reads an optional integer that the server may send as a whole number, a fractional
        /// number or a numeric string. An absent, null, non-finite or unparsable value gives null.
        /// Fractions are rounded with Math.Round's default round-half-to-even rule, so 2.5 gives 2
        /// and 3.5 gives 4.
        /// </summary>
        static int? GetNullableInt(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Undefined || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind == JsonValueKind.Number)
            {
                if (v.TryGetInt32(out var i)) return i;
                // A number that has a fraction or does not fit in Int32 is read as a double and
                // rounded.
                if (v.TryGetDouble(out var d) && double.IsFinite(d)) return (int)Math.Round(d);
            }
            // Strings are parsed with the invariant culture and NumberStyles.Any, so " 1,234.6 "
            // is accepted and rounds to 1235. "NaN" and "Infinity" parse, but the finite check
            // turns them into null.
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sd) && double.IsFinite(sd))
                return (int)Math.Round(sd);
            return null;
        }

        /// <summary>
        /// Maps the overall summary using the same keys and defaults as a week entry, minus the
        /// week number and labels, plus name and duration_days.
        /// </summary>
        static WeeklyProgressOverall ParseWeeklyProgressOverall(JsonElement el) => new()
        {
            Name = GetStr(el, "name", string.Empty),
            PlannedPct = GetDouble(el, "planned_pct", 0),
            ActualPct = GetDouble(el, "actual_pct", 0),
            ActualPctExact = GetNullableDouble(el, "actual_pct_exact"),
            PrevActualPctExact = GetNullableDouble(el, "prev_actual_pct_exact"),
            VariancePct = GetDouble(el, "variance_pct", 0),
            AheadDelayDays = GetNullableInt(el, "ahead_delay_days"),
            CalendarAheadDelayDays = GetNullableInt(el, "calendar_ahead_delay_days"),
            DaysPastPlannedFinish = GetInt(el, "days_past_planned_finish", 0),
            PlannedFinishDate = GetStr(el, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(el, "planned_finish_display", string.Empty),
            Status = GetStr(el, "status", "ontime"),
            WeeklyIncrementPct = GetDouble(el, "weekly_increment_pct", 0),
            IncrementTaskCount = GetInt(el, "increment_task_count", 0),
            OverdueTaskCount = GetInt(el, "overdue_task_count", 0),
            DelayedTaskCount = GetInt(el, "delayed_task_count", 0),
            DurationDays = GetInt(el, "duration_days", 0),
        };

        /// <summary>
        /// Double counterpart of GetNullableInt without rounding: numbers and numeric strings pass
        /// through unchanged, so "12.75" gives 12.75. Anything absent, null, non-finite or
        /// unparsable gives null, which lets callers tell a missing exact percentage from a real 0.
        /// </summary>
        static double? GetNullableDouble(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Undefined || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d))
                return d;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sd) && double.IsFinite(sd))
                return sd;
            return null;
        }
    }
}
