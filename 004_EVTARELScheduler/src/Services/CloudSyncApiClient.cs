/*
 * Wraps the cloud-sync HTTP API in static async methods that the scheduling add-in calls to list
 * projects, match local schedules to cloud folders, publish, fetch history and revisions, review
 * site progress, load photos, run task discussions, and read team, call and analytics data. Most
 * methods first fill a missing server URL or token from GetEffectiveAuth, send the request through
 * HttpClientProvider, and turn failures into null, false, an empty list or an error DTO instead of
 * throwing. Static caches for projects, team members, photos and sync backoff are shared by all
 * callers, and InvalidateProjectsCache resets all of them together. ResolveProjectFolderAsync
 * chains stable-ID, hash and name matching to find the folder name that PublishScheduleAsync and
 * the other folder-based calls need. Uploads stream the file through ProgressStreamContent, so
 * callers get progress reports as the bytes are sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Multipart schedule upload reports progress while streaming the body,
    /// making desktop upload feel responsive on large project files.
    /// </summary>
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Shared JSON serializer used by almost every method here, both for request payloads and
        /// for response bodies; GetIceConfigAsync and PostCallDiscardHttpAsync create their own
        /// instance instead.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer =
            new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Guards every read and write of _photoCache, because photo fetches resume on thread-pool
        /// threads after ConfigureAwait(false) and can finish at the same time.
        /// </summary>
        private static readonly object _photoCacheLock = new object();
        /// <summary>
        /// Decoded photos keyed by "p_" plus a photo id or "u_" plus a URL hash (see
        /// FetchPhotoAsync), with keys compared ignoring case. The cache owns these bitmaps, and
        /// callers only ever receive copies of them.
        /// </summary>
        private static readonly Dictionary<string, Image> _photoCache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Host names that IsApprovedApiEndpoint accepts over HTTPS on the default port. Matching
        /// ignores case, so an upper-case host in a URL still passes.
        /// </summary>
        private static readonly HashSet<string> ApprovedApiHosts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "api.pmdplanlama.com", "tpas.pmdplanlama.com" };

        /// <summary>
        /// Project list from the last successful GetProjectsAsync call. It is reused for under 300
        /// seconds while the token matches and no workspace key is set, and it is cleared on
        /// 401/403 or by InvalidateProjectsCache.
        /// </summary>
        private static List<CloudProjectDto> _cachedProjects = null;
        /// <summary>
        /// Local time (DateTime.Now) of the last project fetch. DateTime.MinValue makes the age
        /// check fail, so the next call goes to the server.
        /// </summary>
        private static DateTime _projectsCacheTime = DateTime.MinValue;
        /// <summary>
        /// Token the cached list was fetched with. A different token fails the cache check, so
        /// after switching accounts the list is never served from the other account's cache.
        /// </summary>
        private static string _cachedProjectsToken = null;
        /// <summary>
        /// The code here always sets this to null, and the project cache is only reused while it is
        /// null.
        /// </summary>
        private static string _cachedProjectsWorkspaceKey = null;

        /// <summary>
        /// Short-term sync feedback caches. These keep the Project UI responsive
        /// while Project events fire repeatedly after cloud failures.
        /// </summary>
        private static readonly object _syncBackoffLock = new object();
        /// <summary>
        /// Expiry times keyed by strings that end in "|" plus a project folder.
        /// ClearSyncBackoffCache uses that suffix to drop the entries for a single folder.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _forbiddenFolderBackoffUntilUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Second expiry map. ClearSyncBackoffCache always empties it completely, even when asked
        /// to clear only one folder.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _missingHashBackoffUntilUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ten-minute lifetime for negative-status backoff entries.
        /// </summary>
        private static readonly TimeSpan NegativeStatusBackoffTtl = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Team member list from the last successful GetTeamMembersAsync call, reused for under 300
        /// seconds for the same folder; it is set to null after a failed fetch.
        /// </summary>
        private static List<TeamMemberDto> _cachedTeamMembers = null;
        private static DateTime _teamMembersCacheTime = DateTime.MinValue;
        /// <summary>
        /// Folder the team cache belongs to, with "" standing for a null folder, so an unfiltered
        /// query has its own key.
        /// </summary>
        private static string _cachedTeamMembersProject = null;

        /// <summary>
        /// Runs once before the class is first used and adds TLS 1.2 to the process-wide allowed
        /// protocols; the bitwise OR keeps any protocols that were already enabled.
        /// </summary>
        static CloudSyncApiClient()
        {
            try
            {
                // If setting the protocol throws, the exception is swallowed, so the type
                // initializer cannot fail and leave every member of the class unusable.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // Broad framework compatibility.
            }
        }

        /// <summary>
        /// Supplies the credentials for every call that was not given an explicit server URL or
        /// token. The suite bearer token is tried first and the stored encrypted token second, and
        /// a result counts only if its token (Item2) is not blank. The server is Item1 with
        /// trailing slashes removed, or AppSettings.DefaultServerUrl when Item1 is blank. Any
        /// exception, or no usable token, yields the default URL with an empty token, which callers
        /// treat as not signed in.
        /// </summary>
        public static Tuple<string, string> GetEffectiveAuth()
        {
            try
            {
                Tuple<string, string> auth = LicenseService.LoadEffectiveSuiteBearerToken()
                    ?? LicenseService.LoadEncryptedToken();
                if (auth != null && !string.IsNullOrWhiteSpace(auth.Item2))
                {
                    // The trailing '/' is removed because callers append paths that start with
                    // '/'; a stored server ending in a slash would otherwise produce a double
                    // slash.
                    string server = !string.IsNullOrWhiteSpace(auth.Item1)
                        ? auth.Item1.TrimEnd('/')
                        : AppSettings.DefaultServerUrl;
                    return Tuple.Create(server, auth.Item2.Trim());
                }
            }
            catch { }

            return Tuple.Create(AppSettings.DefaultServerUrl, string.Empty);
        }

        /// <summary>
        /// Strict form used by IsMatchingApiEndpoint: plain HTTP is never accepted, not even for
        /// loopback.
        /// </summary>
        internal static bool IsApprovedApiEndpoint(string serverUrl)
        {
            return IsApprovedApiEndpoint(serverUrl, false);
        }

        internal static bool IsApprovedApiEndpoint(string serverUrl, bool allowLoopback)
        {
            if (string.IsNullOrWhiteSpace(serverUrl)) return false;
            Uri uri;
            if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out uri)) return false;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

            bool isIpAddress = uri.HostNameType == UriHostNameType.IPv4
                || uri.HostNameType == UriHostNameType.IPv6;
            if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                if (isIpAddress) return uri.IsLoopback;
                // IsLoopback is also true for the name localhost, which is why it appears again
                // beside the host-list test.
                return (uri.IsDefaultPort && ApprovedApiHosts.Contains(uri.Host)) || uri.IsLoopback;
            }

            // Cleartext is permitted only for loopback and only when the
            // caller explicitly allows it.
            return allowLoopback
                && uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && uri.IsLoopback;
        }

        /// <summary>
        /// The preferred URL wins whenever it is not blank, even if the token's URL differs.
        /// Whichever URL is chosen then goes through SuiteAuthCoordinator.SanitizeTrustedServerUrl,
        /// which decides the returned value.
        /// </summary>
        internal static string ResolveTrustedServerUrl(string preferredServerUrl, string tokenServerUrl)
        {
            return SuiteAuthCoordinator.SanitizeTrustedServerUrl(
                !string.IsNullOrWhiteSpace(preferredServerUrl)
                    ? preferredServerUrl
                    : tokenServerUrl);
        }

        /// <summary>
        /// True only when both URLs pass the strict approval check and have the same scheme, host
        /// and port. Paths are ignored, so a URL with an extra /api path still matches its bare
        /// base, while localhost on 5001 against localhost on 5002 fails.
        /// </summary>
        internal static bool IsMatchingApiEndpoint(string serverUrl, string expectedBaseUrl)
        {
            if (!IsApprovedApiEndpoint(serverUrl)) return false;

            Uri actual;
            // Parsed again because IsApprovedApiEndpoint does not return the Uri it built; the
            // Trim matches the one used there.
            if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out actual)) return false;

            Uri expected;
            return Uri.TryCreate(expectedBaseUrl?.Trim(), UriKind.Absolute, out expected)
                && IsApprovedApiEndpoint(expectedBaseUrl)
                && string.Equals(actual.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
                && actual.Port == expected.Port;
        }

        /// <summary>
        /// Fotoğraf içeriği değiştiğinde cache anahtarının da değişmesi gerekir.
        /// Hash = SHA256(url | updatedAt) → ilk 12 hex karakter.
        /// </summary>
        private static string ComputePhotoCacheBuster(string url, string updatedAt)
        {
            // Only the first 6 of the 32 hash bytes are used, and "x2" writes each as two
            // lower-case hex digits, giving 12 characters. A null updatedAt is hashed the same as
            // an empty one, so both produce the same key for a given URL.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(url + "|" + (updatedAt ?? "")));
                var sb = new System.Text.StringBuilder(12);
                for (int i = 0; i < 6 && i < bytes.Length; i++)
                    sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// With no folder, empties both backoff maps. With a folder, it removes only the
        /// forbidden-folder entries whose key ends in "|" plus the trimmed folder, ignoring case:
        /// for folder "Site A", a key "x|site a" is removed but "x|Site A2" is kept. The
        /// missing-hash map is emptied in both cases.
        /// </summary>
        public static void ClearSyncBackoffCache(string projectFolder = null)
        {
            lock (_syncBackoffLock)
            {
                if (string.IsNullOrWhiteSpace(projectFolder))
                {
                    _forbiddenFolderBackoffUntilUtc.Clear();
                    _missingHashBackoffUntilUtc.Clear();
                    return;
                }

                string suffix = "|" + projectFolder.Trim();
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws InvalidOperationException.
                var removeKeys = new List<string>();
                foreach (string key in _forbiddenFolderBackoffUntilUtc.Keys)
                {
                    if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) removeKeys.Add(key);
                }
                for (int i = 0; i < removeKeys.Count; i++)
                    _forbiddenFolderBackoffUntilUtc.Remove(removeKeys[i]);

                // Missing-hash cache is intentionally global-ish because the
                // same unpublished local file can be queried by refresh/pending
                // paths.
                _missingHashBackoffUntilUtc.Clear();
            }
        }

        /// <summary>
        /// Tells whether a summary task name is unfit to identify a project. That covers a blank
        /// name, the default "Project1", any name containing a colon or a slash of either kind, and
        /// any name ending in .mpp, so text that looks like a path or file name is rejected. "Tower
        /// B" gives false, while "C:\Plans\A.mpp" and "Site/North" give true. Comparisons ignore
        /// case, and surrounding whitespace is trimmed first.
        /// </summary>
        internal static bool IsLikelyNonLookupSummary(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return true;
            string value = summary.Trim();
            if (string.Equals(value, "Project1", StringComparison.OrdinalIgnoreCase)) return true;
            if (value.IndexOf(':') >= 0 || value.IndexOf('\\') >= 0 || value.IndexOf('/') >= 0 ||
                value.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Full reset for use after a sign-in change. It drops the project list and its token
        /// binding, the team member cache, all backoff entries and every cached photo, so the next
        /// calls fetch fresh data. Only the photo cache and the backoff maps are reset under their
        /// locks; the other fields are plain assignments.
        /// </summary>
        public static void InvalidateProjectsCache()
        {
            _cachedProjects = null;
            _projectsCacheTime = DateTime.MinValue;
            _cachedProjectsToken = null;
            _cachedProjectsWorkspaceKey = null;
            _cachedTeamMembers = null;
            _cachedTeamMembersProject = null;
            _teamMembersCacheTime = DateTime.MinValue;
            ClearSyncBackoffCache();
            lock (_photoCacheLock)
            {
                foreach (var old in _photoCache.Values) old.Dispose();
                _photoCache.Clear();
            }
        }

        /// <summary>
        /// Turns an error response into a single-line message for status text. CR and LF each
        /// become a space, the result is trimmed and cut to 500 characters, so a 1,200-character
        /// error page yields its first 500 characters. Returns null for an empty body or if reading
        /// the content throws.
        /// </summary>
        private static async Task<string> ReadSafeErrorAsync(HttpResponseMessage response)
        {
            try
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body)) return null;
                // Keep Project status/warning messages short and boring.
                body = body.Replace("\r", " ").Replace("\n", " ").Trim();
                return body.Length > 500 ? body.Substring(0, 500) : body;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the projects the current token may access, filling a missing URL or token from
        /// GetEffectiveAuth and returning null without a request when there is no token. Results
        /// are cached per token for under 300 seconds unless forceRefresh is set. On 401 or 403 it
        /// clears the cache, optionally notifies AuthenticationManager, and throws
        /// UnauthorizedAccessException. That is the only exception that leaves this method; every
        /// other failure returns null.
        /// </summary>
        public static async Task<List<CloudProjectDto>> GetProjectsAsync(
            string serverUrl = null, string token = null, bool forceRefresh = false,
            bool allowRetry = true, bool allowInteractivePrompt = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(token)) return null;

            // A cache hit needs all of these conditions, and age is measured in local time: a list
            // fetched 299 seconds ago is reused, one fetched 300 seconds ago is fetched again. The
            // returned list is the cached instance itself, so a caller that modifies it changes
            // what later callers receive.
            if (!forceRefresh &&
                _cachedProjects != null &&
                string.Equals(_cachedProjectsToken, token, StringComparison.Ordinal) &&
                _cachedProjectsWorkspaceKey == null &&
                (DateTime.Now - _projectsCacheTime).TotalSeconds < 300)
            {
                return _cachedProjects;
            }

            try
            {
                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    // Thirty-second timeout on the client handed to this callback; allowRetry is
                    // passed to the retrying request helper.
                    client.Timeout = TimeSpan.FromSeconds(30);
                    return await client.GetAsync($"{serverUrl}/api/cloud-sync/my-projects").ConfigureAwait(false);
                }, allowRetry).ConfigureAwait(false);

                // Forbidden is handled the same as Unauthorized here, unlike most other methods in
                // this class, which react only to 401.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    _cachedProjects = null;
                    _projectsCacheTime = DateTime.MinValue;
                    _cachedProjectsToken = null;
                    _cachedProjectsWorkspaceKey = null;

                    // With allowInteractivePrompt false, background refreshes skip the
                    // invalidation flow but still throw to their caller.
                    if (allowInteractivePrompt)
                    {
                        AuthenticationManager.OnTokenInvalidated();
                    }
                    throw new UnauthorizedAccessException("EVTAREL Cloud oturum suresi doldugu icin projeleriniz alinamadi.");
                }

                if (!response.IsSuccessStatusCode) return null;

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A JSON "null" body deserializes to null and is replaced by an empty list, so a
                // successful call never returns null.
                var projects = _serializer.Deserialize<List<CloudProjectDto>>(json) ??
                               new List<CloudProjectDto>();
                _cachedProjects = projects;
                _projectsCacheTime = DateTime.Now;
                _cachedProjectsToken = token;
                _cachedProjectsWorkspaceKey = null;
                return _cachedProjects;
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Asks the server which schedule matches a file hash. Returns null when the hash or token
        /// is missing, on 401, on an empty or literal "null" success body, or on any exception.
        /// Other failed statuses still produce a result carrying the status code and raw body, so
        /// callers must check HttpStatus before trusting Body. IsRateLimited is always false and
        /// CooldownSeconds always 0 here.
        /// </summary>
        public static async Task<LookupHashResultDto> LookupScheduleByHashAsync(
            string hash, string serverUrl = null, string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(token))
                return null;

            try
            {
                var response = await HttpClientProvider.MakeRequestAsync(async client =>
                {
                    // Short 10-second timeout, sent through MakeRequestAsync rather than the
                    // retrying helper used for the project list.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    return await client.GetAsync($"{serverUrl}/api/cloud-sync/projects/lookup-hash/{hash}");
                }).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return new LookupHashResultDto { HttpStatus = (int)response.StatusCode, Body = body, IsRateLimited = false, CooldownSeconds = 0 };

                if (string.IsNullOrEmpty(body) || body == "null")
                    return null;

                return new LookupHashResultDto { HttpStatus = (int)response.StatusCode, Body = body, IsRateLimited = false, CooldownSeconds = 0 };
            }
            catch (ArgumentException) { return null; }
            catch (Exception)
            {
                return null; // Silently fail on network issues
            }
        }

        /// <summary>
        /// Finds the single authorized project whose ActiveFileHash equals the open file's hash,
        /// ignoring case. Hashing runs on a thread-pool thread via Task.Run, and any exception
        /// there becomes a null hash and a null result. With hashes H, H and K in the list and a
        /// local hash of H, the second H match returns null; no match also returns null.
        /// </summary>
        internal static async Task<CloudProjectDto> MatchAuthorizedProjectByFileAsync(
            Microsoft.Office.Interop.MSProject.Project project,
            List<CloudProjectDto> authorizedProjects)
        {
            if (project == null || authorizedProjects == null || authorizedProjects.Count == 0) return null;
            string activeFileHash = await Task.Run(() =>
            {
                try { return ProjectIdentityService.GetActiveFileHash(project); }
                catch { return null; }
            }).ConfigureAwait(false);
            if (string.IsNullOrEmpty(activeFileHash)) return null;

            CloudProjectDto exactMatch = null;
            int matches = 0;
            for (int i = 0; i < authorizedProjects.Count; i++)
            {
                CloudProjectDto candidate = authorizedProjects[i];
                if (candidate == null ||
                    !string.Equals(candidate.ActiveFileHash, activeFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                exactMatch = candidate;
                matches++;
                if (matches > 1) return null; // Do not guess between duplicate cloud names.
            }
            return exactMatch;
        }

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.ProjectFolderResolution ResolveProjectFolderAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Finds the cloud folder name for a local schedule, stopping at the first hit. It tries
        /// the stable matcher (summary name plus stable project id), then, if heuristics are
        /// allowed, a hash match in the authorized project list, the server hash lookup when that
        /// list is unavailable, and finally the local matcher by schedule name. If the list is
        /// available but has zero or several hash matches, it returns null at once. An
        /// UnauthorizedAccessException from GetProjectsAsync is not caught here.
        /// </summary>
        public static async Task<string> ResolveProjectFolderAsync(
            string fileNameOrPath,
            Microsoft.Office.Interop.MSProject.Project project = null,
            bool allowInteractivePrompt = false,
            bool allowHeuristicMatch = true)
        {
            string projectFolder = null;

            if (project != null)
            {
                // The summary name is read on the calling thread; the matcher itself runs through
                // HttpClientProvider.RunSTATask.
                string summary = project.ProjectSummaryTask?.Name;
                projectFolder = await HttpClientProvider.RunSTATask(() =>
                {
                    return SmartProjectMatcher.GetBestProjectFolder(fileNameOrPath, summary, ProjectIdentityService.GetStableProjectId(project));
                }).ConfigureAwait(false);
            }

            // Smart Heuristic/Remote match (Only for legacy or unknown projects)
            if (string.IsNullOrWhiteSpace(projectFolder) && allowHeuristicMatch)
            {
                // With a project, the hash comes from ProjectIdentityService.GetActiveFileHash on
                // the current thread; without one, the file at fileNameOrPath is hashed with
                // ComputeSha256 inside RunSTATask. A null or empty hash skips every heuristic
                // step.
                string localHash = project != null
                    ? ProjectIdentityService.GetActiveFileHash(project)
                    : await HttpClientProvider.RunSTATask(() => ProjectIdentityService.ComputeSha256(fileNameOrPath)).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(localHash))
                {
                    // allowInteractivePrompt is passed through, so a 401/403 during background
                    // resolution can stay silent.
                    var knownProjectList = await GetProjectsAsync(
                        allowInteractivePrompt: allowInteractivePrompt).ConfigureAwait(false);
                    if (knownProjectList != null)
                    {
                        var exactHashMatches = knownProjectList.FindAll(p =>
                            string.Equals(p.ActiveFileHash, localHash, StringComparison.OrdinalIgnoreCase));
                        // Exactly one match is accepted: two cloud projects uploaded from copies
                        // of the same file share a hash and give null here.
                        if (exactHashMatches.Count == 1) return exactHashMatches[0].FolderName;
                        return null; // A shared hash is not proof of identity; require stable-ID matching instead.
                    }

                    // Keep the old hash endpoint as a conservative fallback when
                    // an older server cannot enumerate authorized projects.
                    var result = await LookupScheduleByHashAsync(localHash).ConfigureAwait(false);
                    // Reached only when GetProjectsAsync returned null, that is with no token, a
                    // failed request or a network error.
                    if (result != null && !string.IsNullOrEmpty(result.FolderName))
                        return result.FolderName;

                    // Without a project object there is no schedule name, so the local matcher
                    // gets a null summary.
                    var summaryProject = project == null
                        ? null
                        : await HttpClientProvider.RunSTATask(() => ProjectIdentityService.GetProjectDetails(project)).ConfigureAwait(false);
                    string summary = summaryProject?.ScheduleName;
                    var localFolder = await HttpClientProvider.RunSTATask(() =>
                        SmartProjectMatcher.GetBestProjectFolder(fileNameOrPath, summary)).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(localFolder))
                        return localFolder;
                }
            }

            // Holds the first step's result. That is a found folder when the heuristic block was
            // skipped, otherwise the blank value left after every fallback missed.
            return projectFolder;
        }
#endif

        /// <summary>
        /// Uploads a schedule file as multipart form data and returns the server's publish result.
        /// Inputs are checked in order (token, folder, file existence), and each failure returns
        /// its own error result without sending a request. A blank revisionType becomes
        /// Transmittal.REVTYPE_REV. All errors, including exceptions, come back as a result with
        /// success false rather than being thrown, and progress is reported while the file body is
        /// written.
        /// </summary>
        public static async Task<CloudPublishResultDto> PublishScheduleAsync(
            string projectFolder,
            string filePath,
            string revisionType,
            string notes,
            string statusDateStr,
            string tradeBreakdownJson = null,
            string serverUrl = null,
            string token = null,
            IProgress<UploadProgressReport> progress = null,
            bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(token))
            {
                return new CloudPublishResultDto { success = false, error = "Token bulunamadi. Program acilisinda otomatik token dogrulama denenir." };
            }

            if (string.IsNullOrEmpty(projectFolder))
                return new CloudPublishResultDto { success = false, error = "Proje folder_name bos gonderilemez. Lutfen Project dosyasini kaydedip yeniden deneyin." };

            if (!File.Exists(filePath))
                return new CloudPublishResultDto { success = false, error = "Dosya bulunamadi." };

            if (string.IsNullOrEmpty(revisionType))
                revisionType = Transmittal.REVTYPE_REV;

            try
            {
                return await HttpClientProvider.MakeStreamingRequestAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(10); // Heavy timeout for large MPP files

                    using (var form = new MultipartFormDataContent())
                    {
                        // The token is sent in the form body as the token field, and the same
                        // value is reused for device_fingerprint further down.
                        form.Add(new StringContent(token), "token");
                        form.Add(new StringContent(projectFolder), "folder_name");
                        // project_address is always sent, and it is always empty.
                        form.Add(new StringContent(""), "project_address");
                        form.Add(new StringContent(revisionType), "rev_type");
                        form.Add(new StringContent(notes ?? ""), "rev_notes");
                        // status_date is left out entirely when blank rather than sent empty.
                        if (!string.IsNullOrWhiteSpace(statusDateStr))
                            form.Add(new StringContent(statusDateStr), "status_date");

                        form.Add(new StringContent(token), "device_fingerprint");
                        // user_name is the process's Windows account name and is omitted when
                        // blank.
                        if (!string.IsNullOrWhiteSpace(Environment.UserName))
                            form.Add(new StringContent(Environment.UserName), "user_name");

                        // Yayin hedefi (PublishTarget).
                        string uploadDest = PublishTargetHelper.ToWireString(GoLiveGuard.LastDestination);
                        // The destination comes from static state in GoLiveGuard.LastDestination,
                        // so the publish flow must set it before this call;
                        // PublishTargetHelper.ToWireString converts it to the form value.
                        form.Add(new StringContent(uploadDest), "uploadDestination");

                        // Local file hash: only sent for metadata integrity.
                        try
                        {
                            // Hashes the same file that is uploaded; if hashing fails, only
                            // file_sha256 is dropped and the upload goes ahead.
                            var localHash = ProjectIdentityService.ComputeSha256(filePath);
                            if (!string.IsNullOrEmpty(localHash))
                                form.Add(new StringContent(localHash), "file_sha256");
                        }
                        catch { }

                        // Opened read-only for this request. File.OpenRead returns a seekable
                        // stream, which ProgressStreamContent needs because it reads Length and
                        // rewinds to position 0.
                        using (var fileStream = File.OpenRead(filePath))
                        {
                            // Original extension is preserved; .mpp if none.
                            string ext = null;
                            try { ext = System.IO.Path.GetExtension(filePath); } catch { }
                            if (string.IsNullOrWhiteSpace(ext)) ext = ".mpp";
                            // The part is always named "latest" plus the source extension:
                            // Plan.mpp is sent as latest.mpp, Plan.xml as latest.xml, and a file
                            // with no extension also as latest.mpp.
                            string partName = "latest" + ext;
                            // Wraps the stream so it is copied in 64 KB chunks with a progress
                            // report after each chunk; disposing the wrapper also disposes the
                            // stream.
                            var fileContent = new ProgressStreamContent(fileStream, progress);
                            fileContent.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                            form.Add(fileContent, "file", partName);

                            var response = await client.PostAsync($"{serverUrl}/api/cloud-sync/upload-schedule", form);

                            // A 401 gets a fixed message, and its status code is kept so callers
                            // can tell an authentication failure from other errors.
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                return new CloudPublishResultDto { success = false, http_status = (int)response.StatusCode, error = "Sunucu token'i reddetti (authentication_failed)." };
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                // Other failures show the server's own error text, flattened and
                                // capped at 500 characters, or a generic message when the body is
                                // empty.
                                string safeError = await ReadSafeErrorAsync(response).ConfigureAwait(false);
                                return new CloudPublishResultDto { success = false, error = string.IsNullOrWhiteSpace(safeError) ? "Yayinlama basarisiz oldu." : safeError, http_status = (int)response.StatusCode };
                            }

                            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            try
                            {
                                // A null deserialization result becomes an explicit failure that
                                // carries the HTTP status.
                                return _serializer.Deserialize<CloudPublishResultDto>(json) ?? new CloudPublishResultDto { success = false, error="Deserialize returned null", http_status = (int)response.StatusCode };
                            }
                            catch (Exception ex2)
                            {
                                // If the success body cannot be parsed into the result type, the
                                // raw body and the parser's message are put into the error text.
                                return new CloudPublishResultDto { success = false, error = "Kullanicinin Sunucu JSON Parcalama Hatasi: " + json + " - " + ex2.Message, http_status = (int)response.StatusCode };
                            }
                        }
                    }
                }).ConfigureAwait(false);
            }
            catch (ArgumentException aex)
            {
                // SSRF guard reject — endpoint domaini APPROVED listede degil.
                return new CloudPublishResultDto { success = false, error = "Güvensiz sunucu URL'si reddedildi: " + aex.Message };
            }
            catch (Exception ex)
            {
                // Any other exception, for example a timeout or a read error on the file, is
                // reported with its message.
                return new CloudPublishResultDto { success = false, error = "Upload Hatası (HTTP Tarafı): " + ex.Message };
            }
        }

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.ProgressIceAndHistory GetProjectHistoryAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Fetches the revision history of one project folder. Returns null on a missing folder or
        /// token, on 401, on any exception, or when the body is JSON "null". Other failed statuses
        /// return a result with success false and an error such as "Server 404 HTTP".
        /// </summary>
        public static async Task<CloudHistoryResultDto> GetProjectHistoryAsync(string projectFolder, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(token))
                return null;

            try
            {
                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    // The folder name becomes the last path segment of the history URL.
                    return await client.GetAsync($"{serverUrl}/api/cloud-sync/history/{Uri.EscapeDataString(projectFolder)}");
                }, allowRetry).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
                if (!response.IsSuccessStatusCode)
                    return new CloudHistoryResultDto { success = false, error = $"Server {(int)response.StatusCode} HTTP" };

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<CloudHistoryResultDto>(json);
            }
            catch (ArgumentException) { return null; }
            catch (Exception)
            {
                return null;
            }
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.AcknowledgeAndDownloads DownloadRevisionAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Downloads a server-stored revision to a local destination path.
        /// Pass the revId (numeric or "real_<n>") and the destination file path.
        /// Returns the destination path on success, or null on failure.
        /// </summary>
        public static async Task<string> DownloadRevisionAsync(
            string projectFolder,
            string revIdOrBackupName,
            string destinationFilePath,
            string serverUrl = null, string token = null, bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            // All four values are required; any blank one returns null without a request.
            if (string.IsNullOrEmpty(projectFolder)
                || string.IsNullOrEmpty(revIdOrBackupName)
                || string.IsNullOrEmpty(token)
                || string.IsNullOrEmpty(destinationFilePath))
                return null;

            try
            {
                // Folder and revision id are both escaped as query values, so names with spaces or
                // & arrive intact; folder "Site A" is sent as folder=Site%20A.
                string url = $"{serverUrl}/api/cloud-sync/revision/download"
                           + $"?folder={Uri.EscapeDataString(projectFolder)}"
                           + $"&rev_id={Uri.EscapeDataString(revIdOrBackupName)}";

                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    return await client.GetAsync(url);
                }, allowRetry).ConfigureAwait(false);

                // Any failed status returns null, the same as a network failure, so callers cannot
                // tell the two apart from the return value.
                if (!response.IsSuccessStatusCode) return null;

                // The whole revision is read into memory and then written in one step, overwriting
                // any existing file at the destination.
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                string dir = Path.GetDirectoryName(destinationFilePath);
                // Missing parent folders are created. A bare file name has no directory part and
                // is written relative to the process's current directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllBytes(destinationFilePath, bytes);
                return destinationFilePath;
            }
            catch (ArgumentException) { return null; }
            catch (Exception)
            {
                return null;
            }
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.ProgressIceAndHistory GetFieldProgressAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Returns site progress for a folder, optionally filtered by status date and file name,
        /// and including already applied records when includeApplied is set. Returns null on
        /// missing input, on 401 (after notifying AuthenticationManager) or on an exception. Other
        /// failed statuses give success false with an error such as "HTTP 500".
        /// </summary>
        public static async Task<FieldProgressResponseDto> GetFieldProgressAsync(
            string projectFolder,
            string statusDate = null,
            string fileName = null,
            bool includeApplied = false,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(token))
            {
                return null;
            }

            // The folder is escaped as a single path segment, so a slash inside it is sent as %2F
            // instead of splitting the path.
            string suffix = "/api/cloud-sync/field-progress/" + Uri.EscapeDataString(projectFolder);
            var query = new List<string>();

            if (!string.IsNullOrEmpty(statusDate))
            {
                query.Add("statusDate=" + Uri.EscapeDataString(statusDate));
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                query.Add("fileName=" + Uri.EscapeDataString(fileName));
            }

            if (includeApplied)
            {
                query.Add("includeApplied=1");
            }

            // Query parts are added only when present and joined with &. With statusDate S, no
            // file name and includeApplied set, the suffix ends in ?statusDate=S&includeApplied=1;
            // with none of them there is no ? at all.
            if (query.Count > 0)
            {
                suffix += "?" + string.Join("&", query.ToArray());
            }

            try
            {
                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    return await client.GetAsync(serverUrl + suffix);
                }, allowRetry).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthenticationManager.OnTokenInvalidated();
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return new FieldProgressResponseDto
                    {
                        success = false,
                        error = "HTTP " + ((int)response.StatusCode).ToString()
                    };
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<FieldProgressResponseDto>(json);
            }
            catch (ArgumentException) { return null; }
            catch (Exception)
            {
                return null;
            }
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.AcknowledgeAndDownloads AcknowledgeFieldProgressAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Marks submissions as accepted on the server by posting the folder, the ids and the notes
        /// as JSON. Returns true only for a non-null success response; any exception is swallowed
        /// and gives false.
        /// </summary>
        public static async Task<bool> AcknowledgeFieldProgressAsync(string projectFolder, List<int> submissionIds, string notes = null, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            bool success = false;
            try
            {
                // The anonymous-type property names become the JSON keys, so they keep the
                // snake_case spelling sent to the endpoint.
                var payload = new
                {
                    project_folder = projectFolder,
                    submission_ids = submissionIds,
                    notes = notes
                };
                string json = _serializer.Serialize(payload);

                var response = await HttpClientProvider.MakePostRequestAsync(
                    $"{serverUrl}/api/cloud-sync/field-progress/acknowledge",
                    json,
                    "application/json").ConfigureAwait(false);

                success = response != null && response.IsSuccessStatusCode;
            }
            catch (ArgumentException) { return false; }
            catch (Exception) { }
            return success;
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.HashLookupPublishAndReject RejectFieldProgressAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Project'te "Reject" tıklandığında saha ilerleme kayıtlarını reddeder.
        /// </summary>
        /// <param name="scheduleFile">Project dosya adı (scheduleId çözümü için).</param>
        /// <param name="statusDateIso">Status date 'YYYY-MM-DD' veya null (bilinmiyorsa null).</param>
        /// <param name="submissionIds">Reject edilecek SUBMITTED kayıt id'leri.</param>
        /// <param name="notes">Reject notu.</param>
        /// <returns>true = success.</returns>
        public static async Task<bool> RejectFieldProgressAsync(string scheduleFile, string statusDateIso, List<int> submissionIds, string notes, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            // Same pattern as the acknowledge call. The property names below, including camel-case
            // statusDate beside the snake_case keys, become the JSON keys as spelled, and a null
            // statusDateIso is sent as JSON null.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            bool success = false;
            try
            {
                var payload = new
                {
                    schedule_file = scheduleFile,
                    statusDate = statusDateIso,
                    submission_ids = submissionIds,
                    notes = notes
                };
                string json = _serializer.Serialize(payload);
                var response = await HttpClientProvider.MakePostRequestAsync(
                    $"{serverUrl}/api/cloud-sync/field-progress/reject",
                    json,
                    "application/json").ConfigureAwait(false);
                success = response != null && response.IsSuccessStatusCode;
            }
            catch (ArgumentException) { return false; }
            catch (Exception) { }
            return success;
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.SCurveCutoffsAndTeamMembers GetSCurveCutoffsAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// S-Curve cutoff endpoint. Compare dialog'undaki "S-Curve Cutoff"
        /// bölümü bu cevapla beslenir.
        /// </summary>
        public static async Task<CloudCutoffsResponseDto> GetSCurveCutoffsAsync(
            string projectFolder,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            // A missing folder or token returns null, and a 401 notifies AuthenticationManager and
            // also returns null. Other failures return success false with "HTTP <code>", and a
            // JSON "null" body gives the error empty_body.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(token))
                return null;

            try
            {
                // The folder is passed as an escaped query value, not as a path segment.
                string url = $"{serverUrl}/api/cloud-sync/s-curve-cutoffs"
                           + $"?folder={Uri.EscapeDataString(projectFolder)}";

                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    return await client.GetAsync(url);
                }, allowRetry).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthenticationManager.OnTokenInvalidated();
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                    return new CloudCutoffsResponseDto
                    {
                        success = false,
                        error = "HTTP " + ((int)response.StatusCode).ToString()
                    };

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var dto = _serializer.Deserialize<CloudCutoffsResponseDto>(json);
                return dto ?? new CloudCutoffsResponseDto { success = false, error = "empty_body" };
            }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }
#endif

        /// <summary>
        /// Doğrudan sunucuya /check-status GET göndererek dönen ham response'u
        /// CloudProjectSyncStatusDto olarak parse eder.
        /// </summary>
        public static async Task<CloudProjectSyncStatusDto> GetProjectSyncStatusAsync(
            string projectFolder,
            string localFileName = null,
            DateTime? localModified = null,
            string localFileHash = null,
            string serverUrl = null,
            string token = null)
        {
            // Never returns null; every outcome maps to a status value. no_token and auth_expired
            // set is_authenticated false, while http_error, empty_body, invalid_request and
            // network_error keep it true with is_synced false.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(token))
            {
                return new CloudProjectSyncStatusDto
                {
                    is_authenticated = false,
                    is_synced = false,
                    status = "no_token",
                    error = "Token bulunamadı. Lütfen tekrar giriş yapın."
                };
            }

            try
            {
                // local_filename is always present in the query, and it is sent empty when
                // localFileName is null.
                string url = $"{serverUrl}/api/cloud-sync/check-status/{Uri.EscapeDataString(projectFolder)}?local_filename="
                           + Uri.EscapeDataString(localFileName ?? "");

                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    return await client.GetAsync(url);
                }).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthenticationManager.OnTokenInvalidated();
                    return new CloudProjectSyncStatusDto
                    {
                        is_authenticated = false,
                        is_synced = false,
                        status = "auth_expired",
                        error = "Oturum süresi doldu."
                    };
                }

                if (!response.IsSuccessStatusCode)
                {
                    return new CloudProjectSyncStatusDto
                    {
                        is_authenticated = true,
                        is_synced = false,
                        status = "http_error",
                        error = "HTTP " + ((int)response.StatusCode).ToString()
                    };
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var dto = _serializer.Deserialize<CloudProjectSyncStatusDto>(json);

                return dto ?? new CloudProjectSyncStatusDto
                {
                    is_authenticated = true,
                    is_synced = false,
                    status = "empty_body"
                };
            }
            catch (ArgumentException uex)
            {
                return new CloudProjectSyncStatusDto
                {
                    is_authenticated = true,
                    is_synced = false,
                    status = "invalid_request",
                    error = uex.Message
                };
            }
            catch (Exception ex)
            {
                return new CloudProjectSyncStatusDto
                {
                    is_authenticated = true,
                    is_synced = false,
                    status = "network_error",
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Decodes the downloaded stream, stores a detached Bitmap in the cache and returns a
        /// second copy. Image.FromStream keeps reading from its source stream, so copying into a
        /// new Bitmap lets the stream close while the cached image stays usable. When the cache
        /// already holds 200 entries, all of them are dropped before the new one is added, so the
        /// 201st distinct photo leaves a cache of one.
        /// </summary>
        private static Image PutIntoPhotoCache(string key, Stream stream)
        {
            using (var img = Image.FromStream(stream))
            {
                var bmp = new Bitmap(img);
                lock (_photoCacheLock)
                {
                    if (_photoCache.Count >= 200)
                    {
                        foreach (var old in _photoCache.Values) old.Dispose();
                        _photoCache.Clear();
                    }
                    _photoCache[key] = bmp;
                    return new Bitmap(bmp); // Return an independent copy
                }
            }
        }

        /// <summary>
        /// Returns a caller-owned copy of a site progress photo, taken from the cache when
        /// possible. The key is "p_" plus the photo id when there is one (id 42 gives p_42);
        /// otherwise it is "u_" plus the 12-character hash of url and updatedAt, so a changed
        /// updatedAt gives a new key. A missing photo, URL or token, a failed status or any
        /// exception returns null, and failures are not cached.
        /// </summary>
        public static async Task<Image> FetchPhotoAsync(FieldProgressPhotoDto photo, string serverUrl = null, string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            if (photo == null || string.IsNullOrEmpty(photo.url) || string.IsNullOrEmpty(token))
                return null;

            string cacheKey = photo.id.HasValue
                ? "p_" + photo.id.Value.ToString()
                : "u_" + ComputePhotoCacheBuster(photo.url, photo.updatedAt);

            lock (_photoCacheLock)
            {
                Image cached;
                // A hit returns a fresh copy rather than the cached instance, so callers may
                // dispose whatever they receive.
                if (_photoCache.TryGetValue(cacheKey, out cached))
                    return new Bitmap(cached);
            }

            try
            {
                // MakeBinaryRequestAsync: büyük görsel buffer'ı LOH'a düşmesin,
                // stream olarak oku.
                var response = await HttpClientProvider.MakeBinaryRequestAsync(client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // photo.url is appended to the server URL as a relative path, and the token is
                    // added as an escaped query value: "/photos/7" gets ?token=... while
                    // "/photos/7?s=1" gets &token=....
                    string sep = photo.url.Contains("?") ? "&" : "?";
                    return client.GetAsync($"{serverUrl}{photo.url}{sep}token={Uri.EscapeDataString(token)}");
                }).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode) return null;

                // The response stream is disposed only after PutIntoPhotoCache has copied the
                // image into its own Bitmap.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return PutIntoPhotoCache(cacheKey, stream);
            }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }

        // ═══════════════════════════════════════════════════════════════
        // Mesaj & Arama
        // ═══════════════════════════════════════════════════════════════

        public static string NormalizeDiscussionProjectKey(string projectFolder)
        {
            // Reduces a folder path to its last segment for use as a discussion key. Backslashes
            // become slashes and outer slashes are removed, so "Org\Site A\" and "Org/Site A" both
            // give "Site A", and a plain "Site A" comes back unchanged. Blank input maps to "_",
            // so there is always a key.
            if (string.IsNullOrWhiteSpace(projectFolder)) return "_";
            string normalized = projectFolder.Replace('\\', '/').Trim('/');
            int slash = normalized.LastIndexOf('/');
            if (slash < 0) return normalized;
            return normalized.Substring(slash + 1).Trim();
        }

        /// <summary>
        /// HttpContent that copies a caller's stream into the request body in fixed-size chunks and
        /// reports progress after each chunk. It owns the wrapped stream and disposes it together
        /// with itself. Reported percentages stop at 99, leaving the final step to whoever handles
        /// the server's response.
        /// </summary>
        internal class ProgressStreamContent : HttpContent
        {
            private const int DefaultBufferSize = 64 * 1024;

            private readonly Stream _content;
            private readonly int _bufferSize;
            private readonly IProgress<UploadProgressReport> _progress;

            public ProgressStreamContent(Stream content, IProgress<UploadProgressReport> progress, int bufferSize = DefaultBufferSize)
            {
                _content = content ?? throw new ArgumentNullException(nameof(content));
                // The buffer is never smaller than 4 KB: a requested 1 KB buffer becomes 4,096
                // bytes, and the default is 64 KB.
                _bufferSize = Math.Max(4 * 1024, bufferSize);
                _progress = progress;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buffer = new byte[_bufferSize];
                long totalBytes = _content.Length;
                long sent = 0;

                // Rewinds before every serialization so each send starts at byte 0. Setting
                // Position throws for streams that cannot seek, which also cannot supply the
                // Length read above.
                _content.Position = 0;
                while (true)
                {
                    int read = await _content.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read <= 0) break;

                    await stream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    sent += read;

                    // No reports are sent when there is no progress sink or the file is empty; the
                    // zero check also keeps the division below safe.
                    if (_progress != null && totalBytes > 0)
                    {
                        // Computed in long arithmetic and capped at 99. For a 10,000,000-byte
                        // file, 5,000,000 bytes sent gives 50, and the last chunk gives 100, which
                        // is capped to 99 and switches the stage to the server-verification text.
                        int percent = (int)Math.Min(99, (sent * 100L) / totalBytes);
                        _progress.Report(new UploadProgressReport
                        {
                            BytesSent = sent,
                            TotalBytes = totalBytes,
                            Percent = percent,
                            Stage = percent >= 99 ? "Sunucu doğrulaması" : "Gönderiliyor"
                        });
                    }
                }

                // One more 99% report after the last byte, so the final state always shows every
                // byte sent and the verification stage.
                if (_progress != null && totalBytes > 0)
                {
                    _progress.Report(new UploadProgressReport
                    {
                        BytesSent = totalBytes,
                        TotalBytes = totalBytes,
                        Percent = 99,
                        Stage = "Sunucu doğrulaması"
                    });
                }
            }

            /// <summary>
            /// Reporting the stream length up front lets HttpClient send a Content-Length header
            /// instead of a chunked body.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = _content.Length;
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                // Disposing the content also disposes the wrapped stream, so a stream passed in
                // must not be used afterwards.
                if (disposing) _content.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Shape of an active group call as returned to callers. GetActiveGroupCallsAsync copies it
        /// from the server envelope and replaces nulls with empty values.
        /// </summary>
        public class ActiveGroupCallDto
        {
            public string CallId { get; set; }
            public string ProjectFile { get; set; }
            public string HostUsername { get; set; }
            public string TaskName { get; set; }
            public bool IsVideo { get; set; }
            public int ParticipantCount { get; set; }
            /// <summary>
            /// Starts as an empty list, so consumers never see null participants.
            /// </summary>
            public List<string> Participants { get; set; } = new List<string>();
        }

        public static async Task PostCallDiscardHttpAsync(
            string callId,
            string callerUsername,
            string calleeUsername,
            string reason,
            int durationSeconds,
            string projectFile,
            string taskId,
            bool isVideo)
        {
            // Best-effort telemetry that reports a discarded call. It always takes credentials
            // from GetEffectiveAuth, returns silently when there is no token, ignores the response
            // and swallows every exception. Null projectFile and taskId are sent as empty strings.
            try
            {
                string url, tokenValue, usernameValue;
                var auth = GetEffectiveAuth();
                url = auth.Item1;
                tokenValue = auth.Item2;
                usernameValue = LicenseService.GetDesktopUsername();

                if (string.IsNullOrWhiteSpace(tokenValue))
                    return;
                // The desktop username falls back to the Windows account name when blank.
                if (string.IsNullOrWhiteSpace(usernameValue))
                    usernameValue = Environment.UserName;

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var body = new
                {
                    callerUsername = callerUsername,
                    calleeUsername = calleeUsername,
                    callId = callId,
                    reason = reason,
                    durationSeconds = durationSeconds,
                    projectFile = projectFile ?? "",
                    taskId = taskId ?? "",
                    isVideo = isVideo
                };
                string jsonBody = serializer.Serialize(body);

                string endpoint = url + "/api/cloud-sync/telemetry/call/discard";
                var response = await HttpClientProvider.MakePostRequestAsync(endpoint, jsonBody, "application/json").ConfigureAwait(false);
            }
            catch (ArgumentException) { /* Sessizce kabul et */ }
            catch (Exception)
            {
                // Telemetri asla uygulamayi kilitlememeli.
            }
        }

        /// <summary>
        /// Loads the discussion thread for one task; folder, task id and token are all required.
        /// The task id is escaped as a path segment and the folder as a query value. A 401 notifies
        /// AuthenticationManager, and it and every other failure return null, so null means either
        /// no access or no data.
        /// </summary>
        public static async Task<TaskDiscussionThreadDto> GetTaskDiscussionAsync(
            string projectFolder,
            string taskId,
            string serverUrl = null,
            string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(token)) return null;

            try
            {
                var response = await HttpClientProvider.MakeRequestWithRetryAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    return await client.GetAsync(serverUrl + "/api/cloud-sync/task-discussion/" +
                        Uri.EscapeDataString(taskId) + "?folder=" + Uri.EscapeDataString(projectFolder));
                }).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    AuthenticationManager.OnTokenInvalidated();
                    return null;
                }
                if (!response.IsSuccessStatusCode) return null;
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<TaskDiscussionThreadDto>(json);
            }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Posts one message to a task's discussion and returns the server's copy of it. Folder,
        /// task id, content and token are required; taskName and wbs are optional and sent as JSON
        /// null when missing, and is_internal is always true. The body is parsed without checking
        /// the status code, and a null response or a parse exception yields null.
        /// </summary>
        public static async Task<TaskDiscussionMessageDto> SendTaskDiscussionMessageAsync(
            string projectFolder,
            string taskId,
            string content,
            string taskName = null,
            string wbs = null,
            string serverUrl = null,
            string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            if (string.IsNullOrEmpty(projectFolder) || string.IsNullOrEmpty(taskId) ||
                string.IsNullOrEmpty(content) || string.IsNullOrEmpty(token)) return null;

            try
            {
                var payload = new
                {
                    project_folder = projectFolder,
                    task_id = taskId,
                    task_name = taskName,
                    wbs = wbs,
                    content = content,
                    is_internal = true
                };
                string json = _serializer.Serialize(payload);
                var response = await HttpClientProvider.MakePostRequestAsync(
                    serverUrl + "/api/cloud-sync/task-discussion-message",
                    json,
                    "application/json").ConfigureAwait(false);
                if (response == null) return null;
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<TaskDiscussionMessageDto>(body);
            }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.SCurveCutoffsAndTeamMembers GetTeamMembersAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Returns team members for a folder, or for all projects when projectFolder is null or
        /// empty, cached for under 300 seconds per folder. A failed status or an exception clears
        /// the cache and returns null, so the next call asks the server again; a 401 also notifies
        /// AuthenticationManager. An ArgumentException returns null without touching the cache.
        /// </summary>
        public static async Task<List<TeamMemberDto>> GetTeamMembersAsync(string projectFolder = null,
                                                              string serverUrl = null,
                                                              string token = null,
                                                              bool forceRefresh = false)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            // Null and "" folders share the "" key: a list fetched for "Site A" 100 seconds ago is
            // reused for "Site A" but not for "Site B". The cache does not record the token;
            // InvalidateProjectsCache clears it.
            if (!forceRefresh &&
                _cachedTeamMembers != null &&
                _cachedTeamMembersProject == (projectFolder ?? "") &&
                (DateTime.Now - _teamMembersCacheTime).TotalSeconds < 300)
            {
                return _cachedTeamMembers;
            }

            try
            {
                string url = serverUrl.TrimEnd('/') + "/api/cloud-sync/team-members";
                if (!string.IsNullOrEmpty(projectFolder))
                    url += "?project_folder=" + Uri.EscapeDataString(projectFolder);
                var response = await HttpClientProvider.MakeRequestAsync(async client =>
                {
                    // Short six-second timeout; a timeout lands in the general catch and clears
                    // the cache.
                    client.Timeout = TimeSpan.FromSeconds(6);
                    return await client.GetAsync(url);
                }).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        AuthenticationManager.OnTokenInvalidated();
                    _cachedTeamMembers = null;
                    _teamMembersCacheTime = DateTime.MinValue;
                    _cachedTeamMembersProject = projectFolder ?? "";
                    return _cachedTeamMembers;
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var members = _serializer.Deserialize<List<TeamMemberDto>>(json) ?? new List<TeamMemberDto>();
                _cachedTeamMembersProject = projectFolder ?? "";
                _cachedTeamMembers = members;
                _teamMembersCacheTime = DateTime.Now;
                return _cachedTeamMembers;
            }
            catch (ArgumentException) { return null; }
            catch
            {
                _cachedTeamMembers = null;
                _teamMembersCacheTime = DateTime.MinValue;
                _cachedTeamMembersProject = projectFolder ?? "";
                return _cachedTeamMembers;
            }
        }
