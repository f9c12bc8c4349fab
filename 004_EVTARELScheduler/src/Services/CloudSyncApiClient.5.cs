/*
 * Queries the cloud project server for three things: the sync status of one project folder, the
 * list of projects the caller can open, and the cutoff items of one project. Each method first
 * resolves the base URL and token through GetEffectiveAuth and ResolveApiBaseUrl, falling back to
 * the stored token when the caller passes none. It then sends a GET built by
 * HttpClientFactory.CreateRequest and copies the deserialized JSON dictionary into DTOs key by
 * key. The status call shares a backoff map keyed by auth host and folder, guarded by
 * _syncBackoffLock, and the catalog call shares a five-minute cache keyed by token and active
 * company. The catalog and cutoff calls each retry once after LicenseService handles a 401.
 */
using EVTAREL.Scheduler.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Downloads the cutoffs items from the cloud using the authenticated session.
        /// </summary>
        public static async Task<CloudCutoffsResponseDto> DownloadProjectCutoffsAsync(string projectFolder, string serverUrl, string token, bool allowRetry = true)
        {
            // The token falls back to the stored one exactly as in the other two calls, but there
            // is no blank-token early return before the request.
            var authInfo = GetEffectiveAuth();
            var baseUrl = ResolveApiBaseUrl(serverUrl, authInfo?.Item1);
            token = token ?? authInfo.Item2;

            // The URL is the same catalog route used by GetProjectsAsync, followed by the escaped
            // folder and a further ScenarioIramTexts segment.
            var url = baseUrl + ScenarioIramTexts.Sz5() + Uri.EscapeDataString(projectFolder) + ScenarioIramTexts.SjD();

            var httpClient = HttpClientFactory.Get();
            using (var httpReq = HttpClientFactory.CreateRequest(HttpMethod.Get, url, token))
            using (var response = await httpClient.SendAsync(httpReq))
            {
                // On a 401, LicenseService is given one refresh attempt without the interactive
                // flag, followed by a single recursive retry with allowRetry set to false.
                if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry &&
                    await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, ScenarioIramTexts.TaY()))
                {
                    var refreshedAuth = GetEffectiveAuth();
                    return await DownloadProjectCutoffsAsync(projectFolder, refreshedAuth.Item1, refreshedAuth.Item2, false);
                }

                // The body is read before EnsureSuccessStatusCode. That call then throws
                // HttpRequestException for any remaining non-success status, including a 401 that
                // was not resolved.
                var json = await response.Content.ReadAsStringAsync();

                response.EnsureSuccessStatusCode();

                var dict = _serializer.Deserialize<Dictionary<string, object>>(json);
                // A null parse gives a DTO with the default schema version and an empty list
                // rather than null, so callers can iterate over it without a null check.
                if (dict == null) return new CloudCutoffsResponseDto { schemaVersion = ScenarioIramTexts.Sc(), cutoffsItems = new List<CloudCutoffItemDto>() };

                var result = new CloudCutoffsResponseDto();
                // The schema version falls back to the same default when its key is missing.
                result.schemaVersion = dict.ContainsKey(ScenarioIramTexts.SjK()) ? dict[ScenarioIramTexts.SjK()]?.ToString() : ScenarioIramTexts.Sc();
                result.cutoffsItems = new List<CloudCutoffItemDto>();

                // Only a value under the items key that is an IEnumerable<object> is walked. Any
                // other value leaves the list empty without an error.
                if (dict.ContainsKey(ScenarioIramTexts.SjE()) && dict[ScenarioIramTexts.SjE()] is IEnumerable<object> enumerable)
                {
                    foreach (var q in enumerable)
                    {
                        // Entries that are not Dictionary<string, object> are skipped without
                        // notice.
                        if (q is Dictionary<string, object> qDict)
                        {
                            var itemObj = new CloudCutoffItemDto();

                            // Text fields are copied key by key, and each is null when its key is
                            // absent or its value is null. Numeric JSON values in these fields
                            // arrive as their ToString form, so 12 becomes "12".
                            itemObj.itemNo = qDict.ContainsKey(ScenarioIramTexts.T00()) ? qDict[ScenarioIramTexts.T00()]?.ToString() : null;
                            itemObj.fanId = qDict.ContainsKey(ScenarioIramTexts.T01()) ? qDict[ScenarioIramTexts.T01()]?.ToString() : null;
                            itemObj.fanLocation = qDict.ContainsKey(ScenarioIramTexts.T02()) ? qDict[ScenarioIramTexts.T02()]?.ToString() : null;
                            itemObj.shourtCode = qDict.ContainsKey(ScenarioIramTexts.T03()) ? qDict[ScenarioIramTexts.T03()]?.ToString() : null;
                            itemObj.fanDescription = qDict.ContainsKey(ScenarioIramTexts.T04()) ? qDict[ScenarioIramTexts.T04()]?.ToString() : null;
                            itemObj.fanModel = qDict.ContainsKey(ScenarioIramTexts.T05()) ? qDict[ScenarioIramTexts.T05()]?.ToString() : null;
                            itemObj.manufacturer = qDict.ContainsKey(ScenarioIramTexts.T06()) ? qDict[ScenarioIramTexts.T06()]?.ToString() : null;
                            itemObj.equipment = qDict.ContainsKey(ScenarioIramTexts.T07()) ? qDict[ScenarioIramTexts.T07()]?.ToString() : null;
                            itemObj.level = qDict.ContainsKey(ScenarioIramTexts.T08()) ? qDict[ScenarioIramTexts.T08()]?.ToString() : null;
                            itemObj.wing = qDict.ContainsKey(ScenarioIramTexts.T09()) ? qDict[ScenarioIramTexts.T09()]?.ToString() : null;
                            itemObj.ha = qDict.ContainsKey(ScenarioIramTexts.T0A()) ? qDict[ScenarioIramTexts.T0A()]?.ToString() : null;
                            itemObj.suiteZone = qDict.ContainsKey(ScenarioIramTexts.T0B()) ? qDict[ScenarioIramTexts.T0B()]?.ToString() : null;

                            // The three decimal fields are set only when their key is present and
                            // non-null, and otherwise keep the DTO's default. A value
                            // Convert.ToDecimal cannot parse throws, and that exception escapes
                            // the method because nothing here catches it.
                            if (qDict.ContainsKey(ScenarioIramTexts.T0C()) && qDict[ScenarioIramTexts.T0C()] != null)
                                itemObj.fanCfm = Convert.ToDecimal(qDict[ScenarioIramTexts.T0C()]);

                            if (qDict.ContainsKey(ScenarioIramTexts.T0D()) && qDict[ScenarioIramTexts.T0D()] != null)
                                itemObj.fanTsp = Convert.ToDecimal(qDict[ScenarioIramTexts.T0D()]);

                            if (qDict.ContainsKey(ScenarioIramTexts.T0E()) && qDict[ScenarioIramTexts.T0E()] != null)
                                itemObj.shaftPower = Convert.ToDecimal(qDict[ScenarioIramTexts.T0E()]);

                            // From here on the remaining fields are all copied as text, including
                            // ones that hold numbers, so they keep whatever form the server sent.
                            itemObj.fanShaftRpm = qDict.ContainsKey(ScenarioIramTexts.T0F()) ? qDict[ScenarioIramTexts.T0F()]?.ToString() : null;
                            itemObj.fanOperatingFrom = qDict.ContainsKey(ScenarioIramTexts.T0G()) ? qDict[ScenarioIramTexts.T0G()]?.ToString() : null;
                            itemObj.fanOperatingTo = qDict.ContainsKey(ScenarioIramTexts.T0H()) ? qDict[ScenarioIramTexts.T0H()]?.ToString() : null;
                            itemObj.fanPhases = qDict.ContainsKey(ScenarioIramTexts.T0I()) ? qDict[ScenarioIramTexts.T0I()]?.ToString() : null;
                            itemObj.fanMainsKw = qDict.ContainsKey(ScenarioIramTexts.T0J()) ? qDict[ScenarioIramTexts.T0J()]?.ToString() : null;

                            itemObj.cutoffCode = qDict.ContainsKey(ScenarioIramTexts.T0K()) ? qDict[ScenarioIramTexts.T0K()]?.ToString() : null;
                            itemObj.cutoff = qDict.ContainsKey(ScenarioIramTexts.T0L()) ? qDict[ScenarioIramTexts.T0L()]?.ToString() : null;
                            itemObj.cutoffDepth = qDict.ContainsKey(ScenarioIramTexts.T0M()) ? qDict[ScenarioIramTexts.T0M()]?.ToString() : null;
                            itemObj.cutoffWidth = qDict.ContainsKey(ScenarioIramTexts.T0N()) ? qDict[ScenarioIramTexts.T0N()]?.ToString() : null;
                            itemObj.cutoffDiameter = qDict.ContainsKey(ScenarioIramTexts.T0O()) ? qDict[ScenarioIramTexts.T0O()]?.ToString() : null;
                            itemObj.materialName = qDict.ContainsKey(ScenarioIramTexts.T0P()) ? qDict[ScenarioIramTexts.T0P()]?.ToString() : null;
                            itemObj.materialThickness = qDict.ContainsKey(ScenarioIramTexts.T0Q()) ? qDict[ScenarioIramTexts.T0Q()]?.ToString() : null;
                            itemObj.materialGage = qDict.ContainsKey(ScenarioIramTexts.T0R()) ? qDict[ScenarioIramTexts.T0R()]?.ToString() : null;
                            itemObj.materialEmbellishment = qDict.ContainsKey(ScenarioIramTexts.T0S()) ? qDict[ScenarioIramTexts.T0S()]?.ToString() : null;
                            itemObj.shapeCode = qDict.ContainsKey(ScenarioIramTexts.T0T()) ? qDict[ScenarioIramTexts.T0T()]?.ToString() : null;
                            itemObj.shape = qDict.ContainsKey(ScenarioIramTexts.T0U()) ? qDict[ScenarioIramTexts.T0U()]?.ToString() : null;
                            itemObj.baseTemp = qDict.ContainsKey(ScenarioIramTexts.T0V()) ? qDict[ScenarioIramTexts.T0V()]?.ToString() : null;
                            itemObj.couplingConfiguration = qDict.ContainsKey(ScenarioIramTexts.T0W()) ? qDict[ScenarioIramTexts.T0W()]?.ToString() : null;
                            itemObj.couplingCover = qDict.ContainsKey(ScenarioIramTexts.T0X()) ? qDict[ScenarioIramTexts.T0X()]?.ToString() : null;
                            itemObj.vehicleRefrigeration = qDict.ContainsKey(ScenarioIramTexts.T0Y()) ? qDict[ScenarioIramTexts.T0Y()]?.ToString() : null;
                            itemObj.totalFansOfThisModel = qDict.ContainsKey(ScenarioIramTexts.T0Z()) ? qDict[ScenarioIramTexts.T0Z()]?.ToString() : null;
                            itemObj.eprProfile = qDict.ContainsKey(ScenarioIramTexts.T0a()) ? qDict[ScenarioIramTexts.T0a()]?.ToString() : null;
                            itemObj.totalPayoffValue = qDict.ContainsKey(ScenarioIramTexts.T0b()) ? qDict[ScenarioIramTexts.T0b()]?.ToString() : null;
                            itemObj.noOfShuttersGrilles = qDict.ContainsKey(ScenarioIramTexts.T0c()) ? qDict[ScenarioIramTexts.T0c()]?.ToString() : null;
                            itemObj.centersWidthOfShuttersGrilles = qDict.ContainsKey(ScenarioIramTexts.T0d()) ? qDict[ScenarioIramTexts.T0d()]?.ToString() : null;
                            itemObj.rcpCodes = qDict.ContainsKey(ScenarioIramTexts.T0e()) ? qDict[ScenarioIramTexts.T0e()]?.ToString() : null;
                            itemObj.temperatureStandard = qDict.ContainsKey(ScenarioIramTexts.T0f()) ? qDict[ScenarioIramTexts.T0f()]?.ToString() : null;
                            itemObj.workingCondition = qDict.ContainsKey(ScenarioIramTexts.T0g()) ? qDict[ScenarioIramTexts.T0g()]?.ToString() : null;
                            itemObj.voltage = qDict.ContainsKey(ScenarioIramTexts.T0h()) ? qDict[ScenarioIramTexts.T0h()]?.ToString() : null;
                            itemObj.frequency = qDict.ContainsKey(ScenarioIramTexts.T0i()) ? qDict[ScenarioIramTexts.T0i()]?.ToString() : null;
                            itemObj.lineDrawingDepth = qDict.ContainsKey(ScenarioIramTexts.T0j()) ? qDict[ScenarioIramTexts.T0j()]?.ToString() : null;
                            itemObj.maximumWDepth = qDict.ContainsKey(ScenarioIramTexts.T0k()) ? qDict[ScenarioIramTexts.T0k()]?.ToString() : null;
                            itemObj.distanceC = qDict.ContainsKey(ScenarioIramTexts.T0l()) ? qDict[ScenarioIramTexts.T0l()]?.ToString() : null;
                            itemObj.wDepth = qDict.ContainsKey(ScenarioIramTexts.T0m()) ? qDict[ScenarioIramTexts.T0m()]?.ToString() : null;
                            itemObj.distG = qDict.ContainsKey(ScenarioIramTexts.T0n()) ? qDict[ScenarioIramTexts.T0n()]?.ToString() : null;

                            // The label is read the same way as the other text fields, and is null
                            // when its key is absent.
                            itemObj.labelName = qDict.ContainsKey(ScenarioIramTexts.T0o()) ? qDict[ScenarioIramTexts.T0o()]?.ToString() : null;

                            // Items keep the order in which the server listed them.
                            result.cutoffsItems.Add(itemObj);
                        }
                    }
                }

                // The result always has a non-null item list, which may be empty.
                return result;
            }
        }
    }
}
