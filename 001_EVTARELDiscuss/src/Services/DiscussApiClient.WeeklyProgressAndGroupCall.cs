/*
 * Fetches a project's weekly schedule progress from the server and builds a snapshot from the JSON
 * reply. It also looks up a group call that is running for a project file. Both methods send a GET
 * through SendWithBestTokenAsync, pass auth failures to InspectSingleAuthFailureAsync, read the
 * body with a MaxJsonResponseBytes bound and parse it with JsonDocument. Once the progress URL is
 * built, every failure becomes a WeeklyProgressFetchResult with Success false, while the call
 * lookup turns every failure into null. The increment basis is parsed first so that its clamped
 * period can be applied to the overall figures and to every scope item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient : IDisposable
    {

        /// <summary>
        /// The arguments go only to BuildWeeklyProgressUrl, which picks thread, file, task,
        /// revision and as-of date. That call and the token setup sit outside the try, so only
        /// their exceptions can escape; every later exception becomes a failed result.
        /// </summary>
        public async Task<WeeklyProgressFetchResult> GetWeeklyProgressResultAsync(
            string? threadId,
            string? projectFile,
            string? taskId,
            bool forceRefresh,
            int? revId,
            string? asOfDate,
            CancellationToken ct)
        {
            var url = BuildWeeklyProgressUrl(_auth.ServerUrl, threadId, projectFile, taskId, forceRefresh, revId, asOfDate);

            // Linking keeps the caller's cancellation in force and adds a 45-second cap over both
            // the send and the body read. A timeout raises an exception that the catch below turns
            // into a failed result carrying the exception's message.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(TimeSpan.FromSeconds(45));
            var readToken = readCts.Token;

            try
            {
                using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url),
                    readToken).ConfigureAwait(false);

                // A 401 is inspected but does not return here; it still falls into the non-success
                // branch below and yields a failed result.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    await InspectSingleAuthFailureAsync(resp, readToken).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    // The server's own error detail wins, after sanitizing and truncating, and the
                    // status text is used only when that detail is empty or whitespace. Example: a
                    // 404 with an empty body gives the "No published schedule file" message with
                    // IsNotFound true.
                    string? safeBody = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, readToken).ConfigureAwait(false)));
                    string fallback = resp.StatusCode switch
                    {
                        HttpStatusCode.Forbidden => "You do not have permission to view this project's progress.",
                        HttpStatusCode.NotFound => "No published schedule file (.mpp/.xml) found for this project yet.",
                        _ => $"Could not load weekly progress ({(int)resp.StatusCode}).",
                    };
                    return new WeeklyProgressFetchResult
                    {
                        Success = false,
                        IsNotFound = resp.StatusCode == HttpStatusCode.NotFound,
                        ErrorMessage = string.IsNullOrWhiteSpace(safeBody) ? fallback : safeBody,
                    };
                }

                // The bounded read keeps an oversized reply from being loaded in full, and a blank
                // body is reported as its own failure before parsing is attempted.
                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, readToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                    return new WeeklyProgressFetchResult { Success = false, ErrorMessage = "Server returned an empty weekly progress response." };

                // Malformed JSON throws here and reaches the catch, so the caller sees the
                // parser's message rather than the payload-format message below.
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                if (r.ValueKind != JsonValueKind.Object)
                    return new WeeklyProgressFetchResult { Success = false, ErrorMessage = "Unexpected weekly progress payload format." };

                // A missing or non-object section yields default figures instead of failing, and
                // the same holds for the increment basis.
                WeeklyProgressOverall overall = r.TryGetProperty("overall", out var ovEl) && ovEl.ValueKind == JsonValueKind.Object
                    ? ParseWeeklyProgressOverall(ovEl)
                    : new WeeklyProgressOverall();

                WeeklyIncrementBasis incrementBasis = r.TryGetProperty("weekly_increment_basis", out var incEl) && incEl.ValueKind == JsonValueKind.Object
                    ? ParseWeeklyIncrementBasis(incEl)
                    : new WeeklyIncrementBasis();

                // The server's period is held to 1 through 52 weeks, so 0 becomes 1 and 104
                // becomes 52. The clamped value is what the overall clone and every scope item
                // receive, while incrementBasis itself keeps the raw number.
                int periodWeeks = Math.Clamp(incrementBasis.PeriodWeeks, 1, 52);
                overall = CloneOverallWithBasis(overall, incrementBasis, periodWeeks);

                var workPackages = new List<WeeklyProgressScopeItem>();
                if (r.TryGetProperty("work_packages", out var wpEl) && wpEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in wpEl.EnumerateArray())
                    {
                        // Entries that are not objects are skipped silently, so the list can be
                        // shorter than the server's array.
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        workPackages.Add(ParseWeeklyProgressScopeItem(item, periodWeeks, incrementBasis));
                    }
                }

                var availableOutlineLevels = new List<WeeklyProgressOutlineLevelOption>();
                if (r.TryGetProperty("available_outline_levels", out var aolEl) && aolEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in aolEl.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        int level = GetInt(item, "level", 0);
                        int scopeCount = GetInt(item, "scope_count", 0);
                        // An option is kept only when both its level and its scope count are
                        // positive, so an entry with scope_count 0 never becomes a choice.
                        if (level > 0 && scopeCount > 0)
                            availableOutlineLevels.Add(new WeeklyProgressOutlineLevelOption
                            {
                                Level = level,
                                ScopeCount = scopeCount,
                            });
                    }
                }

                var outlineLevels = new Dictionary<int, IReadOnlyList<WeeklyProgressScopeItem>>();
                if (r.TryGetProperty("outline_levels", out var olEl) && olEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in olEl.EnumerateObject())
                    {
                        // Keys are level numbers written as strings, such as "2". Non-numeric keys
                        // and non-array values are skipped, and a repeated key is overwritten by
                        // the later entry.
                        if (!int.TryParse(prop.Name, out int level)) continue;
                        if (prop.Value.ValueKind != JsonValueKind.Array) continue;

                        var scopeItems = new List<WeeklyProgressScopeItem>();
                        foreach (var item in prop.Value.EnumerateArray())
                        {
                            if (item.ValueKind != JsonValueKind.Object) continue;
                            scopeItems.Add(ParseWeeklyProgressScopeItem(item, periodWeeks, incrementBasis));
                        }

                        outlineLevels[level] = scopeItems;
                    }
                }

                string selectedAsOfDate = GetStr(r, "selected_as_of_date", string.Empty);
                // The selected as-of date falls back to status_date and is handed to each history
                // point, presumably so points can be matched against it.
                if (string.IsNullOrWhiteSpace(selectedAsOfDate))
                    selectedAsOfDate = GetStr(r, "status_date", string.Empty);

                var history = new List<WeeklyProgressHistoryPoint>();
                if (r.TryGetProperty("weekly_history", out var hisEl) && hisEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in hisEl.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        history.Add(ParseWeeklyProgressHistoryPoint(item, selectedAsOfDate));
                    }
                }

                int? activeRevisionId = GetNullableInt(r, "active_revision_id");
                // With no explicit selection, the active revision counts as selected; this id is
                // passed to each revision item as it is parsed.
                int? selectedRevisionId = GetNullableInt(r, "selected_revision_id") ?? activeRevisionId;

                var revisions = new List<WeeklyProgressRevisionItem>();
                if (r.TryGetProperty("revisions", out var revsEl) && revsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in revsEl.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        revisions.Add(ParseWeeklyProgressRevisionItem(item, selectedRevisionId));
                    }
                }

                // Parse S-curve data if present
                WeeklyProgressSCurveData? sCurve = null;
                // SCurve stays null when the section is absent or is not an object, so consumers
                // must tell "no curve" apart from an empty one.
                if (r.TryGetProperty("scurve", out var scEl) && scEl.ValueKind == JsonValueKind.Object)
                    sCurve = ParseSCurveData(scEl);

                // ProjectFile and ThreadId fall back to the caller's arguments when the reply
                // omits them, and Revision falls back to "REV 0".
                var snapshot = new WeeklyProgressSnapshot
                {
                    ProjectId = GetInt(r, "project_id", 0),
                    ProjectName = GetStr(r, "project_name", string.Empty),
                    TitleProjectName = GetStr(r, "title_project_name", string.Empty),
                    ProjectFile = GetStr(r, "project_file", projectFile ?? string.Empty),
                    ThreadId = GetStr(r, "thread_id", threadId ?? string.Empty),
                    Revision = GetStr(r, "revision", "REV 0"),
                    ActiveRevisionId = activeRevisionId,
                    SelectedRevisionId = selectedRevisionId,
                    IsHistoricalView = GetBool(r, "is_historical_view", false),
                    StatusDate = GetStr(r, "status_date", string.Empty),
                    StatusDateDisplay = GetStr(r, "status_date_display", string.Empty),
                    LatestStatusDate = GetStr(r, "latest_status_date", string.Empty),
                    LatestStatusDateDisplay = GetStr(r, "latest_status_date_display", string.Empty),
                    SelectedAsOfDate = selectedAsOfDate,
                    ActiveTaskCount = GetInt(r, "active_task_count", 0),
                    Overall = overall,
                    WorkPackages = workPackages,
                    DefaultOutlineLevel = GetInt(r, "default_outline_level", 0),
                    AvailableOutlineLevels = availableOutlineLevels,
                    OutlineLevels = outlineLevels,
                    WeeklyHistory = history,
                    SCurve = sCurve,
                    Revisions = revisions,
                    IncrementBasis = incrementBasis,
                };

                return new WeeklyProgressFetchResult { Success = true, Snapshot = snapshot };
            }
            catch (Exception ex)
            {
                // This also catches cancellation by the caller or by the 45-second cap, so even a
                // cancelled call returns a result instead of throwing.
                return new WeeklyProgressFetchResult
                {
                    Success = false,
                    ErrorMessage = SanitizeAndTruncateError(ex.Message),
                };
            }
        }

        // ── Active call discovery helpers ──

        /// <summary>
        /// Query the server for an active call in the project's room.
        /// Returns null if no active call.
        /// </summary>
        public async Task<ActiveGroupCallInfo?> GetActiveGroupCallAsync(string projectFile, CancellationToken ct)
        {
            // A blank project file returns null without any request being sent.
            if (string.IsNullOrWhiteSpace(projectFile)) return null;
            // Every exception, cancellation included, ends in the bare catch and yields null, so
            // null means either "no call" or "lookup failed".
            try
            {
                // The project file is URL-escaped, and a trailing slash is trimmed from the server
                // URL to avoid a double slash in the path.
                string url = $"{_auth.ServerUrl.TrimEnd('/')}/api/v1/calls/group-active?project_file={Uri.EscapeDataString(projectFile)}";
                using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url),
                    ct);

                // Unlike the progress fetch, a 403 is inspected here too; neither status returns
                // early, and both then return null through the success check.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct);

                if (!resp.IsSuccessStatusCode) return null;

                string json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
                if (string.IsNullOrWhiteSpace(json)) return null;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                    !doc.RootElement.TryGetProperty("rooms", out var roomsEl) ||
                    roomsEl.ValueKind != JsonValueKind.Array)
                    return null;

                // Only the first object in the array is used: the method returns from inside the
                // loop, and later rooms are ignored.
                foreach (var r in roomsEl.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.Object) continue;
                    var participants = new List<string>();
                    // Blank or non-string participant entries are dropped, so the list holds only
                    // usable names.
                    if (r.TryGetProperty("participants", out var pEl) && pEl.ValueKind == JsonValueKind.Array)
                        foreach (var p in pEl.EnumerateArray())
                            if (p.ValueKind == JsonValueKind.String)
                            {
                                var v = p.GetString();
                                if (!string.IsNullOrWhiteSpace(v)) participants.Add(v);
                            }

                    // When participant_count is absent, the count falls back to the number of
                    // names collected above; ProjectFile falls back to the requested file.
                    return new ActiveGroupCallInfo
                    {
                        CallId = GetStr(r, "call_id", ""),
                        ProjectFile = GetStr(r, "project_file", projectFile),
                        TaskId = GetStr(r, "task_id", ""),
                        TaskName = GetStr(r, "task_name", ""),
                        Wbs = GetStr(r, "wbs", ""),
                        HostUsername = GetStr(r, "host_username", ""),
                        Title = GetStr(r, "title", ""),
                        IsVideo = GetBool(r, "is_video", false),
                        ParticipantCount = GetInt(r, "participant_count", participants.Count),
                        Participants = participants,
                    };
                }
                // Reached when the array is empty or holds no objects.
                return null;
            }
            catch { return null; }
        }

    }
}
