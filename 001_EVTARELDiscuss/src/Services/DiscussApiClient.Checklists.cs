/*
 * Wraps the server's checklist endpoints under /api/v1/checklists: deleting a checklist, patching,
 * adding or batch-grading items, saving as a template, publishing an export to chat, downloading
 * an export file, listing WMS sources and generating a checklist from them. Every method builds
 * its URL from _auth.ServerUrl, sends through SendWithBestTokenAsync with a request factory, and
 * reads the body through ReadBoundedStringAsync. Failures come back as a tuple with Ok false and a
 * message from ExtractChecklistError or SanitizeAndTruncateError. Only cancellation of the
 * caller's own token escapes as an exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient
{
    /// <summary>
    /// Deletes a checklist and reports only success or an error message. A successful response body
    /// is read but never parsed, so an empty success body still yields (true, "").
    /// </summary>
    public async Task<(bool Ok, string Error)> DeleteChecklistAsync(int checklistId, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}";
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    // The request is built inside a delegate and not passed as an instance, so
                    // each request the factory builds is a new HttpRequestMessage with the
                    // X-Client-Id header.
                    var req = new HttpRequestMessage(HttpMethod.Delete, url);
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            // The body is read before the status check because the error path needs it for
            // ExtractChecklistError. Its size is capped by MaxJsonResponseBytes.
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // A non-success status turns into a message derived from the response body and the
                // status code, not into an exception.
                return (false, ExtractChecklistError(body, resp.StatusCode));
            }

            return (true, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct is rethrown. An OperationCanceledException
            // from any other source, such as an HttpClient timeout, falls to the general catch and
            // becomes an error result.
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, including network failures, is logged under the "checklists"
            // category and then swallowed. The caller gets the message passed through
            // SanitizeAndTruncateError with 300 as its limit.
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "DeleteChecklistAsync", ex);
            return (false, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Updates one item of a checklist with PATCH and picks several optional parts out of the
    /// response. The error string is empty only when Ok is true.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistItemDto? Item, InspectionChecklistStatsDto? Stats, string? Status, InspectionNcrDto? AutoNcr, InspectionDossierSummaryDto? DossierSummary, string Error)>
        PatchChecklistItemAsync(int checklistId, int itemId, PatchInspectionItemRequest request, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/items/{itemId}";
        // The request is serialized once, outside the factory, so every request the factory
        // creates carries the same JSON body.
        string json = JsonSerializer.Serialize(request);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var req = new HttpRequestMessage(new HttpMethod("PATCH"), url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            // A success body that is empty or not valid JSON makes JsonDocument.Parse throw, and
            // the catch below then turns that into an Ok-false result.
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, null, null, null, null, ExtractChecklistError(body, resp.StatusCode));
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            // Each part defaults to null and is filled only when its property is present with the
            // expected JSON kind. A missing part therefore leaves its own slot null and does not
            // fail the call.
            InspectionChecklistItemDto? item = null;
            InspectionChecklistStatsDto? stats = null;
            string? status = null;
            InspectionNcrDto? autoNcr = null;
            InspectionDossierSummaryDto? dossierSummary = null;

            // A JSON null or a value of another kind for "item" is skipped, not deserialized. Each
            // part is deserialized again from its raw text with default serializer options.
            if (doc.RootElement.TryGetProperty("item", out JsonElement itemEl) && itemEl.ValueKind == JsonValueKind.Object)
            {
                item = JsonSerializer.Deserialize<InspectionChecklistItemDto>(itemEl.GetRawText());
            }

            if (doc.RootElement.TryGetProperty("auto_ncr", out JsonElement ncrEl) && ncrEl.ValueKind == JsonValueKind.Object)
            {
                autoNcr = JsonSerializer.Deserialize<InspectionNcrDto>(ncrEl.GetRawText());
            }

            // Stats, status and dossier_summary are looked up inside the "checklist_summary"
            // object, not on the root. If checklist_summary is missing, all three stay null.
            if (doc.RootElement.TryGetProperty("checklist_summary", out JsonElement summaryEl) && summaryEl.ValueKind == JsonValueKind.Object)
            {
                if (summaryEl.TryGetProperty("stats", out JsonElement statsEl) && statsEl.ValueKind == JsonValueKind.Object)
                {
                    stats = JsonSerializer.Deserialize<InspectionChecklistStatsDto>(statsEl.GetRawText());
                }

                // Status is taken only when it is a JSON string, so a numeric or null status
                // leaves it null.
                if (summaryEl.TryGetProperty("status", out JsonElement statusEl) && statusEl.ValueKind == JsonValueKind.String)
                {
                    status = statusEl.GetString();
                }

                if (summaryEl.TryGetProperty("dossier_summary", out JsonElement dossEl) && dossEl.ValueKind == JsonValueKind.Object)
                {
                    dossierSummary = JsonSerializer.Deserialize<InspectionDossierSummaryDto>(dossEl.GetRawText());
                }
            }

            // Ok can be true while every payload slot is null, for example when the body is just
            // {}. Callers must null-check each part.
            return (true, item, stats, status, autoNcr, dossierSummary, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "PatchChecklistItemAsync", ex);
            return (false, null, null, null, null, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Grades several items of one checklist in a single POST to batch-grade and returns the
    /// server's updated count and the refreshed checklist.
    /// </summary>
    public async Task<(bool Ok, int UpdatedCount, InspectionChecklistDetailDto? Checklist, string Error)>
        BatchGradeChecklistItemsAsync(int checklistId, BatchGradeInspectionItemsRequest request, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/batch-grade";
        string json = JsonSerializer.Serialize(request);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, 0, null, ExtractChecklistError(body, resp.StatusCode));
            }

            // A body of literal JSON null deserializes to a null payload, which becomes
            // UpdatedCount 0 and a null checklist while Ok stays true.
            BatchGradeInspectionItemsResponse? payload = JsonSerializer.Deserialize<BatchGradeInspectionItemsResponse>(body);
            return (true, payload?.UpdatedCount ?? 0, payload?.Checklist, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "BatchGradeChecklistItemsAsync", ex);
            return (false, 0, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Adds an item to a checklist with a POST and returns the created item taken from the
    /// response's "item" property.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistItemDto? Item, string Error)>
        AddChecklistItemAsync(int checklistId, AddInspectionItemRequest request, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/items";
        string json = JsonSerializer.Serialize(request);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, ExtractChecklistError(body, resp.StatusCode));
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            InspectionChecklistItemDto? item = null;
            // If "item" is absent or is not an object, the call still succeeds with a null Item.
            if (doc.RootElement.TryGetProperty("item", out JsonElement itemEl) && itemEl.ValueKind == JsonValueKind.Object)
            {
                item = JsonSerializer.Deserialize<InspectionChecklistItemDto>(itemEl.GetRawText());
            }

            return (true, item, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "AddChecklistItemAsync", ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Asks the server to store the checklist as a template and returns the template object from
    /// the response's "template" property, or null if there is none.
    /// </summary>
    public async Task<(bool Ok, InspectionTemplateDto? Template, string Error)>
        SaveChecklistAsTemplateAsync(int checklistId, SaveChecklistAsTemplateRequest request, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/save-as-template";
        string json = JsonSerializer.Serialize(request);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, ExtractChecklistError(body, resp.StatusCode));
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            InspectionTemplateDto? template = null;
            if (doc.RootElement.TryGetProperty("template", out JsonElement tplEl) && tplEl.ValueKind == JsonValueKind.Object)
            {
                template = JsonSerializer.Deserialize<InspectionTemplateDto>(tplEl.GetRawText());
            }

            return (true, template, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "SaveChecklistAsTemplateAsync", ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Asks the server to publish an export of the checklist into chat. UnsupportedServer is true
    /// only for the 404/405 case below; every other failure reports it false.
    /// </summary>
    public async Task<(bool Ok, bool UnsupportedServer, PublishChecklistToChatResponse? Response, string Error)>
        PublishChecklistToChatAsync(int checklistId, string format, string? threadId = null, string? caption = null, CancellationToken ct = default)
    {
        string normalized = InspectionChecklistLogic.NormalizeExportFormat(format);
        // The flags follow from the normalized format: "itp_docx" gives IncludeItp true and
        // IncludeDossier false, "dossier_pdf" sets both to true, and any other value such as "pdf"
        // leaves both false.
        bool includeItp = normalized is "itp_pdf" or "itp_docx" or "dossier_pdf" or "dossier_docx";
        bool includeDossier = normalized is "dossier_pdf" or "dossier_docx";

        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/publish-to-chat";
        // Blank or whitespace-only threadId and caption are sent as null, and other values are
        // trimmed, so " t1 " is sent as "t1".
        var req = new PublishChecklistToChatRequest
        {
            Format = normalized,
            IncludeItp = includeItp,
            IncludeDossier = includeDossier,
            ThreadId = string.IsNullOrWhiteSpace(threadId) ? null : threadId!.Trim(),
            Caption = string.IsNullOrWhiteSpace(caption) ? null : caption!.Trim(),
        };
        string json = JsonSerializer.Serialize(req);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var msg = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    msg.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return msg;
                }, ct).ConfigureAwait(false);

            // 404/405: bu endpoint serverdə yoxdur (köhnə server).
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                || resp.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
            {
                // This check runs before the body is read, so these two statuses return just "HTTP
                // 404" or "HTTP 405" without calling ExtractChecklistError.
                return (false, true, null, $"HTTP {(int)resp.StatusCode}");
            }

            // Other failing statuses go through the same error extraction as the rest of the file.
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, false, null, ExtractChecklistError(body, resp.StatusCode));
            }

            PublishChecklistToChatResponse? parsed =
                JsonSerializer.Deserialize<PublishChecklistToChatResponse>(body);
            return (true, false, parsed, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "PublishChecklistToChatAsync", ex);
            return (false, false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Downloads an export of the checklist as raw bytes and writes them to targetFilePath. On
    /// success the returned FilePath equals targetFilePath; on failure it is empty.
    /// </summary>
    public async Task<(bool Ok, string FilePath, string Error)>
        DownloadChecklistExportAsync(int checklistId, string format, string targetFilePath, CancellationToken ct = default)
    {
        string normalized = InspectionChecklistLogic.NormalizeExportFormat(format);
        // The normalized format picks the export path segment. Any value not listed, including
        // "pdf", falls back to "export/pdf".
        string endpoint = normalized switch
        {
            "docx" => $"export/docx",
            "itp_pdf" => $"export/itp/pdf",
            "itp_docx" => $"export/itp/docx",
            "dossier_pdf" => $"export/dossier/pdf",
            "dossier_docx" => $"export/dossier/docx",
            _ => $"export/pdf"
        };
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = $"{baseUrl}/api/v1/checklists/{checklistId}/{endpoint}";

        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);

            // The request factory here adds no X-Client-Id header, unlike the POST, PATCH and
            // DELETE methods above.
            if (!resp.IsSuccessStatusCode)
            {
                // Only the error body is read through the bounded reader, capped at 32 * 1024 =
                // 32768 bytes, for the error message.
                string body = await ReadBoundedStringAsync(resp.Content, 32 * 1024, ct).ConfigureAwait(false);
                return (false, string.Empty, ExtractChecklistError(body, resp.StatusCode));
            }

            // The folder is created only when the target path has a directory part. For a bare
            // name such as "a.pdf", GetDirectoryName returns an empty string and nothing is
            // created. CreateDirectory also creates any missing parent folders.
            string? dir = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole export is buffered in memory without the bounded reader before being
            // written. WriteAllBytesAsync replaces any existing file at the target path.
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(targetFilePath, bytes, ct).ConfigureAwait(false);
            return (true, targetFilePath, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "DownloadChecklistExportAsync", ex);
            return (false, string.Empty, SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Lists WMS sources for a project, file or search text. On every failure the Rows list is
    /// empty, never null.
    /// </summary>
    public async Task<(bool Ok, List<WmsSourceItemDto> Rows, string Error)>
        GetWmsSourcesAsync(int? projectId = null, string? projectFile = null, string? query = null, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        var qs = new List<string>();
        // Each filter is added only when meaningful. For example, projectId 7 and query " pump "
        // with no projectFile produce "?project_id=7&q=pump", while a projectId of 0 or less is
        // left out.
        if (projectId.HasValue && projectId.Value > 0) qs.Add($"project_id={projectId.Value}");
        if (!string.IsNullOrWhiteSpace(projectFile)) qs.Add($"project_file={Uri.EscapeDataString(projectFile.Trim())}");
        if (!string.IsNullOrWhiteSpace(query)) qs.Add($"q={Uri.EscapeDataString(query.Trim())}");
        // With no filters the URL has no "?" at all. Text values were trimmed and percent-escaped
        // with Uri.EscapeDataString, so spaces and "&" cannot break the query string.
        string url = baseUrl + "/api/v1/checklists/wms-sources" + (qs.Count > 0 ? "?" + string.Join("&", qs) : string.Empty);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, new List<WmsSourceItemDto>(), ExtractChecklistError(body, resp.StatusCode));
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            var list = new List<WmsSourceItemDto>();
            // Three arrays from the response are merged into one flat list in this fixed order.
            // Rows that appear in more than one array are kept as duplicates, and the list does
            // not record which array a row came from.
            string[] keys = { "wms_documents", "circulation_documents", "wms_templates" };
            foreach (string key in keys)
            {
                if (doc.RootElement.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.Array)
                {
                    List<WmsSourceItemDto>? arr = JsonSerializer.Deserialize<List<WmsSourceItemDto>>(el.GetRawText());
                    // A key that is missing, not an array, or deserializes to null adds nothing,
                    // so a success body without any of the keys gives Ok true with an empty list.
                    if (arr is not null) list.AddRange(arr);
                }
            }

            return (true, list, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "GetWmsSourcesAsync", ex);
            return (false, new List<WmsSourceItemDto>(), SanitizeAndTruncateError(ex.Message, 300));
        }
    }

    /// <summary>
    /// Posts the WMS selection to generate-from-wms and returns the created checklist detail.
    /// </summary>
    public async Task<(bool Ok, InspectionChecklistDetailDto? Checklist, string Error)>
        CreateChecklistFromWmsAsync(CreateChecklistFromWmsRequest request, CancellationToken ct = default)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        string url = baseUrl + "/api/v1/checklists/generate-from-wms";
        string json = JsonSerializer.Serialize(request);
        try
        {
            using HttpResponseMessage resp = await SendWithBestTokenAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

            string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, ExtractChecklistError(body, resp.StatusCode));
            }

            // Parsing the success body is left to ExtractChecklistObject. Its result can be null,
            // so Ok true does not guarantee a Checklist.
            return (true, ExtractChecklistObject(body), string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("checklists", "CreateChecklistFromWmsAsync", ex);
            return (false, null, SanitizeAndTruncateError(ex.Message, 300));
        }
    }
}
