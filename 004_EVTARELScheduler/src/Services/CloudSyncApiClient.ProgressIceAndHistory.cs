/*
 * Three static calls each send one GET to the sync server, built from the effective server URL and
 * token: field progress for a project, the ICE server list for real-time connections, and a
 * project's cloud history. When a call is given a null token, it takes the stored one from
 * GetEffectiveAuth. Every request goes through the shared client from HttpClientFactory. On a 401
 * with allowRetry set, the call asks LicenseService to handle it; if that succeeds, it re-reads
 * the auth state and calls itself with allowRetry false, so there is at most one retry. Replies
 * are parsed by the shared _serializer into dictionaries and copied field by field into DTOs, with
 * defaults for absent keys; history hands its dictionary to CloudHistoryParser instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EVTAREL.Scheduler.Utilities;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        #region Field Progress

        /// <summary>
        /// Only a 401 gets special handling here; the body of any other reply goes through the same
        /// parsing and mapping as a successful one.
        /// </summary>
        public static async Task<FieldProgressResponseDto> GetFieldProgressAsync(string projectFolder, string statusDate = null, string fileName = null, bool includeApplied = false, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            var auth = GetEffectiveAuth();
            string normServerUrl = NormalizeServerUrl(serverUrl, auth?.Item1);
            // An explicit token always wins, even an empty string; only a null token falls back to
            // the stored one.
            string t = token ?? auth.Item2;
            // bool.ToString gives "True", so it is lowercased. For example, includeApplied true
            // with fileName "Plan A.mpp" and no statusDate yields
            // "?includeApplied=true&fileName=Plan%20A.mpp".
            string qs = "?includeApplied=" + includeApplied.ToString().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(statusDate)) qs += "&statusDate=" + Uri.EscapeDataString(statusDate);
            if (!string.IsNullOrWhiteSpace(fileName)) qs += "&fileName=" + Uri.EscapeDataString(fileName);
            // Escaping projectFolder keeps it as a single path segment; a slash inside it becomes
            // %2F.
            String url = normServerUrl + "/api/integration/projects/" + Uri.EscapeDataString(projectFolder) + "/field-progress" + qs;

            var client = HttpClientFactory.Get();
            HttpResponseMessage resp;
            // The request is disposed as soon as it is sent, while the response stays open in its
            // own using block until parsing or the retry finishes.
            using (var req = HttpClientFactory.CreateRequest(HttpMethod.Get, url, t))
            {
                resp = await client.SendAsync(req);
            }

            using (resp)
            {
                // If the handler returns false, or this is already the retry, execution falls
                // through and the 401 body is parsed like any other reply.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                {
                    if (await LicenseService.Instance.HandleUnauthorizedAsync(normServerUrl, null, "GetFieldProgress", true))
                    {
                        var authState = GetEffectiveAuth();
                        // The server URL and the token are both refreshed, since re-authentication
                        // may change either. Passing false stops a second 401 from recursing
                        // again.
                        return await GetFieldProgressAsync(projectFolder, statusDate, fileName, includeApplied, authState.Item1, authState.Item2, false);
                    }
                }

                string txt = await SafeReadText(resp);
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                // arrays into ArrayList, which is why the type checks below test for those shapes.
                var json = _serializer.Deserialize<Dictionary<string, object>>(txt) ?? new Dictionary<string, object>();

                // A key that is missing gets the default, but a key present with a null value
                // gives null. For example, "projectCode": null leaves ProjectCode null rather than
                // "".
                var res = new FieldProgressResponseDto
                {
                    ProjectFolder = json.ContainsKey("projectFolder") ? json["projectFolder"]?.ToString() : projectFolder,
                    ProjectCode = json.ContainsKey("projectCode") ? json["projectCode"]?.ToString() : "",
                    DisplayName = json.ContainsKey("displayName") ? json["displayName"]?.ToString() : "",
                    StatusDate = json.ContainsKey("statusDate") ? json["statusDate"]?.ToString() : null,
                    TotalSubmissions = json.ContainsKey("totalSubmissions") && json["totalSubmissions"] != null ? Convert.ToInt32(json["totalSubmissions"]) : 0
                };

                // Null entries are skipped; every other entry is stored as its string form,
                // whatever its JSON type.
                if (json.ContainsKey("availableStatusDates") && json["availableStatusDates"] is IEnumerable dates)
                {
                    foreach (var d in dates) { if (d != null) res.AvailableStatusDates.Add(d.ToString()); }
                }

                if (json.ContainsKey("items") && json["items"] is IEnumerable itms)
                {
                    foreach (var itm in itms)
                    {
                        if (itm is Dictionary<string, object> m)
                        {
                            // Convert.ToInt32 rounds fractional numbers to the nearest even value,
                            // so 2.5 becomes 2, and it throws on text that is not numeric.
                            // Quantities stay null when absent, so they can be told apart from
                            // zero. Every item starts with IsSelected true.
                            var fItem = new FieldProgressItemDto
                            {
                                Id = m.ContainsKey("id") && m["id"] != null ? Convert.ToInt32(m["id"]) : 0,
                                TaskId = m.ContainsKey("taskId") && m["taskId"] != null ? Convert.ToInt32(m["taskId"]) : 0,
                                TaskName = m.ContainsKey("taskName") ? m["taskName"]?.ToString() : "",
                                Wbs = m.ContainsKey("wbs") ? m["wbs"]?.ToString() : "",
                                FieldPercent = m.ContainsKey("fieldPercent") && m["fieldPercent"] != null ? Convert.ToDouble(m["fieldPercent"]) : 0,
                                PreviousPercent = m.ContainsKey("previousPercent") && m["previousPercent"] != null ? Convert.ToDouble(m["previousPercent"]) : 0,
                                Variance = m.ContainsKey("variance") && m["variance"] != null ? Convert.ToDouble(m["variance"]) : 0,
                                StatusDate = m.ContainsKey("statusDate") ? m["statusDate"]?.ToString() : null,
                                SubmittedBy = m.ContainsKey("submittedBy") ? m["submittedBy"]?.ToString() : "N/A",
                                SubmitterRole = m.ContainsKey("submitterRole") ? m["submitterRole"]?.ToString() : "N/A",
                                Notes = m.ContainsKey("notes") ? m["notes"]?.ToString() : "",
                                DelayCategory = m.ContainsKey("delayCategory") ? m["delayCategory"]?.ToString() : null,
                                DelayLabel = m.ContainsKey("delayLabel") ? m["delayLabel"]?.ToString() : null,
                                DelayIcon = m.ContainsKey("delayIcon") ? m["delayIcon"]?.ToString() : null,
                                DelayReason = m.ContainsKey("delayReason") ? m["delayReason"]?.ToString() : null,
                                Status = m.ContainsKey("status") ? m["status"]?.ToString() : "pending",
                                SubmittedAt = m.ContainsKey("submittedAt") ? m["submittedAt"]?.ToString() : null,
                                PhotosCount = m.ContainsKey("photosCount") && m["photosCount"] != null ? Convert.ToInt32(m["photosCount"]) : 0,
                                TotalQuantity = m.ContainsKey("totalQuantity") && m["totalQuantity"] != null ? Convert.ToDouble(m["totalQuantity"]) : (double?)null,
                                ActualQuantity = m.ContainsKey("actualQuantity") && m["actualQuantity"] != null ? Convert.ToDouble(m["actualQuantity"]) : (double?)null,
                                CompletedQuantity = m.ContainsKey("completedQuantity") && m["completedQuantity"] != null ? Convert.ToDouble(m["completedQuantity"]) : (double?)null,
                                ThisPeriodQty = m.ContainsKey("thisPeriodQty") && m["thisPeriodQty"] != null ? Convert.ToDouble(m["thisPeriodQty"]) : (double?)null,
                                Unit = m.ContainsKey("unit") ? m["unit"]?.ToString() : null,
                                HasQuantityTracking = m.ContainsKey("hasQuantityTracking") && m["hasQuantityTracking"] != null && Convert.ToBoolean(m["hasQuantityTracking"]),
                                IsSelected = true
                            };

                            // Entries that are not JSON objects are skipped silently, and an item
                            // with no photos key keeps an empty Photos list.
                            if (m.ContainsKey("photos") && m["photos"] is IEnumerable pks)
                            {
                                foreach(var pk in pks)
                                {
                                    if(pk is Dictionary<string,object> pm)
                                    {
                                        fItem.Photos.Add(new FieldProgressPhotoDto
                                        {
                                            Id = pm.ContainsKey("id") && pm["id"] != null ? Convert.ToInt32(pm["id"]) : 0,
                                            Source = pm.ContainsKey("source") ? pm["source"]?.ToString() : "",
                                            Url = pm.ContainsKey("url") ? pm["url"]?.ToString() : "",
                                            ThumbnailBase64 = pm.ContainsKey("thumbnailBase64") ? pm["thumbnailBase64"]?.ToString() : null,
                                            Caption = pm.ContainsKey("caption") ? pm["caption"]?.ToString() : "",
                                            Sender = pm.ContainsKey("sender") ? pm["sender"]?.ToString() : "",
                                            CapturedAt = pm.ContainsKey("capturedAt") ? pm["capturedAt"]?.ToString() : ""
                                        });
                                    }
                                }
                            }
                            // Items keep the server's order; array entries that are not objects
                            // never reach this line.
                            res.Items.Add(fItem);
                        }
                    }
                }
                return res;
            }
        }

        #endregion

        #region ICE Servers

        /// <summary>
        /// Returns an empty IceConfigResponseDto when "data" is missing or not an object, and in
        /// that case TtlSeconds keeps its default.
        /// </summary>
        public static async Task<IceConfigResponseDto> GetIceConfigAsync(string serverUrl = null, string token = null, bool allowRetry = true)
        {
            var auth = GetEffectiveAuth();
            string normServerUrl = NormalizeServerUrl(serverUrl, auth?.Item1);
            string t = token ?? auth.Item2;
            string url = $"{normServerUrl}/api/client/ice-servers";

            var client = HttpClientFactory.Get();
            HttpResponseMessage resp;
            using (var req = HttpClientFactory.CreateRequest(HttpMethod.Get, url, t))
            {
                resp = await client.SendAsync(req);
            }

            using (resp)
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                {
                    if (await LicenseService.Instance.HandleUnauthorizedAsync(normServerUrl, null, "GetIceConfig", true))
                    {
                        var authState = GetEffectiveAuth();
                        // No project argument is needed, so only the refreshed server URL and
                        // token are passed, with retry turned off.
                        return await GetIceConfigAsync(authState.Item1, authState.Item2, false);
                    }
                }

                string txt = await SafeReadText(resp);
                var json = _serializer.Deserialize<Dictionary<string, object>>(txt);

                var res = new IceConfigResponseDto();
                if (json != null && json.ContainsKey("data"))
                {
                    var data = json["data"] as Dictionary<string, object>;
                    if (data != null)
                    {
                        if (data.ContainsKey("ttlSeconds") && data["ttlSeconds"] != null)
                        {
                            // A ttlSeconds value that cannot be converted, such as "abc", is
                            // ignored, so a bad TTL never stops the server list from loading.
                            try { res.TtlSeconds = Convert.ToInt32(data["ttlSeconds"]); } catch { }
                        }

                        if (data.ContainsKey("iceServers"))
                        {
                            var serversArr = data["iceServers"] as ArrayList;
                            if (serversArr != null)
                            {
                                foreach (var item in serversArr)
                                {
                                    var sMap = item as Dictionary<string, object>;
                                    if (sMap != null)
                                    {
                                        var server = new IceServerDto();
                                        if (sMap.ContainsKey("username")) server.Username = sMap["username"]?.ToString();
                                        if (sMap.ContainsKey("credential")) server.Credential = sMap["credential"]?.ToString();

                                        // "urls" may be either an array or a single value. An
                                        // array adds each element, null ones as null; a scalar
                                        // such as "stun:host" adds one string.
                                        if (sMap.ContainsKey("urls"))
                                        {
                                            var urlsArr = sMap["urls"] as ArrayList;
                                            if (urlsArr != null)
                                            {
                                                foreach (var u in urlsArr) server.Urls.Add(u?.ToString());
                                            }
                                            else if (sMap["urls"] != null)
                                            {
                                                server.Urls.Add(sMap["urls"].ToString());
                                            }
                                        }
                                        // A server is added even when it has no urls key, so
                                        // callers may see entries whose Urls list is empty.
                                        res.IceServers.Add(server);
                                    }
                                }
                            }
                        }
                    }
                }
                return res;
            }
        }

        #endregion

        #region Cloud History

        /// <summary>
        /// Unlike the other two calls, this one throws on a failed status instead of parsing the
        /// reply body.
        /// </summary>
        public static async Task<CloudHistoryResultDto> GetProjectHistoryAsync(string projectFolder, string serverUrl = null, string token = null, bool allowRetry = true)
        {
            var auth = GetEffectiveAuth();
            string normServerUrl = NormalizeServerUrl(serverUrl, auth?.Item1);
            string t = token ?? auth.Item2;
            String url = normServerUrl + "/api/integration/projects/" + Uri.EscapeDataString(projectFolder) + "/history";

            var client = HttpClientFactory.Get();
            // The request and response share one using scope, so both stay alive through the retry
            // and the parse.
            using (var req = HttpClientFactory.CreateRequest(HttpMethod.Get, url, t))
            using (var resp = await client.SendAsync(req))
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                {
                    if (await LicenseService.Instance.HandleUnauthorizedAsync(normServerUrl, null, "GetProjectHistory", true))
                    {
                        var authState = GetEffectiveAuth();
                        return await GetProjectHistoryAsync(projectFolder, authState.Item1, authState.Item2, false);
                    }
                }
                // This throws HttpRequestException for any non-success status, including a 401 the
                // handler declined or one that came back on the retry.
                resp.EnsureSuccessStatusCode();
                string txt = await resp.Content.ReadAsStringAsync();

                // projectFolder is passed along with the parsed reply, presumably so the mapper
                // has a value when the reply omits it, as the field-progress path does.
                return CloudHistoryParser.ParseHistory(_serializer.Deserialize<Dictionary<string, object>>(txt), projectFolder);
            }
        }
        #endregion
    }
}
