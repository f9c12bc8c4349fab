/*
 * Builds and sends three kinds of JSON POST: a daily work plan export, an AI site-photo progress
 * scan over the schedule's leaf tasks, and a save of the progress updates the user picked. Pure
 * static builders and parsers do the JSON work, and the async methods wrap them with the server
 * URL from _auth, SendWithBestTokenAsync and a bounded body read. Image helpers shrink photos to
 * JPEG and make thumbnail data URLs, and NormalizeRawBase64 accepts that data URL form. Most
 * failures come back as result objects whose messages pass through SanitizeAndTruncateError. Only
 * caller cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient : IDisposable
    {
        public async Task<DailyPlanExportResult> ExportDailyWorkPlanAsync(string projectFile, string planDateIso,
            string format, string reportMode, string? threadId, string filterLabel,
            IReadOnlyList<DailyPlanUpsertItemRequest> snapshotItems, string? summaryNotes = null,
            CancellationToken ct = default)
        {
            // A blank project file, no token or no server URL all give the same sign-in failure,
            // and nothing is sent.
            if (string.IsNullOrWhiteSpace(projectFile) || !_auth.HasAnyToken ||
                string.IsNullOrWhiteSpace(_auth.ServerUrl))
            {
                return new DailyPlanExportResult { Success = false, ErrorMessage = "Sign in to export Daily Work Plan." };
            }

            // Blank optional fields fall back to fixed defaults: format "pdf", report mode
            // "morning", filter "All", and a null thread_id. Format and mode are lowercased, so
            // "PDF " goes out as "pdf". A null item list becomes an empty snapshot_items array.
            var exportPayload = new
            {
                project_file = projectFile.Trim(),
                plan_date = planDateIso.Trim(),
                format = string.IsNullOrWhiteSpace(format) ? "pdf" : format.Trim().ToLowerInvariant(),
                report_mode = string.IsNullOrWhiteSpace(reportMode) ? "morning" : reportMode.Trim().ToLowerInvariant(),
                thread_id = string.IsNullOrWhiteSpace(threadId) ? null : threadId.Trim(),
                client_id = _clientId,
                filter_label = string.IsNullOrWhiteSpace(filterLabel) ? "All" : filterLabel.Trim(),
                summary_notes = summaryNotes,
                snapshot_items = (snapshotItems ?? Array.Empty<DailyPlanUpsertItemRequest>())
                    .Select(i => new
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

            var url = BuildDailyWorkPlanExportUrl(_auth.ServerUrl);
            var bodyJson = JsonSerializer.Serialize(exportPayload);
            // Links the caller's token to a 60-second timer, so either one cancels the send and
            // the reads. This method has no catch around the send, so a timeout or network error
            // propagates to the caller as an exception; only response parsing errors below become
            // a failed result.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(60));
            var runCt = timeoutCts.Token;

            // Passes a factory rather than one request, because an HttpRequestMessage can be sent
            // only once. Each call builds a fresh message over the same serialized body.
            using var resp = await SendWithBestTokenAsync(() =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };
                return req;
            }, runCt, _mediaHttp, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            // Only 401 is inspected here, with notify off. A 403 goes straight to the generic
            // failure branch below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                await InspectSingleAuthFailureAsync(resp, runCt).ConfigureAwait(false);
            // Error results carry the raw format argument, not the normalized one. When the body
            // yields no usable detail, the message falls back to the numeric status, for example
            // "(500)".
            if (!resp.IsSuccessStatusCode)
            {
                var raw = await SafeReadBodyAsync(resp, runCt).ConfigureAwait(false);
                var detail = TryExtractDetail(raw);
                var safeDetail = SanitizeAndTruncateError(detail, 300);
                return new DailyPlanExportResult
                {
                    Success = false,
                    Format = format,
                    ErrorMessage = string.IsNullOrWhiteSpace(safeDetail)
                        ? $"Daily Work Plan export failed ({(int)resp.StatusCode})."
                        : safeDetail
                };
            }

            // The body is read through MaxJsonResponseBytes. A blank result counts as a failure
            // even on a 2xx status.
            var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, runCt).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DailyPlanExportResult { Success = false, Format = format, ErrorMessage = "Empty server response." };
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Each field falls back when the server omits it: format to the requested format,
                // file_name to empty, and file_size_bytes to 0.
                var fmt = GetStr(root, "format", format);
                var fileName = GetStr(root, "file_name", string.Empty);
                var size = GetLong(root, "file_size_bytes", 0);
                DiscussMessageItem? wireMsg = null;
                // The optional message and plan objects are parsed only when present as JSON
                // objects; otherwise they stay null on a successful result. The message is
                // attributed to the current user in the "GENERAL" context, with an empty thread id
                // when none was given.
                if (root.TryGetProperty("message", out var mEl) && mEl.ValueKind == JsonValueKind.Object)
                {
                    wireMsg = ParseMessageElementStatic(mEl, threadId ?? string.Empty,
                        projectFile.Trim(), "GENERAL", _auth.Username);
                }

                DailyWorkPlanSnapshot? wirePlan = null;
                if (root.TryGetProperty("plan", out var pl) && pl.ValueKind == JsonValueKind.Object)
                {
                    wirePlan = ParseDailyWorkPlanElement(pl);
                }

                return new DailyPlanExportResult
                {
                    Success = true,
                    Format = fmt,
                    FileName = fileName,
                    FileSizeBytes = size,
                    Message = wireMsg,
                    Plan = wirePlan
                };
            }
            catch (Exception ex)
            {
                return new DailyPlanExportResult { Success = false, Format = format, ErrorMessage = "Could not parse export response: " + ex.Message };
            }
        }

        /// <summary>
        /// Keeps only non-null, active, non-summary, non-milestone tasks with a non-blank Id, in
        /// input order. Null or empty input returns a new empty list, never null.
        /// </summary>
        public static List<ScheduleTaskOption> FilterLeafTasksForPhotoScan(IReadOnlyList<ScheduleTaskOption> tasks)
        {
            var output = new List<ScheduleTaskOption>();
            if (tasks == null || tasks.Count == 0)
                return output;

            for (var i = 0; i < tasks.Count; i++)
            {
                var t = tasks[i];
                if (t == null)
                    continue;
                if (t.IsSummary || t.IsMilestone || !t.IsActive)
                    continue;
                if (string.IsNullOrWhiteSpace(t.Id))
                    continue;
                output.Add(t);
            }

            return output;
        }

        /// <summary>
        /// Strips a data URL header: "data:image/jpeg;base64,&lt;payload&gt;" becomes
        /// "&lt;payload&gt;". Input without the "data:" prefix, or without a comma, comes back only
        /// trimmed. Blank input gives an empty string.
        /// </summary>
        internal static string NormalizeRawBase64(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            var trimmed = raw.Trim();
            var comma = trimmed.IndexOf(',');
            if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                trimmed = trimmed[(comma + 1)..].Trim();
            return trimmed;
        }

        /// <summary>
        /// A value already in yyyy-MM-dd form is re-emitted as is. Anything else the invariant
        /// culture can parse, such as a value with a time part, is cut down to its date.
        /// Unparseable input returns null, so data_date is sent as JSON null.
        /// </summary>
        internal static string? NormalizePhotoScanDataDate(string? rawDataDate)
        {
            if (string.IsNullOrWhiteSpace(rawDataDate))
                return null;
            var trimmed = rawDataDate.Trim();
            if (DateTime.TryParseExact(trimmed, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var exact))
                return exact.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var generic))
                return generic.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Only a strictly lower proposal counts: 60 → 55 is a regression, 60 → 60 is not.
        /// </summary>
        internal static bool IsPhotoScanDownwardRegression(int currentPct, int proposedPct)
        {
            return proposedPct < currentPct;
        }

        internal static string BuildPhotoScanRequestJson(
            string filename,
            IReadOnlyList<PhotoScanAttachmentInput> attachments,
            IReadOnlyList<ScheduleTaskOption> tasks,
            string? dataDate)
        {
            // Backslashes become forward slashes, so a Windows-style path reaches the server in
            // one form.
            var normalizedFilename = (filename ?? string.Empty).Replace('\\', '/').Trim();
            var attachmentPayload = new List<object>(3);
            if (attachments != null)
            {
                // At most three attachments are sent. Entries skipped for a null value, a
                // non-image MIME type or an empty payload don't use up a slot.
                for (var i = 0; i < attachments.Count && attachmentPayload.Count < 3; i++)
                {
                    var a = attachments[i];
                    if (a == null)
                        continue;
                    var mime = (a.MimeType ?? string.Empty).Trim().ToLowerInvariant();
                    if (!mime.StartsWith("image/", StringComparison.Ordinal))
                        continue;
                    var base64 = NormalizeRawBase64(a.Base64Data);
                    if (string.IsNullOrWhiteSpace(base64))
                        continue;
                    // Default names follow the accepted count, not the input index. If the first
                    // input is a PDF and the second an unnamed image, that image is named
                    // site_photo_1.jpg.
                    attachmentPayload.Add(new
                    {
                        name = string.IsNullOrWhiteSpace(a.Name) ? $"site_photo_{attachmentPayload.Count + 1}.jpg" : a.Name.Trim(),
                        mime_type = mime,
                        data = base64
                    });
                }
            }

            var leafTasks = FilterLeafTasksForPhotoScan(tasks);
            var taskPayload = new List<object>(leafTasks.Count);
            for (var i = 0; i < leafTasks.Count; i++)
            {
                var task = leafTasks[i];
                // NaN and infinite progress become 0 before scaling. An exact 1 stays 1.0 (100%),
                // and 150 becomes 1.5, which clamps to 1.0. Negative values clamp to 0, and the
                // result is rounded to four decimals.
                var raw = double.IsNaN(task.Progress) || double.IsInfinity(task.Progress) ? 0d : task.Progress;
                // Values above 1 are percentages (e.g. 75 → 0.75).
                var prog01 = raw > 1d ? Math.Clamp(raw / 100d, 0d, 1d) : Math.Clamp(raw, 0d, 1d);

                // Do not send summaries, WBS, dates, or visual-QC hints — keep LLM grounded on photo + IDs only.
                taskPayload.Add(new
                {
                    id = task.Id.Trim(),
                    text = string.IsNullOrWhiteSpace(task.Name) ? "Unnamed task" : task.Name.Trim(),
                    progress = Math.Round(prog01, 4),
                    type = "task",
                    is_summary = false
                });
            }
            // The task list is serialized as tasks_context even when empty. An unparseable date
            // gives a null data_date.
            var payload = new
            {
                filename = normalizedFilename,
                attachments = attachmentPayload,
                tasks_context = taskPayload,
                data_date = NormalizePhotoScanDataDate(dataDate)
            };
            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Skips null updates and those with a blank TaskId. Percentages are clamped to 0–100, so
        /// 120 goes out as 100. Null text fields become empty strings. There is no cap on the
        /// number of updates.
        /// </summary>
        internal static string BuildPhotoScanSaveRequestJson(
            string filename,
            string? photoThumb,
            IReadOnlyList<PhotoScanSaveTaskUpdate> taskUpdates,
            string? aiSummary,
            string? dataDate)
        {
            var updates = new List<object>();
            if (taskUpdates != null)
            {
                for (var i = 0; i < taskUpdates.Count; i++)
                {
                    var u = taskUpdates[i];
                    if (u == null || string.IsNullOrWhiteSpace(u.TaskId))
                        continue;
                    updates.Add(new
                    {
                        task_id = u.TaskId.Trim(),
                        task_name = (u.TaskName ?? string.Empty).Trim(),
                        old_pct = Math.Clamp(u.OldPct, 0, 100),
                        new_pct = Math.Clamp(u.NewPct, 0, 100),
                        ai_reason = (u.AiReason ?? string.Empty).Trim()
                    });
                }
            }

            var payload = new
            {
                filename = (filename ?? string.Empty).Replace('\\', '/').Trim(),
                photo_thumb = (photoThumb ?? string.Empty).Trim(),
                task_updates = updates,
                ai_summary = (aiSummary ?? string.Empty).Trim(),
                data_date = NormalizePhotoScanDataDate(dataDate)
            };
            return JsonSerializer.Serialize(payload);
        }

        internal static PhotoScanResult ParsePhotoScanResponse(string rawJson, HttpStatusCode statusCode)
        {
            // Any status outside 200–299 fails here, before the body is parsed. The message is the
            // server's extracted detail when there is one, otherwise the HTTP code.
            if ((int)statusCode < 200 || (int)statusCode >= 300)
            {
                var detail = TryExtractDetail(rawJson);
                var safe = SanitizeAndTruncateError(detail, 300);
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(safe)
                        ? $"Photo scan failed (HTTP {(int)statusCode})."
                        : safe
                };
            }

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "Empty response returned from photo scan service."
                };
            }

            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new PhotoScanResult
                    {
                        Success = false,
                        ErrorMessage = "Unexpected photo scan response payload."
                    };
                }

                // A missing "success" property counts as success. Otherwise only JSON true, or the
                // string "true" in any case, is accepted; false, numbers and other strings fail.
                var success = !root.TryGetProperty("success", out var okEl) ||
                              okEl.ValueKind == JsonValueKind.True ||
                              (okEl.ValueKind == JsonValueKind.String && string.Equals(okEl.GetString(), "true", StringComparison.OrdinalIgnoreCase));
                if (!success)
                {
                    var detail = TryExtractDetail(rawJson);
                    var safe = SanitizeAndTruncateError(detail, 300);
                    return new PhotoScanResult
                    {
                        Success = false,
                        ErrorMessage = string.IsNullOrWhiteSpace(safe) ? "AI photo scan failed." : safe
                    };
                }

                var summary = GetStr(root, "photo_summary", "").Trim();
                var list = new List<PhotoScanMatchDto>();
                // A missing or non-array "matches" still gives success, with an empty list. Rows
                // that aren't objects or have a blank task_id are dropped. A blank task_name
                // becomes "Task " plus the id.
                if (root.TryGetProperty("matches", out var matchesEl) && matchesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in matchesEl.EnumerateArray())
                    {
                        if (row.ValueKind != JsonValueKind.Object)
                            continue;
                        var taskId = GetStr(row, "task_id", "").Trim();
                        if (string.IsNullOrWhiteSpace(taskId))
                            continue;
                        var taskName = GetStr(row, "task_name", "").Trim();
                        var estimated = ParseClampedPercentInt(row, "estimated_progress_pct");
                        var current = ParseClampedPercentInt(row, "current_progress_pct");
                        // A missing confidence defaults to "medium" before normalizing.
                        var confidence = NormalizeConfidence(GetStr(row, "confidence", "medium"));
                        var reason = GetStr(row, "visual_reason", "").Trim();
                        list.Add(new PhotoScanMatchDto
                        {
                            TaskId = taskId,
                            TaskName = string.IsNullOrWhiteSpace(taskName) ? "Task " + taskId : taskName,
                            EstimatedProgressPct = estimated,
                            CurrentProgressPct = current,
                            Confidence = confidence,
                            VisualReason = reason
                        });
                    }
                }

                return new PhotoScanResult
                {
                    Success = true,
                    PhotoSummary = summary,
                    Matches = list
                };
            }
            catch (Exception ex)
            {
                // Malformed JSON ends up here, so callers always get a result object rather than a
                // parse exception.
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "Failed to parse AI photo scan response: " + SanitizeAndTruncateError(ex.Message, 300)
                };
            }
        }

        internal static PhotoScanSaveResult ParsePhotoScanSaveResponse(string rawJson, HttpStatusCode statusCode)
        {
            if ((int)statusCode < 200 || (int)statusCode >= 300)
            {
                var detail = TryExtractDetail(rawJson);
                var safe = SanitizeAndTruncateError(detail, 300);
                return new PhotoScanSaveResult
                {
                    Success = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(safe)
                        ? $"Failed to save photo scan evidence (HTTP {(int)statusCode})."
                        : safe
                };
            }

            // On a 2xx status an empty body is treated as a stored save, and so is a non-object
            // root below. The fixed success text is used for both.
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return new PhotoScanSaveResult
                {
                    Success = true,
                    Detail = "Site photo progress evidence stored successfully."
                };
            }

            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new PhotoScanSaveResult
                    {
                        Success = true,
                        Detail = "Site photo progress evidence stored successfully."
                    };
                }

                // Unlike the scan parser, only JSON true counts as success here; the string "true"
                // makes the save fail. Only the failure detail is sanitized and truncated; a
                // success detail is returned as sent.
                var success = !root.TryGetProperty("success", out var okEl) || okEl.ValueKind == JsonValueKind.True;
                var detail = GetStr(root, "detail", "").Trim();
                if (!success)
                {
                    return new PhotoScanSaveResult
                    {
                        Success = false,
                        ErrorMessage = string.IsNullOrWhiteSpace(detail)
                            ? "Server rejected photo scan evidence save."
                            : SanitizeAndTruncateError(detail, 300)
                    };
                }

                return new PhotoScanSaveResult
                {
                    Success = true,
                    Detail = string.IsNullOrWhiteSpace(detail)
                        ? "Site photo progress evidence stored successfully."
                        : detail
                };
            }
            catch (Exception ex)
            {
                return new PhotoScanSaveResult
                {
                    Success = false,
                    ErrorMessage = "Failed to parse save response: " + SanitizeAndTruncateError(ex.Message, 300)
                };
            }
        }

        /// <summary>JSON int or string.</summary>
        private static int ParseClampedPercentInt(JsonElement el, string propName)
        {
            // A missing property reads as 0, so an absent estimate looks the same as 0%.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(propName, out var v))
                return 0;
            if (v.ValueKind == JsonValueKind.Number)
            {
                // Whole numbers clamp directly: 120 → 100, -5 → 0.
                if (v.TryGetInt32(out var iv))
                    return Math.Clamp(iv, 0, 100);
                // Fractions round half away from zero before clamping: 67.5 → 68, 2.4 → 2.
                if (v.TryGetDouble(out var dv) && !double.IsNaN(dv) && !double.IsInfinity(dv))
                    return Math.Clamp((int)Math.Round(dv, MidpointRounding.AwayFromZero), 0, 100);
            }

            if (v.ValueKind == JsonValueKind.String)
            {
                // String values may carry a trailing percent sign and spaces: " 42.6 % " → "42.6"
                // → 43. A comma decimal separator fails the invariant parse and gives 0.
                var s = (v.GetString() ?? string.Empty).Trim().TrimEnd('%').Trim();
                if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var sd)
                    && !double.IsNaN(sd) && !double.IsInfinity(sd))
                    return Math.Clamp((int)Math.Round(sd, MidpointRounding.AwayFromZero), 0, 100);
            }

            return 0;
        }

        private static string NormalizeConfidence(string raw)
        {
            // Matching ignores case and surrounding spaces, so " HIGH " gives "high". Every other
            // value, including empty, becomes "medium".
            var v = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return v switch
            {
                "high" => "high",
                "low" => "low",
                _ => "medium"
            };
        }

        public async Task<PhotoScanResult> ScanSitePhotoProgressAsync(
            string filename,
            IReadOnlyList<PhotoScanAttachmentInput> attachments,
            IReadOnlyList<ScheduleTaskOption> tasks,
            string? dataDate = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "No project schedule file is linked to this conversation."
                };
            }

            // One usable image is enough to pass this check; the builder then sends up to three.
            // The MIME test here ignores case, while the builder lowercases first, so both accept
            // the same entries.
            if (attachments == null || attachments.Count == 0 || !attachments.Any(a =>
                    a != null &&
                    (a.MimeType ?? string.Empty).Trim().StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(NormalizeRawBase64(a.Base64Data))))
            {
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "No valid site photo attachment provided."
                };
            }

            // The endpoint is the server URL with any trailing slash removed plus the scan path.
            var serverUrl = _auth.ServerUrl.TrimEnd('/');
            var url = serverUrl + "/api/chatbot/photo-scan";
            var bodyJson = BuildPhotoScanRequestJson(filename, attachments, tasks, dataDate);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is linked to the caller's token, so either one cancels the send and the
            // body read.
            timeoutCts.CancelAfter(PhotoScanRequestTimeout);

            try
            {
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                    };
                    return req;
                }, timeoutCts.Token, _mediaHttp, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                // Both 401 and 403 are inspected with notify on. The body is still read and parsed
                // afterwards, so the caller gets a failed result carrying the server's detail or
                // the status code.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, timeoutCts.Token).ConfigureAwait(false);
                var raw = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, timeoutCts.Token).ConfigureAwait(false);
                return ParsePhotoScanResponse(raw, resp.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation the caller asked for is rethrown. This filtered catch must stay
                // before the plain one, or caller cancellation would be reported as a timeout.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation, such as the linked timeout, becomes a friendly timeout
                // result instead of an exception.
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "AI site-photo scan timed out. Please try again with a clearer or smaller photo."
                };
            }
            catch (Exception ex)
            {
                return new PhotoScanResult
                {
                    Success = false,
                    ErrorMessage = "AI site-photo scan failed: " + SanitizeAndTruncateError(ex.Message, 300)
                };
            }
        }

        public async Task<PhotoScanSaveResult> SavePhotoScanEvidenceAsync(
            string filename,
            string? photoThumb,
            IReadOnlyList<PhotoScanSaveTaskUpdate> taskUpdates,
            string? aiSummary,
            string? dataDate = null,
            CancellationToken ct = default)
        {
            // The guard only checks that the list is non-empty. If every entry lacks a task id,
            // the builder still sends an empty task_updates array.
            if (string.IsNullOrWhiteSpace(filename))
            {
                return new PhotoScanSaveResult
                {
                    Success = false,
                    ErrorMessage = "Missing project schedule filename."
                };
            }

            if (taskUpdates == null || taskUpdates.Count == 0)
            {
                return new PhotoScanSaveResult
                {
                    Success = false,
                    ErrorMessage = "Select at least one task update to save."
                };
            }

            var serverUrl = _auth.ServerUrl.TrimEnd('/');
            var url = serverUrl + "/api/chatbot/photo-scan/save";
            var bodyJson = BuildPhotoScanSaveRequestJson(filename, photoThumb, taskUpdates, aiSummary, dataDate);

            try
            {
                // Uses the two-argument SendWithBestTokenAsync call, without _mediaHttp or an
                // extra timeout, so only the caller's token bounds this request.
                using var resp = await SendWithBestTokenAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                    };
                    return req;
                }, ct).ConfigureAwait(false);
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
                var raw = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                return ParsePhotoScanSaveResponse(raw, resp.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller cancellation escapes. Cancellation from any other source falls into
                // the general catch and becomes a failure result.
                throw;
            }
            catch (Exception ex)
            {
                return new PhotoScanSaveResult
                {
                    Success = false,
                    ErrorMessage = "Failed to save photo evidence: " + SanitizeAndTruncateError(ex.Message, 300)
                };
            }
        }

        /// <summary>
        /// Large camera photos are re-encoded to JPEG with a size cap before scanning.
        /// </summary>
        internal static (byte[] Data, string MimeType) PrepareImagePayloadForScan(
            byte[] rawBytes,
            string mimeType,
            int maxDimension = 1600,
            int jpegQuality = 82)
        {
            // A missing or non-image MIME type is relabelled image/jpeg. That label is returned
            // even when the bytes are passed through unchanged.
            var mime = (mimeType ?? string.Empty).Trim().ToLowerInvariant();
            if (!mime.StartsWith("image/", StringComparison.Ordinal))
                mime = "image/jpeg";
            if (rawBytes is not { Length: > 0 })
                return (Array.Empty<byte>(), mime);

            try
            {
                using var inputMs = new MemoryStream(rawBytes, writable: false);
                // OnLoad decodes the whole image up front, so the frame remains usable after the
                // input stream is disposed.
                var decoder = BitmapDecoder.Create(inputMs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return (rawBytes, mime);

                var frame = decoder.Frames[0];
                var needsResize = frame.PixelWidth > maxDimension || frame.PixelHeight > maxDimension;
                // Re-encoding happens when either side exceeds maxDimension or the input is over 2
                // MiB. A small, large-file PNG is still re-encoded to JPEG at full size.
                var needsReencode = needsResize || rawBytes.Length > 2 * 1024 * 1024;
                if (!needsReencode)
                    return (rawBytes, mime);

                BitmapSource toEncode = frame;
                if (needsResize)
                {
                    // The smaller ratio keeps the aspect. With 4000×3000 and 1600, the ratios are
                    // 0.4 and 0.533, so the scale is 0.4 and the output is 1600×1200. Max(1, …)
                    // avoids dividing by zero.
                    var scale = Math.Min(maxDimension / (double)Math.Max(1, frame.PixelWidth), maxDimension / (double)Math.Max(1, frame.PixelHeight));
                    var transformed = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                    transformed.Freeze();
                    toEncode = transformed;
                }

                // Quality is clamped to 40–95. A re-encoded result is always labelled image/jpeg,
                // whatever the input type.
                var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 40, 95) };
                encoder.Frames.Add(BitmapFrame.Create(toEncode));
                using var outMs = new MemoryStream();
                encoder.Save(outMs);
                return (outMs.ToArray(), "image/jpeg");
            }
            catch
            {
                // On any decode or encode error the original bytes go through unchanged.
                return (rawBytes, mime);
            }
        }

        /// <summary>
        /// Returns a small JPEG thumbnail as a data URL.
        /// </summary>
        internal static string CreateJpegThumbnailDataUrl(
            byte[] rawBytes,
            int maxWidth = 160,
            int maxHeight = 120,
            int jpegQuality = 75)
        {
            if (rawBytes is not { Length: > 0 })
                return string.Empty;

            try
            {
                using var inputMs = new MemoryStream(rawBytes, writable: false);
                var decoder = BitmapDecoder.Create(inputMs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return string.Empty;

                var frame = decoder.Frames[0];
                // Target sizes have a floor of 16 pixels, and the scale is capped at 1, so small
                // images are never enlarged. For 1000×2000 into 160×120, the ratios are 0.16 and
                // 0.06, so the scale is 0.06 and the thumbnail is 60×120.
                var scaleX = (double)Math.Max(16, maxWidth) / Math.Max(1, frame.PixelWidth);
                var scaleY = (double)Math.Max(16, maxHeight) / Math.Max(1, frame.PixelHeight);
                var scale = Math.Min(1d, Math.Min(scaleX, scaleY));

                BitmapSource toEncode = frame;
                // Scales within 0.1% of 1 skip the transform and encode the frame as it is.
                if (scale < 0.999)
                {
                    var transformed = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                    transformed.Freeze();
                    toEncode = transformed;
                }

                var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 40, 92) };
                encoder.Frames.Add(BitmapFrame.Create(toEncode));
                using var outMs = new MemoryStream();
                encoder.Save(outMs);
                // Returns the data URL form that NormalizeRawBase64 strips. Empty input or a
                // failed decode gives an empty string instead.
                return "data:image/jpeg;base64," + Convert.ToBase64String(outMs.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
