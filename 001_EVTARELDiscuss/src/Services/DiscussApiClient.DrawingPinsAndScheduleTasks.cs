/*
 * Talks to the discussion server's mobile API for four jobs: unlinking a chat message from its
 * drawing pin, loading a message's drawing pins, building a link into the update-progress
 * dashboard, and fetching and parsing schedule tasks. The network methods follow one pattern:
 * build a URL from the configured server address, send through SendWithBestTokenAsync with a
 * request factory, and turn a non-success status into an error result. On success they read the
 * body through ReadBoundedStringAsync, capped at MaxJsonResponseBytes, and parse it with
 * JsonDocument. Schedule parsing uses static helpers with no side effects that try several
 * alternative key names per field and coerce numbers, strings and booleans into one
 * ScheduleTaskOption shape. ParseProgressCommandArgs maps free-text arguments to the filter and
 * approvals flag that BuildUpdateProgressFallbackUrlStatic accepts, and the instance method calls
 * that builder with the active company scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient : IDisposable
    {
        /// <summary>
        /// Remove a chat message -> drawing pin link via the server endpoint
        /// DELETE /api/mobile/v1/discussion/messages/{id}/link-to-drawing.
        /// </summary>
        public async Task<UnlinkDrawingResult> UnlinkMessageFromDrawingAsync(
            long messageId, bool removeIfOrphan, CancellationToken ct = default)
        {
            // Non-positive ids are rejected before any URL is built, so the server is never called
            // for them, and MessageId is left unset in that result.
            if (messageId <= 0)
                return new UnlinkDrawingResult { Success = false, ErrorMessage = "Invalid message id." };

            // The flag is written as lowercase literal text because bool.ToString would give
            // "True" or "False".
            var rio = removeIfOrphan ? "true" : "false";
            // The client id is percent-escaped because it goes into the query string, while the
            // message id is a long and needs no escaping.
            var url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/link-to-drawing"
                      + $"?remove_if_orphan={rio}&client_id={Uri.EscapeDataString(_clientId)}";

            try
            {
                // The request is passed as a factory, so each call of the lambda builds a new
                // HttpRequestMessage rather than reusing one instance.
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Delete, url);
                    return req;
                }, ct);

                // A failed status becomes a result carrying the text from ReadOperationErrorAsync,
                // labelled with the operation name, instead of an exception.
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Revoke from Drawings", ct);
                    return new UnlinkDrawingResult { Success = false, ErrorMessage = err, MessageId = messageId };
                }

                // Any exception from reading or parsing the body ends up in the catch below as a
                // failed result.
                using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct));
                var root = doc.RootElement;
                // A missing status field defaults to "success", so a 2xx reply without it counts
                // as success. Any other value, compared case-insensitively, makes Success false
                // even though the HTTP call succeeded.
                var status = GetStr(root, "status", "success");
                var extras = new List<UnlinkedDrawingMessageRef>();
                // Other messages the server reports as unlinked in the same call are collected
                // here. Entries that are not objects or lack a positive message_id are skipped,
                // and a missing array leaves the list empty.
                if (root.TryGetProperty("unlinked_messages", out var um) && um.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in um.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var mid = GetLong(item, "message_id", 0L);
                        if (mid <= 0) continue;
                        extras.Add(new UnlinkedDrawingMessageRef
                        {
                            MessageId = mid,
                            ThreadId = GetStr(item, "thread_id", "")
                        });
                    }
                }
                // Server values win where present. MessageId falls back to the requested id, and
                // the other fields default to empty or zero when the reply omits them.
                return new UnlinkDrawingResult
                {
                    Success = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase),
                    MessageId = GetLong(root, "message_id", messageId),
                    ThreadId = GetStr(root, "thread_id", ""),
                    DrawingId = GetInt(root, "drawing_id", 0),
                    DrawingDeleted = GetBool(root, "drawing_deleted", false),
                    FreedBytes = GetLong(root, "freed_bytes", 0L),
                    KeptReason = GetStr(root, "kept_reason", ""),
                    TaskAttachmentCount = GetInt(root, "task_attachment_count", 0),
                    UnlinkedMessages = extras,
                };
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, is folded into a failed result here, so
                // this method does not throw for a cancelled token, unlike
                // GetMessageDrawingPinsAsync.
                return new UnlinkDrawingResult { Success = false, ErrorMessage = ex.Message, MessageId = messageId };
            }
        }
        /// <summary>
        /// Loads the drawing pins attached to one message and maps each JSON pin into a
        /// MessageDrawingPinItem; a successful reply without a pins array still yields Success with
        /// an empty list.
        /// </summary>
        public async Task<MessageDrawingPinsResult> GetMessageDrawingPinsAsync(
      long messageId,
      CancellationToken ct = default)
        {
            // A non-positive id and a blank server URL both short-circuit here with the same error
            // text, before any request is made.
            if (messageId <= 0 || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            {
                return new MessageDrawingPinsResult
                {
                    Success = false,
                    MessageId = messageId,
                    ErrorMessage = "Invalid message id.",
                };
            }

            // Trimming whitespace before the trailing slash keeps an address that ends in a slash
            // followed by spaces from producing a double slash.
            var url = $"{_auth.ServerUrl.Trim().TrimEnd('/')}/api/mobile/v1/discussion/messages/{messageId}/drawing-pins";

            try
            {
                using var resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    ct).ConfigureAwait(false);

                // Non-success replies become a failed result labelled "Load Drawing Pins", and
                // nothing else is read from them here.
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await ReadOperationErrorAsync(resp, "Load Drawing Pins", ct).ConfigureAwait(false);
                    return new MessageDrawingPinsResult
                    {
                        Success = false,
                        MessageId = messageId,
                        ErrorMessage = err,
                    };
                }

                using var doc = JsonDocument.Parse(await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false));

                var root = doc.RootElement;
                var pins = new List<MessageDrawingPinItem>();

                // The root must be an object holding a pins array. Any other shape falls through
                // with an empty list but still reports success.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("pins", out var arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                    {
                        if (it.ValueKind != JsonValueKind.Object) continue;

                        // Pin identity is read from id first, then from pin_id when id is missing
                        // or not positive. A pin with neither is still kept, since only the
                        // drawing id is required.
                        var drawingId = GetInt(it, "drawing_id", 0);
                        var pinId = GetInt(it, "id", 0);
                        if (pinId <= 0) pinId = GetInt(it, "pin_id", 0);

                        // Pins without a positive drawing_id are dropped because the item could
                        // not point at a drawing.
                        if (drawingId <= 0) continue;

                        // PageNumber is floored at 1, so a page_number of 0 or -2 becomes page 1,
                        // and Revision and Discipline fall back to "Rev 0" and "GENERAL".
                        pins.Add(new MessageDrawingPinItem
                        {
                            PinId = pinId,
                            DrawingId = drawingId,
                            DrawingCode = GetStr(it, "drawing_code", ""),
                            DrawingTitle = GetStr(it, "drawing_title", ""),
                            Revision = GetStr(it, "revision", "Rev 0"),
                            Discipline = GetStr(it, "discipline", "GENERAL"),
                            PageNumber = Math.Max(1, GetInt(it, "page_number", 1)),
                            Zone = GetStr(it, "zone", ""),
                            Note = GetStr(it, "note", ""),
                            XNorm = GetDouble(it, "x_norm", 0.0),
                            YNorm = GetDouble(it, "y_norm", 0.0),
                            ViewerUrl = GetStr(it, "viewer_url", ""),
                        });
                    }
                }

                return new MessageDrawingPinsResult
                {
                    Success = true,
                    MessageId = GetLong(root, "message_id", messageId),
                    Pins = pins,
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation requested through the caller's token is rethrown rather than
                // reported. Other exceptions, including cancellations from other tokens, become a
                // failed result below.
                throw;
            }
            catch (Exception ex)
            {
                return new MessageDrawingPinsResult
                {
                    Success = false,
                    MessageId = messageId,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Maps a free-text argument to a dashboard filter and an approvals flag. Tokens are read
        /// left to right, so when several filter words appear the last one wins, and unknown tokens
        /// are ignored: "overdue review" gives ("overdue", true), "all 2w" gives ("lookahead-2w",
        /// false), and "foo" gives ("this-week", false).
        /// </summary>
        internal static (string Filter, bool OpenApprovals) ParseProgressCommandArgs(string rawArg)
        {
            // Null is treated as empty, and empty falls back to the this-week filter with
            // approvals closed; the text is lowercased so matching ignores case.
            var arg = (rawArg ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(arg))
                return ("this-week", false);

            // Spaces, tabs, commas and semicolons all separate tokens, and empty pieces from
            // repeated separators are discarded.
            var tokens = arg.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var filter = "this-week";
            var openApprovals = false;
            foreach (var tok in tokens)
            {
                switch (tok)
                {
                    case "all": filter = "all"; break;
                    case "week":
                    case "this-week":
                    case "thisweek":
                    case "weekly": filter = "this-week"; break;
                    case "overdue":
                    case "delayed":
                    case "delay": filter = "overdue"; break;
                    case "lookahead":
                    case "2week":
                    case "2w":
                    case "lookahead-2w": filter = "lookahead-2w"; break;
                    case "4week":
                    case "4w":
                    case "lookahead-4w": filter = "lookahead-4w"; break;
                    case "incomplete": filter = "incomplete"; break;
                    case "cpm":
                    case "critical": filter = "critical"; break;
                    case "milestone":
                    case "milestones": filter = "milestone"; break;
                    case "leaf": filter = "leaf"; break;
                    // Approval words only set the flag and leave the filter chosen so far
                    // untouched.
                    case "approvals":
                    case "approval":
                    case "review":
                        openApprovals = true;
                        break;
                }
            }
            return (filter, openApprovals);
        }

        /// <summary>
        /// Builds the update-progress dashboard URL from the server's scheme, host and port only,
        /// adding project, filter, open_approvals, batch and company_id query parameters. It
        /// returns an empty string whenever the server URL or the finished link fails its checks.
        /// </summary>
        internal static string BuildUpdateProgressFallbackUrlStatic(string serverUrl, string projectName, string filter = "this-week", bool openApprovals = false, string? batchKey = null, string? companyScope = null)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
                return string.Empty;

            // Relative or unparsable server addresses give an empty string rather than a partial
            // link.
            if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var serverUri))
                return string.Empty;

            var scheme = serverUri.Scheme.ToLowerInvariant();
            // Only http and https are accepted, with no user info in the authority and a non-blank
            // host; anything else returns empty.
            if ((scheme != "http" && scheme != "https") ||
                !string.IsNullOrEmpty(serverUri.UserInfo) ||
                string.IsNullOrWhiteSpace(serverUri.Host))
            {
                return string.Empty;
            }

            // GetLeftPart(Authority) drops any path, query and fragment from the configured URL,
            // so a server configured with a sub-path still links to the dashboard at the root of
            // the host.
            var baseUrl = serverUri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            var query = new List<string>();
            // Control characters are stripped before trimming and escaping, and a project name
            // that ends up blank is omitted rather than sent as an empty parameter.
            var safeProjectName = new string((projectName ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (!string.IsNullOrWhiteSpace(safeProjectName))
                query.Add($"project={Uri.EscapeDataString(safeProjectName)}");

            // A null filter becomes "this-week", but an empty or whitespace filter is left out of
            // the query entirely; the value is lowercased, so "Overdue" is sent as "overdue".
            var safeFilter = new string((filter ?? "this-week").Where(c => !char.IsControl(c)).ToArray()).Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(safeFilter))
                query.Add($"filter={Uri.EscapeDataString(safeFilter)}");

            // A false flag adds nothing, so the parameter is only ever present with the value 1.
            if (openApprovals)
                query.Add("open_approvals=1");

            // Target one update-progress batch so the dashboard can open its
            // approval preview with the same row set.
            var safeBatchKey = new string((batchKey ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (!string.IsNullOrWhiteSpace(safeBatchKey))
                query.Add($"batch={Uri.EscapeDataString(safeBatchKey)}");

            // Scope the link to the active workspace. The scope string is "personal"
            // or a positive integer company id; anything else is dropped so a corrupt
            // local setting cannot widen the scope silently.
            if (!string.IsNullOrWhiteSpace(companyScope))
            {
                // Control characters are removed and the value is lowercased, so " Personal "
                // matches "personal".
                var safeCompanyScope = new string(companyScope.Trim().Where(c => !char.IsControl(c)).ToArray()).Trim().ToLowerInvariant();
                if (string.Equals(safeCompanyScope, "personal", StringComparison.Ordinal))
                {
                    query.Add("company_id=personal");
                }
                else if (int.TryParse(safeCompanyScope, NumberStyles.None, CultureInfo.InvariantCulture, out var companyIdValue) && companyIdValue > 0)
                {
                    // NumberStyles.None accepts only plain digits, so "42" and "042" both become
                    // company_id=42 while "-3", "+3", "0" and "4,2" are dropped. The id is
                    // reformatted invariantly rather than echoing the raw text.
                    query.Add($"company_id={companyIdValue.ToString(CultureInfo.InvariantCulture)}");
                }
            }

            // Query parts appear in a fixed order of project, filter, open_approvals, batch and
            // company_id, and with none the bare dashboard path is returned.
            var path = query.Count > 0
                ? baseUrl + "/dashboard/update-progress?" + string.Join("&", query)
                : baseUrl + "/dashboard/update-progress";

            // The assembled link is parsed again and must be https for any host, or http only when
            // the host is localhost or 127.0.0.1. An http server on any other host passes the
            // first scheme check but still yields an empty string here.
            if (!Uri.TryCreate(path, UriKind.Absolute, out var fallbackUri) ||
                !string.IsNullOrEmpty(fallbackUri.UserInfo) ||
                (!fallbackUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 (!fallbackUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                  (!fallbackUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                   fallbackUri.Host != "127.0.0.1"))))
            {
                return string.Empty;
            }

            return path;
        }

        // Returns the update-progress link only when the configured server URL is trusted;
        // otherwise an empty string.
        public Task<string> RequestUpdateProgressHandoffUrlAsync(string projectName, string filter = "this-week", bool openApprovals = false, string? batchKey = null, CancellationToken ct = default)
        {
            // Cancellation is checked only on entry and reported as a canceled task rather than a
            // thrown exception. The rest runs synchronously and returns an already completed task.
            if (ct.IsCancellationRequested)
                return Task.FromCanceled<string>(ct);
            // A blank or unparsable server URL, or one IsTrustedUrl rejects, gives an empty string
            // before any link is built.
            if (string.IsNullOrWhiteSpace(_auth.ServerUrl) ||
                !Uri.TryCreate(_auth.ServerUrl.Trim(), UriKind.Absolute, out var serverUri) ||
                !IsTrustedUrl(serverUri))
            {
                return Task.FromResult(string.Empty);
            }

            // The company scope comes from the active company header value, so the link's
            // company_id follows the current workspace. BuildUpdateProgressFallbackUrlStatic still
            // applies its own scheme and host checks and may return empty as well.
            return Task.FromResult(BuildUpdateProgressFallbackUrlStatic(_auth.ServerUrl, projectName, filter, openApprovals, batchKey, _auth.GetActiveCompanyHeaderValue()));
        }

        /// <summary>
        /// Null inputs are treated as empty, and the project file is trimmed and percent-escaped,
        /// so " Site A.mpp " is sent as file=Site%20A.mpp.
        /// </summary>
        internal static string BuildScheduleDataUrl(string baseUrl, string projectFile) =>
            (baseUrl ?? string.Empty).TrimEnd('/') +
            "/api/mobile/v1/schedule/data?file=" +
            Uri.EscapeDataString((projectFile ?? string.Empty).Trim());
        /// <summary>
        /// Fetches one project's schedule and hands the body to ParseScheduleTasksFromJson. It has
        /// no catch, so exceptions from sending or reading reach the caller, while HTTP errors come
        /// back as a failed result.
        /// </summary>
        public async Task<ScheduleTasksFetchResult> GetScheduleTasksAsync(string projectFile, CancellationToken ct = default)
        {
            // A blank file name or the NON_PROJECT placeholder, in any case and with surrounding
            // spaces ignored, returns a selection prompt without calling the server.
            if (string.IsNullOrWhiteSpace(projectFile) ||
                projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                return new ScheduleTasksFetchResult
                {
                    Success = false,
                    ErrorMessage = "Select a project schedule first.",
                };
            }

            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = BuildScheduleDataUrl(baseUrl, projectFile);

            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct);

            // Schedule endpoints are gated by a scheduler role on the server; a signed-in caller
            // without it gets 401/403, which is inspected here without another token refresh.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // After the inspection the response still takes the non-success branch below, so a
                // 401 or 403 is reported as a failed result.
                await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            }

            if (!resp.IsSuccessStatusCode)
            {
                // The error body's detail is cleaned and cut to 300 characters. When nothing
                // usable remains, the message falls back to the status code, for example "Failed
                // to load schedule tasks (HTTP 404)."
                var detail = SanitizeAndTruncateError(TryExtractDetail(await SafeReadBodyAsync(resp, ct)), 300);
                return new ScheduleTasksFetchResult
                {
                    Success = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(detail)
                        ? $"Failed to load schedule tasks (HTTP {(int)resp.StatusCode})."
                        : detail,
                };
            }

            var payload = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
            // A blank body is treated as a successful, empty schedule rather than an error.
            if (string.IsNullOrWhiteSpace(payload))
                return new ScheduleTasksFetchResult { Success = true, Tasks = new List<ScheduleTaskOption>() };

            return new ScheduleTasksFetchResult
            {
                Success = true,
                // Keep wire-to-model parsing side-effect-free so it can be exercised
                // without a full DiscussApiClient / auth stack.
                Tasks = ParseScheduleTasksFromJson(payload),
            };
        }

        /// <summary>
        /// Pure parse of the web <c>mobile_sync_tasks</c> jsonify shape into <see cref="ScheduleTaskOption"/> rows
        /// used by schedule window and Update Progress filter parsing.
        /// Rows without an identity field get a synthetic, non-empty UID.
        /// </summary>
        public static List<ScheduleTaskOption> ParseScheduleTasksFromJson(string json)
        {
            // The list is created outside the try, so a failure partway through the rows returns
            // the rows already added, and a document that fails to parse returns an empty list.
            var list = new List<ScheduleTaskOption>();
            if (string.IsNullOrWhiteSpace(json))
                return list;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Only an object root is read, so a bare top-level array returns no rows.
                if (root.ValueKind != JsonValueKind.Object)
                    return list;

                // The schedule and data objects are captured once so TryLocateTasksArray can
                // search inside them as well as at the root.
                JsonElement? scheduleObj = null;
                if (root.TryGetProperty("schedule", out var sch) && sch.ValueKind == JsonValueKind.Object)
                    scheduleObj = sch;

                JsonElement? dataObj = null;
                if (root.TryGetProperty("data", out var top) && top.ValueKind == JsonValueKind.Object)
                    dataObj = top;

                if (!TryLocateTasksArray(root, scheduleObj, dataObj, out var arrayEl))
                    return list;

                // rowIndex counts every array element, including skipped non-objects, so the
                // synthetic id task_N matches the element's position: an object third in the array
                // with no id fields gets task_2.
                var rowIndex = 0;
                foreach (var el in arrayEl.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        rowIndex++;
                        continue;
                    }

                    // The first non-blank value among the listed keys wins, in the order written.
                    var id = GetFirstStr(el, "id", "uid", "unique_id", "uniqueId", "code");
                    if (string.IsNullOrWhiteSpace(id))
                        id = $"task_{rowIndex}";

                    var rowTaskIdStr = GetFirstStr(el, "task_id", "taskId", "row_id");

                    // Blank names become "Untitled Task", so Name is never empty in the result.
                    var name = GetFirstStr(el, "text", "task_name", "name", "title", "description");
                    if (string.IsNullOrWhiteSpace(name))
                        name = "Untitled Task";

                    var wbs = GetFirstStr(el, "wbs", "wbs_code", "wbs_index", "outline_number");
                    // outline_level is read first with OutlineLevel as its default, and the raw
                    // value is kept in outlineNumber for the avatar choice below.
                    var outlineNumber = GetInt(el, "outline_level", GetInt(el, "OutlineLevel", 0));
                    var outlineLevel = outlineNumber;
                    // Without a positive outline level, the level is derived from the WBS code:
                    // "1.2.3" gives 3, "1..2" gives 2 because empty segments are dropped, and "4"
                    // or a blank WBS gives 1.
                    if (outlineLevel <= 0)
                    {
                        if (!string.IsNullOrWhiteSpace(wbs) && wbs.Contains('.'))
                            outlineLevel = wbs.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Length;
                        else
                            outlineLevel = 1;
                    }

                    var dbType = GetStr(el, "type", "");
                    var isSummaryRaw = ParseNullableBoolFlexible(el, "is_summary", "isSummary", "summary");
                    var webProjectRow = string.Equals(dbType, "project", StringComparison.OrdinalIgnoreCase);
                    // A row is a summary when its summary flag is true or its type is "project"; a
                    // false or missing flag with any other type makes it a leaf.
                    var becomesSummary = isSummaryRaw == true || webProjectRow;

                    ScheduleTaskAvatarKind avatarKind;
                    if (becomesSummary)
                    {
                        // The explicit outline number decides first. Only when it is zero or
                        // negative does the WBS-derived level choose, so a derived level of 2 from
                        // "1.2" gives SubSummary.
                        if (outlineNumber > 1)
                            avatarKind = ScheduleTaskAvatarKind.SubSummary;
                        else if (outlineNumber == 1)
                            avatarKind = ScheduleTaskAvatarKind.MainSummary;
                        else if (outlineLevel > 1)
                            avatarKind = ScheduleTaskAvatarKind.SubSummary;
                        else
                            avatarKind = ScheduleTaskAvatarKind.MainSummary;
                    }
                    else
                    {
                        avatarKind = ScheduleTaskAvatarKind.Leaf;
                    }

                    // Duration comes back with a flag telling whether any numeric value was found,
                    // which separates a real zero from a missing field.
                    var (durationDays, durationNumericOk) = ParseScheduleDurationDays(el);

                    // A row is a milestone when flagged, when typed "milestone", or when it is a
                    // leaf with a parsed duration of zero; a leaf with no duration field is not
                    // turned into a milestone.
                    var isMilestone =
                        GetBoolFlexible(el, "is_milestone", "milestone", "isMilestone", "Milestone") ||
                        string.Equals(dbType, "milestone", StringComparison.OrdinalIgnoreCase) ||
                        (!becomesSummary && durationDays <= 0.0 && durationNumericOk);

                    var isCritical = GetBoolFlexible(el, "is_critical", "critical", "isCritical", "Critical");
                    // Active defaults to true when none of the keys holds a recognisable boolean.
                    var isActive = ParseNullableBoolFlexible(el, "active", "is_active", "isActive") ?? true;

                    // The first parsable progress key wins; ParseScheduleProgressFraction decides
                    // whether a value is on a 0–1 or 0–100 scale.
                    var progressFrac = ParseScheduleProgressFraction(el,
                        "progress", "actual_progress", "actualProgress", "percent_complete", "percentComplete",
                        "actual_percent", "actualPercent", "text2");

                    var plannedFrac = ParseScheduleProgressFraction(el,
                        "planned_progress", "plannedProgress", "planned_percent", "plannedPercent",
                        "planned_complete", "text3", "text_3", "planned");
                    // When no planned value is present, a summary row borrows its actual progress
                    // and a leaf uses 0.
                    var plannedProgress = plannedFrac ?? (becomesSummary ? (progressFrac ?? 0.0) : 0.0);

                    var variancePct = ParseSignedPercentValue(el,
                        "variance_percent", "variance", "text9", "number8");

                    var numDays = ParseSignedIntDays(el, "num_days_numeric", "number9", "num_days", "text10");
                    var calendarDays = ParsePositiveNumberField(el, "t_duration", "text1", "number4");

                    var startUtcMs = ParseScheduleDateToUtcMs(el,
                        "start_date", "startDate", "start", "start_time", "start_millis", "start_timestamp");
                    var endUtcMs = ParseScheduleDateToUtcMs(el,
                        "end_date", "finish_date", "endDate", "finish", "end", "end_millis", "end_time");
                    // A missing end is derived from start plus duration: a start with 2.5 days
                    // gives an end 216,000,000 ms later, and a zero duration puts the end on the
                    // start. Rows without a start keep their end as parsed.
                    if (endUtcMs <= 0 && startUtcMs > 0)
                    {
                        endUtcMs = durationDays > 0
                            ? startUtcMs + (long)Math.Round(durationDays * 86400000.0)
                            : startUtcMs;
                    }

                    var isExcludedFlag1 = GetBoolFlexible(el, "flag1", "flag_1", "exclude_from_scurve", "is_excluded");
                    var parentId = GetFirstStr(el, "parent", "parent_id", "parentId");

                    // Text fields are trimmed here, and Progress, PlannedProgress and DurationDays
                    // are clamped again so the model holds 0–1 fractions and a non-negative
                    // duration.
                    list.Add(new ScheduleTaskOption
                    {
                        Id = id.Trim(),
                        RowTaskId = rowTaskIdStr.Trim(),
                        Name = name.Trim(),
                        Wbs = wbs.Trim(),
                        OutlineLevel = outlineLevel,
                        IsSummary = becomesSummary,
                        AvatarKind = avatarKind,
                        IsMilestone = isMilestone,
                        IsCritical = isCritical,
                        IsActive = isActive,
                        Progress = Math.Clamp(progressFrac ?? 0.0, 0.0, 1.0),
                        PlannedProgress = Math.Clamp(plannedProgress, 0.0, 1.0),
                        DurationDays = Math.Max(0.0, durationDays),
                        VariancePercent = variancePct,
                        NumDays = numDays,
                        CalendarDays = calendarDays,
                        StartUtcMs = startUtcMs,
                        EndUtcMs = endUtcMs,
                        IsExcludedFlag1 = isExcludedFlag1,
                        ParentId = parentId.Trim()
                    });

                    rowIndex++;
                }

                // Promote parent uid -> display name for indent chrome in pickers.
                if (list.Count > 0)
                {
                    // Only summary rows go into the lookup, keyed case-insensitively, and for a
                    // repeated id the first summary's name is kept.
                    var nameById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in list)
                    {
                        if (t.IsSummary && !string.IsNullOrWhiteSpace(t.Id) && !string.IsNullOrWhiteSpace(t.Name) &&
                            !nameById.ContainsKey(t.Id))
                        {
                            nameById[t.Id] = t.Name;
                        }
                    }

                    if (nameById.Count > 0)
                    {
                        // This pass runs after every row is built because a parent may appear
                        // after its children. Rows whose parent is not a known summary keep
                        // ParentSummaryName unchanged.
                        foreach (var t in list)
                        {
                            if (!string.IsNullOrWhiteSpace(t.ParentId) &&
                                nameById.TryGetValue(t.ParentId, out var pn) && !string.IsNullOrWhiteSpace(pn))
                            {
                                t.ParentSummaryName = pn;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                /* swallow; caller may surface their own umbrella error */
            }

            return list;
        }

        /// <summary>
        /// Candidate locations are searched in a fixed order and the first non-empty array is
        /// taken: root data, root tasks, data.tasks, data.data, data.master_tasks, schedule.data,
        /// schedule.tasks, schedule.master_tasks, then root master_tasks. Empty arrays are passed
        /// over, so an empty root data array lets a filled schedule.data be used, and a root data
        /// object is searched through dataObj instead.
        /// </summary>
        static bool TryLocateTasksArray(JsonElement root, JsonElement? scheduleObj, JsonElement? dataObj, out JsonElement arrayEl)
        {
            if (TryGetNonEmptyArray(root, "data", out arrayEl) ||
                TryGetNonEmptyArray(root, "tasks", out arrayEl) ||
                (dataObj is { } d && TryGetNonEmptyArray(d, "tasks", out arrayEl)) ||
                (dataObj is { } d2 && TryGetNonEmptyArray(d2, "data", out arrayEl)) ||
                (dataObj is { } d3 && TryGetNonEmptyArray(d3, "master_tasks", out arrayEl)) ||
                (scheduleObj is { } s && TryGetNonEmptyArray(s, "data", out arrayEl)) ||
                (scheduleObj is { } s2 && TryGetNonEmptyArray(s2, "tasks", out arrayEl)) ||
                (scheduleObj is { } s3 && TryGetNonEmptyArray(s3, "master_tasks", out arrayEl)) ||
                TryGetNonEmptyArray(root, "master_tasks", out arrayEl))
            {
                return true;
            }

            arrayEl = default;
            return false;
        }

        /// <summary>
        /// Succeeds only for an object parent whose property is an array with at least one element;
        /// otherwise arrayEl is reset to default.
        /// </summary>
        static bool TryGetNonEmptyArray(JsonElement parent, string prop, out JsonElement arrayEl)
        {
            if (parent.ValueKind == JsonValueKind.Object &&
                parent.TryGetProperty(prop, out var x) &&
                x.ValueKind == JsonValueKind.Array &&
                x.GetArrayLength() > 0)
            {
                arrayEl = x;
                return true;
            }

            arrayEl = default;
            return false;
        }

        /// <summary>
        /// Keys are tried in order and the first non-blank value is returned untrimmed; if every
        /// key is blank or missing the result is empty.
        /// </summary>
        static string GetFirstStr(JsonElement el, params string[] keys)
        {
            foreach (var k in keys)
            {
                var v = GetStr(el, k, "");
                if (!string.IsNullOrWhiteSpace(v))
                    return v;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the first key holding a recognisable boolean: JSON true or false, any non-zero
        /// number as true, or the strings true/false, yes/no and 1/0 in any case. Nulls, blank
        /// strings and unrecognised text such as "maybe" move on to the next key, and null means no
        /// key matched.
        /// </summary>
        static bool? ParseNullableBoolFlexible(JsonElement el, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (!el.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
                    continue;

                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var nn))
                    return Math.Abs(nn) > double.Epsilon;
                if (v.ValueKind == JsonValueKind.String)
                {
                    var s = (v.GetString() ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(s)) continue;
                    if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" ||
                        s.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0" ||
                        s.Equals("no", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }

            return null;
        }

        /// <summary>
        /// Collapses the three-state result so that missing or unrecognised flags read as false.
        /// </summary>
        static bool GetBoolFlexible(JsonElement el, params string[] keys)
        {
            var v = ParseNullableBoolFlexible(el, keys);
            return v == true;
        }

        /// <summary>
        /// Takes the first duration key holding a number, or a string with a leading numeric part,
        /// clamped at zero with NumericOk true; (0, false) means no key yielded a number.
        /// </summary>
        static (double Days, bool NumericOk) ParseScheduleDurationDays(JsonElement el)
        {
            foreach (var k in new[] { "duration", "dur", "nominal_duration", "duration_days", "planned_duration" })
            {
                if (!el.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
                    continue;

                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && !double.IsNaN(d))
                    return (Math.Max(0, d), true);

                if (v.ValueKind == JsonValueKind.String)
                {
                    var raw = (v.GetString() ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(raw)) continue;
                    // Only the leading run of digits, dots and minus signs is parsed, so "3d"
                    // gives 3, "16h" gives 2 days and "4 hrs" gives 0.5. Text such as "abc" or
                    // ".." fails to parse and the next key is tried.
                    if (double.TryParse(new string(raw.TakeWhile(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray()),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var coerced))
                    {
                        // Hour-suffixed durations are converted to 8-hour working days.
                        if (raw.EndsWith("h", StringComparison.OrdinalIgnoreCase) ||
                            raw.Contains("hr", StringComparison.OrdinalIgnoreCase))
                            coerced /= 8.0;
                        // The clamp keeps NumericOk true for negatives, so "-2" yields (0, true)
                        // and can mark a leaf as a milestone.
                        return (Math.Max(0, coerced), true);
                    }
                }
            }

            return (0.0, false);
        }

        /// <summary>
        /// Returns the first parsable value among the keys as a 0–1 fraction, or null when none
        /// parses, so callers can tell a missing value from zero.
        /// </summary>
        static double? ParseScheduleProgressFraction(JsonElement el, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (!el.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
                    continue;

                // Numbers above 1.0001, or under a percent-named key, are divided by 100: 45 gives
                // 0.45, 0.45 stays 0.45 and 1 stays 1.0, but 1 under percent_complete gives 0.01.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && !double.IsNaN(d))
                {
                    // Mixed 0–1 vs 0–100: bias values over 1 toward percentage semantics.
                    return Math.Clamp(d > 1.0001 || k.Contains("percent", StringComparison.OrdinalIgnoreCase) || k.Contains("Percent", StringComparison.Ordinal)
                        ? d / 100.0
                        : d, 0.0, 1.0);
                }

                if (v.ValueKind == JsonValueKind.String)
                {
                    var raw = (v.GetString() ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(raw)) continue;
                    var hadPct = raw.Contains('%');
                    var cleaned = raw.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
                    // Strings are divided by 100 when they had a percent sign, exceed 1.0001, or
                    // come from a text or percent key: "45%" and "45" give 0.45, and "0.5" under
                    // progress stays 0.5, but under text2 it gives 0.005. Unparsable strings move
                    // on to the next key.
                    if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd) && !double.IsNaN(dd))
                    {
                        return Math.Clamp(hadPct || dd > 1.0001 || k.StartsWith("text", StringComparison.OrdinalIgnoreCase) ||
                                          k.Contains("percent", StringComparison.OrdinalIgnoreCase)
                            ? dd / 100.0
                            : dd, 0.0, 1.0);
                    }
                }
            }

            return null;
        }
    }
}
