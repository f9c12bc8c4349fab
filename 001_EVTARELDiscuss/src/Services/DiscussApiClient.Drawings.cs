/*
 * Builds browser links to the server's drawing pages, and wraps the discussion and drawing
 * endpoints so each call returns a typed result object instead of throwing. Both URL builders have
 * an instance form that reads the server root from _auth and a static form that only assembles
 * text; the instance form then keeps the link only if IsTrustedUrl accepts it. The HTTP methods
 * all follow one pattern. They check their inputs, build the URL from _auth.ServerUrl and send
 * through SendWithBestTokenAsync with a request factory. They turn a non-success status into an
 * error message through ReadOperationErrorAsync, then parse a size-bounded JSON or byte body with
 * defaults for missing fields. Exceptions are turned into Success = false results, except where a
 * catch filter lets the caller's own cancellation propagate.
 */
namespace EVTAREL.Discuss.Services;

using System.Text.Json;
using EVTAREL.Discuss.Models;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Build deep link to dashboard View Drawing page (stacked viewer).
    /// URL shape: {serverRoot}/dashboard/drawings/{id}/view?task_wbs=&amp;page=&amp;pin_id=
    /// </summary>
    public string BuildOpenDrawingUrl(
        int drawingId,
        string? taskWbs = null,
        string? viewerTicket = null,
        int? pinId = null,
        int? page = null
    )
    {
        // The static builder returns an empty string for bad input, so that case is passed through
        // before any parsing is tried.
        var built = BuildOpenDrawingUrlStatic(_auth.ServerUrl, drawingId, taskWbs, viewerTicket, pinId, page);
        if (string.IsNullOrEmpty(built)) return string.Empty;
        // A link is kept only if it parses as an absolute URI and IsTrustedUrl accepts it;
        // otherwise the caller gets an empty string, the same value used for bad input.
        if (!Uri.TryCreate(built, UriKind.Absolute, out var parsed) || !IsTrustedUrl(parsed))
            return string.Empty;
        return built;
    }

    internal static string SanitizeUrlForLog(string url)
    {
        // Null, empty or whitespace-only input gives an empty string rather than throwing.
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        var raw = url.Trim();
        // Everything after the first '#' is replaced with a fixed marker, so fragment text never
        // reaches the returned string; for "a/b#xyz" the result is "a/b#[REDACTED]". Input without
        // '#' comes back trimmed but otherwise unchanged.
        var idx = raw.IndexOf('#');
        return idx >= 0 ? raw.Substring(0, idx) + "#[REDACTED]" : raw;
    }

    internal static string BuildOpenDrawingUrlStatic(
        string? serverUrl,
        int drawingId,
        string? taskWbs = null,
        string? viewerTicket = null,
        int? pinId = null,
        int? page = null
    )
    {
        // A non-positive drawing id or a blank server root yields an empty string, which the
        // instance wrapper treats as "no link".
        if (drawingId <= 0 || string.IsNullOrWhiteSpace(serverUrl))
            return string.Empty;
        if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var root))
            return string.Empty;
        var scheme = root.Scheme.ToLowerInvariant();
        // Only http and https roots with a host and no user-info part are accepted, so credentials
        // embedded in the configured server URL never end up in a built link.
        if ((scheme != "http" && scheme != "https") ||
            !string.IsNullOrEmpty(root.UserInfo) ||
            string.IsNullOrWhiteSpace(root.Host))
            return string.Empty;
        // GetLeftPart(Authority) keeps only scheme, host and port, so any path in the configured
        // root is dropped; a root ending in /app/ still produces links directly under the host.
        var trimmedRoot = root.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        var url = new System.Text.StringBuilder(
            $"{trimmedRoot}/dashboard/drawings/{drawingId}/view");
        // Query parts are added in a fixed order (task_wbs, page, pin_id) and joined with '&'. For
        // drawing 42, WBS "A 1.2", page 3 and pin 7 the path ends
        // /dashboard/drawings/42/view?task_wbs=A%201.2&page=3&pin_id=7.
        var q = new List<string>();
        if (!string.IsNullOrWhiteSpace(taskWbs))
        {
            // Control characters are removed from anywhere in the WBS, not only from its ends; a
            // value made only of control characters adds no task_wbs parameter.
            var wbs = new string(taskWbs.Trim().Where(c => !char.IsControl(c)).ToArray());
            if (!string.IsNullOrWhiteSpace(wbs))
                q.Add("task_wbs=" + Uri.EscapeDataString(wbs));
        }
        // Zero or negative page and pin values are left out, so the viewer falls back to its own
        // defaults.
        if (page.HasValue && page.Value > 0)
            q.Add($"page={page.Value}");
        if (pinId.HasValue && pinId.Value > 0)
            q.Add($"pin_id={pinId.Value}");
        if (q.Count > 0)
            url.Append('?').Append(string.Join("&", q));
        // viewerTicket is intentionally ignored; callers must not embed JWTs in URLs.
        return url.ToString();
    }

    /// <summary>
    /// Same trust check as BuildOpenDrawingUrl: an empty or rejected link comes back as an empty
    /// string.
    /// </summary>
    public string BuildProjectDrawingsUrl(int projectId, string? taskWbs = null)
    {
        var built = BuildProjectDrawingsUrlStatic(_auth.ServerUrl, projectId, taskWbs);
        if (string.IsNullOrEmpty(built)) return string.Empty;
        if (!Uri.TryCreate(built, UriKind.Absolute, out var parsed) || !IsTrustedUrl(parsed))
            return string.Empty;
        return built;
    }

    internal static string BuildProjectDrawingsUrlStatic(
        string? serverUrl,
        int projectId,
        string? taskWbs = null)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            return string.Empty;

        // This builder only trims the root and its trailing slashes; unlike
        // BuildOpenDrawingUrlStatic it keeps any path in the root and does not parse it.
        var root = serverUrl.Trim().TrimEnd('/');
        // With a positive project id the link targets that project's drawings list; otherwise the
        // task WBS is ignored and the general drawings list is used.
        if (projectId > 0)
        {
            var url = $"{root}/dashboard/projects/{projectId}/drawings";
            // A blank WBS or "ALL" in any letter case means no filter, so "all" gives the bare
            // project drawings link without a query string.
            if (!string.IsNullOrWhiteSpace(taskWbs)
                && !string.Equals(taskWbs.Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
            {
                url += $"?task_wbs={Uri.EscapeDataString(taskWbs.Trim())}";
            }
            return url;
        }

        return $"{root}/dashboard/drawings";
    }


    /// <summary>Ask server to extract title-block metadata from one PDF sheet (no DB write).</summary>
    public async Task<DrawingTitleBlockScanResult> PreviewDrawingScanAsync(
        long messageId,
        int page = 1,
        CancellationToken ct = default)
    {
        // Non-positive ids are rejected locally with no request sent.
        if (messageId <= 0)
            return new DrawingTitleBlockScanResult { Success = false, ErrorMessage = "Invalid message id." };

        // Page numbers below 1 are raised to 1, so page 0 or -5 asks for the first sheet.
        var p = Math.Max(1, page);
        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/preview-drawing-scan?page={p}";
        // The linked source cancels on either the caller's token or a 45-second limit; the catch
        // filter below uses the caller's token to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            // The factory creates a new HttpRequestMessage on each call, because one message
            // cannot be sent twice if the helper sends again.
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url),
                    timeoutCts.Token,
                    _mediaHttp,
                    HttpCompletionOption.ResponseContentRead);

            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "AI title-block scan", timeoutCts.Token);
                return new DrawingTitleBlockScanResult { Success = false, ErrorMessage = err };
            }

            // The body is read through a size cap before parsing; a malformed or oversized body
            // ends in the general catch as a failed result.
            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, timeoutCts.Token));
            var root = doc.RootElement;
            // A missing "success" property counts as success; otherwise only JSON true or the
            // string "true" in any case does, so false, "no" or a number give Success = false.
            var ok = !root.TryGetProperty("success", out var sEl) ||
                     sEl.ValueKind == JsonValueKind.True ||
                     (sEl.ValueKind == JsonValueKind.String &&
                      string.Equals(sEl.GetString(), "true", StringComparison.OrdinalIgnoreCase));
            // Missing fields take fixed defaults, for example a scan with no revision reports "Rev
            // 0", discipline "GEN" and confidence "medium".
            return new DrawingTitleBlockScanResult
            {
                Success = ok,
                Source = GetStr(root, "source", "filename_fallback"),
                SheetCode = GetStr(root, "sheet_code", ""),
                SheetTitle = GetStr(root, "sheet_title", ""),
                Revision = GetStr(root, "revision", "Rev 0"),
                Discipline = GetStr(root, "discipline", "GEN"),
                Notes = GetStr(root, "notes", ""),
                Confidence = GetStr(root, "confidence", "medium"),
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, meaning the 45-second limit
            // fired. A cancellation by the caller falls to the next catch and is returned as a
            // failed result rather than thrown.
            return new DrawingTitleBlockScanResult { Success = false, ErrorMessage = "AI title-block scan timed out." };
        }
        catch (Exception ex)
        {
            return new DrawingTitleBlockScanResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Attach a Discuss chat attachment to a task as a drawing via the
    /// project drawing pipeline.
    /// </summary>
    public async Task<LinkDrawingResult> LinkMessageToDrawingAsync(
        long messageId,
        LinkDrawingRequestPayload payload,
        CancellationToken ct = default)
    {
        // A non-positive message id or a null payload fails locally with no request.
        if (messageId <= 0 || payload is null)
            return new LinkDrawingResult { Success = false, ErrorMessage = "Invalid drawing link request." };

        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/link-to-drawing";
        // The anonymous object's member names become the JSON keys. Blank text fields are sent as
        // null after trimming, a blank revision becomes "Rev 0", and page_number is at least 1, so
        // page 0 is sent as 1.
        var bodyJson = JsonSerializer.Serialize(new
        {
            task_wbs = string.IsNullOrWhiteSpace(payload.TaskWbs) ? null : payload.TaskWbs.Trim(),
            task_uid = payload.TaskUid,
            task_name = string.IsNullOrWhiteSpace(payload.TaskName) ? null : payload.TaskName.Trim(),
            drawing_code = string.IsNullOrWhiteSpace(payload.DrawingCode) ? null : payload.DrawingCode.Trim(),
            drawing_title = string.IsNullOrWhiteSpace(payload.DrawingTitle) ? null : payload.DrawingTitle.Trim(),
            revision = string.IsNullOrWhiteSpace(payload.Revision) ? "Rev 0" : payload.Revision.Trim(),
            discipline = string.IsNullOrWhiteSpace(payload.Discipline) ? null : payload.Discipline.Trim(),
            notes = string.IsNullOrWhiteSpace(payload.Notes) ? null : payload.Notes.Trim(),
            page_number = Math.Max(1, payload.PageNumber),
            client_id = _clientId,
        });

        try
        {
            // The serialized body is built once outside the factory, so each attempt gets fresh
            // StringContent holding the same JSON.
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json"),
                    },
                    ct,
                    _mediaHttp,
                    HttpCompletionOption.ResponseContentRead);

            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Link to Drawings", ct);
                return new LinkDrawingResult { Success = false, ErrorMessage = err, MessageId = messageId };
            }

            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct));
            var root = doc.RootElement;
            // A 2xx response with no "status" counts as success, but any other value, such as
            // "pending", makes Success false even though the request itself succeeded.
            var status = GetStr(root, "status", "success");
            // TaskUid is set only when task_uid is a JSON number that fits in an int; a string
            // "12" or 1.5 leaves it null.
            return new LinkDrawingResult
            {
                Success = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase),
                Deduplicated = GetBool(root, "deduplicated"),
                MessageId = GetLong(root, "message_id", messageId),
                ThreadId = GetStr(root, "thread_id", ""),
                ProjectFile = GetStr(root, "project_file", ""),
                TaskWbs = GetStr(root, "task_wbs", ""),
                TaskUid = root.TryGetProperty("task_uid", out var uidEl) &&
                          uidEl.ValueKind == JsonValueKind.Number &&
                          uidEl.TryGetInt32(out var uid)
                    ? uid
                    : null,
                TaskAttachmentCount = GetInt(root, "task_attachment_count", 1),
                LinkedDrawingId = GetInt(root, "linked_drawing_id", 0),
                LinkedDrawingCode = GetStr(root, "linked_drawing_code", ""),
                LinkedDrawingTitle = GetStr(root, "linked_drawing_title", ""),
                LinkedDrawingRevision = GetStr(root, "linked_drawing_revision", ""),
                LinkedDrawingDiscipline = GetStr(root, "linked_drawing_discipline", ""),
            };
        }
        catch (Exception ex)
        {
            return new LinkDrawingResult { Success = false, ErrorMessage = ex.Message, MessageId = messageId };
        }
    }

    /// <summary>
    /// Only JSON true and false are read. A missing property, a non-object element or a string such
    /// as "true" all give the fallback, which is false unless one is passed.
    /// </summary>
    private static bool GetBool(JsonElement el, string prop, bool fallback = false)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
            return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback,
        };
    }

