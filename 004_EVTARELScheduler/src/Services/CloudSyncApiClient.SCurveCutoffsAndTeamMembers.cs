/*
 * Reads project data from the cloud sync service with HTTP GET requests and maps the loosely typed
 * JSON dictionaries it returns onto DTOs. Every public method resolves the server and token the
 * same way: arguments passed by the caller win, and GetEffectiveAuth supplies the fallback.
 * Requests come from the shared client factory. A failed send is swallowed and turned into an
 * empty or default DTO rather than thrown. The team member lookup shares three static cache fields
 * across calls, and the cutoff lookup may call itself once more after the license service handles
 * a 401.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Gets S-curve cutoff history (Baseline as T0) from cloud.
        /// </summary>
        public static async Task<CloudCutoffsResponseDto> GetSCurveCutoffsAsync(string projectFolder, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            // A blank folder returns at once with an empty ProjectFolder and no request is sent.
            if (string.IsNullOrWhiteSpace(projectFolder))
                return new CloudCutoffsResponseDto { ProjectFolder = string.Empty };

            var auth = GetEffectiveAuth();
            var effServerUrl = ResolveApiBaseUrl(serverUrl, auth?.Item1);
            // An explicit token beats the stored one, while the base URL is resolved from the
            // explicit and stored server values together.
            var effToken = token ?? auth.Item2;
            // EscapeDataString keeps the folder a single path segment: "Site A/Phase 1" becomes
            // "Site%20A%2FPhase%201".
            var url = $"{effServerUrl}{Prefix}{Uri.EscapeDataString(projectFolder)}/cutoffs";

            var httpClient = Utilities.HttpClientFactory.Get();
            HttpResponseMessage response = null;
            try
            {
                // Only the request is disposed here; the response outlives this block and is
                // disposed on every path below.
                using (var request = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, effToken))
                {
                    response = await httpClient.SendAsync(request);
                }
            }
            catch
            {
                // Any transport exception, timeouts included, yields a result that carries the
                // folder and has no cutoffs.
                return new CloudCutoffsResponseDto { ProjectFolder = projectFolder };
            }

            if (!response.IsSuccessStatusCode)
            {
                // Only a 401 on the first attempt triggers a sign-in. The recursive call passes
                // allowRetry false, so there is at most one retry.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRetry)
                {
                    // The failed response is released before awaiting the sign-in so it is not
                    // held during that wait.
                    response.Dispose();
                    // A true result means new credentials are available. The method name is passed
                    // as the caller label.
                    if (await LicenseService.Instance.HandleUnauthorizedAsync(effServerUrl, null, nameof(GetSCurveCutoffsAsync), true))
                    {
                        var refreshed = GetEffectiveAuth();
                        // Auth is read again so the retry uses the refreshed server and token
                        // rather than the values originally passed in.
                        return await GetSCurveCutoffsAsync(projectFolder, refreshed.Item1, refreshed.Item2, false);
                    }
                    return new CloudCutoffsResponseDto { ProjectFolder = projectFolder, TotalCutoffs = 0 };
                }
                response.Dispose();
                // Any other non-success status gives an empty result, the same as a refused
                // sign-in.
                return new CloudCutoffsResponseDto { ProjectFolder = projectFolder, TotalCutoffs = 0 };
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync();
                // The body is read as a dictionary, and each field is then probed by key, because
                // any of them may be absent.
                var raw = _serializer.Deserialize<Dictionary<string, object>>(body);
                if (raw == null) return new CloudCutoffsResponseDto { ProjectFolder = projectFolder };

                // Missing keys fall back as follows: ProjectId null, name empty, folder the
                // argument, total 0. TotalCutoffs is taken from the server, not counted from the
                // list, so it can differ from Cutoffs.Count.
                var result = new CloudCutoffsResponseDto
                {
                    ProjectId = raw.ContainsKey("projectId") && raw["projectId"] != null ? (int?)Convert.ToInt32(raw["projectId"]) : null,
                    ProjectName = raw.ContainsKey("projectName") ? raw["projectName"]?.ToString() : string.Empty,
                    ProjectFolder = raw.ContainsKey("projectFolder") ? raw["projectFolder"]?.ToString() : projectFolder,
                    TotalCutoffs = raw.ContainsKey("totalCutoffs") && raw["totalCutoffs"] != null ? Convert.ToInt32(raw["totalCutoffs"]) : 0
                };

                if (raw.ContainsKey("cutoffs"))
                {
                    // Casting to IEnumerable accepts whatever list form the deserializer produced.
                    // A value that is not a list is skipped and leaves Cutoffs empty.
                    var uc = raw["cutoffs"] as System.Collections.IEnumerable;
                    if (uc != null)
                    {
                        foreach (var c in uc)
                        {
                            // Entries that are not JSON objects are skipped silently, so points
                            // are never padded with blanks.
                            var cd = c as Dictionary<string, object>;
                            if (cd != null)
                            {
                                string cutoffDateStr = cd.ContainsKey("cutoffDate") ? cd["cutoffDate"]?.ToString() : null;
                                DateTime? dateOnly = null;
                                // The raw string is kept in CutoffDate, and Date holds only the
                                // day part. A value with a time of day parses to that day at
                                // midnight, and an unparsable one leaves Date null.
                                if (!string.IsNullOrEmpty(cutoffDateStr) && DateTime.TryParse(cutoffDateStr, out var dt))
                                    dateOnly = dt.Date;

                                double? actualPct = null;
                                if (cd.ContainsKey("actual") && cd["actual"] != null)
                                    actualPct = Convert.ToDouble(cd["actual"]);

                                double? plannedPct = null;
                                if (cd.ContainsKey("planned") && cd["planned"] != null)
                                    plannedPct = Convert.ToDouble(cd["planned"]);

                                result.Cutoffs.Add(new CloudCutoffPointDto
                                {
                                    CutoffDate = cutoffDateStr,
                                    Date = dateOnly,
                                    ActualPercent = actualPct,
                                    PlannedPercent = plannedPct,
                                    VarianceText = cd.ContainsKey("varianceText") ? cd["varianceText"]?.ToString() : string.Empty,
                                    StatusText = cd.ContainsKey("statusText") ? cd["statusText"]?.ToString() : string.Empty,
                                    StatusColor = cd.ContainsKey("statusColor") ? cd["statusColor"]?.ToString() : "#95A5A6",
                                    Source = cd.ContainsKey("source") ? cd["source"]?.ToString() : string.Empty
                                });
                            }
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the discussion thread of a task in a project from cloud.
        /// </summary>
        public static async Task<TaskDiscussionThreadDto> GetTaskDiscussionThreadAsync(string serverUrl, string token, string projectFolder, string taskId)
        {
            var auth = GetEffectiveAuth();
            var effServerUrl = ResolveApiBaseUrl(serverUrl, auth?.Item1);
            var effToken = token ?? auth.Item2;
            // The project key is normalized once and then used both in the URL and in the fallback
            // DTO.
            var projectKey = NormalizeDiscussionProjectKey(projectFolder);
            // A null task id becomes an empty string, and surrounding whitespace is trimmed before
            // the id is escaped into the path.
            var taskKey = (taskId ?? string.Empty).Trim();
            // This call uses a client with a 15-second timeout.
            var httpClient = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(15));
            var url = $"{effServerUrl}{Prefix}{Uri.EscapeDataString(projectKey)}/tasks/{Uri.EscapeDataString(taskKey)}/discussion";

            HttpResponseMessage response = null;
            try
            {
                using (var request = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, effToken))
                {
                    // If the send throws, the empty catch below leaves response null, and the next
                    // check treats that as a failure.
                    response = await httpClient.SendAsync(request);
                }
            }
            catch
            {
            }

            // A failed send and a non-success status both end here. Unlike the cutoff lookup,
            // there is no sign-in retry on 401.
            if (response == null || !response.IsSuccessStatusCode)
            {
                try
                {
                    response?.Dispose();
                }
                catch
                {
                }
                // The fallback thread carries the normalized project key and the trimmed task id,
                // with no messages.
                return new TaskDiscussionThreadDto { TaskId = taskKey, ProjectFile = projectKey };
            }

            using (response)
            {
                var content = await response.Content.ReadAsStringAsync();
                var dict = _serializer.Deserialize<Dictionary<string, object>>(content);

                // When keys are absent, these fallbacks use the raw projectFolder and taskId
                // arguments, not the normalized keys used above. Status defaults to "Open".
                var dto = new TaskDiscussionThreadDto
                {
                    ThreadId = dict.ContainsKey("threadId") ? dict["threadId"]?.ToString() : string.Empty,
                    ProjectFile = dict.ContainsKey("projectFile") ? dict["projectFile"]?.ToString() : projectFolder,
                    TaskId = dict.ContainsKey("taskId") ? dict["taskId"]?.ToString() : taskId,
                    TaskName = dict.ContainsKey("taskName") ? dict["taskName"]?.ToString() : string.Empty,
                    Wbs = dict.ContainsKey("wbs") ? dict["wbs"]?.ToString() : string.Empty,
                    UnreadCount = dict.ContainsKey("unreadCount") && dict["unreadCount"] != null ? Convert.ToInt32(dict["unreadCount"]) : 0,
                    Status = dict.ContainsKey("status") ? dict["status"]?.ToString() : "Open"
                };

                if (dict.ContainsKey("messages"))
                {
                    var msgs = dict["messages"] as System.Collections.IEnumerable;
                    if (msgs != null)
                    {
                        foreach (var msgObj in msgs)
                        {
                            var m = msgObj as Dictionary<string, object>;
                            if (m != null)
                            {
                                // Missing message fields fall back to "unknown" sender and role,
                                // "text" type, null media and file name, and 0 for Id and
                                // CreatedAt.
                                dto.Messages.Add(new TaskDiscussionMessageDto
                                {
                                    Id = m.ContainsKey("id") && m["id"] != null ? Convert.ToInt32(m["id"]) : 0,
                                    LocalTempId = m.ContainsKey("localTempId") ? m["localTempId"]?.ToString() : string.Empty,
                                    SenderUsername = m.ContainsKey("senderUsername") ? m["senderUsername"]?.ToString() : "unknown",
                                    SenderRole = m.ContainsKey("senderRole") ? m["senderRole"]?.ToString() : "unknown",
                                    MessageType = m.ContainsKey("messageType") ? m["messageType"]?.ToString() : "text",
                                    Content = m.ContainsKey("content") ? m["content"]?.ToString() : string.Empty,
                                    MediaUrl = m.ContainsKey("mediaUrl") ? m["mediaUrl"]?.ToString() : null,
                                    FileName = m.ContainsKey("fileName") ? m["fileName"]?.ToString() : null,
                                    CreatedAt = m.ContainsKey("createdAt") && m["createdAt"] != null ? Convert.ToInt64(m["createdAt"]) : 0
                                });
                            }
                        }
                    }
                }
                return dto;
            }
        }

        /// <summary>
        /// Get team members, optionally scoped to a project folder
        /// </summary>
        public static async Task<List<TeamMemberDto>> GetTeamMembersAsync(string projectFolder = null, string serverUrl = null, string token = null, bool forceRefresh = false)
        {
            var auth = GetEffectiveAuth();
            var effServerUrl = ResolveApiBaseUrl(serverUrl, auth?.Item1);
            var effToken = token ?? auth.Item2;
            // The key joins the server/token key with the trimmed folder, so null, "" and "  "
            // share one entry, as do " Alpha " and "Alpha". Matching ignores case.
            var cacheKey = string.Concat(BuildServerKey(effServerUrl, effToken), "|", (projectFolder ?? string.Empty).Trim());

            // Use short-lived in-process cache
            if (!forceRefresh && _cachedTeamMembers != null && string.Equals(_cachedTeamMembersProject, cacheKey, StringComparison.OrdinalIgnoreCase))
            {
                // An entry is served for under two minutes. For example, data cached at 10:00:00
                // is returned at 10:01:59 and fetched again at 10:02:00. forceRefresh always
                // bypasses this check.
                if ((DateTime.UtcNow - _teamMembersCacheTime).TotalMinutes < 2) return _cachedTeamMembers;
            }

            // This call uses a client with a 10-second timeout.
            var httpClient = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(10));
            var url = $"{effServerUrl}{TeamMembersUrl}";

            // The query string is added only for a non-blank folder. Unlike the cache key, the
            // folder is sent here untrimmed.
            if (!string.IsNullOrWhiteSpace(projectFolder))
                url += $"?projectFolder={Uri.EscapeDataString(projectFolder)}";

            try
            {
                using (var request = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, effToken))
                using (var response = await httpClient.SendAsync(request))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        // The body is expected to be a top-level JSON array of member objects.
                        var json = _serializer.Deserialize<List<Dictionary<string, object>>>(content);

                        if (json != null)
                        {
                            var result = new List<TeamMemberDto>();
                            foreach (var m in json)
                            {
                                result.Add(new TeamMemberDto
                                {
                                    Id = m.ContainsKey("id") && m["id"] != null ? Convert.ToInt32(m["id"]) : 0,
                                    Username = m.ContainsKey("username") ? m["username"]?.ToString() : string.Empty,
                                    DisplayName = m.ContainsKey("displayName") ? m["displayName"]?.ToString() : m.ContainsKey("username") ? m["username"]?.ToString() : "Unknown",
                                    Role = m.ContainsKey("role") ? m["role"]?.ToString() : "unknown",
                                    Email = m.ContainsKey("email") ? m["email"]?.ToString() : string.Empty,
                                    PhoneNumber = m.ContainsKey("phoneNumber") ? m["phoneNumber"]?.ToString() : string.Empty,
                                    AvatarUrl = m.ContainsKey("avatarUrl") ? m["avatarUrl"]?.ToString() : null,
                                    Online = m.ContainsKey("online") && m["online"] != null && Convert.ToBoolean(m["online"]),
                                    IsSelf = m.ContainsKey("isSelf") && m["isSelf"] != null && Convert.ToBoolean(m["isSelf"]),
                                    IsProjectMember = m.ContainsKey("isProjectMember") && m["isProjectMember"] != null && Convert.ToBoolean(m["isProjectMember"]),
                                    IsAdmin = m.ContainsKey("isAdmin") && m["isAdmin"] != null && Convert.ToBoolean(m["isAdmin"])
                                });
                            }
                            // The three fields are set together and form a single-entry cache, so
                            // a successful fetch for another key replaces the previous entry.
                            _cachedTeamMembers = result;
                            _cachedTeamMembersProject = cacheKey;
                            _teamMembersCacheTime = DateTime.UtcNow;
                            return result;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // After a failure or non-success status, the cached list for the same key is returned
            // whatever its age, so stale data is preferred over an empty list.
            if (_cachedTeamMembers != null && string.Equals(_cachedTeamMembersProject, cacheKey, StringComparison.OrdinalIgnoreCase))
                return _cachedTeamMembers;

            // The result is never null. Callers get an empty list when nothing is available.
            return new List<TeamMemberDto>();
        }

        /// <summary>
        /// Lookup a project by Hash Identifier (cloudHash)
        /// Used for Controlled Zone Access
        /// </summary>
        public static async Task<LookupHashResultDto> LookupProjectByHashAsync(string hash, string serverUrl = null, string token = null)
        {
            // A blank hash is rejected before any request is made, with its own message.
            if (string.IsNullOrWhiteSpace(hash))
                return new LookupHashResultDto { Success = false, Message = "Hash is empty" };

            try
            {
                var httpClient = Utilities.HttpClientFactory.Get();
                var auth = GetEffectiveAuth();
                var effServerUrl = ResolveApiBaseUrl(serverUrl, auth?.Item1);
                var effToken = token ?? auth.Item2;
                // This route is a fixed API path and does not use Prefix. Only the hash is escaped
                // into it.
                var url = $"{effServerUrl}/api/projects/lookup-hash/{Uri.EscapeDataString(hash)}";

                using (var request = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, effToken))
                {
                    using (var response = await httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            // The whole body is deserialized straight into the result DTO. If the
                            // body deserializes to null, that null is returned.
                            return _serializer.Deserialize<LookupHashResultDto>(content);
                        }
                        else
                        {
                            // A non-success status is only written to debug output, and execution
                            // falls through to the generic failure below.
                            System.Diagnostics.Debug.WriteLine($"[CloudSyncApiClient] Lookup Hash Failed: {response.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[CloudSyncApiClient] Lookup Hash Error: {ex.Message}");
            }

            // HTTP failures and exceptions both end with the same "Lookup failed" message, so
            // callers cannot tell them apart.
            return new LookupHashResultDto { Success = false, Message = "Lookup failed" };
        }
    }
}
