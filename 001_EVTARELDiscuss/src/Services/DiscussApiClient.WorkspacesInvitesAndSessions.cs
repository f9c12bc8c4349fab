/*
 * Talks to the collaboration server's HTTP JSON endpoints to upload to-do batches, list and switch
 * workspaces, answer organisation invitations and list or end device sessions, and turns each
 * response into a result object or a success/message tuple. Every call takes the same path: check
 * the sign-in state in _auth and the inputs, build the URL from the stored server address, send
 * through SendWithBestTokenAsync with a request factory, read the body with a size bound, and
 * parse it with JsonDocument and the GetStr/GetInt/GetBool helpers, filling absent fields with
 * defaults. Failures other than cancellation requested through the caller's token are caught and
 * returned as unsuccessful results, so callers check Success instead of catching exceptions. The
 * only shared state used is the _auth token and server URL, plus _clientId for the to-do upload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient : IDisposable
    {
        /// <returns>Success flag and server id mapped per local id.</returns>
        public async Task<(bool ok, Dictionary<string, int> idMap)> BatchSyncTodosAsync(
            IReadOnlyList<DiscussTodoItem> items, CancellationToken ct = default)
        {
            // Keyed by the local ids the client sent, compared case-insensitively, so ids that
            // differ only in letter case collapse into one entry and the later server value wins.
            var idMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Having nothing to upload counts as success with an empty map, and no request is
            // made.
            if (items == null || items.Count == 0) return (true, idMap);

            // Each to-do becomes a string-keyed dictionary so the serializer writes exactly these
            // snake_case field names; the capacity is only an upper bound because invalid items
            // are skipped below.
            var todosPayload = new List<Dictionary<string, object>>(items.Count);
            foreach (var it in items)
            {
                // Items with no usable title are dropped instead of failing the whole batch, so
                // they get no server id in the returned map.
                if (it == null || string.IsNullOrWhiteSpace(it.Title)) continue;
                // Blank due dates and missing or non-positive project ids are sent as JSON null
                // instead of empty text or zero, and the reminder is null unless its millisecond
                // value is positive; local_id is the value the server uses as a key in id_map.
                todosPayload.Add(new Dictionary<string, object>
                {
                    ["title"] = it.Title.Trim(),
                    ["description"] = it.Description ?? string.Empty,
                    ["due_date"] = string.IsNullOrWhiteSpace(it.DueDate) ? (object)null : it.DueDate.Trim(),
                    ["priority"] = DiscussTodoRecurrenceHelper.NormalizePriority(it.Priority),
                    ["category"] = DiscussTodoRecurrenceHelper.NormalizeCategory(it.Category),
                    ["recurrence"] = DiscussTodoRecurrenceHelper.NormalizeRule(it.Recurrence),
                    ["reminder_time"] = FormatUtcIsoTimestamp(it.ReminderTimeUtcMs),
                    ["is_completed"] = it.IsCompleted,
                    ["project_id"] = it.ProjectId is > 0 ? it.ProjectId.Value : null,
                    ["local_id"] = it.LocalId
                });
            }

            // If every item was skipped, the method reports success with an empty map without
            // contacting the server.
            if (todosPayload.Count == 0) return (true, idMap);

            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = baseUrl + "/api/mobile/v1/todos/batch-sync";
            // Serialized once outside the factory, so every request the factory builds carries the
            // same body text.
            var json = JsonSerializer.Serialize(todosPayload);

            try
            {
                // The lambda builds a new HttpRequestMessage with fresh content and the
                // X-Client-Id header each time it is invoked, instead of handing over one message
                // instance.
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    req.Headers.TryAddWithoutValidation("X-Client-Id", _clientId);
                    return req;
                }, ct).ConfigureAwait(false);

                // A 401 is passed to InspectSingleAuthFailureAsync first and then still reaches
                // the failure return below, because it is not a success status.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);

                // The body is read, bounded by MaxJsonResponseBytes, for every response before the
                // status is checked.
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, idMap);

                // A successful response with an empty body, or with no id_map object, still counts
                // as success with an empty map.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("id_map", out var idMapEl) &&
                        idMapEl.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in idMapEl.EnumerateObject())
                        {
                            // Only integral JSON numbers that fit in an int and are positive are
                            // kept; strings, fractions, zero and out-of-range values leave that
                            // local id unmapped.
                            if (prop.Value.ValueKind == JsonValueKind.Number &&
                                prop.Value.TryGetInt32(out var sid) && sid > 0)
                            {
                                idMap[prop.Name] = sid;
                            }
                        }
                    }
                }

                return (true, idMap);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                // Any other exception, including malformed JSON or a cancellation not requested
                // through ct, becomes an unsuccessful sync; only cancellation requested through ct
                // is rethrown by the clause above.
                return (false, idMap);
            }
        }

        /// <summary>
        /// Builds a synced, not-pending-delete DiscussTodoItem from one server to-do object,
        /// returning null when the element is not an object, has no positive id or has a blank
        /// title; LocalId is fallbackLocalId when given, otherwise "srv_" plus the server id, e.g.
        /// id 17 gives "srv_17".
        /// </summary>
        internal static DiscussTodoItem ParseTodoJson(JsonElement el, string fallbackLocalId = null)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            var serverId = GetInt(el, "id", 0);
            var title = GetStr(el, "title", "").Trim();
            if (serverId <= 0 || string.IsNullOrWhiteSpace(title)) return null;

            int? projectId = null;
            var projectRaw = GetInt(el, "project_id", 0);
            // Zero, negative or missing project ids become null, matching how the upload sends
            // them.
            if (projectRaw > 0) projectId = projectRaw;

            var dueRaw = GetStr(el, "due_date", "").Trim();
            var dueDate = string.IsNullOrWhiteSpace(dueRaw) ? null : dueRaw;

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The timestamps fall back in a chain: an absent or unparseable created_at uses the
            // current time, and an absent updated_at copies the resulting created value.
            var createdMs = ParseIsoUtcMs(GetStr(el, "created_at", "")) ?? nowMs;
            var updatedMs = ParseIsoUtcMs(GetStr(el, "updated_at", "")) ?? createdMs;
            // The reminder has no fallback and stays null when absent or unparseable.
            var reminderMs = ParseIsoUtcMs(GetStr(el, "reminder_time", ""));

            return new DiscussTodoItem
            {
                LocalId = !string.IsNullOrWhiteSpace(fallbackLocalId) ? fallbackLocalId : $"srv_{serverId}",
                ServerId = serverId,
                Title = title,
                Description = GetStr(el, "description", ""),
                DueDate = dueDate,
                Priority = DiscussTodoRecurrenceHelper.NormalizePriority(GetStr(el, "priority", "MEDIUM")),
                Category = DiscussTodoRecurrenceHelper.NormalizeCategory(GetStr(el, "category", "General")),
                Recurrence = DiscussTodoRecurrenceHelper.NormalizeRule(GetStr(el, "recurrence", "NONE")),
                ReminderTimeUtcMs = reminderMs,
                IsCompleted = GetBool(el, "is_completed", false),
                ProjectId = projectId,
                ProjectName = GetStr(el, "project_name", "").Trim(),
                IsSynced = true,
                IsPendingDelete = false,
                CreatedAtUtcMs = createdMs,
                UpdatedAtUtcMs = updatedMs
            };
        }

        /// <summary>
        /// Null, zero and negative inputs give null; otherwise the instant is written to whole
        /// seconds with a literal Z, so milliseconds are dropped and 1500 and 1999 ms past the same
        /// second format identically, and the invariant culture keeps digits and separators fixed
        /// under any user locale.
        /// </summary>
        private static string FormatUtcIsoTimestamp(long? utcMs)
        {
            if (utcMs is not > 0) return null;
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(utcMs.Value)
                .ToUniversalTime();
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank or unparseable text gives null; AssumeUniversal reads text without an offset as
        /// UTC, and an explicit offset is converted, e.g. "10:00:00+02:00" on a given day yields
        /// the instant of 08:00 UTC on that day.
        /// </summary>
        private static long? ParseIsoUtcMs(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            if (DateTimeOffset.TryParse(iso.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dto))
            {
                return dto.ToUnixTimeMilliseconds();
            }
            return null;
        }

        #region Workspaces

        /// <summary>
        /// Fetches the user's workspaces and the account-level switching and limit flags in one
        /// request, returning a failure result with a message instead of throwing.
        /// </summary>
        public async Task<WorkspaceListResult> GetWorkspacesAsync(CancellationToken ct = default)
        {
            // Without a token or server address it returns a failure message and sends nothing.
            if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return new WorkspaceListResult { Success = false, ErrorMessage = "Sign in to manage workspaces." };

            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/v1/workspaces";
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
                // For a non-success status the message comes from ReadOperationErrorAsync with
                // this operation's label.
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Load Workspaces", ct).ConfigureAwait(false);
                    return new WorkspaceListResult { Success = false, ErrorMessage = err };
                }

                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // An empty body is a failure here, unlike the invite and session lists, which
                // treat it as an empty success.
                if (string.IsNullOrWhiteSpace(body))
                    return new WorkspaceListResult { Success = false, ErrorMessage = "Empty workspace response." };

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return new WorkspaceListResult { Success = false, ErrorMessage = "Invalid workspace response." };

                var workspaces = new List<WorkspaceSlotItem>();
                if (root.TryGetProperty("workspaces", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Entries that are not objects or have no id are skipped silently.
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var wsId = GetStr(item, "id", "");
                        if (string.IsNullOrWhiteSpace(wsId)) continue;
                        // When type is absent, an id of "personal" in any case implies a personal
                        // workspace and any other id implies a company; the value is lower-cased
                        // so the "personal" comparisons below hold.
                        var wsType = GetStr(item, "type", wsId.Equals("personal", StringComparison.OrdinalIgnoreCase) ? "personal" : "company").Trim().ToLowerInvariant();
                        // Only a positive numeric id yields a CompanyId, e.g. "42" gives 42, while
                        // "personal" or "0" give null.
                        int? companyId = int.TryParse(wsId, out var cid) && cid > 0 ? cid : null;
                        // A workspace without a storage object keeps a default
                        // WorkspaceStorageInfo rather than null.
                        var storage = new WorkspaceStorageInfo();
                        if (item.TryGetProperty("storage", out var st) && st.ValueKind == JsonValueKind.Object)
                        {
                            storage = new WorkspaceStorageInfo
                            {
                                UsedBytes = GetLong(st, "used_bytes", 0),
                                MaxBytes = GetLong(st, "max_bytes", 0),
                                UsedFormatted = GetStr(st, "used_formatted", "0 B"),
                                MaxFormatted = GetStr(st, "max_formatted", "0 B"),
                                PercentUsed = GetDouble(st, "percent_used", 0),
                                AvailablePercent = GetDouble(st, "available_percent", 0)
                            };
                        }

                        // The default name depends on the lower-cased type, so an unnamed personal
                        // entry shows "Personal Workspace" and any other type shows
                        // "Organization".
                        workspaces.Add(new WorkspaceSlotItem
                        {
                            Id = wsId,
                            Type = wsType,
                            CompanyId = companyId,
                            Name = GetStr(item, "name", wsType == "personal" ? "Personal Workspace" : "Organization"),
                            Code = GetStr(item, "code", ""),
                            Subtitle = GetStr(item, "subtitle", ""),
                            PlanTier = GetStr(item, "plan_tier", "free"),
                            IsCurrent = GetBool(item, "is_current", false),
                            ProjectCount = GetInt(item, "project_count", 0),
                            Storage = storage,
                            Role = GetStr(item, "role", "")
                        });
                    }
                }

                // An explicit JSON boolean from the server wins; otherwise visibility is inferred
                // from whether any parsed workspace is personal, and switching from having more
                // than one, e.g. two entries and no flag give CanSwitchWorkspaces true.
                var personalVisible = root.TryGetProperty("personal_workspace_visible", out var pv)
                    && (pv.ValueKind == JsonValueKind.True || pv.ValueKind == JsonValueKind.False)
                    ? pv.GetBoolean()
                    : workspaces.Exists(w => w.IsPersonal);
                var canSwitch = root.TryGetProperty("can_switch_workspaces", out var sw)
                    && (sw.ValueKind == JsonValueKind.True || sw.ValueKind == JsonValueKind.False)
                    ? sw.GetBoolean()
                    : workspaces.Count > 1;

                return new WorkspaceListResult
                {
                    Success = true,
                    ActiveWorkspaceId = GetStr(root, "active_workspace_id", ""),
                    ActiveWorkspaceType = GetStr(root, "active_workspace_type", "personal"),
                    ActiveWorkspaceName = GetStr(root, "active_workspace_name", ""),
                    Workspaces = workspaces,
                    MaxCompaniesAllowed = GetInt(root, "max_companies_allowed", 2),
                    CurrentCompaniesCount = GetInt(root, "current_companies_count", 0),
                    CanJoinMore = GetBool(root, "can_join_more", false),
                    PersonalWorkspaceVisible = personalVisible,
                    CanSwitchWorkspaces = canSwitch
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any other error, including a JSON parse failure, is returned as the exception
                // message.
                return new WorkspaceListResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Asks the server to make a personal or company workspace active and returns the active
        /// workspace it reports.
        /// </summary>
        public async Task<WorkspaceSwitchResult> SwitchWorkspaceAsync(
            string workspaceType, int? companyId, CancellationToken ct = default)
        {
            if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return new WorkspaceSwitchResult { Success = false, ErrorMessage = "Sign in to switch workspaces." };

            // Anything other than "company" after trimming, compared case-insensitively and
            // including null, is treated as personal.
            var normType = string.Equals(workspaceType?.Trim(), "company", StringComparison.OrdinalIgnoreCase)
                ? "company" : "personal";
            if (normType == "company")
            {
                // A company switch requires a positive companyId; for a personal switch the id is
                // ignored and sent as null.
                if (companyId is null or <= 0)
                    return new WorkspaceSwitchResult { Success = false, ErrorMessage = "Invalid organization id." };
            }

            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/v1/workspaces/switch";
            // The anonymous object serializes with its property names exactly as written, giving
            // workspace_type and company_id.
            var bodyJson = JsonSerializer.Serialize(new
            {
                workspace_type = normType,
                company_id = normType == "company" ? companyId : null
            });

            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                    new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                    }, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Switch Workspace", ct).ConfigureAwait(false);
                    return new WorkspaceSwitchResult { Success = false, ErrorMessage = err };
                }

                // The body is parsed directly; an empty or non-JSON body throws and is turned into
                // a failure by the catch below.
                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Absent fields fall back to what was requested: "personal", or the company id as
                // text, e.g. 42 gives "42".
                var wsId = GetStr(root, "active_workspace_id", normType == "personal" ? "personal" : companyId!.Value.ToString());
                var wsType = GetStr(root, "active_workspace_type", normType);
                var wsName = GetStr(root, "active_workspace_name", "");
                // When the server sends no message, the text is built from the reported workspace
                // name.
                return new WorkspaceSwitchResult
                {
                    Success = true,
                    ActiveWorkspaceId = wsId,
                    ActiveWorkspaceType = wsType,
                    ActiveWorkspaceName = wsName,
                    Message = GetStr(root, "message", "Switched to " + wsName)
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return new WorkspaceSwitchResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        #endregion

        #region Team invites & active devices

        /// <summary>
        /// Loads invitations addressed to the current user.
        /// </summary>
        public async Task<PendingInvitesResult> GetMyPendingInvitesAsync(CancellationToken ct = default)
        {
            if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return new PendingInvitesResult { Success = false, ErrorMessage = "Sign in to view invitations." };

            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/v1/company/invites/my-pending";
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Load Pending Invites", ct).ConfigureAwait(false);
                    return new PendingInvitesResult { Success = false, ErrorMessage = err };
                }

                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // An empty body counts as success with the result's default invite list.
                if (string.IsNullOrWhiteSpace(body))
                    return new PendingInvitesResult { Success = true };

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var invites = new List<PendingWorkspaceInviteItem>();
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("pending_invites", out var arr) &&
                    arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var id = GetInt(item, "id", 0);
                        // Invites without a positive id are skipped, since the id is what accept
                        // and decline send.
                        if (id <= 0) continue;
                        // The seat count is floored at 1, e.g. 0 or -3 become 1, and absent text
                        // fields fall back to fixed display strings.
                        invites.Add(new PendingWorkspaceInviteItem
                        {
                            Id = id,
                            CompanyId = GetInt(item, "company_id", 0),
                            CompanyName = GetStr(item, "company_name", "Workspace"),
                            CompanyPlan = GetStr(item, "company_plan", "team"),
                            InviterUsername = GetStr(item, "inviter_username", ""),
                            InviterName = GetStr(item, "inviter_name", ""),
                            AllocatedPcSeats = Math.Max(1, GetInt(item, "allocated_pc_seats", 1)),
                            ExpiresAt = GetStr(item, "expires_at", ""),
                            TargetRole = GetStr(item, "target_role", ""),
                            Discipline = GetStr(item, "discipline", "")
                        });
                    }
                }

                return new PendingInvitesResult { Success = true, Invites = invites };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return new PendingInvitesResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Accepting never carries a reason.
        /// </summary>
        public Task<(bool Success, string Message)> AcceptCompanyInviteAsync(
            int inviteId, CancellationToken ct = default) =>
            SendInviteDecisionAsync("accept", inviteId, null, ct);

        /// <summary>
        /// Declining may carry an optional free-text reason.
        /// </summary>
        public Task<(bool Success, string Message)> DeclineCompanyInviteAsync(
            int inviteId, string reason = null, CancellationToken ct = default) =>
            SendInviteDecisionAsync("decline", inviteId, reason, ct);

        /// <summary>
        /// Shared by accept and decline: the action string picks both the endpoint's last path
        /// segment and the body shape, so only "accept" and "decline" are passed in.
        /// </summary>
        private async Task<(bool Success, string Message)> SendInviteDecisionAsync(
            string action, int inviteId, string reason, CancellationToken ct)
        {
            // A non-positive id or missing sign-in returns this failure without sending anything.
            if (inviteId <= 0 || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return (false, "Invalid invitation request.");

            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/v1/company/invites/" + action;
            // The decline body adds the trimmed reason, or null when it is blank; the accept body
            // holds only invite_id.
            var bodyJson = action == "decline"
                ? JsonSerializer.Serialize(new { invite_id = inviteId, reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim() })
                : JsonSerializer.Serialize(new { invite_id = inviteId });

            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                    new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                    }, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp,
                        action == "accept" ? "Accept Invitation" : "Decline Invitation", ct).ConfigureAwait(false);
                    return (false, err);
                }

                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // The fixed default text is replaced by the server's message when that message is
                // non-blank.
                var msg = action == "accept" ? "Joined workspace." : "Invitation declined.";
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body);
                    var serverMsg = GetStr(doc.RootElement, "message", "");
                    if (!string.IsNullOrWhiteSpace(serverMsg)) msg = serverMsg;
                }
                return (true, msg);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Lists the user's signed-in device sessions so one can be chosen for termination.
        /// </summary>
        public async Task<ActiveDeviceSessionsResult> GetActiveSessionsAsync(CancellationToken ct = default)
        {
            if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return new ActiveDeviceSessionsResult { Success = false, ErrorMessage = "Sign in to manage active devices." };

            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/mobile/v1/profile/sessions";
            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // The client identification header is added to this request only.
                    req.Headers.TryAddWithoutValidation("X-EVTAREL-Client", "EVTAREL.Discuss/2.16.0 (Windows)");
                    return req;
                }, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Load Active Devices", ct).ConfigureAwait(false);
                    return new ActiveDeviceSessionsResult { Success = false, ErrorMessage = err };
                }

                var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // An empty body counts as success with the result's default empty list.
                if (string.IsNullOrWhiteSpace(body))
                    return new ActiveDeviceSessionsResult { Success = true };

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var sessions = new List<ActiveDeviceSessionItem>();
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("sessions", out var arr) &&
                    arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var sid = GetStr(item, "id", "");
                        // Sessions without an id are skipped, since TerminateSessionAsync needs
                        // it.
                        if (string.IsNullOrWhiteSpace(sid)) continue;
                        sessions.Add(new ActiveDeviceSessionItem
                        {
                            Id = sid,
                            Device = GetStr(item, "device", "EVTAREL Client"),
                            AppName = GetStr(item, "app_name", ""),
                            Platform = GetStr(item, "platform", "Unknown"),
                            Ip = GetStr(item, "ip", ""),
                            Location = GetStr(item, "location", ""),
                            CreatedAt = GetStr(item, "created_at", ""),
                            LastActive = GetStr(item, "last_active", ""),
                            IsCurrent = GetBool(item, "is_current", false)
                        });
                    }
                }

                // active_count falls back to the number of sessions parsed, e.g. three entries and
                // no count give 3.
                return new ActiveDeviceSessionsResult
                {
                    Success = true,
                    ActiveCount = GetInt(root, "active_count", sessions.Count),
                    CurrentSessionId = GetStr(root, "current_session_id", ""),
                    Sessions = sessions
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return new ActiveDeviceSessionsResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Ends one device session by id with a DELETE request.
        /// </summary>
        public async Task<(bool Success, string Message)> TerminateSessionAsync(
            string sessionId, CancellationToken ct = default)
        {
            // A blank id or missing sign-in returns this same message without sending anything.
            if (string.IsNullOrWhiteSpace(sessionId) || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
                return (false, "Invalid session id.");

            // The id is trimmed and escaped so it stays one path segment, e.g. "a/b c" becomes
            // "a%2Fb%20c".
            var url = _auth.ServerUrl.Trim().TrimEnd('/') + "/api/mobile/v1/profile/sessions/" +
                      Uri.EscapeDataString(sessionId.Trim());
            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, url), ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Terminate Device", ct).ConfigureAwait(false);
                    return (false, err);
                }
                // Success returns an empty message, and the response body is never read.
                return (true, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        #endregion
    }
}
