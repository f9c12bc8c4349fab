/*
 * Drawings of a project's tasks on the cloud (/api/drawings/*): resolving the cloud project of a
 * schedule file, the storage quota, the drawings of one task (by WBS), counts per task, uploads,
 * the AI title-block scan, and opening a drawing in the viewer page or from a downloaded copy.
 * Every call uses the signed-in server and token (CloudSyncApiClient.GetEffectiveAuth) and only a
 * trusted server; failures come back as null, false or empty results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    public static class DrawingApiClient
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that long drawing lists or scan answers
        /// deserialize instead of throwing at the serializer's default limit. This one instance is
        /// shared by every call.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// A non-blank serverUrl takes precedence over the signed-in server, and a non-null token
        /// takes precedence over the signed-in token. An empty-string token is therefore kept and
        /// then rejected rather than replaced. Trailing slashes are trimmed so that the "/api/..."
        /// suffixes do not produce "//". A null result means "not signed in" to every caller.
        /// </summary>
        private static Tuple<string, string> Auth(string serverUrl, string token)
        {
            var auth = CloudSyncApiClient.GetEffectiveAuth();
            string server = (string.IsNullOrWhiteSpace(serverUrl) ? auth.Item1 : serverUrl).TrimEnd('/');
            string bearer = token ?? auth.Item2;
            // Both conditions must hold: a non-blank bearer, and a server that
            // CloudSyncApiClient.IsTrustedHostedEvtarelUrl accepts. Otherwise no request is made.
            if (string.IsNullOrWhiteSpace(bearer) || !CloudSyncApiClient.IsTrustedHostedEvtarelUrl(server)) return null;
            return Tuple.Create(server, bearer);
        }

        /// <summary>
        /// A non-success status gives null instead of an exception. Network errors and timeouts
        /// still throw, and each caller catches them.
        /// </summary>
        private static async Task<string> GetStringAsync(string url, string token)
        {
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, url, token))
            using (var response = await HttpClientFactory.Get(TimeSpan.FromSeconds(30)).SendAsync(request).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            }
        }

        /// <summary>
        /// Only the file name is sent, not its folder, so "Plans\Tower.mpp" and "Backup\Tower.mpp"
        /// resolve to the same cloud key "Tower.mpp". A null path becomes an empty string.
        /// </summary>
        private static string FileKey(string projectFile) => Path.GetFileName(projectFile ?? string.Empty);

        /// <summary>The cloud project id of a schedule file, or null when the cloud does not know it.</summary>
        public static async Task<int?> ResolveProjectIdAsync(string projectFile, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            if (auth == null || string.IsNullOrWhiteSpace(projectFile)) return null;
            try
            {
                // The file name is URI-escaped so that spaces, '&' or '#' in it cannot break the
                // query string.
                string json = await GetStringAsync(auth.Item1 + "/api/drawings/resolve-project?file=" + Uri.EscapeDataString(FileKey(projectFile)), auth.Item2).ConfigureAwait(false);
                // An empty body, a JSON null, or a DTO without an id all give null. Malformed JSON
                // throws and is turned into null by the catch.
                return string.IsNullOrEmpty(json) ? null : Serializer.Deserialize<ProjectIdResolverDto>(json)?.ProjectId;
            }
            catch { return null; }
        }

        /// <summary>
        /// The project id is not checked, so 0 or a negative id is still sent in the path. Failure
        /// of any kind returns null.
        /// </summary>
        public static async Task<StorageQuotaDto> GetStorageQuotaAsync(int projectId, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            if (auth == null) return null;
            try
            {
                string json = await GetStringAsync(auth.Item1 + "/api/drawings/quota/" + projectId, auth.Item2).ConfigureAwait(false);
                return string.IsNullOrEmpty(json) ? null : Serializer.Deserialize<StorageQuotaDto>(json);
            }
            catch { return null; }
        }

        /// <summary>The drawings linked to one task of the schedule (an empty list when none or on failure).</summary>
        public static async Task<List<DrawingAttachmentDto>> GetDrawingsForTaskAsync(string projectFile, string taskWbs, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            // A new list is returned on every path, including failures, so callers never receive
            // null and may modify the list freely.
            if (auth == null || string.IsNullOrWhiteSpace(projectFile)) return new List<DrawingAttachmentDto>();
            try
            {
                // A null WBS is sent as an empty "wbs=" value rather than being left out.
                string json = await GetStringAsync(auth.Item1 + "/api/drawings/task?file=" + Uri.EscapeDataString(FileKey(projectFile))
                    + "&wbs=" + Uri.EscapeDataString(taskWbs ?? string.Empty), auth.Item2).ConfigureAwait(false);
                return string.IsNullOrEmpty(json)
                    ? new List<DrawingAttachmentDto>()
                    : Serializer.Deserialize<List<DrawingAttachmentDto>>(json) ?? new List<DrawingAttachmentDto>();
            }
            catch { return new List<DrawingAttachmentDto>(); }
        }

        /// <summary>Number of drawings per task WBS of the schedule.</summary>
        public static async Task<Dictionary<string, int>> GetAttachmentSummaryAsync(string projectFile, string serverUrl = null, string token = null)
        {
            // Keys compare case-insensitively, so lookups by WBS ignore case. The same empty
            // dictionary is returned on failure, which makes an outage look like "no drawings
            // anywhere".
            var summary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var auth = Auth(serverUrl, token);
            if (auth == null || string.IsNullOrWhiteSpace(projectFile)) return summary;
            try
            {
                string json = await GetStringAsync(auth.Item1 + "/api/drawings/summary?file=" + Uri.EscapeDataString(FileKey(projectFile)), auth.Item2).ConfigureAwait(false);
                // The answer is read as a map of objects and each value is converted separately,
                // so a JSON array or malformed body throws and leaves the summary empty.
                var raw = string.IsNullOrEmpty(json) ? null : Serializer.Deserialize<Dictionary<string, object>>(json);
                if (raw != null)
                {
                    foreach (var pair in raw)
                    {
                        // Convert.ToInt32 turns a JSON null into 0 and rounds decimals to even, so
                        // 2.5 gives 2. A non-numeric string or a nested object throws, and only
                        // that entry is skipped.
                        try { summary[pair.Key] = Convert.ToInt32(pair.Value); } catch { }
                    }
                }
            }
            catch { }
            return summary;
        }

        /// <summary>Uploads a drawing file and links it to the task (multipart: file, project file, WBS).</summary>
        public static async Task<bool> UploadDrawingAsync(string projectFile, string taskWbs, string filePath, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            // projectFile is not checked here. A null file name is uploaded as an empty
            // project_file field, while a missing or null filePath stops the upload before any
            // request.
            if (auth == null || !File.Exists(filePath)) return false;
            try
            {
                // The file stream has to stay open until SendAsync has finished reading it, which
                // is why it is disposed only after the request.
                using (var form = new MultipartFormDataContent())
                using (var stream = File.OpenRead(filePath))
                {
                    form.Add(new StringContent(FileKey(projectFile)), "project_file");
                    form.Add(new StringContent(taskWbs ?? string.Empty), "task_wbs");
                    // The part carries the local file's name, without its folder, as the uploaded
                    // file name.
                    form.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
                    using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, auth.Item1 + "/api/drawings/upload", auth.Item2))
                    {
                        request.Content = form;
                        // The five-minute timeout allows for large files. Only the status code is
                        // returned and the body is ignored.
                        using (var response = await HttpClientFactory.Get(TimeSpan.FromMinutes(5)).SendAsync(request).ConfigureAwait(false))
                            return response.IsSuccessStatusCode;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>Asks the server to read the title block of a drawing (code, title, revision, discipline).</summary>
        public static async Task<DrawingAiScanResultDto> AiScanDrawingAsync(int drawingId, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            // Unlike the other calls, failures come back as a result object whose Error can be
            // shown to the user.
            if (auth == null) return new DrawingAiScanResultDto { Success = false, Error = "Sign in to scan drawings." };
            try
            {
                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, auth.Item1 + "/api/drawings/" + drawingId + "/ai-scan", auth.Item2))
                using (var response = await HttpClientFactory.Get(TimeSpan.FromMinutes(2)).SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check, but on failure only the code is
                    // reported, for example "HTTP 403".
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) return new DrawingAiScanResultDto { Success = false, Error = "HTTP " + (int)response.StatusCode };
                    // A JSON null falls back to "Empty answer.". Malformed JSON or a timeout
                    // reaches the catch, and its exception message becomes Error.
                    return Serializer.Deserialize<DrawingAiScanResultDto>(json) ?? new DrawingAiScanResultDto { Success = false, Error = "Empty answer." };
                }
            }
            catch (Exception ex)
            {
                return new DrawingAiScanResultDto { Success = false, Error = ex.Message };
            }
        }

        /// <summary>Opens a PDF drawing in the cloud's viewer page.</summary>
        public static void OpenDrawingInBrowser(int drawingId, string serverUrl = null)
        {
            // No token is needed to open a page, so only the server is resolved. A server that
            // fails the host check makes this return silently.
            string server = (string.IsNullOrWhiteSpace(serverUrl) ? CloudSyncApiClient.GetEffectiveAuth().Item1 : serverUrl).TrimEnd('/');
            if (!CloudSyncApiClient.IsTrustedHostedEvtarelUrl(server)) return;
            UnelevatedShellLauncher.TryOpenUrl(server + "/static/pdf-viewer/index.html?drawing_id=" + drawingId);
        }

        /// <summary>Downloads a drawing into the temp folder and opens it with its program.</summary>
        public static async Task DownloadAndOpenDrawingAsync(int drawingId, string filename, string serverUrl = null, string token = null)
        {
            var auth = Auth(serverUrl, token);
            if (auth == null) return;
            // Every download goes to the same temp subfolder, so the same file name always lands
            // on the same path.
            string folder = Path.Combine(Path.GetTempPath(), "EVTAREL.Scheduler", "Drawings");
            Directory.CreateDirectory(folder);
            // The second argument is the fallback name passed to SanitizeFilename, for example
            // "drawing_42" for id 42.
            string target = Path.Combine(folder, PathValidationService.SanitizeFilename(filename, "drawing_" + drawingId));
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, auth.Item1 + "/api/drawings/" + drawingId + "/view", auth.Item2))
            using (var response = await HttpClientFactory.Get(TimeSpan.FromMinutes(5)).SendAsync(request).ConfigureAwait(false))
            {
                // This method has no catch, so an HTTP failure, a copy error or a launch error
                // reaches the caller as an exception.
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // The cap is 200 × 1024 × 1024 = 209,715,200 bytes, passed to the copier as a
                    // long.
                    await BoundedStreamCopier.CopyToFileAsync(stream, target, 200L * 1024 * 1024).ConfigureAwait(false);
                }
            }
            // The launch happens only after the response and stream have been disposed, so the
            // file is fully written before its program opens it.
            UnelevatedShellLauncher.LaunchProcessOrFallback(target);
        }
    }
}
