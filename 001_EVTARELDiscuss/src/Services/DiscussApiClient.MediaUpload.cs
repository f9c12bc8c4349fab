/*
 * Sends local files to the chat server as attachments and screens downloaded preview images before
 * their bytes are handed back. The public upload call checks the path, link status and both
 * extensions, then opens one read-shared FileStream and passes it to a private routine. That
 * routine bounds the file length, can compare a SHA-256 against an expected hex value, and posts
 * the file as multipart form data, rewinding the stream each time the request is built.
 * Upload-link maps are parsed from JSON, and byte slices of one shared stream are sent with PUT,
 * with the same stream and semaphore handed to every slice. Cancelling an upload intent is a
 * best-effort DELETE with its own ten-second timeout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Returns the body bytes only when every check passes and null for any rejected response, so
    /// callers test for null rather than catch errors for bad content.
    /// </summary>
    private static async Task<byte[]?> ReadValidatedRasterImageResponseAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // The declared length is checked first so an oversized body is never read; a missing
        // Content-Length falls through to the bounded read below.
        if (resp.Content.Headers.ContentLength is long declaredLen && declaredLen > MaxExternalPreviewImageBytes)
            return null;

        // A missing Content-Type becomes an empty string, which skips the type filter entirely and
        // leaves only the byte signature check.
        var mediaType = resp.Content.Headers.ContentType?.MediaType?.Trim().ToLowerInvariant() ?? string.Empty;
        if (!string.IsNullOrEmpty(mediaType))
        {
            // This runs before the prefix test, so "image/svg+xml" is rejected even though it
            // starts with "image/".
            if (mediaType.Contains("svg", StringComparison.Ordinal))
                return null;
            // For example "image/jpeg" passes, the generic "application/octet-stream" passes, and
            // "text/html" returns null.
            var imageContentType = mediaType.StartsWith("image/", StringComparison.Ordinal)
                || mediaType == "application/octet-stream";
            if (!imageContentType)
                return null;
        }

        // The same cap is enforced while reading, which covers bodies whose header was absent or
        // understated; a null result counts as a rejection.
        var bytes = await ReadBoundedBytesAsync(resp.Content, MaxExternalPreviewImageBytes, ct)
            .ConfigureAwait(false);
        // Bodies under 4 bytes are refused here even though some signatures below need only 2 or 3
        // bytes, so a 3-byte body that matches one of them still yields null.
        if (bytes == null || bytes.Length < 4 || !HasValidRasterImageHeader(bytes))
            return null;

        return bytes;
    }

    /// <summary>
    /// Compares only the leading bytes against fixed signatures and never parses what follows. Each
    /// branch tests a minimum length before indexing, so a short array returns false instead of
    /// going out of range.
    /// </summary>
    private static bool HasValidRasterImageHeader(byte[] bytes)
    {
        if (bytes.Length >= 8
            && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return true;
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return true;
        if (bytes.Length >= 6
            && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
            return true;
        if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
            return true;
        // This signature has two four-byte groups, at offsets 0 to 3 and 8 to 11, and bytes 4 to 7
        // are not examined.
        if (bytes.Length >= 12
            && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            return true;
        if (bytes.Length >= 4 && bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0x01 && bytes[3] == 0x00)
            return true;
        return false;
    }

    /// <summary>Upload a local file as a chat attachment. Limit: 500 MB.</summary>
    public async Task<DiscussUploadResult> UploadMediaAsync(
        string threadId, string filePath, string messageType, CancellationToken ct = default,
        string? expectedSha256 = null, string? displayFileName = null)
    {
        // A network path and a missing file get the same message, so the caller cannot tell which
        // one it was.
        if (IsUncOrNetworkPath(filePath) || !File.Exists(filePath))
            return new DiscussUploadResult { Success = false, ErrorMessage = "File not found." };

        var fullPath = Path.GetFullPath(filePath.Trim());
        if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fullPath))
            return new DiscussUploadResult { Success = false, ErrorMessage = "Symbolic link or junction upload rejected." };
        // The real extension and the display name's extension must both pass, because the display
        // name is what the uploaded file is called. A blank display name skips the second check.
        if (!DiscussAttachmentPolicy.IsAllowedUploadExtension(Path.GetExtension(fullPath)))
            return new DiscussUploadResult { Success = false, ErrorMessage = "File extension is blocked by security policy." };
        if (!string.IsNullOrWhiteSpace(displayFileName)
            && !DiscussAttachmentPolicy.IsAllowedUploadExtension(Path.GetExtension(displayFileName.Trim())))
            return new DiscussUploadResult { Success = false, ErrorMessage = "File extension is blocked by security policy." };

        // FileShare.Read lets other readers open the file but refuses writers while this handle is
        // open. The handle stays open across hashing and sending.
        FileStream? pinnedStream = new(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            return await UploadMediaFromPinnedStreamAsync(
                threadId, fullPath, pinnedStream, messageType, ct, expectedSha256, displayFileName)
                .ConfigureAwait(false);
        }
        finally
        {
            // Disposal happens here whether the upload returns, fails or throws; the private
            // routine never disposes the stream it is given.
            if (pinnedStream != null)
                await pinnedStream.DisposeAsync();
        }
    }

    /// <summary>
    /// With streamAlreadyVerified set to true, a caller that has already hashed the stream skips
    /// the hash step; it defaults to false.
    /// </summary>
    private async Task<DiscussUploadResult> UploadMediaFromPinnedStreamAsync(
        string threadId,
        string fullPath,
        FileStream pinnedStream,
        string messageType,
        CancellationToken ct,
        string? expectedSha256,
        string? displayFileName,
        bool streamAlreadyVerified = false)
    {
        // The length comes from the open handle, not from the earlier existence check, and an
        // empty file is rejected. The message divides the limit by 1048576 using integer division,
        // so it rounds down to whole MB.
        long fileLength = pinnedStream.Length;
        if (fileLength <= 0 || fileLength > MaxMediaDownloadBytes)
            return new DiscussUploadResult
            {
                Success = false,
                ErrorMessage = $"File must be between 1 byte and {MaxMediaDownloadBytes / (1024 * 1024)} MB."
            };

        // Hashing starts at position 0 and reads the whole stream. The comparison trims the
        // expected value and ignores case, so uppercase hex matches; a blank expected value skips
        // the check.
        if (!streamAlreadyVerified && !string.IsNullOrWhiteSpace(expectedSha256))
        {
            pinnedStream.Position = 0;
            var hash = await SHA256.HashDataAsync(pinnedStream, ct);
            var hex = Convert.ToHexString(hash).ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(expectedSha256)
                && !string.Equals(hex, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return new DiscussUploadResult { Success = false, ErrorMessage = "Upload aborted: staged file hash mismatch." };
        }

        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/mobile/v1/discussion/upload";
        // This one sanitised name is used for the multipart filename, the MIME guess and the
        // fallback FileName in the result.
        var safeFileName = SanitizeUploadFileName(!string.IsNullOrWhiteSpace(displayFileName) ? displayFileName : Path.GetFileName(fullPath));

        // The factory rewinds the stream and builds new content on every call, so if it is called
        // again the body is resent from byte zero.
        using var resp = await SendWithBestTokenAsync(() =>
        {
            pinnedStream.Position = 0;
            var fileContent = new StreamContent(new NonClosingStream(pinnedStream), 81920);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GuessMimeType(safeFileName));
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(threadId), "thread_id");
            form.Add(new StringContent(messageType), "message_type");
            // A filename carrying line breaks and boundary text could inject
            // forged form fields into the multipart envelope. It is sanitised
            // once at the call site so the same name shows up everywhere downstream.
            form.Add(fileContent, "file", safeFileName);
            return new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        }, ct, _mediaHttp);

        // For 401 or 403 the response is inspected before the body is read. The error shows the
        // extracted detail, or else the raw body, trimmed to 300 characters.
        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct);
            var err = await SafeReadBodyAsync(resp, ct);
            return new DiscussUploadResult
                { Success = false, ErrorMessage = $"Upload failed ({(int)resp.StatusCode}): {SanitizeAndTruncateError(TryExtractDetail(err) ?? err, 300)}" };
        }

        // A success status with an empty body is still reported as a failure.
        var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
        if (string.IsNullOrWhiteSpace(body))
            return new DiscussUploadResult { Success = false, ErrorMessage = "Upload failed: empty server response." };

        // A malformed body makes JsonDocument.Parse throw a JsonException, and nothing in this
        // method catches it.
        using var doc = JsonDocument.Parse(body);
        // FileSizeBytes is the locally measured length, not a server value. Missing JSON fields
        // fall back to empty strings or 0, and FileName falls back to the sanitised name.
        return new DiscussUploadResult
        {
            Success = true,
            MediaUrl = GetStr(doc.RootElement, "media_url", ""),
            FileName = GetStr(doc.RootElement, "file_name", safeFileName),
            FileSizeBytes = fileLength,
            MediaWidth = GetInt(doc.RootElement, "media_width", 0),
            MediaHeight = GetInt(doc.RootElement, "media_height", 0),
            BlurThumbB64 = GetStr(doc.RootElement, "blur_thumb_b64", ""),
            ImageThumbUrl = GetStr(doc.RootElement, "image_thumb_url", "")
        };
    }

    /// <summary>
    /// Keeps only entries with a positive part number and a non-blank resolved URL; a missing or
    /// non-array "part_urls" gives an empty map. When part numbers repeat, the last one wins: parts
    /// 1→"a" then 1→"b" produce {1: "b"}.
    /// </summary>
    private Dictionary<int, string> ParsePartUrlMap(JsonElement root)
    {
        var partUrls = new Dictionary<int, string>();
        if (root.TryGetProperty("part_urls", out var parts) && parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in parts.EnumerateArray())
            {
                var pn = GetInt(p, "part_number", 0);
                var url = ResolveAbsoluteUrl(GetStr(p, "url", ""));
                if (pn > 0 && !string.IsNullOrWhiteSpace(url))
                    partUrls[pn] = url;
            }
        }
        return partUrls;
    }

    /// <summary>
    /// A failed status and an empty body both return an empty map, so callers cannot tell an error
    /// apart from a reply with no parts. The upload id is escaped before it goes into the path.
    /// </summary>
    private async Task<Dictionary<int, string>> RefreshAttachmentPartUrlsAsync(string uploadId, CancellationToken ct)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        using var resp = await SendWithBestTokenAsync(() =>
            new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/mobile/v1/discussion/attachments/" + Uri.EscapeDataString(uploadId) + "/part-urls"), ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            return new Dictionary<int, string>();
        }
        var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body))
            return new Dictionary<int, string>();
        using var doc = JsonDocument.Parse(body);
        return ParsePartUrlMap(doc.RootElement);
    }

    /// <summary>
    /// Returns the slice's ETag, or null if none was found. Any non-success status throws an
    /// HttpRequestException that carries the status code.
    /// </summary>
    private async Task<string?> UploadSliceToUrlAsync(
        string url,
        FileStream pinnedStream,
        SemaphoreSlim streamLock,
        long offset,
        long length,
        bool isSameOrigin,
        Action<long>? onBytesDelta,
        CancellationToken ct)
    {
        HttpResponseMessage resp;
        // Only same-origin URLs go through SendWithBestTokenAsync; other URLs are sent straight on
        // _mediaHttp with only the content type set.
        if (isSameOrigin)
        {
            resp = await SendWithBestTokenAsync(() =>
            {
                var c = new PinnedFileSliceStreamContent(pinnedStream, streamLock, offset, length, onBytesDelta, ct);
                c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return new HttpRequestMessage(HttpMethod.Put, url) { Content = c };
            }, ct, _mediaHttp).ConfigureAwait(false);
        }
        else
        {
            // The request is disposed when this block ends, while the response is kept in resp and
            // disposed by the using below.
            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            var content = new PinnedFileSliceStreamContent(pinnedStream, streamLock, offset, length, onBytesDelta, ct);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            req.Content = content;
            resp = await _mediaHttp.SendAsync(req, ct).ConfigureAwait(false);
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                if (isSameOrigin)
                {
                    if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                }
                throw new HttpRequestException($"Chunk upload failed ({(int)resp.StatusCode}).", null, resp.StatusCode);
            }

            // An ETag header is used first. Only same-origin replies fall back to an "etag" field
            // in the JSON body, so a cross-origin reply without the header returns null.
            if (resp.Headers.ETag != null && !string.IsNullOrWhiteSpace(resp.Headers.ETag.Tag))
                return resp.Headers.ETag.Tag;

            if (isSameOrigin)
            {
                var respBody = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(respBody))
                {
                    using var jdoc = JsonDocument.Parse(respBody);
                    var e = GetStr(jdoc.RootElement, "etag", "");
                    if (!string.IsNullOrWhiteSpace(e))
                        return e;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Returns at once if the id is blank or no token exists. The response status is ignored, and
    /// any exception, including the timeout, is traced and swallowed. The method takes no caller
    /// token, so the ten-second source alone limits it.
    /// </summary>
    public async Task CancelAttachmentUploadIntentAsync(string uploadId)
    {
        if (string.IsNullOrWhiteSpace(uploadId) || !_auth.HasAnyToken) return;
        try
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await SendWithBestTokenAsync(() =>
                new HttpRequestMessage(
                    HttpMethod.Delete,
                    baseUrl + "/api/mobile/v1/discussion/attachments/" + Uri.EscapeDataString(uploadId)),
                    cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "api",
                "cancel_attachment_upload_intent_async",
                ex,
                null);
        }
    }
}
