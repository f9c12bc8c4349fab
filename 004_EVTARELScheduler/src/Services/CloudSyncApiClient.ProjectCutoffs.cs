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
#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.cs GetProjectSyncStatusAsync (its strings hidden in ScenarioIramTexts); kept out of the build.
        /// <summary>
        /// Gets the status of a project's sync state: whether the local version is current,
        /// a cloud update is available, or the local file is newer (potential conflict).
        /// </summary>
        public static async Task<CloudProjectSyncStatusDto> GetProjectSyncStatusAsync(
            string projectFolder,
            string serverUrl,
            string token,
            string localFileName    = null,
            DateTime? localModified = null,
            string localFileHash    = null)
        {
            // A Microsoft 365 cloud context returns at once with no network call. A blank folder
            // is replaced by a fixed ScenarioIramTexts value, and any other folder is trimmed.
            if (IsMicrosoft365CloudContext(projectFolder))
            {
                return new CloudProjectSyncStatusDto
                {
                    ProjectFolder = string.IsNullOrWhiteSpace(projectFolder) ? ScenarioIramTexts.Sp() : projectFolder.Trim(),
                    SyncState     = ScenarioIramTexts.SspQ()
                };
            }

            // Item1 of the effective auth pair goes to ResolveApiBaseUrl together with the
            // caller's serverUrl. Item2 replaces the token only when the caller passed null, so an
            // empty or whitespace token is kept and then caught by the blank check below.
            var authInfo = GetEffectiveAuth();
            var baseUrl = ResolveApiBaseUrl(serverUrl, authInfo?.Item1);
            token = token ?? authInfo.Item2;

            // Without a token no request is sent. The state returned here is the same one the
            // final fallback uses after an exception, not the one used for refused or failed
            // responses.
            if (string.IsNullOrWhiteSpace(token))
                return new CloudProjectSyncStatusDto { ProjectFolder = projectFolder, SyncState = ScenarioIramTexts.SspY() };

            // The backoff key joins the value from ResolveAuthHost with the trimmed folder, so the
            // same folder is tracked separately for each auth host.
            var authHost = ResolveAuthHost(baseUrl, token);
            var syncMemoKey = authHost + ScenarioIramTexts.So() + projectFolder.Trim();
            lock (_syncBackoffLock)
            {
                // While an earlier 403 or 404 for this key is still inside its window, the method
                // answers locally with the failure state and does not call the server. Expired
                // entries stay in the map but stop matching, because the time comparison fails.
                if (_forbiddenFolderBackoffUntilUtc.TryGetValue(syncMemoKey, out var until) && DateTime.UtcNow < until)
                {
                    return new CloudProjectSyncStatusDto { ProjectFolder = projectFolder, SyncState = ScenarioIramTexts.SspQ() };
                }
            }

            // Build the query string
            var queryParams = ScenarioIramTexts.O();
            // Each optional query part is added only when it has a value. The file name is escaped
            // as given and appended with its own fixed prefix.
            if (!string.IsNullOrWhiteSpace(localFileName))
                queryParams += ScenarioIramTexts.As() + Uri.EscapeDataString(localFileName);
            if (localModified.HasValue)
            {
                // Send as UTC.
                var prefix = string.IsNullOrEmpty(queryParams) ? ScenarioIramTexts.Ss() : ScenarioIramTexts.At();
                // The separator chosen above depends on whether anything has been appended yet, so
                // the first part written gets a different prefix from the parts after it. The UTC
                // time is formatted with a ScenarioIramTexts format before it is escaped.
                queryParams += prefix + ScenarioIramTexts.Su() + Uri.EscapeDataString(localModified.Value.ToUniversalTime().ToString(ScenarioIramTexts.Sk()));
            }
            if (!string.IsNullOrWhiteSpace(localFileHash))
            {
                var prefix = string.IsNullOrEmpty(queryParams) ? ScenarioIramTexts.Ss() : ScenarioIramTexts.At();
                // The hash is trimmed and lower-cased before escaping, so the server sees one form
                // for each hash; for example " AB12CD " is sent as ab12cd.
                queryParams += prefix + ScenarioIramTexts.Sv() + Uri.EscapeDataString(localFileHash.Trim().ToLowerInvariant());
            }

            // EscapeDataString also encodes slashes and spaces in the folder, so the folder stays
            // a single path segment and cannot change the route.
            var url = baseUrl + ScenarioIramTexts.Sw() + Uri.EscapeDataString(projectFolder) + ScenarioIramTexts.Sx() + queryParams;

            try
            {
                // The client is requested with a six-second span, which keeps the status check
                // short when the server is slow or unreachable.
                var httpClient = HttpClientFactory.Get(TimeSpan.FromSeconds(6));
                HttpResponseMessage response = null;
                // A failure while sending is swallowed and leaves response null. The next check
                // treats that the same way as a non-success reply.
                try
                {
                    using (var httpReq = HttpClientFactory.CreateRequest(HttpMethod.Get, url, token))
                        response = await httpClient.SendAsync(httpReq);
                }
                catch { /* server offline */ }

                if (response == null || !response.IsSuccessStatusCode)
                {
                    // Code 0 means no response arrived. Only 403 and 404 start a backoff, so
                    // timeouts and 5xx replies are tried again on the next call.
                    var reasonCode = response != null ? (int)response.StatusCode : 0;
                    response?.Dispose();

                    // For example, a 404 for folder A stores a deadline for its key, and a call
                    // for A within NegativeStatusBackoffTtl then returns from the lock check above
                    // without a request.
                    if (reasonCode == 403 || reasonCode == 404)
                    {
                        lock (_syncBackoffLock)
                        {
                            // The map is kept small by clearing it completely once it holds 128
                            // entries. When that happens, the next failing folder wipes every
                            // active backoff instead of evicting only the oldest one.
                            if (_forbiddenFolderBackoffUntilUtc.Count >= 128)
                                _forbiddenFolderBackoffUntilUtc.Clear();
                            // Writing the entry again restarts the window from now for a folder
                            // that keeps failing.
                            _forbiddenFolderBackoffUntilUtc[syncMemoKey] =
                                DateTime.UtcNow.Add(NegativeStatusBackoffTtl);
                        }
                    }

                    return new CloudProjectSyncStatusDto { ProjectFolder = projectFolder, SyncState = ScenarioIramTexts.SspQ() };
                }

                // Only a successful response reaches this block, and it is disposed here after its
                // body has been read.
                using (response)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var dict = _serializer.Deserialize<Dictionary<string, object>>(json);
                    // A null result from the deserializer gives the failure state rather than a
                    // DTO built from defaults.
                    if (dict == null) return new CloudProjectSyncStatusDto { ProjectFolder = projectFolder, SyncState = ScenarioIramTexts.SspQ() };

                    // Each property is read only when its key is present. When a key is missing,
                    // ProjectFolder and ProjectName keep the caller's folder, ActiveRevNumber
                    // becomes 1, the pending count becomes 0, IsCloudNewer becomes false and
                    // SyncState becomes the failure state. LocalFileHash echoes the caller's raw
                    // input, not the trimmed, lower-cased value that was sent. A Convert call that
                    // throws on a malformed value is caught by the outer handler.
                    return new CloudProjectSyncStatusDto
                    {
                        ProjectFolder             = dict.ContainsKey(ScenarioIramTexts.SjI()) ? dict[ScenarioIramTexts.SjI()]?.ToString() : projectFolder,
                        ProjectName               = dict.ContainsKey(ScenarioIramTexts.SwA()) ? dict[ScenarioIramTexts.SwA()]?.ToString() : projectFolder,
                        ProjectId                 = dict.ContainsKey(ScenarioIramTexts.SjJ()) && dict[ScenarioIramTexts.SjJ()] != null ? (int?)Convert.ToInt32(dict[ScenarioIramTexts.SjJ()]) : (int?)null,
                        ProjectCode               = dict.ContainsKey(ScenarioIramTexts.SqW()) ? dict[ScenarioIramTexts.SqW()]?.ToString() : null,
                        ActiveSchedule            = dict.ContainsKey(ScenarioIramTexts.Sp5()) ? dict[ScenarioIramTexts.Sp5()]?.ToString() : null,
                        ActiveRevCode             = dict.ContainsKey(ScenarioIramTexts.Sj8()) ? dict[ScenarioIramTexts.Sj8()]?.ToString() : null,
                        ActiveRevNumber           = dict.ContainsKey(ScenarioIramTexts.Sy()) && dict[ScenarioIramTexts.Sy()] != null ? Convert.ToInt32(dict[ScenarioIramTexts.Sy()]) : 1,
                        ActiveFileHash            = dict.ContainsKey(ScenarioIramTexts.Sz()) ? dict[ScenarioIramTexts.Sz()]?.ToString() : null,
                        LocalFileHash             = localFileHash,
                        LastPublishedAt           = dict.ContainsKey(ScenarioIramTexts.S0()) ? dict[ScenarioIramTexts.S0()]?.ToString() : null,
                        LastPublishedBy           = dict.ContainsKey(ScenarioIramTexts.S1()) ? dict[ScenarioIramTexts.S1()]?.ToString() : null,
                        PendingSubmissionsCount   = dict.ContainsKey(ScenarioIramTexts.S2()) && dict[ScenarioIramTexts.S2()] != null ? Convert.ToInt32(dict[ScenarioIramTexts.S2()]) : 0,
                        IsCloudNewer              = dict.ContainsKey(ScenarioIramTexts.S3()) && dict[ScenarioIramTexts.S3()] != null && Convert.ToBoolean(dict[ScenarioIramTexts.S3()]),
                        SyncState                 = dict.ContainsKey(ScenarioIramTexts.S4()) ? dict[ScenarioIramTexts.S4()]?.ToString() : ScenarioIramTexts.SspQ()
                    };
                }
            }
            catch (Exception) { /* full protection: server offline or error */ }

            // Any exception inside the try block ends here, including a failed body read, parse or
            // conversion. The caller then gets the same state as for a missing token instead of an
            // exception.
            return new CloudProjectSyncStatusDto { ProjectFolder = projectFolder, SyncState = ScenarioIramTexts.SspY() };
        }
