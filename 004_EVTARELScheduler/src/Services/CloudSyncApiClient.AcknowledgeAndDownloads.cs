/*
 * Client calls to the sync server, each building an endpoint URL from a base address and bearer
 * token that default to the current effective auth. Acknowledging field progress, broadcasting a
 * revision transmittal, downloading a revision file and fetching a progress photo all send through
 * the shared HttpClientFactory. The first three handle a 401 the same way: they ask LicenseService
 * to re-authenticate, then call themselves once more with the refreshed auth and retry turned off,
 * so a second 401 is treated as an ordinary failure. The downloads cap their size; the photo
 * reuses the token only for its own server origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Acknowledges received field progress submissions for a project on the sync server.
        /// </summary>
        public static async Task<bool> AcknowledgeFieldProgressAsync(
            string projectFolder,
            List<int> submissionIds,
            string notes = null,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            // With nothing to acknowledge, the method returns true without contacting the server.
            if (submissionIds == null || submissionIds.Count == 0)
                return true;

            var auth = GetEffectiveAuth();
            var baseUrl = ResolveBaseUrl(serverUrl, auth?.Item1);
            // Only a null token falls back to the stored one; an empty string is sent as given.
            var effectiveToken = token ?? auth.Item2;

            // The folder name is escaped as one path segment, so "Site A/B" becomes "Site%20A%2FB"
            // and cannot add path levels.
            var url = baseUrl + "/api/sync/projects/" + System.Uri.EscapeDataString(projectFolder) + "/acknowledge-field-progress";
            var client = HttpClientFactory.Get();

            var payload = new Dictionary<string, object>
            {
                { "submission_ids", submissionIds },
                { "notes", notes ?? "Cijepljeno u EVTAREL iz terrenskih podataka." }
            };

            var json = _serializer.Serialize(payload);
            
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, effectiveToken))
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    request.Content = content;

                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        // If re-authentication fails, control falls through to the success check
                        // below and the method returns false.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                        {
                            if (await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, "acknowledge-field-progress", true).ConfigureAwait(false))
                            {
                                var retryAuth = GetEffectiveAuth();
                                // The retry uses the refreshed server URL and token in place of
                                // the caller's arguments, with allowRetry false so it cannot loop.
                                return await AcknowledgeFieldProgressAsync(projectFolder, submissionIds, notes, retryAuth.Item1, retryAuth.Item2, false).ConfigureAwait(false);
                            }
                        }

                        if (!response.IsSuccessStatusCode)
                            return false;

                        var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var row = _serializer.DeserializeObject(raw) as Dictionary<string, object>;

                        // The count must come back as an int; a missing key, a non-object body or
                        // another numeric type gives false.
                        if (row != null && row.TryGetValue("acknowledged_count", out var countObj) && countObj is int count)
                        {
                            // Duplicate ids are counted once, so for ids 4, 4, 7 the server must
                            // report 2 acknowledged, and a reply of 3 or 1 yields false.
                            return count == new HashSet<int>(submissionIds).Count;
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts a transmittal summary of a project revision to the cloud chat API.
        /// </summary>
        public static async Task<bool> BroadcastTelegramTransmittalAsync(
            string projectFolder,
            string projectName,
            string revCode,
            int totalTasks,
            int changedTasks,
            string notes = null,
            string targetChannelId = null,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            var auth = GetEffectiveAuth();
            // Unlike the other calls, blank or whitespace arguments also fall back to the stored
            // URL and token.
            var baseUrl = !string.IsNullOrWhiteSpace(serverUrl) ? serverUrl : auth.Item1;
            var effectiveToken = !string.IsNullOrWhiteSpace(token) ? token : auth.Item2;

            // With no usable base address there is nothing to post to, so the method fails without
            // a request.
            if (string.IsNullOrWhiteSpace(baseUrl))
                return false;

            // Trimming the trailing slash keeps a base ending in "/" from producing a double slash
            // before the path.
            var url = baseUrl.TrimEnd('/') + "/api/v1/chat/broadcast_transmittal";

            var payload = new Dictionary<string, object>
            {
                { "projectFolder", projectFolder ?? "unknown" },
                { "projectName", projectName ?? projectFolder ?? "unknown" },
                { "revCode", revCode ?? "Draft" },
                { "totalTasks", totalTasks },
                { "changedTasks", changedTasks },
                { "notes", notes ?? "unknown" }
            };
            // The channel key is added only when one is given, so otherwise the body carries no
            // targetChannelId at all.
            if (!string.IsNullOrWhiteSpace(targetChannelId))
            {
                payload["targetChannelId"] = targetChannelId;
            }

            var json = _serializer.Serialize(payload);

            // Failures in sending, including the 30-second timeout, are reported as false rather
            // than thrown; auth lookup and serialization happen before this block.
            try
            {
                var client = HttpClientFactory.Get(TimeSpan.FromSeconds(30));

                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, effectiveToken))
                {
                    // The extra header goes on this broadcast request only, with the value from
                    // AlvaNexBroadcastHeaderValue.
                    request.Headers.TryAddWithoutValidation("X-AlvaNex-Request", AlvaNexBroadcastHeaderValue);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                        {
                            if (await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, "broadcast-transmittal", true).ConfigureAwait(false))
                            {
                                var retryAuth = GetEffectiveAuth();
                                // Every original field is passed again unchanged, so the retried
                                // post carries the same summary.
                                return await BroadcastTelegramTransmittalAsync(projectFolder, projectName, revCode, totalTasks, changedTasks, notes, targetChannelId, retryAuth.Item1, retryAuth.Item2, false).ConfigureAwait(false);
                            }
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads a historical project file revision from the server to an absolute local path.
        /// </summary>
        public static async Task<string> DownloadRevisionAsync(
            string projectFolder,
            string revIdOrBackupName,
            string destinationFilePath,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            // This is checked before any auth or network work, so a relative or blank path fails
            // at once.
            if (string.IsNullOrWhiteSpace(destinationFilePath) || !Path.IsPathRooted(destinationFilePath))
                throw new InvalidOperationException("Destination file path must be an absolute file path.");

            var auth = GetEffectiveAuth();
            var baseUrl = ResolveBaseUrl(serverUrl, auth?.Item1);
            var effectiveToken = token ?? auth.Item2;

            var url = baseUrl + "/api/sync/projects/" + System.Uri.EscapeDataString(projectFolder) + "/pull-revision/" + System.Uri.EscapeDataString(revIdOrBackupName) + "/file";
            // The five-minute client timeout allows for large revision files.
            var client = HttpClientFactory.Get(TimeSpan.FromMinutes(5));

            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, url, effectiveToken))
            {
                // Reading only the headers first lets the size check run before any of the body is
                // transferred.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                    {
                        if (await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, "download-revision", true).ConfigureAwait(false))
                        {
                            var retryAuth = GetEffectiveAuth();
                            return await DownloadRevisionAsync(projectFolder, revIdOrBackupName, destinationFilePath, retryAuth.Item1, retryAuth.Item2, false).ConfigureAwait(false);
                        }
                    }

                    // Any other non-success status, including a 401 after the single retry, throws
                    // here instead of returning.
                    response.EnsureSuccessStatusCode();

                    // The limit is 200 × 1024 × 1024 = 209,715,200 bytes; a response without
                    // Content-Length skips this check.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > 200L * 1024 * 1024)
                    {
                        throw new InvalidDataException(string.Format("Revision download exceeds the {0} MB limit.", 200L));
                    }

                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        // The same 200 MB bound is passed to the copier, so a body with no
                        // declared length is still held to it.
                        await BoundedStreamCopier.CopyToFileAsync(stream, destinationFilePath, 200L * 1024 * 1024).ConfigureAwait(false);
                    }

                    // The return value is the caller's own destination path, which lets callers
                    // chain on it.
                    return destinationFilePath;
                }
            }
        }

        /// <summary>
        /// Downloads a field progress photo from the server and loads it as an image.
        /// </summary>
        public static async Task<Image> DownloadFieldProgressPhotoAsync(FieldProgressPhotoDto photo, string serverUrl, string token)
        {
            // The photo check throws rather than returning null, so callers must catch or validate
            // first.
            if (photo == null || string.IsNullOrWhiteSpace(photo.photoUrl))
                throw new ArgumentException("photo or photoUrl is null/empty", nameof(photo));

            var auth = GetEffectiveAuth();
            var baseUrl = ResolveBaseUrl(serverUrl, auth.Item1);
            var effectiveToken = token ?? auth.Item2;

            var url = photo.photoUrl;
            var requestToken = effectiveToken;
            // A relative photo path is joined to the server base with one slash, since a trailing
            // "/" on the base and a leading "/" on the path are both trimmed.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = baseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
            }
            else if (!IsSameOrigin(url, baseUrl))
            {
                // An absolute URL on another origin gets null instead of the token, so the
                // credential is not passed with that request; same-origin absolute URLs keep it.
                requestToken = null;
            }

            var client = HttpClientFactory.Get();

            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, url, requestToken))
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                // Photo fetches have no 401 retry; any failure status throws here.
                response.EnsureSuccessStatusCode();

                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var memStream = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        totalRead += read;
                        // The running total is checked before each write, so at most 50 × 1024 ×
                        // 1024 = 52,428,800 bytes are ever buffered, whatever the server declares.
                        if (totalRead > 50L * 1024 * 1024)
                        {
                            throw new InvalidDataException("Downloaded photo exceeds 50 MB limit.");
                        }
                        memStream.Write(buffer, 0, read);
                    }
                    // The stream must be rewound, or the image decoder would start reading at the
                    // end and find no data.
                    memStream.Position = 0;

                    // The image keeps its own copy of the bytes, since GDI+ reads from the source
                    // stream for the image's whole lifetime.
                    return Image.FromStream(new MemoryStream(memStream.ToArray()));
                }
            }
        }

        private static bool IsSameOrigin(string url, string baseUrl)
        {
            // An unparsable URL or a blank or invalid base counts as a different origin, so the
            // token is withheld.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var origin))
                return false;

            // Scheme, host and port are compared without regard to case, so the same host over
            // http and over https counts as different.
            return Uri.Compare(target, origin, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