#if STALE_REPEAT // Stale repeat of DiscussApiClient.ProjectThreadsContactsDrawings FetchProjectDrawingsAsync (uses the missing DiscussionProjectDrawingResult); kept out of the build.
    /// <summary>
    /// Sends a GET through the helper's default client. A zero or negative project id and a blank
    /// project file are left out of the query, so with neither the request has no query string.
    /// </summary>
    public async Task<DiscussionProjectDrawingsResult> GetDiscussionProjectDrawingsAsync(
        string? projectFile = null,
        int? projectId = null,
        CancellationToken ct = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(projectFile))
            query.Add("project_file=" + Uri.EscapeDataString(projectFile.Trim()));
        if (projectId.HasValue && projectId.Value > 0)
            query.Add($"project_id={projectId.Value}");
        var suffix = query.Count > 0 ? ("?" + string.Join("&", query)) : string.Empty;
        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/project-drawings{suffix}";

        var drawings = new List<DiscussionProjectDrawingResult>();
        try
        {
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Load project drawings", ct).ConfigureAwait(false);
                return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = err, ProjectId = projectId ?? 0 };
            }

            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // A body that parses but is not a JSON object, such as an array, is reported as a
            // failure rather than an empty list.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = "Invalid response payload.", ProjectId = projectId ?? 0 };
            }

            if (root.TryGetProperty("drawings", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    // Array entries that are not objects are skipped silently; the rest are kept
                    // in server order.
                    if (el.ValueKind != JsonValueKind.Object)
                        continue;
                    // IsPrimary accepts JSON true or the string "true" in any case, unlike
                    // GetBool, which is used for the other flags and ignores strings.
                    drawings.Add(new DiscussionProjectDrawingResult
                    {
                        DrawingId = GetInt(el, "drawing_id", 0),
                        DrawingCode = GetStr(el, "drawing_code", ""),
                        DrawingTitle = GetStr(el, "drawing_title", ""),
                        Revision = GetStr(el, "revision", ""),
                        Discipline = GetStr(el, "discipline", ""),
                        TaskWbs = GetStr(el, "task_wbs", ""),
                        TaskName = GetStr(el, "task_name", ""),
                        IsPrimary = el.TryGetProperty("is_primary", out var primaryElement)
                            ? primaryElement.ValueKind == JsonValueKind.True
                              || (primaryElement.ValueKind == JsonValueKind.String
                                  && string.Equals(primaryElement.GetString(), "true", StringComparison.OrdinalIgnoreCase))
                            : false,
                        PdfVectorized = GetBool(el, "pdf_vectorized"),
                        HasThumbnail = GetBool(el, "has_thumbnail"),
                        TotalPages = GetInt(el, "total_pages", 0),
                    });
                }
            }

            // Returned ids and file name fall back to the caller's arguments when the server omits
            // them; a missing drawings array gives an empty list with Success still true.
            return new DiscussionProjectDrawingsResult
            {
                Success = true,
                ProjectId = GetInt(root, "project_id", projectId ?? 0),
                ProjectFile = GetStr(root, "project_file", projectFile ?? ""),
                Drawings = drawings,
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, becomes a failed result that still carries
            // the requested project id, or 0.
            return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = ex.Message, ProjectId = projectId ?? 0 };
        }
    }
