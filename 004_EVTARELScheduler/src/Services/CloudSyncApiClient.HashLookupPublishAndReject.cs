/*
 * Client calls for the cloud sync server: looking up a schedule file by content hash, uploading it
 * for publishing, reporting call-end events, and rejecting field progress submissions. Each call
 * takes the server URL and token from its arguments, falling back to the pair from
 * GetEffectiveAuth, and builds its request through HttpClientFactory. Missing-hash lookups are
 * remembered in a shared dictionary guarded by _syncBackoffLock, so repeat misses are answered
 * locally until a TTL passes. Publishing and rejecting retry once after a 401 if LicenseService
 * refreshes the credential. Failed responses from publishing are turned into HttpRequestException
 * messages by ReadResponseContentAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Returns null for every failure: blank hash, no token, an active back-off mark, a
        /// non-success status, a "found" flag that is false or absent, or any exception. Only a
        /// successful response that says the hash is not found sets a back-off mark, so transient
        /// server or network errors are retried on the next call.
        /// </summary>
        public static async Task<LookupHashResultDto> LookupHashAsync(string hash, string serverUrl, string token)
        {
            if (string.IsNullOrWhiteSpace(hash)) return null;
            var authFallback = GetEffectiveAuth();
            var baseUrl = NormalizeServerUrlForApi(serverUrl, authFallback?.Item1);
            // The explicit token wins; the stored one is used only when the caller passes null.
            token = token ?? authFallback.Item2;
            if (string.IsNullOrWhiteSpace(token)) return null;

            // Trimming and lower-casing let " ABC123 " and "abc123" share one back-off entry and
            // one request URL.
            var normalizedHash = hash.Trim().ToLowerInvariant();
            // Back-off bucket includes the authenticated identity so that
            // logging out and back in as a different user (or rotating
            // credentials for the same user) doesn't inherit a previous
            // session's "this hash is missing" marks within the TTL.
            string identityScope = ComputeIdentityScope(baseUrl, token);
            var cacheKey = identityScope + "|" + normalizedHash;
            lock (_syncBackoffLock)
            {
                DateTime until;
                // A mark counts only while the current UTC time is before its expiry; expired
                // entries stay in the dictionary until they are overwritten or the whole
                // dictionary is cleared.
                if (_missingHashBackoffUntilUtc.TryGetValue(cacheKey, out until) && DateTime.UtcNow < until)
                {
                    return null;
                }
            }

            // The hash is escaped because it becomes a path segment of the URL.
            string url = baseUrl + "/lookup-hash/" + Uri.EscapeDataString(normalizedHash);
            try
            {
                // A short 5-second timeout keeps lookups from stalling the caller; a timeout ends
                // up in the catch block and returns null.
                var hc = HttpClientFactory.Get(TimeSpan.FromSeconds(5));
                HttpResponseMessage response = null;
                // The request is disposed as soon as it is sent, but the response is kept so its
                // body can still be read below.
                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, url, token))
                {
                    response = await hc.SendAsync(request);
                }

                if (response == null || !response.IsSuccessStatusCode)
                {
                    response?.Dispose();
                    return null;
                }

                using (response)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var root = _serializer.Deserialize<Dictionary<string, object>>(content);
                    // A body with no "found" key is treated the same as "found": false and is
                    // marked for back-off.
                    bool found = root != null && root.ContainsKey("found") && Convert.ToBoolean(root["found"]);

                    if (!found)
                    {
                        lock (_syncBackoffLock)
                        {
                            // Once 128 marks exist, the whole dictionary is cleared instead of
                            // evicting single entries, which caps its size at the cost of
                            // forgetting every active back-off.
                            if (_missingHashBackoffUntilUtc.Count >= 128)
                            {
                                _missingHashBackoffUntilUtc.Clear();
                            }
                            // The mark expires NegativeStatusBackoffTtl from now; a repeated miss
                            // replaces the old expiry with a new one.
                            _missingHashBackoffUntilUtc[cacheKey] = DateTime.UtcNow.Add(NegativeStatusBackoffTtl);
                        }
                        return null;
                    }

                    // Each optional field falls back to null when its key is missing or null;
                    // IsActive falls back to false. Numeric fields go through Convert.ToInt32, so
                    // a value that is not numeric throws and the catch returns null for the whole
                    // lookup.
                    return new LookupHashResultDto
                    {
                        Found = true,
                        ProjectFolder = root.ContainsKey("projectFolder") ? root["projectFolder"]?.ToString() : null,
                        ProjectName = root.ContainsKey("projectName") ? root["projectName"]?.ToString() : null,
                        ProjectId = root.ContainsKey("projectId") && root["projectId"] != null ? Convert.ToInt32(root["projectId"]) : (int?)null,
                        ProjectCode = root.ContainsKey("projectCode") ? root["projectCode"]?.ToString() : null,
                        RevCode = root.ContainsKey("revCode") ? root["revCode"]?.ToString() : null,
                        RevNumber = root.ContainsKey("revNumber") && root["revNumber"] != null ? Convert.ToInt32(root["revNumber"]) : (int?)null,
                        IsActive = root.ContainsKey("isActive") && root["isActive"] != null && Convert.ToBoolean(root["isActive"]),
                        FileName = root.ContainsKey("fileName") ? root["fileName"]?.ToString() : null
                    };
                }
            }
            catch (Exception)
            {
                // Network failures (server unreachable, DNS, timeout)
                // are normal end-user conditions (no VPN, server
                // restarting, captive AP intercepting the request).
                return null;
            }
        }

#if MISSING_TYPES // SendCallEventAsync has no twin but uses AppState and ExternalInboxProjectName, which nothing in the suite defines; kept out of the build.
        /// <summary>
        /// Posts a call-ended event to the server. Every failure is swallowed and the response is
        /// never read, so the caller cannot learn whether the server recorded the event.
        /// </summary>
        private static async Task SendCallEventAsync(string projectFile, string callerUsername, string calleeUsername, string taskId, string callId, string reason, int durationSeconds, bool isVideo)
        {
            try
            {
                var authFallback = GetEffectiveAuth();
                // Unlike the other calls, this one always uses the stored server URL and token and
                // never goes through NormalizeServerUrlForApi.
                var baseUrl = authFallback.Item1.TrimEnd(new[] { '/' });
                var token = authFallback.Item2;
                var hc = HttpClientFactory.Get(TimeSpan.FromSeconds(10));

                var projectKey = NormalizeDiscussionProjectKey(projectFile);
                // Both names are trimmed, stripped of a leading '@' and lower-cased, so "@Bob "
                // and "bob" give the same thread.
                var caller = (callerUsername ?? AppState.CurrentUser ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
                var callee = (calleeUsername ?? AppState.UserEmail ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
                // The two names are ordered by ordinal comparison so that both sides of a call
                // share one thread ID. For example caller "bob" and callee "alice" give
                // "email:alice|bob", and the same pair in reverse gives the same ID.
                var threadId = string.CompareOrdinal(caller, callee) <= 0
                    ? "email:" + caller + "|" + callee
                    : "email:" + callee + "|" + caller;

                // No event is sent when there is no callee or when the project resolves to the
                // external inbox project itself.
                if (string.IsNullOrWhiteSpace(callee) || string.Equals(projectKey, ExternalInboxProjectName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The ID gets an "_end" suffix after callId. The username fields carry the raw
                // inputs (or the AppState fallbacks), not the normalized forms used for threadId,
                // and projectName is always the external inbox project.
                var payload = new Dictionary<string, object>
                {
                    { "id", callId + "_end" },
                    { "callerUsername", callerUsername ?? AppState.CurrentUser },
                    { "calleeUsername", calleeUsername ?? AppState.UserEmail },
                    { "reason", reason ?? "Call Ended" },
                    { "durationSeconds", durationSeconds },
                    { "projectName", ExternalInboxProjectName },
                    { "threadId", threadId },
                    { "isVideo", isVideo }
                };

                var json = _serializer.Serialize(payload);
                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, baseUrl + "/calls/events", token))
                using (request.Content = new StringContent(json, Encoding.UTF8, JsonContentType))
                using (await hc.SendAsync(request))
                {
                    // Response ignored - call event reporting is fire-and-forget
                }
            }
            catch
            {
                // Silently fail - call event reporting is best-effort
            }
        }
#endif

        /// <summary>
        /// Returns the body of a successful response and throws HttpRequestException for anything
        /// else. PublishAsync relies on this to turn a server error into an exception whose message
        /// carries the status code.
        /// </summary>
        private static async Task<string> ReadResponseContentAsync(HttpResponseMessage response)
        {
            if (response == null)
            {
                throw new HttpRequestException("No response content was received.");
            }

            // A response with no content object reads as an empty string rather than throwing.
            string content = response.Content != null
                ? await response.Content.ReadAsStringAsync()
                : string.Empty;

            if (!response.IsSuccessStatusCode)
            {
                string serverDetail = null;
                if (!string.IsNullOrWhiteSpace(content))
                {
                    try
                    {
                        // Two error shapes are understood: {"error":{"message":"..."}} and
                        // {"error":"..."}. A body that is not JSON, or has neither shape, leaves
                        // serverDetail null.
                        var root = _serializer.Deserialize<Dictionary<string, object>>(content);
                        if (root != null && root.ContainsKey("error") && root["error"] != null)
                        {
                            var err = root["error"] as Dictionary<string, object>;
                            if (err != null)
                            {
                                if (err.ContainsKey("message") && err["message"] != null)
                                {
                                    serverDetail = err["message"].ToString();
                                }
                            }
                            else
                            {
                                // Here "error" was a value other than a JSON object, so its string
                                // form is used as the detail.
                                serverDetail = root["error"].ToString();
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // For example a 409 "Conflict" response with body {"error":"locked"} gives "Server
                // returned 409 Conflict: locked", and an empty body gives "Server returned 409
                // Conflict." Both forms start with the numeric code, which is what PublishAsync's
                // catch block searches for.
                throw new HttpRequestException(string.IsNullOrWhiteSpace(serverDetail)
                    ? "Server returned " + (int)response.StatusCode + " " + response.ReasonPhrase + "."
                    : "Server returned " + (int)response.StatusCode + " " + response.ReasonPhrase + ": " + serverDetail);
            }

            return content;
        }

#if MISSING_TYPES // PublishAsync has no twin but uses AppState, AuditLogDatabase, LocalProjectMappingDatabase, ProgressStream and HashServerCanonicalBytes, which nothing in the suite defines; kept out of the build.
        /// <summary>
        /// Uploads the file as multipart form data and returns the server's parsed result. It also
        /// writes an audit entry and may record a local hash-to-project mapping. Throws
        /// FileNotFoundException before any network call when the file is missing. Server errors
        /// surface as HttpRequestException, with OnAuthenticationFailed raised first when the
        /// message looks like a 401.
        /// </summary>
        public static async Task<CloudPublishResultDto> PublishAsync(
            string serverUrl,
            string token,
            string filePath,
            IProgress<UploadProgressReport> progress = null,
            string projectFolder = null,
            string revisionType = "R",
            string notes = null,
            string statusDateStr = null,
            string tradeBreakdownJson = null,
            bool allowRetry = true)
        {
            if (!System.IO.File.Exists(filePath))
            {
                throw new FileNotFoundException("File to publish was not found: " + filePath);
            }

            var authFallback = GetEffectiveAuth();
            var baseUrl = NormalizeServerUrlForApi(serverUrl, authFallback?.Item1);
            token = token ?? authFallback.Item2;
            var url = baseUrl + "/publish";
            // The canonical hash is taken before upload; it is the key for reading the existing
            // local mapping and for writing the new one afterwards.
            var rawHash = HashServerCanonicalBytes(filePath);

            try
            {
                var hc = HttpClientFactory.Get(HttpClientTimeout);
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var memoryStream = new MemoryStream())
                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, token))
                using (var content = new MultipartFormDataContent())
                {
                    // The file is read fully into memory only when a progress reporter is given or
                    // the connected-internet mode is on; otherwise it is streamed straight from
                    // disk.
                    if (progress != null || AppState.IsConnectedInternetEnabled)
                    {
                        await fileStream.CopyToAsync(memoryStream);
                        byte[] dataBytes = memoryStream.ToArray();
                        if (AppState.IsConnectedInternetEnabled)
                        {
                            string projName = Path.GetFileNameWithoutExtension(filePath);
                            // The revision code comes from a trailing "_<digits>_Rev<code>" in the
                            // file name. For example "Tower_12_RevB" gives "B", while "Tower_12"
                            // or a name with no trailing number gives "A".
                            var pouringMatch = Regex.Match(projName, @"_(\d+)(?:_Rev(?<rev>[^_]+))?$", RegexOptions.IgnoreCase);
                            string revCode = pouringMatch.Success && pouringMatch.Groups["rev"].Success ? pouringMatch.Groups["rev"].Value : "A";
                            
                            string originalHash = HashServerCanonicalBytes(filePath);
                            await AppState.SaveHistoryLocallyAsync(projName, originalHash, dataBytes, projectFolder, "ProjectHomeDrive/Pouring/", revCode, "CloudPublish", allowRetry: allowRetry);
                        }
                        if (progress != null)
                        {
                            // Upload progress is reported by wrapping a fresh stream over the
                            // buffered bytes, so reading the file does not count as upload
                            // progress.
                            var progressStream = new ProgressStream(new MemoryStream(dataBytes), progress);
                            var streamContent = new StreamContent(progressStream);
                            content.Add(streamContent, "file", Path.GetFileName(filePath));
                        }
                        else
                        {
                            content.Add(new ByteArrayContent(dataBytes), "file", Path.GetFileName(filePath));
                        }
                    }
                    else
                    {
                        // In streaming mode the content reads directly from fileStream, which must
                        // stay open until SendAsync completes; the using block keeps it open until
                        // then.
                        var streamContent = new StreamContent(fileStream);
                        content.Add(streamContent, "file", Path.GetFileName(filePath));
                    }
                    
                    if (!string.IsNullOrEmpty(projectFolder))
                    {
                        content.Add(new StringContent(projectFolder), "projectFolder");
                    }

                    // Send the project name recorded in the local mapping, if any.
                    if (!string.IsNullOrEmpty(rawHash))
                    {
                        // The mapping is looked up with the stored server URL when there is one,
                        // and with serverUrl only when GetEffectiveAuth gives no pair; the upsert
                        // below uses the same key so later publishes find it.
                        var existingMapping = LocalProjectMappingDatabase.Get(rawHash, authFallback?.Item1 ?? serverUrl);
                        if (existingMapping != null && !string.IsNullOrEmpty(existingMapping.ProjectName_local))
                        {
                            content.Add(new StringContent(existingMapping.ProjectName_local), "projectName");
                        }
                    }

                    if (!string.IsNullOrEmpty(revisionType))
                    {
                        content.Add(new StringContent(revisionType), "revisionType");
                    }
                    if (!string.IsNullOrEmpty(notes))
                    {
                        content.Add(new StringContent(notes), "notes");
                    }
                    if (!string.IsNullOrWhiteSpace(statusDateStr))
                    {
                        content.Add(new StringContent(statusDateStr.Trim()), "statusDateStr");
                    }
                    if (!string.IsNullOrWhiteSpace(tradeBreakdownJson))
                    {
                        content.Add(new StringContent(tradeBreakdownJson.Trim()), "tradeBreakdownJson");
                    }

                    request.Content = content;

                    using (var response = await hc.SendAsync(request))
                    {
                        // After a 401, one credential refresh is tried. On success the call
                        // repeats with allowRetry false so a second 401 cannot loop. If the
                        // refresh fails, the 401 falls through to ReadResponseContentAsync, which
                        // throws "Server returned 401 ...", and the catch below then raises
                        // OnAuthenticationFailed.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                        {
                            bool refreshed = await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, "publish", true);
                            if (refreshed)
                            {
                                var authNew = GetEffectiveAuth();
                                // The retry takes the token from AppState.AuthToken rather than
                                // from the refreshed auth pair.
                                return await PublishAsync(authNew?.Item1 ?? serverUrl, AppState.AuthToken, filePath, progress, projectFolder, revisionType, notes, statusDateStr, tradeBreakdownJson, allowRetry: false);
                            }
                        }

                        if (rawHash == null)
                        {
                            try
                            {
                                rawHash = HashServerCanonicalBytes(filePath);
                            }
                            catch
                            {
                            }
                        }

                        var responseContent = await ReadResponseContentAsync(response);
                        // The body must be JSON matching CloudPublishResultDto; a null result is
                        // logged as a success with no project name.
                        var result = _serializer.Deserialize<CloudPublishResultDto>(responseContent);

                        // Skipped publishes map to audit actions in this order: error code
                        // "CLAIMED_BY_OTHER" (case-insensitive) gives the claimed-by-other action,
                        // any other error code gives the incomplete action, no code with
                        // IncompleteOrMissing set also gives the incomplete action, and anything
                        // else gives the plain skipped action.
                        if (result != null && result.WasSkipped)
                        {
                            var action = AuditAction.CloudPublishSkipped;
                            if (!string.IsNullOrWhiteSpace(result.ErrorCode))
                            {
                                action = string.Equals(result.ErrorCode, "CLAIMED_BY_OTHER", StringComparison.OrdinalIgnoreCase)
                                    ? AuditAction.CloudPublishClaimedByOtherBlocked
                                    : AuditAction.CloudPublishIncompleteBlocked;
                            }
                            else if (result.IncompleteOrMissing)
                            {
                                action = AuditAction.CloudPublishIncompleteBlocked;
                            }

                            AuditLogDatabase.Create(new AuditLog
                            {
                                Action = action,
                                StatusCode = (int)response.StatusCode,
                                Source = "client",
                                ProjectName = result.ProjectName,
                                ProjectId = result.ProjectId,
                                Details = result.EventMessage ?? result.Message ?? string.Empty
                            });
                        }
                        else
                        {
                            AuditLogDatabase.Create(new AuditLog
                            {
                                Action = AuditAction.CloudPublishSucceeded,
                                StatusCode = (int)response.StatusCode,
                                Source = "client",
                                ProjectName = result?.ProjectName
                            });
                        }

                        if (!string.IsNullOrWhiteSpace(rawHash))
                        {
                            LocalProjectMapping mapping = new LocalProjectMapping();
                            string fileName = Path.GetFileNameWithoutExtension(filePath);
                            // The mapping fields come from parsing the file name; when parsing
                            // yields null, they are all left null.
                            var pouring = TryParsePouringFromMppName(fileName);
                            mapping.LocalFileName = Path.GetFileName(filePath);
                            mapping.ProjectFolder_local = pouring?.ProjectFolder;
                            mapping.ProjectName_local = pouring?.Project;
                            mapping.ProjectId_local = pouring?.Year;
                            mapping.RevCode_local = pouring?.RevCode;

                            // The mapping is passed by reference, so appState_canSavedWorkbook may
                            // change it before the upsert, and nothing is saved when it returns
                            // false.
                            if (appState_canSavedWorkbook(ref mapping, filePath, rawHash))
                            {
                                LocalProjectMappingDatabase.Upsert(rawHash, mapping, authFallback?.Item1 ?? serverUrl);
                            }
                        }

                        return result;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Authentication failure is detected only by text in the exception message, so any
                // HttpRequestException whose message mentions "401" or "Unauthorized" raises the
                // event. The exception is always rethrown afterwards.
                bool authFailed =
                    IndexOfIgnoreCase(ex.Message, "401") >= 0 ||
                    IndexOfIgnoreCase(ex.Message, "Unauthorized") >= 0;

                if (authFailed)
                {
                    if (OnAuthenticationFailed != null)
                    {
                        OnAuthenticationFailed(null, EventArgs.Empty);
                    }
                }

                throw;
            }
        }
#endif

        /// <summary>
        /// Returns false without any network call when there are no submission IDs or no schedule
        /// file; otherwise returns whether the server answered with a success status. Network
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        public static async Task<bool> RejectFieldProgressAsync(string scheduleFile, string statusDateIso, List<int> submissionIds, string notes, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            if (submissionIds == null || submissionIds.Count == 0 || string.IsNullOrWhiteSpace(scheduleFile))
            {
                return false;
            }

            var authFallback = GetEffectiveAuth();
            var baseUrl = NormalizeServerUrlForApi(serverUrl, authFallback?.Item1);
            token = token ?? authFallback.Item2;
            var url = baseUrl + "/field-progress/reject";

            var hc = HttpClientFactory.Get(null);
            var payload = new Dictionary<string, object>
            {
                { "requestId", "pmdreject_" + Guid.NewGuid().ToString("N").Substring(0, 16) },
                { "scheduleFile", scheduleFile.Trim() },
                { "statusDateStr", string.IsNullOrWhiteSpace(statusDateIso) ? DateTime.Today.ToString("yyyy-MM-dd") : statusDateIso.Trim() },
                { "action", "reject-final" },
                { "submissionIds", submissionIds },
                { "notes", string.IsNullOrWhiteSpace(notes) ? string.Empty : notes.Trim() }
            };

            string json = _serializer.Serialize(payload);
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, token))
            using (var content = new StringContent(json, Encoding.UTF8, JsonContentType))
            {
                request.Content = content;

                using (var response = await hc.SendAsync(request))
                {
                    // A persisted credential can outlive the server process (dev restart,
                    // token rotated) or have been issued for a different network endpoint.
                    // Refresh it once and retry before reporting the rejection as failed.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                    {
                        bool refreshed = await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, "field-progress/reject", true);
                        if (refreshed)
                        {
                            var authNew = GetEffectiveAuth();
                            // The retry passes the refreshed URL and token explicitly with
                            // allowRetry false, so at most one refresh is attempted. A failed
                            // refresh returns false through the status check below.
                            return await RejectFieldProgressAsync(scheduleFile, statusDateIso, submissionIds, notes, authNew.Item1, authNew.Item2, false);
                        }
                    }

                    return response.IsSuccessStatusCode;
                }
            }
        }
    }
}
