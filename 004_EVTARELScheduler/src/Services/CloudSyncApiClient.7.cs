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