#endif

        /// <summary>
        /// Lists the group calls currently running in a project folder. Never returns null: a
        /// missing token or folder, a failed or null response, success false in the envelope, or
        /// any exception all give an empty list.
        /// </summary>
        public static async Task<List<ActiveGroupCallDto>> GetActiveGroupCallsAsync(string projectFolder, string serverUrl = null, string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(projectFolder))
                return new List<ActiveGroupCallDto>();

            try
            {
                string url = serverUrl.TrimEnd('/') +
                    "/api/cloud-sync/group-calls/active?folder=" + Uri.EscapeDataString(projectFolder);

                var response = await HttpClientProvider.MakeRequestAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    return await client.GetAsync(url);
                }).ConfigureAwait(false);

                if (response == null || !response.IsSuccessStatusCode)
                    return new List<ActiveGroupCallDto>();

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = _serializer.Deserialize<ActiveGroupCallResponseDto>(json);
                var calls = new List<ActiveGroupCallDto>();
                if (parsed != null && parsed.success && parsed.calls != null)
                {
                    // Maps each envelope entry to ActiveGroupCallDto, turning null strings into ""
                    // and a null participant list into an empty one.
                    for (int i = 0; i < parsed.calls.Count; i++)
                    {
                        ActiveGroupCallEnvelopeDto c = parsed.calls[i];
                        calls.Add(new ActiveGroupCallDto
                        {
                            CallId = c.callId ?? "",
                            ProjectFile = c.projectFile ?? "",
                            HostUsername = c.hostUsername ?? "",
                            TaskName = c.taskName ?? "",
                            IsVideo = c.isVideo,
                            ParticipantCount = c.participantCount,
                            Participants = c.participants != null ? c.participants : new List<string>()
                        });
                    }
                }
                return calls;
            }
            catch (ArgumentException) { return new List<ActiveGroupCallDto>(); }
            catch
            {
                return new List<ActiveGroupCallDto>();
            }
        }

        /// <summary>
        /// Loads delay analytics through HttpClientProvider.MakeApiRequestAsync, which takes a path
        /// relative to the API and returns the raw JSON string. Surrounding slashes are trimmed and
        /// the folder is escaped, so "/Site A/" becomes the segment Site%20A. An empty result or a
        /// parse failure returns null.
        /// </summary>
        public static async Task<DelayAnalyticsResponseDto> GetDelayAnalyticsAsync(string projectFolder, string statusDate = null, string serverUrl = null, string token = null)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }

            if (!string.IsNullOrEmpty(projectFolder)) projectFolder = projectFolder.Trim('/');

            string urlPath = "/projects/" + Uri.EscapeDataString(projectFolder) + "/delay-analytics";
            if (!string.IsNullOrEmpty(statusDate))
            {
                urlPath += "?statusDate=" + Uri.EscapeDataString(statusDate);
            }

            var options = new ApiRequestOptions { Method = "GET" };
            string json = await HttpClientProvider.MakeApiRequestAsync(urlPath, options).ConfigureAwait(false);
            if (string.IsNullOrEmpty(json)) return null;

            try
            {
                return _serializer.Deserialize<DelayAnalyticsResponseDto>(json);
            }
            catch { return null; }
        }

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.AcknowledgeAndDownloads BroadcastTelegramTransmittalAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// Asks the server to post a transmittal summary to a Telegram channel. The folder, name,
        /// revision code, task counts, notes and an optional target channel id are sent as JSON.
        /// Returns true only when a non-null success response comes back; failures and exceptions
        /// give false.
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
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            bool success = false;
            try
            {
                var payload = new {
                    projectFolder = projectFolder,
                    projectName = projectName,
                    revCode = revCode,
                    totalTasks = totalTasks,
                    changedTasks = changedTasks,
                    notes = notes,
                    targetChannelId = targetChannelId
                };
                string json = _serializer.Serialize(payload);

                var response = await HttpClientProvider.MakePostRequestAsync(
                    $"{serverUrl}/api/cloud-sync/telegram/broadcast",
                    json,
                    "application/json").ConfigureAwait(false);

                success = response != null && response.IsSuccessStatusCode;
            }
            catch (ArgumentException) { return false; }
            catch (Exception) { }
            return success;
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.ProgressIceAndHistory GetIceConfigAsync (an older body on the missing HttpClientProvider); kept out of the build.
        /// <summary>
        /// ICE configuration for peer connections.
        /// </summary>
        public static async Task<IceConfigResponseDto> GetIceConfigAsync(
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            // Requires a token. A 401 or other failed status, an envelope without success, a
            // missing config or any exception all give null. The body is parsed with its own
            // serializer instance.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token))
            {
                var auth = GetEffectiveAuth();
                if (string.IsNullOrEmpty(serverUrl)) serverUrl = auth.Item1;
                if (string.IsNullOrEmpty(token)) token = auth.Item2;
            }
            if (string.IsNullOrEmpty(token)) return null;

            string url = serverUrl.TrimEnd('/') + "/api/cloud-sync/ice-config";
            try
            {
                var response = await HttpClientProvider.MakeRequestAsync(async client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(6);
                    return await client.GetAsync(url).ConfigureAwait(false);
                }).ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
                if (!response.IsSuccessStatusCode) return null;

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                IceConfigEnvelopeDto env = serializer.Deserialize<IceConfigEnvelopeDto>(body);
                if (env == null || !env.success || env.config == null) return null;
                return env.config;
            }
            catch (ArgumentException) { return null; }
            catch (Exception) { return null; }
        }
#endif
    }
}
