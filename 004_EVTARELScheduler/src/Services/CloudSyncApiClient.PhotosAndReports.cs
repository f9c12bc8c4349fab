/*
 * Loads portal progress photos as images, matches an open schedule to one of the user's portal
 * projects by folder path, lists active group calls, and reads delay analytics and field progress
 * reports. Every request method resolves its base URL and token the same way: explicit arguments
 * win, and GetEffectiveAuth fills in whatever is missing. Photos go through a lock-guarded cache
 * keyed by auth, source, id and URL. An inline thumbnail is decoded before any download is tried.
 * The report methods parse JSON into dictionaries with the shared _serializer and return empty
 * results rather than throwing when the server answers with an error status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Office.Interop.MSProject;
using EVTAREL.Scheduler.Utilities;
using EVTAREL.Scheduler.Models;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Net.Http.Headers;
using System.Diagnostics.Contracts;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Returns a fresh Image for a photo, or null. It tries the cache first, then the inline
        /// thumbnail, then a download of photo.Url, and any decode or download failure yields null
        /// instead of an exception.
        /// </summary>
        private static async Task<System.Drawing.Image> GetFieldProgressPhotoImageAsync(FieldProgressPhotoDto photo, string serverUrl = null, string token = null)
        {
            if (photo == null) return null;

            // Explicit serverUrl and token take precedence; otherwise the pair from
            // GetEffectiveAuth supplies the server (Item1) and the token (Item2).
            Tuple<string, string> authInfo = GetEffectiveAuth();
            string baseUrl = NormalizeServerUrl(serverUrl, authInfo?.Item1);
            string authToken = token ?? authInfo.Item2;

            string authKey = BuildAuthCacheKey(baseUrl, authToken);
            // The auth key is part of the photo key, so an image loaded under one server or token
            // is never served under another. Null parts become empty segments, e.g. Source "site",
            // Id null and Url "uploads/a.jpg" give "v2|<authKey>|site||uploads/a.jpg".
            string cacheKey = string.Format(
                "v2|{0}|{1}|{2}|{3}",
                authKey,
                photo.Source ?? string.Empty,
                photo.id?.ToString() ?? string.Empty,
                photo.Url ?? string.Empty);

            // A new Bitmap copy is returned, so the caller can dispose its image without disposing
            // the cached one that later calls share.
            lock (_photoCacheLock)
            {
                Image cached;
                if (_photoCache.TryGetValue(cacheKey, out cached) && cached != null)
                    return new Bitmap(cached);
            }

            // An inline thumbnail avoids a network round trip; if it is malformed or fails to
            // decode, the empty catch falls through to the URL download below.
            if (!string.IsNullOrWhiteSpace(photo.ThumbnailBase64))
            {
                try
                {
                    string raw = photo.ThumbnailBase64;
                    // Strips a data-URI prefix, so "data:image/jpeg;base64,QUJD" leaves only
                    // "QUJD" for Convert.FromBase64String.
                    if (raw.Contains(",")) raw = raw.Substring(raw.IndexOf(',') + 1);
                    byte[] bytes = Convert.FromBase64String(raw);
                    using (var ms = new MemoryStream(bytes))
                    {
                        // Decoding and storing under cacheKey are left to PutIntoPhotoCache, whose
                        // result is returned as the photo; the same helper ends the download path.
                        return PutIntoPhotoCache(cacheKey, ms);
                    }
                }
                catch { }
            }

            // If the URL from the DB already starts with /api/files/, append it to the server URL as-is.
            // Legacy relative paths like "uploads/..." get a separating slash added.
            if (string.IsNullOrWhiteSpace(photo.Url)) return null;

            try
            {
                string fullUrl;
                // For a legacy Url "/uploads/a.jpg", TrimStart removes the leading slash, so the
                // result is the base URL + "/uploads/a.jpg" with exactly one separator.
                if (photo.Url.StartsWith("/api/files/", StringComparison.OrdinalIgnoreCase))
                {
                    // New format — path from DB is already the correct target on the server
                    fullUrl = baseUrl + photo.Url;
                }
                else
                {
                    // Legacy format — relative path like "uploads/task-photos/abc.jpg"
                    fullUrl = baseUrl + "/" + photo.Url.TrimStart('/');
                }

                // Both URL forms are checked by IsSafeServerUrl against the base URL before a
                // request carrying the token is sent; a rejected URL returns null.
                if (!IsSafeServerUrl(fullUrl, baseUrl))
                    return null;

                HttpClient sharedHttp = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(15));
                // ResponseHeadersRead returns as soon as the headers arrive, so the length check
                // below can reject a large body before any of it is read.
                using (var req = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, fullUrl, authToken))
                using (var resp = await sharedHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();

                    long? contentLength = resp.Content.Headers.ContentLength;
                    // Content-Length may be missing or may not match the body, so this early
                    // rejection is backed by the running count in the read loop.
                    if (contentLength.HasValue && contentLength.Value > AiCopilotApiClient.MaxPhotoBytes)
                        return null;

                    using (var stream = await resp.Content.ReadAsStreamAsync())
                    using (var ms = new MemoryStream())
                    {
                        byte[] buffer = new byte[16 * 1024];
                        long totalRead = 0;
                        int read;
                        // Reads in 16384-byte chunks and returns null as soon as the total passes
                        // 20971520 bytes. A body sent without Content-Length that grows past that
                        // cap is therefore dropped at the chunk that crosses it, and nothing is
                        // cached.
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            totalRead += read;
                            if (totalRead > AiCopilotApiClient.MaxPhotoBytes)
                                return null;

                            ms.Write(buffer, 0, read);
                        }

                        // Rewinds the buffer so decoding starts at the first byte written, not at
                        // the end where the writes left the position.
                        ms.Position = 0;
                        return PutIntoPhotoCache(cacheKey, ms);
                    }
                }
            }
            catch
            {
            }

            // Reached when the status check, the request or decoding throws; the error is
            // swallowed and the caller sees null.
            return null;
        }

        /// <summary>
        /// Matches by folder path only: the schedule's folder is resolved from its FullName and
        /// compared with each authorized project's Folder.
        /// </summary>
        internal static async Task<CloudProjectDto> FindProjectForSchedulerProjectAsync(Microsoft.Office.Interop.MSProject.Project project, List<CloudProjectDto> authorizedProjects)
        {
            // A null project or an empty list returns before the folder lookup does any work.
            if (project == null || authorizedProjects.Count == 0) return null;

            string folder = await ResolveProjectFolderAsync(project.FullName, project, false, false);
            if (string.IsNullOrWhiteSpace(folder)) return null;

            // The comparison ignores case and trailing backslashes, so "C:\Jobs\Tower\" matches
            // "c:\jobs\tower". Projects with a blank Folder never match, and the first match in
            // list order wins.
            return authorizedProjects.Find(p => !string.IsNullOrWhiteSpace(p.Folder) && string.Equals(p.Folder.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Always returns a list and never null. Missing auth, an error status, a timeout or a
        /// parse error all give an empty list through the early returns and the outer catch.
        /// </summary>
        private static async Task<List<ActiveGroupCallDto>> FetchActiveGroupCallsAsync(string serverUrl, string token, string projectFolder)
        {
            var calls = new List<ActiveGroupCallDto>();

            try
            {
                Tuple<string, string> authInfo = GetEffectiveAuth();
                string baseUrl = NormalizeServerUrl(serverUrl, authInfo?.Item1);
                string authToken = token ?? authInfo.Item2;
                // No request is made unless both a server and a token are known.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(authToken)) return calls;

                // Filter by project so only calls for this project are returned
                string normalizedFolder = NormalizeDiscussionProjectKey(projectFolder);
                // If the normalized key is blank, the project parameter is left off the URL.
                string url = baseUrl + "/api/group-calls/active";
                if (!string.IsNullOrWhiteSpace(normalizedFolder))
                    url += "?project=" + Uri.EscapeDataString(normalizedFolder);

                // The 5-second timeout keeps this lookup shorter than the 15- and 20-second
                // timeouts used for photos and reports.
                HttpClient sharedHttp = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(5));
                using (var req = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, authToken))
                using (var resp = await sharedHttp.SendAsync(req))
                {
                    if (!resp.IsSuccessStatusCode) return calls;

                    string json = await resp.Content.ReadAsStringAsync();
                    var parsed = _serializer.Deserialize<Dictionary<string, object>>(json);
                    
                    if (parsed != null && parsed.ContainsKey("calls"))
                    {
                        // Only a value read back as object[] is walked; any other shape under
                        // "calls" leaves the list empty.
                        var list = parsed["calls"] as object[];
                        if (list != null)
                        {
                            foreach (var item in list)
                            {
                                var dict = item as Dictionary<string, object>;
                                if (dict != null)
                                {
                                    // A missing key takes the default shown ("" or "Untitled
                                    // Call"), but a key present with null yields null. Numbers and
                                    // booleans go through Convert, so a JSON true or 1 both set
                                    // IsVideo.
                                    var call = new ActiveGroupCallDto
                                    {
                                        CallId = dict.ContainsKey("callId") ? dict["callId"]?.ToString() : "",
                                        ProjectFile = dict.ContainsKey("projectFile") ? dict["projectFile"]?.ToString() : "",
                                        HostUsername = dict.ContainsKey("hostUsername") ? dict["hostUsername"]?.ToString() : "",
                                        TaskName = dict.ContainsKey("taskName") ? dict["taskName"]?.ToString() : "Untitled Call",
                                        IsVideo = dict.ContainsKey("isVideo") && dict["isVideo"] != null && Convert.ToBoolean(dict["isVideo"]),
                                        ParticipantCount = dict.ContainsKey("participantCount") && dict["participantCount"] != null ? Convert.ToInt32(dict["participantCount"]) : 0
                                    };
                                    if (dict.ContainsKey("participants"))
                                    {
                                        var plist = dict["participants"] as object[];
                                        // Null participant entries are skipped; the others are
                                        // stored as their ToString text.
                                        if (plist != null) { foreach (var p in plist) { if (p != null) call.Participants.Add(p.ToString()); } }
                                    }
                                    // Calls with a blank CallId are dropped, so every returned
                                    // call carries an identifier.
                                    if (!string.IsNullOrWhiteSpace(call.CallId)) calls.Add(call);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return calls;
        }

        /// <summary>
        /// Returns a DTO with only ProjectFolder set when the request fails or the body parses to
        /// null. Otherwise it fills the totals, the vitalFew names and the categories with their
        /// tasks.
        /// </summary>
        private static async Task<DelayAnalyticsResponseDto> FetchDelayAnalyticsAsync(string serverUrl, string token, string projectFolder, string statusDate)
        {
            Tuple<string, string> authInfo = GetEffectiveAuth();
            string baseUrl = NormalizeServerUrl(serverUrl, authInfo?.Item1);
            string authToken = token ?? authInfo.Item2;
            string datePart = string.IsNullOrWhiteSpace(statusDate) ? string.Empty : "statusDate=" + Uri.EscapeDataString(statusDate);
            // When statusDate is blank, the URL ends with a bare "&" and carries no statusDate
            // parameter, e.g. project "Tower" gives "/api/analytics/delays?project=Tower&" after
            // the base URL.
            string url = baseUrl + "/api/analytics/delays?project=" + Uri.EscapeDataString(projectFolder) + "&" + datePart;

            HttpClient sharedHttp = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(15));
            HttpResponseMessage resp = null;
            try
            {
                using (var req = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, authToken))
                {
                    resp = await sharedHttp.SendAsync(req);
                    resp.EnsureSuccessStatusCode();
                }
            }
            catch
            {
                // resp is null when SendAsync itself threw. In either case, any response is
                // disposed and the caller gets an empty result instead of the exception.
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    resp?.Dispose();
                    return new DelayAnalyticsResponseDto { ProjectFolder = projectFolder };
                }
            }

            // Past the catch, resp holds a successful response, and this using disposes it on
            // every return path below.
            using (resp)
            {
                string json = await resp.Content.ReadAsStringAsync();
                var obj = _serializer.Deserialize<Dictionary<string, object>>(json);
                if (obj == null) return new DelayAnalyticsResponseDto { ProjectFolder = projectFolder };

                // Missing or null totals become 0, and a null projectFolder value is kept as null
                // rather than replaced by the argument.
                var result = new DelayAnalyticsResponseDto
                {
                    ProjectFolder = obj.ContainsKey("projectFolder") ? obj["projectFolder"]?.ToString() : projectFolder,
                    TotalDelayedTasks = obj.ContainsKey("totalDelayedTasks") && obj["totalDelayedTasks"] != null ? Convert.ToInt32(obj["totalDelayedTasks"]) : 0,
                    TotalDelayVariance = obj.ContainsKey("totalDelayVariance") && obj["totalDelayVariance"] != null ? Convert.ToDouble(obj["totalDelayVariance"]) : 0d
                };

                // The IEnumerable test accepts whatever list type the serializer produced for the
                // array; null elements are skipped.
                if (obj.ContainsKey("vitalFew") && obj["vitalFew"] is IEnumerable vitalFew)
                {
                    foreach (var v in vitalFew)
                    {
                        if (v != null) result.VitalFew.Add(v.ToString());
                    }
                }

                if (obj.ContainsKey("categories") && obj["categories"] is IEnumerable cats)
                {
                    foreach (var catObj in cats)
                    {
                        var catDict = catObj as Dictionary<string, object>;
                        if (catDict == null) continue;
                        // Category text fields default to "" or "▪" and numbers to 0 when the key
                        // is absent, but a string key present with null stays null.
                        var cat = new DelayParetoCategoryDto
                        {
                            Code = catDict.ContainsKey("code") ? catDict["code"]?.ToString() : "",
                            Label = catDict.ContainsKey("label") ? catDict["label"]?.ToString() : "",
                            Icon = catDict.ContainsKey("icon") ? catDict["icon"]?.ToString() : "▪",
                            Count = catDict.ContainsKey("count") && catDict["count"] != null ? Convert.ToInt32(catDict["count"]) : 0,
                            Percentage = catDict.ContainsKey("percentage") && catDict["percentage"] != null ? Convert.ToDouble(catDict["percentage"]) : 0d,
                            CumulativePercentage = catDict.ContainsKey("cumulativePercentage") && catDict["cumulativePercentage"] != null ? Convert.ToDouble(catDict["cumulativePercentage"]) : 0d,
                            VarianceSum = catDict.ContainsKey("varianceSum") && catDict["varianceSum"] != null ? Convert.ToDouble(catDict["varianceSum"]) : 0d,
                            IsVitalFew = catDict.ContainsKey("isVitalFew") && catDict["isVitalFew"] != null && Convert.ToBoolean(catDict["isVitalFew"])
                        };

                        if (catDict.ContainsKey("tasks") && catDict["tasks"] is IEnumerable tasks)
                        {
                            foreach (var taskObj in tasks)
                            {
                                var t = taskObj as Dictionary<string, object>;
                                if (t == null) continue;
                                // Unlike the category fields, task strings fall back to empty even
                                // when the key holds null, so they are never null on the DTO.
                                cat.Tasks.Add(new DelayParetoTaskDto
                                {
                                    TaskId = t.ContainsKey("taskId") ? t["taskId"]?.ToString() ?? string.Empty : string.Empty,
                                    TaskName = t.ContainsKey("taskName") ? t["taskName"]?.ToString() ?? string.Empty : string.Empty,
                                    Wbs = t.ContainsKey("wbs") ? t["wbs"]?.ToString() ?? string.Empty : string.Empty,
                                    FieldPercent = t.ContainsKey("fieldPercent") && t["fieldPercent"] != null ? Convert.ToDouble(t["fieldPercent"]) : 0d,
                                    PlannedPercent = t.ContainsKey("plannedPercent") && t["plannedPercent"] != null ? Convert.ToDouble(t["plannedPercent"]) : 0d,
                                    Variance = t.ContainsKey("variance") && t["variance"] != null ? Convert.ToDouble(t["variance"]) : 0d,
                                    DelayReason = t.ContainsKey("delayReason") ? t["delayReason"]?.ToString() ?? string.Empty : string.Empty,
                                    SubmittedBy = t.ContainsKey("submittedBy") ? t["submittedBy"]?.ToString() ?? string.Empty : string.Empty,
                                    StatusDate = t.ContainsKey("statusDate") ? t["statusDate"]?.ToString() ?? string.Empty : string.Empty
                                });
                            }
                        }

                        // Categories keep the server's order; entries that were not dictionaries
                        // were skipped above.
                        result.Categories.Add(cat);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Reads field progress entries keyed by task UID. fileName switches the first request to
        /// the by-file endpoint, and allowRetry limits the re-fetch below to one extra pass.
        /// </summary>
        private static async Task<FieldProgressResponseDto> FetchFieldProgressAsync(string serverUrl, string token, string projectFolder, bool includeApplied, string statusDate, string fileName = null, bool allowRetry = true)
        {
            Tuple<string, string> authInfo = GetEffectiveAuth();
            string baseUrl = NormalizeServerUrl(serverUrl, authInfo?.Item1);
            string authToken = token ?? authInfo.Item2;
            string query = "includeApplied=" + (includeApplied ? "1" : "0");
            if (!string.IsNullOrWhiteSpace(statusDate)) query += "&statusDate=" + Uri.EscapeDataString(statusDate);
            string path = "/api/field-progress";

            // With fileName "Tower.mpp", project "P" and includeApplied false, the path becomes
            // "/api/field-progress/by-file?project=P&includeApplied=0&fileName=Tower.mpp".
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                path += "/by-file";
                query += "&fileName=" + Uri.EscapeDataString(fileName);
            }

            string url = baseUrl + path + "?project=" + Uri.EscapeDataString(projectFolder) + "&" + query;

            HttpClient sharedHttp = Utilities.HttpClientFactory.Get(TimeSpan.FromSeconds(20));

            HttpResponseMessage response;
            using (var request = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, url, authToken))
                response = await sharedHttp.SendAsync(request);
            // When ShouldUseProjectScopedFallback accepts the first response, the request is
            // repeated on the plain project endpoint with the same query, fileName included, and
            // that response replaces the first.
            if (ShouldUseProjectScopedFallback(response))
            {
                response.Dispose();
                string fallbackUrl = baseUrl + "/api/field-progress?project=" + Uri.EscapeDataString(projectFolder) + "&" + query;
                using (var fallbackRequest = Utilities.HttpClientFactory.CreateRequest(HttpMethod.Get, fallbackUrl, authToken))
                {
                    response = await sharedHttp.SendAsync(fallbackRequest);
                }
            }
            // Only an error status is turned into an empty result here, and the response is
            // disposed before returning.
            try
            {
                response?.EnsureSuccessStatusCode();
            }
            catch
            {
                if (response == null || !response.IsSuccessStatusCode)
                {
                    response?.Dispose();
                    return new FieldProgressResponseDto { ProjectFolder = projectFolder, Entries = new List<FieldProgressTaskDto>() };
                }
            }

            using (response)
            {
                string json = await response.Content.ReadAsStringAsync();
                var parsed = _serializer.Deserialize<Dictionary<string, object>>(json);
                // A null parse result returns an empty entries list rather than a null DTO.
                if (parsed == null) return new FieldProgressResponseDto { ProjectFolder = projectFolder, Entries = new List<FieldProgressTaskDto>() };

                var result = new FieldProgressResponseDto
                {
                    ProjectFolder = parsed.ContainsKey("projectFolder") && parsed["projectFolder"] != null
                        ? parsed["projectFolder"].ToString()
                        : projectFolder
                };

                object entriesObj;
                // A body without an entries array triggers one full re-fetch that repeats the
                // fallback logic. It passes allowRetry false, so a second miss falls through to
                // the empty list below instead of recursing again.
                if (!parsed.TryGetValue("entries", out entriesObj) || entriesObj == null || _serializer.ConvertToType<object[]>(entriesObj) == null)
                {
                    if (allowRetry)
                    {
                        return await FetchFieldProgressAsync(serverUrl, token, projectFolder, includeApplied, statusDate, fileName, allowRetry: false);
                    }
                }

                // entriesObj is converted again here because the retry branch is skipped when
                // allowRetry is false.
                object[] entries = entriesObj != null ? _serializer.ConvertToType<object[]>(entriesObj) : null;
                if (entries == null)
                {
                    result.Entries = new List<FieldProgressTaskDto>();
                    return result;
                }

                // Keyed by TaskUID, so when the server sends a UID twice, the later entry
                // overwrites the earlier one.
                var results = new Dictionary<int, FieldProgressTaskDto>();
                foreach (var item in entries)
                {
                    var dict = _serializer.ConvertToType<Dictionary<string, object>>(item);
                    if (dict == null) continue;

                    object taskUidObj;
                    if (!dict.TryGetValue("TaskUID", out taskUidObj) || taskUidObj == null) continue;
                    int taskUid = _serializer.ConvertToType<int>(taskUidObj);
                    // Entries without a positive TaskUID are skipped, e.g. 0 or -1.
                    if (taskUid <= 0) continue;

                    var entry = new FieldProgressTaskDto { TaskUID = taskUid };
                    object val;
                    // Each field is copied only when it is present and non-null, so absent fields
                    // keep the DTO's own defaults.
                    if (dict.TryGetValue("WBS", out val) && val != null) entry.WBS = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Name", out val) && val != null) entry.Name = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("PercentComplete", out val) && val != null) entry.PercentComplete = _serializer.ConvertToType<double>(val);
                    if (dict.TryGetValue("PercentPhysicalComplete", out val) && val != null) entry.PercentPhysicalComplete = _serializer.ConvertToType<double>(val);
                    if (dict.TryGetValue("SubmittedBy", out val) && val != null) entry.SubmittedBy = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("SubmittedId", out val) && val != null) entry.SubmittedId = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("SubmittedByUserName", out val) && val != null) entry.SubmittedByUserName = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("SubmittedAt", out val) && val != null) entry.SubmittedAt = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("StatusDate", out val) && val != null) entry.StatusDate = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Latitude", out val) && val != null) entry.Latitude = _serializer.ConvertToType<double?>(val);
                    if (dict.TryGetValue("Longitude", out val) && val != null) entry.Longitude = _serializer.ConvertToType<double?>(val);
                    if (dict.TryGetValue("Location", out val) && val != null) entry.Location = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("LocationEntryMethod", out val) && val != null) entry.LocationEntryMethod = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Weather", out val) && val != null) entry.Weather = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Area", out val) && val != null) entry.Area = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Contractor", out val) && val != null) entry.Contractor = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Trade", out val) && val != null) entry.Trade = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("WorkDescription", out val) && val != null) entry.WorkDescription = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Notes", out val) && val != null) entry.Notes = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("BlockedJson", out val) && val != null) entry.BlockedJson = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("DelayJson", out val) && val != null) entry.DelayJson = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("MaterialEquipJson", out val) && val != null) entry.MaterialEquipJson = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("ConfidentialJson", out val) && val != null) entry.ConfidentialJson = _serializer.ConvertToType<string>(val);
                    if (dict.TryGetValue("Attachments", out val) && val != null)
                    {
                        // Each attachment is converted on its own, and one that fails becomes null
                        // and is filtered out, so a bad attachment does not lose the rest of the
                        // entry.
                        entry.Attachments = _serializer.ConvertToType<object[]>(val)
                            .Select(attachment =>
                            {
                                try { return _serializer.ConvertToType<FieldProgressAttachmentDto>(attachment); }
                                catch { return null; }
                            })
                            .Where(attachment => attachment != null)
                            .ToList();
                    }

                    // A PhotoCount that converts to null becomes 0.
                    if (dict.TryGetValue("PhotoCount", out val) && val != null) entry.PhotoCount = _serializer.ConvertToType<int?>(val) ?? 0;

                    results[taskUid] = entry;
                }

                // Entries come back in ascending TaskUID order, e.g. UIDs 12, 3 and 7 are returned
                // as 3, 7, 12.
                var allResults = results.Values.OrderBy(item => item != null ? item.TaskUID : 0).ToList();
                result.Entries = allResults;

                foreach (var e in allResults)
                {
                    // Debug.WriteLine is compiled only into DEBUG builds, so this trace has no
                    // effect in release builds; a null WorkActions is logged as 0.
                    Debug.WriteLine(string.Format("[CloudSyncApiClient] Field progress UID={0} WBS={1} Name='{2}' PhotoCount={3} Actions={4}",
                        e.TaskUID, e.WBS, e.Name, e.PhotoCount, e.WorkActions != null ? e.WorkActions.Count : 0));
                }

                return result;
            }
        }
    }
}