#endif

#if STALE_REPEAT // Stale repeat of CloudSyncApiClient.cs GetProjectsAsync (its strings hidden in ScenarioIramTexts); kept out of the build.
        /// <summary>
        /// General project catalog for workspace switching.
        /// </summary>
        /// <param name="forceRefresh">If true, bypasses the 5-minute local cache.</param>
        /// <param name="allowRetry">If true, allows a single automatic license refresh and retry on 401.</param>
        /// <param name="allowInteractivePrompt">If true, uses the interactive Suite sign-in flow when session requires intervention.</param>
        public static async Task<List<CloudProjectDto>> GetProjectsAsync(
            string serverUrl,
            string token,
            bool forceRefresh,
            bool allowRetry,
            bool allowInteractivePrompt)
        {
            var authInfo = GetEffectiveAuth();
            var baseUrl = ResolveApiBaseUrl(serverUrl, authInfo?.Item1);
            token = token ?? authInfo.Item2;

            // A missing token gives an empty list and leaves the cache untouched.
            if (string.IsNullOrWhiteSpace(token)) return new List<CloudProjectDto>();

            // The active company header becomes part of the cache key, so switching company forces
            // a new fetch. Null is turned into an empty string so that it compares equal across
            // calls.
            var companyMemo = SuiteSessionVault.GetActiveCompanyHeaderValue() ?? string.Empty;

            // The cached list is reused only when refresh is not forced, token and company match
            // ordinally, and the list is under five minutes old; one fetched 4.9 minutes ago is
            // returned, while at 5.0 minutes it is fetched again. Every caller gets the same list
            // instance.
            if (!forceRefresh && _cachedProjects != null
                && string.Equals(_cachedProjectsToken, token, StringComparison.Ordinal)
                && string.Equals(_cachedProjectsWorkspaceKey, companyMemo, StringComparison.Ordinal)
                && (DateTime.UtcNow - _projectsCacheTime).TotalMinutes < 5)
                return _cachedProjects;

            var url = baseUrl + ScenarioIramTexts.Sz5();

            // This call has no try block, so send failures and parse errors propagate to the
            // caller.
            var httpClient = HttpClientFactory.Get();
            HttpResponseMessage response = null;
            using (var httpReq = HttpClientFactory.CreateRequest(HttpMethod.Get, url, token))
                response = await httpClient.SendAsync(httpReq);

            using (response)
            {
                // On a 401 with retry allowed, LicenseService gets one chance to restore the
                // session, with an interactive prompt only when the caller allows it. If it
                // succeeds, the method calls itself with the refreshed server and token, forces a
                // refresh and turns retry off, so there is at most one retry.
                if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry &&
                    await LicenseService.Instance.HandleUnauthorizedAsync(baseUrl, null, ScenarioIramTexts.Sz6(), allowInteractivePrompt))
                {
                    var refreshedAuth = GetEffectiveAuth();
                    return await GetProjectsAsync(refreshedAuth.Item1, refreshedAuth.Item2, true, false, allowInteractivePrompt);
                }

                // The body is read through ReadResponseContentAsync whatever the status was,
                // including a 401 that could not be handled.
                var json = await ReadResponseContentAsync(response);
                var list = _serializer.Deserialize<List<Dictionary<string, object>>>(json);
                var result = new List<CloudProjectDto>();

                // A null list produces an empty result, and that empty result is still cached.
                // Missing text keys fall back to a ScenarioIramTexts value for FolderName,
                // ProjectCode and DisplayName, and to null for the other text fields.
                // FileSizeBytes defaults to 0.
                if (list != null)
                    foreach (var item in list)
                        result.Add(new CloudProjectDto
                        {
                            FolderName   = item.ContainsKey(ScenarioIramTexts.Sz7()) ? item[ScenarioIramTexts.Sz7()]?.ToString() : ScenarioIramTexts.O(),
                            ProjectId    = item.ContainsKey(ScenarioIramTexts.SjJ()) && item[ScenarioIramTexts.SjJ()] != null
                                           ? (int?)Convert.ToInt32(item[ScenarioIramTexts.SjJ()]) : (int?)null,
                            ProjectCode  = item.ContainsKey(ScenarioIramTexts.SqW()) ? item[ScenarioIramTexts.SqW()]?.ToString() : ScenarioIramTexts.O(),
                            DisplayName  = item.ContainsKey(ScenarioIramTexts.Sz8()) ? item[ScenarioIramTexts.Sz8()]?.ToString() : ScenarioIramTexts.O(),
                            ActiveSchedule = item.ContainsKey(ScenarioIramTexts.Sp5()) ? item[ScenarioIramTexts.Sp5()]?.ToString() : null,
                            ActiveRevCode  = item.ContainsKey(ScenarioIramTexts.Sj0()) ? item[ScenarioIramTexts.Sj0()]?.ToString()
                                            : item.ContainsKey(ScenarioIramTexts.Sj8()) ? item[ScenarioIramTexts.Sj8()]?.ToString() : null,
                            FileSizeBytes = item.ContainsKey(ScenarioIramTexts.S41()) && item[ScenarioIramTexts.S41()] != null
                                           ? Convert.ToInt64(item[ScenarioIramTexts.S41()]) : 0L,
                            LastModified  = item.ContainsKey(ScenarioIramTexts.Sz9()) ? item[ScenarioIramTexts.Sz9()]?.ToString() : null,
                            ActiveFileHash = item.ContainsKey(ScenarioIramTexts.Sz()) ? item[ScenarioIramTexts.Sz()]?.ToString() : null
                        });

                // The four cache fields are written together after the list is built, recording
                // the token and company it belongs to. An exception before this point leaves the
                // previous cache in place.
                _cachedProjects = result;
                _projectsCacheTime = DateTime.UtcNow;
                _cachedProjectsToken = token;
                _cachedProjectsWorkspaceKey = companyMemo;
                return result;
            }
        }
#endif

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