#endif

    /// <summary>
    /// Fetch one PDF sheet as PNG for turnaround inspection (5-sheet UD flow).
    /// </summary>
    public async Task<byte[]?> FetchDrawingPageImageBytesAsync(
        int drawingId,
        int page = 1,
        int dpi = 120,
        CancellationToken ct = default)
    {
        // Every failure path of this method returns null, so the caller cannot tell a bad id from
        // a network or size error.
        if (drawingId <= 0)
            return null;

        // Page is raised to at least 1 and dpi is clamped to 72..200, so page 0 with dpi 300 is
        // requested as page=1&dpi=200, and dpi 50 becomes 72.
        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/drawings/{drawingId}/page-image?page={Math.Max(1, page)}&dpi={Math.Clamp(dpi, 72, 200)}";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !IsTrustedUrl(parsed))
            return null;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the image body is read later
            // through the bounded reader rather than buffered first.
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    ct,
                    clientOverride: _mediaHttp,
                    HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // For 401 and 403 only, the response is passed to InspectSingleAuthFailureAsync
                // before returning null; other error codes return null straight away.
                if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                return null;
            }
            // The image read is capped at 32 MiB (32 × 1024 × 1024 = 33,554,432 bytes).
            var bytes = await ReadBoundedBytesAsync(resp.Content, 32L * 1024L * 1024L, ct).ConfigureAwait(false);
            // An empty body, or a null from the bounded read, is returned as null, so callers only
            // ever see non-empty arrays.
            return bytes is { Length: > 0 } ? bytes : null;
        }
        catch
        {
            // The bare catch turns every exception, including the caller's cancellation, into
            // null.
            return null;
        }
    }

    /// <summary>Create/update a drawing pin from a discussion photo.</summary>
    public async Task<PinPhotoToDrawingResult> PinDiscussionPhotoToDrawingAsync(
        long messageId,
        PinPhotoToDrawingRequest payload,
        CancellationToken ct = default)
    {
        // The drawing id is checked here as well, because a pin needs a target drawing; a
        // non-positive id fails locally.
        if (messageId <= 0 || payload is null || payload.DrawingId <= 0)
            return new PinPhotoToDrawingResult { Success = false, ErrorMessage = "Invalid photo pin request." };

        // The caller's payload object is changed in place: a missing ClientId is filled with this
        // client's id before serializing, and stays set afterwards.
        payload.ClientId ??= _clientId;
        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/pin-to-drawing";
        var bodyJson = JsonSerializer.Serialize(payload);
        try
        {
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json"),
                    },
                    ct,
                    clientOverride: _mediaHttp,
                    HttpCompletionOption.ResponseContentRead);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Pin Photo to Drawing", ct);
                return new PinPhotoToDrawingResult { Success = false, ErrorMessage = err, MessageId = messageId };
            }

            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct));
            var root = doc.RootElement;
            var status = GetStr(root, "status", "success");
            // The status rule matches LinkMessageToDrawingAsync, where an absent status counts as
            // success; the pinned page is raised to at least 1 even if the server sends 0.
            return new PinPhotoToDrawingResult
            {
                Success = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase),
                MessageId = GetLong(root, "message_id", messageId),
                ThreadId = GetStr(root, "thread_id", ""),
                ProjectFile = GetStr(root, "project_file", ""),
                LinkedDrawingId = GetInt(root, "linked_drawing_id", 0),
                LinkedDrawingCode = GetStr(root, "linked_drawing_code", ""),
                LinkedDrawingTitle = GetStr(root, "linked_drawing_title", ""),
                LinkedDrawingRevision = GetStr(root, "linked_drawing_revision", ""),
                LinkedDrawingDiscipline = GetStr(root, "linked_drawing_discipline", ""),
                PinnedDrawingPinId = GetInt(root, "pinned_drawing_pin_id", 0),
                PinnedDrawingPage = Math.Max(1, GetInt(root, "pinned_drawing_page", 1)),
                PinnedDrawingZone = GetStr(root, "pinned_drawing_zone", ""),
            };
        }
        catch (Exception ex)
        {
            return new PinPhotoToDrawingResult { Success = false, ErrorMessage = ex.Message, MessageId = messageId };
        }
    }

    /// <summary>Download server-generated Daily Site Brief PDF.</summary>
    public async Task<DailySiteBriefPdfResult> DownloadDailySiteBriefPdfAsync(
        DailySiteBriefRequest payload,
        CancellationToken ct = default)
    {
        // Both brief methods need a non-blank ProjectFile; without it no request is made.
        if (payload is null || string.IsNullOrWhiteSpace(payload.ProjectFile))
            return new DailySiteBriefPdfResult { Success = false, ErrorMessage = "Project schedule is required." };

        var url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/daily-site-brief/pdf";
        var bodyJson = JsonSerializer.Serialize(payload);
        try
        {
            // Headers-only completion lets the PDF body go through the bounded byte reader, capped
            // at MaxMediaDownloadBytes.
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json"),
                    },
                    ct,
                    clientOverride: _mediaHttp,
                    HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Export Daily Site Brief PDF", ct);
                return new DailySiteBriefPdfResult { Success = false, ErrorMessage = err };
            }

            var bytes = await ReadBoundedBytesAsync(resp.Content, MaxMediaDownloadBytes, ct).ConfigureAwait(false);
            // A null from the bounded reader is reported as the PDF being over the size limit.
            if (bytes == null)
                return new DailySiteBriefPdfResult { Success = false, ErrorMessage = "Daily Site Brief PDF exceeded maximum download size." };
            // The first five bytes must be the PDF header "%PDF-"; an HTML error page or a short
            // body is rejected even with a 2xx status.
            if (bytes.Length < 5 || bytes[0] != (byte)'%' || bytes[1] != (byte)'P'
                || bytes[2] != (byte)'D' || bytes[3] != (byte)'F' || bytes[4] != (byte)'-')
            {
                return new DailySiteBriefPdfResult
                {
                    Success = false,
                    ErrorMessage = "Server did not return a valid PDF document.",
                };
            }

            // The RFC 5987 filename* value is preferred; the plain filename is used only when it
            // is missing, with surrounding quotes removed.
            var serverDispPdf =
                resp.Content.Headers.ContentDisposition?.FileNameStar
                ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            // Path.GetFileName keeps only the last path segment of a server-supplied name; with no
            // name the file is named after the local date, e.g. Daily_Site_Brief_ followed by
            // yyyy-MM-dd.
            var fileName = string.IsNullOrWhiteSpace(serverDispPdf)
                ? $"Daily_Site_Brief_{DateTime.Now:yyyy-MM-dd}.pdf"
                : Path.GetFileName(serverDispPdf.Trim());
            // The extension check ignores case, so "brief.PDF" is kept as is while "brief" becomes
            // "brief.pdf".
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                fileName += ".pdf";

            return new DailySiteBriefPdfResult
            {
                Success = true,
                SuggestedFileName = fileName,
                PdfBytes = bytes,
            };
        }
        catch (Exception ex)
        {
            return new DailySiteBriefPdfResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>Daily Site Brief preview KPIs + approved SCT cards for viewer UX.</summary>
    public async Task<DailySiteBriefPreviewResult> FetchDailySiteBriefPreviewAsync(
        DailySiteBriefRequest payload,
        CancellationToken ct = default)
    {
        if (payload is null || string.IsNullOrWhiteSpace(payload.ProjectFile))
            return new DailySiteBriefPreviewResult { Success = false, ErrorMessage = "Project schedule is required." };

        var url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/daily-site-brief";
        var bodyJson = JsonSerializer.Serialize(payload);
        try
        {
            // Unlike the PDF download, this passes no media client and buffers the whole JSON
            // response.
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json"),
                    },
                    ct,
                    clientOverride: null,
                    HttpCompletionOption.ResponseContentRead)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Daily Site Brief", ct).ConfigureAwait(false);
                return new DailySiteBriefPreviewResult { Success = false, ErrorMessage = err };
            }

            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // A non-object root, such as an array, fails here rather than yielding an empty
            // preview.
            if (root.ValueKind != JsonValueKind.Object)
                return new DailySiteBriefPreviewResult { Success = false, ErrorMessage = "Invalid response payload." };

            // The counts stay 0 when "kpis" is missing or not an object; note that the variable
            // kpi holds pending_count.
            var kpi = 0;
            var approved = 0;
            var photos = 0;
            var pins = 0;
            if (root.TryGetProperty("kpis", out var kpis) && kpis.ValueKind == JsonValueKind.Object)
            {
                approved = GetInt(kpis, "approved_count");
                kpi = GetInt(kpis, "pending_count");
                photos = GetInt(kpis, "photo_count");
                pins = GetInt(kpis, "drawing_pin_count");
            }

            var headline = "";
            if (root.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.Object)
                headline = GetStr(summary, "headline", "");

            // Cards come from the approved_progress_cards array in server order, skipping entries
            // that are not objects.
            var cards = new List<DailySiteBriefPreviewCard>();
            if (root.TryGetProperty("approved_progress_cards", out var cardsEl)
                && cardsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in cardsEl.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.Object) continue;
                    var prev = GetDouble(c, "previous_percent");
                    var prop = GetDouble(c, "proposed_percent");
                    cards.Add(new DailySiteBriefPreviewCard
                    {
                        Wbs = GetStr(c, "wbs", ""),
                        TaskId = GetStr(c, "task_id", ""),
                        TaskName = GetStr(c, "task_name", ""),
                        PreviousPercent = prev,
                        ProposedPercent = prop,
                        StatusLabel = GetStr(c, "status_label", ""),
                        Status = GetStr(c, "status"),
                    });
                }
            }

            // A missing summary gives an empty headline; Success is true as long as the root was
            // an object.
            return new DailySiteBriefPreviewResult
            {
                Success = true,
                ProjectName = GetStr(root, "project_name", ""),
                ScopeLabel = GetStr(root, "scope_label", ""),
                ApprovedCount = approved,
                PendingCount = kpi,
                PhotoCount = photos,
                DrawingPinCount = pins,
                Headline = headline,
                ApprovedCards = cards,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown; any other OperationCanceledException
            // falls to the next catch and becomes a failed result.
            throw;
        }
        catch (Exception ex)
        {
            return new DailySiteBriefPreviewResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Sends a GET for a drawing's delete impact; only the drawing id is required, and blank WBS or
    /// non-positive message ids are left out of the query.
    /// </summary>
    public async Task<DrawingDeleteImpactResult> GetDrawingDeleteImpactAsync(
        int drawingId,
        string? taskWbs = null,
        long? messageId = null,
        CancellationToken ct = default)
    {
        if (drawingId <= 0)
            return new DrawingDeleteImpactResult { Success = false, ErrorMessage = "Invalid drawing id." };

        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(taskWbs))
            query.Add("task_wbs=" + Uri.EscapeDataString(taskWbs.Trim()));
        if (messageId.HasValue && messageId.Value > 0)
            query.Add($"message_id={messageId.Value}");
        var suffix = query.Count > 0 ? ("?" + string.Join("&", query)) : string.Empty;
        var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/drawings/{drawingId}/delete-impact{suffix}";

        try
        {
            using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadOperationErrorAsync(resp, "Inspect drawing impact", ct);
                return new DrawingDeleteImpactResult { Success = false, ErrorMessage = err, DrawingId = drawingId };
            }

            using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct));
            var root = doc.RootElement;
            var linked = new List<DrawingLinkedTaskSummary>();
            // Linked tasks are read only from an array; non-object entries are skipped, and
            // IsPrimary accepts only JSON true.
            if (root.TryGetProperty("linked_tasks", out var linkedEl)
                && linkedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in linkedEl.EnumerateArray())
                {
                    if (t.ValueKind != JsonValueKind.Object)
                        continue;
                    linked.Add(new DrawingLinkedTaskSummary
                    {
                        Wbs = GetStr(t, "wbs"),
                        TaskName = GetStr(t, "task_name", ""),
                        IsPrimary = GetBool(t, "is_primary"),
                    });
                }
            }

            // Every count defaults to 0 and every permission flag to false when absent, so a
            // sparse response reads as "nothing linked, nothing allowed" rather than an error.
            return new DrawingDeleteImpactResult
            {
                Success = true,
                DrawingId = GetInt(root, "drawing_id", drawingId),
                DrawingCode = GetStr(root, "drawing_code", ""),
                DrawingTitle = GetStr(root, "drawing_title", ""),
                Revision = GetStr(root, "revision", "Rev 0"),
                FileName = GetStr(root, "filename"),
                FileSizeBytes = GetLong(root, "file_size", 0),
                LinkedTasksCount = GetInt(root, "linked_tasks_count", 0),
                LinkedTasks = linked,
                LinkedMessagesCount = GetInt(root, "linked_messages_count", 0),
                AnnotationsCount = GetInt(root, "annotations_count", 0),
                OtherUsersAnnotationsCount = GetInt(root, "other_users_annotations_count", 0),
                OtherTasksCount = GetInt(root, "other_tasks_count", 0),
                OtherMessagesCount = GetInt(root, "other_messages_count", 0),
                IsSingleSourceOrphan = GetBool(root, "is_single_source_orphan"),
                CanDelete = GetBool(root, "can_delete"),
                DeleteDenyReason = GetStr(root, "delete_deny_reason"),
                CanUnlink = GetBool(root, "can_unlink"),
                UnlinkDenyReason = GetStr(root, "unlink_deny_reason"),
            };
        }
        catch (Exception ex)
        {
            return new DrawingDeleteImpactResult { Success = false, ErrorMessage = ex.Message, DrawingId = drawingId };
        }
    }
}
