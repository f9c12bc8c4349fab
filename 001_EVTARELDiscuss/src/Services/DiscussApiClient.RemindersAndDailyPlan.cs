/*
 * Sends the discussion reminder and daily work plan requests to the server and turns the JSON
 * replies into model objects. Every public method first checks for a token and a server URL. If
 * either is missing it returns null, false or a failed tuple without sending anything. Each
 * request is built inside a lambda handed to SendWithBestTokenAsync. After a 401, or a 403 for
 * reminders and the plan fetch, the response goes to InspectSingleAuthFailureAsync before the
 * failure value is returned. Successful bodies are read through ReadBoundedStringAsync, capped at
 * MaxJsonResponseBytes, and then given to static parsers that return null on bad JSON instead of
 * throwing.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Posts the whole reminder, id included, as a snake_case JSON object and returns the reminder
    /// parsed from the reply. It returns null when the reminder is null, no token or server URL is
    /// set, the status is not a success, or the reply cannot be parsed.
    /// </summary>
    public async Task<DiscussMessageReminder?> UpsertReminderAsync(
        DiscussMessageReminder reminder, CancellationToken ct = default)
    {
        if (reminder == null || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return null;

        // TrimEnd('/') keeps a server URL that ends in a slash from producing a double slash
        // before the API path.
        var url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/reminders";
        // The anonymous type's property names become the JSON keys as written. Null strings are
        // sent as empty strings. message_id is floored at zero, so -1 is sent as 0. A blank status
        // is sent as "pending", and " Done " becomes "done".
        var payload = new
        {
            id = reminder.Id,
            thread_id = reminder.ThreadId,
            message_id = Math.Max(0, reminder.MessageId),
            project_file = reminder.ProjectFile ?? string.Empty,
            task_id = reminder.TaskId ?? string.Empty,
            wbs = reminder.Wbs ?? string.Empty,
            thread_title = reminder.ThreadTitle ?? string.Empty,
            sender_name = reminder.SenderName ?? string.Empty,
            preview_text = reminder.PreviewText ?? string.Empty,
            note = reminder.Note ?? string.Empty,
            due_at_ms = reminder.DueUtcMs,
            status = string.IsNullOrWhiteSpace(reminder.Status) ? "pending" : reminder.Status.Trim().ToLowerInvariant(),
            created_at_ms = reminder.CreatedUtcMs,
            notified_at_ms = reminder.NotifiedUtcMs,
            client_id = _clientId
        };
        // The body is serialized once, outside the factory, so every request the lambda builds
        // carries the same body.
        var json = JsonSerializer.Serialize(payload);
        // A factory is passed instead of a request because an HttpRequestMessage cannot be sent
        // twice. Each call of the lambda yields a fresh request with its own content.
        using var resp = await SendWithBestTokenAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return req;
        }, ct).ConfigureAwait(false);

        // Other failure codes return null straight away and give the caller no detail about the
        // failure.
        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            return null;
        }

        // The reply is read with a size cap and then parsed. An empty or malformed body gives
        // null.
        var respJson = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        return TryParseSingleReminderResponse(respJson);
    }

    /// <summary>
    /// Sends only the fields the caller supplies, so an omitted argument leaves that key out of the
    /// PATCH body. It returns the parsed reminder, or null under the same conditions as
    /// UpsertReminderAsync.
    /// </summary>
    public async Task<DiscussMessageReminder?> PatchReminderAsync(
        string reminderId,
        string? status = null,
        long? dueAtMs = null,
        string? note = null,
        long? notifiedAtMs = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reminderId) || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return null;

        // EscapeDataString escapes characters such as "/" and "?", so the trimmed ID stays a
        // single path segment.
        var encoded = Uri.EscapeDataString(reminderId.Trim());
        var url = _auth.ServerUrl.TrimEnd('/') + $"/api/mobile/v1/discussion/reminders/{encoded}";
        // client_id is always present. The other keys are added one by one below.
        var payload = new Dictionary<string, object?>
        {
            ["client_id"] = _clientId
        };
        // A blank status is left out rather than sent, so this call cannot clear a status. A given
        // status is trimmed and lower-cased.
        if (!string.IsNullOrWhiteSpace(status))
            payload["status"] = status.Trim().ToLowerInvariant();
        if (dueAtMs.HasValue)
            payload["due_at_ms"] = dueAtMs.Value;
        // Unlike status, note is checked only for null. An empty string is therefore sent as an
        // empty note.
        if (note != null)
            payload["note"] = note;
        // A negative notifiedAtMs is sent as 0, so -5 becomes 0.
        if (notifiedAtMs.HasValue)
            payload["notified_at_ms"] = Math.Max(0, notifiedAtMs.Value);

        var json = JsonSerializer.Serialize(payload);
        using var resp = await SendWithBestTokenAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Patch, url);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return req;
        }, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            return null;
        }

        var json2 = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        return TryParseSingleReminderResponse(json2);
    }

    /// <summary>
    /// Returns true only for a success status. The response body is never read.
    /// </summary>
    public async Task<bool> DeleteReminderAsync(string reminderId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reminderId) || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return false;

        var encoded = Uri.EscapeDataString(reminderId.Trim());
        // This DELETE carries no body, so client_id travels in the query string, escaped like the
        // ID.
        var url = _auth.ServerUrl.TrimEnd('/') + $"/api/mobile/v1/discussion/reminders/{encoded}?client_id={Uri.EscapeDataString(_clientId)}";
        using var resp = await SendWithBestTokenAsync(() =>
            new HttpRequestMessage(HttpMethod.Delete, url), ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null for blank input and for any exception thrown while parsing. That includes
    /// malformed JSON and a root that is an array, where TryGetProperty throws.
    /// </summary>
    private static DiscussMessageReminder? TryParseSingleReminderResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The wrapper form is tried first. If "reminder" is missing or is not an object, the
            // root itself is parsed as the reminder.
            if (doc.RootElement.TryGetProperty("reminder", out var r) && r.ValueKind == JsonValueKind.Object)
                return ParseReminderElementStatic(r);
            return ParseReminderElementStatic(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }

    // ── Daily Work Plan ────────────────────────────────────────────────────
    //
    // Wire-format DTO + parser. The client reflects what GET returns and
    // forwards row-edit POSTs. Parsing is defensive: every property has a
    // safe default so a partial or dirty payload never throws on the edit
    // screen.

    internal static string BuildDailyWorkPlanUrl(string? baseUrl, string projectFile, string? planDateIso)
    {
        // A null project file becomes an empty string before trimming and escaping, so " Site
        // A.mpp " becomes file=Site%20A.mpp.
        var encoded = Uri.EscapeDataString((projectFile ?? string.Empty).Trim());
        var url = (baseUrl ?? string.Empty).TrimEnd('/') +
            $"/api/mobile/v1/schedule/daily-plan?file={encoded}";
        // plan_date is appended only when a date is given. A blank date leaves the parameter out
        // of the query entirely.
        if (!string.IsNullOrWhiteSpace(planDateIso))
            url += "&plan_date=" + Uri.EscapeDataString(planDateIso.Trim());
        return url;
    }

    internal static string BuildDailyWorkPlanUpsertUrl(string? baseUrl)
        => (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/schedule/daily-plan/items/upsert";

    /// <summary>
    /// The task ID goes in the path, while the file, plan date and optional client ID go in the
    /// query, each trimmed and escaped. A null or blank plan date still adds an empty plan_date=. A
    /// blank clientId adds no client_id parameter.
    /// </summary>
    internal static string BuildDailyWorkPlanDeleteItemUrl(string? baseUrl, string projectFile, string planDateIso, string taskId, string? clientId = null)
    {
        var url = (baseUrl ?? string.Empty).TrimEnd('/') +
            $"/api/mobile/v1/schedule/daily-plan/items/{Uri.EscapeDataString((taskId ?? string.Empty).Trim())}" +
            $"?file={Uri.EscapeDataString((projectFile ?? string.Empty).Trim())}" +
            $"&plan_date={Uri.EscapeDataString((planDateIso ?? string.Empty).Trim())}";
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            url += "&client_id=" + Uri.EscapeDataString(clientId.Trim());
        }
        return url;
    }

    internal static string BuildDailyWorkPlanCarryOverUrl(string? baseUrl)
        => (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/schedule/daily-plan/carry-over";

    /// <summary>
    /// Built like the other fixed-path builders: the base URL with trailing slashes removed,
    /// followed by a constant path.
    /// </summary>
    internal static string BuildDailyWorkPlanExportUrl(string? baseUrl)
        => (baseUrl ?? string.Empty).TrimEnd('/') + "/api/mobile/v1/schedule/daily-plan/export";

    /// <summary>
    /// Parses the daily-plan envelope. Tolerates both
    /// <c>{success:true, plan:{...}}</c> and a bare plan row.
    /// </summary>
    internal static DailyWorkPlanSnapshot? ParseDailyWorkPlanFromJson(string? json)
    {
        // Blank input returns null before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An envelope with a "plan" object takes priority. Otherwise an object root counts as
            // a bare plan only if it has a plan_date key, so {"success":false} yields null. A
            // non-object root makes TryGetProperty throw, and the catch turns that into null.
            if (root.TryGetProperty("plan", out var planEl) && planEl.ValueKind == JsonValueKind.Object)
                return ParseDailyWorkPlanElement(planEl);
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("plan_date", out _))
                return ParseDailyWorkPlanElement(root);
            return null;
        }
        catch (Exception)
        {
            // Swallow parse errors so the caller falls back to empty-state UI
            // rather than crashing the window on a mid-flight shape drift.
            return null;
        }
    }

    /// <summary>
    /// Builds a snapshot from one plan object, passing a default to GetStr, GetInt, GetBool or
    /// GetDouble for every field. Nested arrays and objects are read only when they have the
    /// expected JSON kind. A wrong kind gives an empty list, default metrics or a null blocker, not
    /// an error.
    /// </summary>
    internal static DailyWorkPlanSnapshot ParseDailyWorkPlanElement(JsonElement el)
    {
        var items = new List<DailyWorkPlanItemSnapshot>();
        if (el.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in itemsEl.EnumerateArray())
            {
                // Non-object entries are skipped rather than failing the whole plan.
                if (it.ValueKind != JsonValueKind.Object) continue;
                var taskId = GetStr(it, "task_id", string.Empty);
                // An item without a task_id is dropped, so every returned item has a non-blank
                // TaskId.
                if (string.IsNullOrWhiteSpace(taskId)) continue;  // Defence-in-depth
                // Progress percentages are clamped to 0..100, so 120 becomes 100 and -5 becomes 0.
                // target_pct defaults to 100 when absent. Gain and variance values are not clamped
                // and may be negative. Outcome falls back to "missed", with the label "Pending".
                items.Add(new DailyWorkPlanItemSnapshot
                {
                    Id = GetInt(it, "id", 0),
                    TaskId = taskId,
                    RowTaskId = GetStr(it, "row_task_id", string.Empty),
                    Wbs = GetStr(it, "wbs", string.Empty),
                    TaskName = GetStr(it, "task_name", string.Empty),
                    ParentSummaryName = GetStr(it, "parent_summary_name", string.Empty),
                    StartPct = Math.Clamp(GetInt(it, "start_pct", 0), 0, 100),
                    TargetPct = Math.Clamp(GetInt(it, "target_pct", 100), 0, 100),
                    SchedulePlannedPct = Math.Clamp(GetInt(it, "schedule_planned_pct", 0), 0, 100),
                    ActualPct = Math.Clamp(GetInt(it, "actual_pct", 0), 0, 100),
                    EveningActualPct = Math.Clamp(GetInt(it, "evening_actual_pct", 0), 0, 100),
                    PlannedGainPct = GetInt(it, "planned_gain_pct", 0),
                    ActualGainPct = GetInt(it, "actual_gain_pct", 0),
                    VarianceVsTargetPct = GetInt(it, "variance_vs_target_pct", 0),
                    Outcome = GetStr(it, "outcome", "missed"),
                    OutcomeLabel = GetStr(it, "outcome_label", "Pending"),
                    IsOverdueAtPlan = GetBool(it, "is_overdue_at_plan", false),
                    DaysOverdueAtPlan = GetInt(it, "days_overdue_at_plan", 0),
                    PlannedNote = GetStr(it, "planned_note", string.Empty),
                    EveningNote = GetStr(it, "evening_note", string.Empty),
                    VarianceReason = GetStr(it, "variance_reason", string.Empty),
                    CarriedFromDate = GetStr(it, "carried_from_date", string.Empty),
                    SortOrder = GetInt(it, "sort_order", 0),
                    PlannedBy = GetStr(it, "planned_by", string.Empty),
                    UpdatedBy = GetStr(it, "updated_by", string.Empty)
                });
            }
        }

        // With no metrics object, the snapshot gets a freshly constructed DailyWorkPlanMetrics
        // instead of null.
        var metrics = new DailyWorkPlanMetrics();
        if (el.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            // planned_count falls back to the number of items kept above. A metrics object without
            // that key, alongside three valid items, reports 3.
            metrics = new DailyWorkPlanMetrics
            {
                PlannedCount = GetInt(m, "planned_count", items.Count),
                HitCount = GetInt(m, "hit_count", 0),
                PartialCount = GetInt(m, "partial_count", 0),
                MissedCount = GetInt(m, "missed_count", 0),
                PpcPct = GetDouble(m, "ppc_pct", 0.0),
                AvgPlannedGainPct = GetDouble(m, "avg_planned_gain_pct", 0.0),
                AvgActualGainPct = GetDouble(m, "avg_actual_gain_pct", 0.0),
                OverdueCount = GetInt(m, "overdue_count", 0),
                CarriedCount = GetInt(m, "carried_count", 0)
            };
        }

        // Trend points have no required fields. An empty point object is still added, with empty
        // strings and zeros.
        var trend = new List<DailyPpcTrendPoint>();
        if (el.TryGetProperty("recent_ppc_trend", out var t) && t.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in t.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                trend.Add(new DailyPpcTrendPoint
                {
                    PlanDate = GetStr(p, "plan_date", string.Empty),
                    Label = GetStr(p, "label", string.Empty),
                    PlannedCount = GetInt(p, "planned_count", 0),
                    HitCount = GetInt(p, "hit_count", 0),
                    PpcPct = GetDouble(p, "ppc_pct", 0.0)
                });
            }
        }

        // The top blocker is kept only when it has a non-blank reason and a positive count, so
        // {"reason":"Rain","count":0} leaves it null.
        DailyTopBlocker? blocker = null;
        if (el.TryGetProperty("top_blocker", out var b) && b.ValueKind == JsonValueKind.Object)
        {
            var reason = GetStr(b, "reason", string.Empty);
            var count = GetInt(b, "count", 0);
            if (!string.IsNullOrWhiteSpace(reason) && count > 0)
                blocker = new DailyTopBlocker { Reason = reason, Count = count };
        }

        // id and project_id stay null unless they are JSON numbers, so a string "12" is ignored.
        // GetInt32 throws on a fractional or out-of-range number, and the catch in the calling
        // parsers shown here then ends the whole parse.
        int? rowId = null;
        if (el.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            rowId = idEl.GetInt32();
        int? projectRowId = null;
        if (el.TryGetProperty("project_id", out var pidEl) && pidEl.ValueKind == JsonValueKind.Number)
            projectRowId = pidEl.GetInt32();

        // Phase defaults to "morning" when missing. The items, trend, metrics and blocker built
        // above are attached as they are.
        return new DailyWorkPlanSnapshot
        {
            Id = rowId,
            ProjectId = projectRowId,
            ProjectName = GetStr(el, "project_name", string.Empty),
            ProjectScopeKey = GetStr(el, "project_scope_key", string.Empty),
            ScheduleFile = GetStr(el, "schedule_file", string.Empty),
            PlanDate = GetStr(el, "plan_date", string.Empty),
            PlanDateDisplay = GetStr(el, "plan_date_display", string.Empty),
            Phase = GetStr(el, "phase", "morning"),
            SummaryNotes = GetStr(el, "summary_notes", string.Empty),
            YesterdayPlanDate = GetStr(el, "yesterday_plan_date", string.Empty),
            YesterdayCarryoverCount = GetInt(el, "yesterday_carryover_count", 0),
            Metrics = metrics,
            RecentPpcTrend = trend,
            TopBlocker = blocker,
            Items = items
        };
    }

    /// <summary>
    /// Returns null without a request for a blank project file, and for the value NON_PROJECT after
    /// trimming, compared without regard to case. It also returns null when the token or server URL
    /// is missing.
    /// </summary>
    public async Task<DailyWorkPlanSnapshot?> GetDailyWorkPlanAsync(
        string projectFile, string? planDateIso = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectFile) ||
            projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return null;

        var url = BuildDailyWorkPlanUrl(_auth.ServerUrl, projectFile, planDateIso);
        // Caller cancellation is rethrown. Any other exception, including a timeout that surfaces
        // as TaskCanceledException while ct is not cancelled, becomes null.
        try
        {
            using var resp = await SendWithBestTokenAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                return null;
            }
            var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            return ParseDailyWorkPlanFromJson(json);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Posts the edited rows plus an optional phase and summary notes, and returns the plan
    /// snapshot from the reply or null. Unlike GetDailyWorkPlanAsync, it does not filter
    /// NON_PROJECT and has no catch, so transport errors reach the caller.
    /// </summary>
    public async Task<DailyWorkPlanSnapshot?> UpsertDailyWorkPlanItemsAsync(
        string projectFile,
        string planDateIso,
        IReadOnlyList<DailyPlanUpsertItemRequest> items,
        string? phase = null,
        string? summaryNotes = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return null;

        // A blank plan date falls back to today's local date in yyyy-MM-dd with the invariant
        // culture. A blank phase, and blank optional row fields such as wbs or date_range, are
        // sent as JSON null. Summary notes and the note fields are sent as given. A null items
        // list is sent as an empty array.
        var payload = new Dictionary<string, object?>
        {
            ["project_file"] = projectFile.Trim(),
            ["plan_date"] = string.IsNullOrWhiteSpace(planDateIso)
                ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : planDateIso.Trim(),
            ["phase"] = string.IsNullOrWhiteSpace(phase) ? null : phase.Trim().ToLowerInvariant(),
            ["summary_notes"] = summaryNotes,
            ["client_id"] = _clientId,
            ["items"] = (items ?? Array.Empty<DailyPlanUpsertItemRequest>()).Select(i => new
            {
                task_id = i.TaskId,
                row_task_id = string.IsNullOrWhiteSpace(i.RowTaskId) ? null : i.RowTaskId,
                wbs = string.IsNullOrWhiteSpace(i.Wbs) ? null : i.Wbs,
                task_name = i.TaskName,
                parent_summary_name = string.IsNullOrWhiteSpace(i.ParentSummaryName) ? null : i.ParentSummaryName,
                start_pct = i.StartPct,
                target_pct = i.TargetPct,
                schedule_planned_pct = i.SchedulePlannedPct,
                current_actual_pct = i.CurrentActualPct,
                is_overdue = i.IsOverdue,
                days_overdue = i.DaysOverdue,
                planned_note = i.PlannedNote,
                evening_note = i.EveningNote,
                variance_reason = i.VarianceReason,
                date_range = string.IsNullOrWhiteSpace(i.DateRange) ? null : i.DateRange,
                preserve_start_pct = i.PreserveStartPct
            }).ToArray()
        };

        var json = JsonSerializer.Serialize(payload);
        var url = BuildDailyWorkPlanUpsertUrl(_auth.ServerUrl);
        using var resp = await SendWithBestTokenAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return req;
        }, ct).ConfigureAwait(false);

        // Only 401 is passed to InspectSingleAuthFailureAsync here. A 403 just returns null, like
        // any other failure.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        return ParseDailyWorkPlanFromJson(body);
    }

    /// <summary>
    /// Deletes one task's row from the given day and returns the updated plan from the reply. It
    /// returns null when the request fails or the reply does not parse.
    /// </summary>
    public async Task<DailyWorkPlanSnapshot?> RemoveDailyWorkPlanItemAsync(
        string projectFile, string planDateIso, string taskId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || string.IsNullOrWhiteSpace(taskId)
            || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return null;

        var url = BuildDailyWorkPlanDeleteItemUrl(_auth.ServerUrl, projectFile, planDateIso, taskId, _clientId);
        using var resp = await SendWithBestTokenAsync(() =>
            new HttpRequestMessage(HttpMethod.Delete, url), ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        return ParseDailyWorkPlanFromJson(body);
    }

    /// <summary>
    /// Asks the server to carry items over to targetDateIso. liveActuals is sent as a JSON object
    /// of string keys to integers, or as an empty object when null. ok is true only for a success
    /// status with a non-blank body that parses.
    /// </summary>
    public async Task<(bool ok, int carriedCount, DailyWorkPlanSnapshot? plan)> CarryOverDailyWorkPlanAsync(
        string projectFile, string targetDateIso, Dictionary<string, int>? liveActuals = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            return (false, 0, null);

        var payload = new
        {
            project_file = projectFile.Trim(),
            target_date = targetDateIso.Trim(),
            client_id = _clientId,
            live_actuals = liveActuals ?? new Dictionary<string, int>()
        };
        var json = JsonSerializer.Serialize(payload);
        var url = BuildDailyWorkPlanCarryOverUrl(_auth.ServerUrl);

        using var resp = await SendWithBestTokenAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return req;
        }, ct).ConfigureAwait(false);

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return (false, 0, null);
        var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        // An empty body counts as failure even after a success status.
        if (string.IsNullOrWhiteSpace(body)) return (false, 0, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // carried_count is read from the reply root, with 0 as the fallback. plan is parsed
            // only when it is an object, so ok can be true with a null plan.
            var carried = GetInt(doc.RootElement, "carried_count", 0);
            DailyWorkPlanSnapshot? plan = null;
            if (doc.RootElement.TryGetProperty("plan", out var planEl) && planEl.ValueKind == JsonValueKind.Object)
                plan = ParseDailyWorkPlanElement(planEl);
            return (true, carried, plan);
        }
        catch
        {
            // A body that is not valid JSON, or a plan element that throws while parsing, gives
            // the failed tuple.
            return (false, 0, null);
        }
    }
}
