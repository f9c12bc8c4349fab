/*
 * Turns server JSON into progress-submission and batch card models, and sends authenticated
 * requests through a retry ladder. SendWithBestTokenAsync sends once with the effective token. It
 * may resend once with a sibling token of the same subject, and on a remaining 401 it resends with
 * a token another caller already refreshed or with one it refreshes itself, rebuilding the request
 * through the supplied factory each time. The inspect helpers read a bounded error body, pull out
 * a detail string, clean it for display, store it in LastSyncError, and raise the
 * authentication-rejected events only for 401s or recognised revocation phrases. The static JSON
 * helpers return fallbacks instead of throwing when values are missing, mistyped or encoded as
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Typed HTTP client for the Discuss service.
    /// The client automatically attaches the Bearer token on same-origin requests.
    /// </summary>
    public sealed partial class DiscussApiClient : IDisposable
    {
        /// <summary>
        /// Builds one submission card from a loosely typed server object. No field is required
        /// except a positive submission_id, and every other field falls back to a default when it
        /// is missing or of the wrong type.
        /// </summary>
        public static FieldProgressCardInfo ParseProgressCardElementStatic(JsonElement el)
        {
            if (el.ValueKind != JsonValueKind.Object)
                return null;

            // GetInt accepts a JSON number or a numeric string, so 17 and "17" both yield 17. A
            // missing field, 0, a negative value or a fraction such as 17.5 gives 0 or less, and
            // the card is rejected below.
            var submissionId = GetInt(el, "submission_id", 0);
            if (submissionId <= 0)
                return null;

            // Percent fields other than PlannedPercent turn a missing or unparseable value into 0,
            // while PlannedPercent stays null, so "no plan" differs from "planned 0". Status is
            // trimmed and lower-cased, so " Approved " compares equal to "approved". photo_count
            // is clamped so a negative server value shows as 0.
            return new FieldProgressCardInfo
            {
                SubmissionId = submissionId,
                ScheduleFile = GetStr(el, "schedule_file", ""),
                TaskId = GetStr(el, "task_id", ""),
                TaskName = GetStr(el, "task_name", ""),
                Wbs = GetStr(el, "wbs", ""),
                StatusDate = GetStr(el, "status_date", ""),
                PreviousPercent = GetNullableDoubleProp(el, "previous_percent") ?? 0d,
                ProposedPercent = GetNullableDoubleProp(el, "proposed_percent") ?? 0d,
                PlannedPercent = GetNullableDoubleProp(el, "planned_percent"),
                DeltaPercent = GetNullableDoubleProp(el, "delta_percent") ?? 0d,
                Status = GetStr(el, "status", "pending").Trim().ToLowerInvariant(),
                StatusLabel = GetStr(el, "status_label", "Pending PM Review"),
                SubmittedBy = GetStr(el, "submitted_by", ""),
                SubmitterRole = GetStr(el, "submitter_role", ""),
                ReviewedBy = GetNullableStrProp(el, "reviewed_by"),
                ReviewedAt = GetNullableStrProp(el, "reviewed_at"),
                ReviewNotes = GetNullableStrProp(el, "review_notes"),
                Notes = GetNullableStrProp(el, "notes"),
                DelayCategory = GetNullableStrProp(el, "delay_category"),
                DelayReason = GetNullableStrProp(el, "delay_reason"),
                PhotoCount = Math.Max(0, GetInt(el, "photo_count", 0)),
                PhotoUrl = GetNullableStrProp(el, "photo_url"),
                HasQuantityTracking = GetBool(el, "has_quantity_tracking", false),
                ActualQuantity = GetNullableDoubleProp(el, "actual_quantity"),
                TotalQuantity = GetNullableDoubleProp(el, "total_quantity"),
                Unit = GetNullableStrProp(el, "unit"),
                UpdatedAtMs = GetLong(el, "updated_at_ms", 0L),
            };
        }

        /// <summary>
        /// Builds a batch card keyed by a non-blank batch_id, with filtered id lists, whatever
        /// preview rows the server sent, and counts clamped at zero.
        /// </summary>
        public static ProgressBatchCardInfo ParseProgressBatchCardElementStatic(JsonElement el)
        {
            if (el.ValueKind != JsonValueKind.Object)
                return null;

            // The id is trimmed before the blank check, so an all-space batch_id is rejected the
            // same as a missing one.
            var batchId = GetStr(el, "batch_id", "").Trim();
            if (string.IsNullOrWhiteSpace(batchId))
                return null;

            var submissionIds = new List<int>();
            if (el.TryGetProperty("submission_ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in idsEl.EnumerateArray())
                {
                    // Only positive integers that fit in an Int32 are kept. For [4, 0, "5", 6.5,
                    // 7] the list becomes [4, 7], because strings and fractions are skipped rather
                    // than parsed.
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var id) && id > 0)
                        submissionIds.Add(id);
                }
            }

            var pendingIds = new List<int>();
            if (el.TryGetProperty("pending_submission_ids", out var pendingEl) && pendingEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in pendingEl.EnumerateArray())
                {
                    // Uses the same filter as submission_ids. The two lists are read
                    // independently, so nothing here checks that the pending ids are a subset of
                    // submission_ids.
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var id) && id > 0)
                        pendingIds.Add(id);
                }
            }

            var previews = new List<ProgressBatchPreviewItem>();
            if (el.TryGetProperty("preview_items", out var previewEl) && previewEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in previewEl.EnumerateArray())
                {
                    // Non-object entries are skipped. Unlike the card id lists, a preview row's
                    // submission_id is not filtered and may come through as 0.
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    previews.Add(new ProgressBatchPreviewItem
                    {
                        SubmissionId = GetInt(item, "submission_id", 0),
                        TaskId = GetStr(item, "task_id", ""),
                        Wbs = GetStr(item, "wbs", ""),
                        TaskName = GetStr(item, "task_name", ""),
                        PreviousPercent = GetNullableDoubleProp(item, "previous_percent") ?? 0d,
                        ProposedPercent = GetNullableDoubleProp(item, "proposed_percent") ?? 0d,
                        DeltaPercent = GetNullableDoubleProp(item, "delta_percent") ?? 0d,
                        Status = GetStr(item, "status", "pending").Trim().ToLowerInvariant(),
                    });
                }
            }

            // Every count is clamped to at least 0, so a negative server value never reaches the
            // model. MoreCount is taken as sent, not derived from TotalCount minus the preview
            // rows.
            return new ProgressBatchCardInfo
            {
                BatchId = batchId,
                ScheduleFile = GetStr(el, "schedule_file", ""),
                ProjectName = GetStr(el, "project_name", ""),
                StatusDate = GetStr(el, "status_date", ""),
                SubmittedBy = GetStr(el, "submitted_by", ""),
                TotalCount = Math.Max(0, GetInt(el, "total_count", 0)),
                PendingCount = Math.Max(0, GetInt(el, "pending_count", 0)),
                ApprovedCount = Math.Max(0, GetInt(el, "approved_count", 0)),
                AppliedCount = Math.Max(0, GetInt(el, "applied_count", 0)),
                RejectedCount = Math.Max(0, GetInt(el, "rejected_count", 0)),
                PhotoCount = Math.Max(0, GetInt(el, "photo_count", 0)),
                DelayCount = Math.Max(0, GetInt(el, "delay_count", 0)),
                AvgDeltaPercent = GetNullableDoubleProp(el, "avg_delta_percent") ?? 0d,
                Status = GetStr(el, "status", "pending").Trim().ToLowerInvariant(),
                StatusLabel = GetStr(el, "status_label", "Pending PM Review"),
                ReviewedBy = GetNullableStrProp(el, "reviewed_by"),
                SubmissionIds = submissionIds,
                PendingSubmissionIds = pendingIds,
                PreviewItems = previews,
                MoreCount = Math.Max(0, GetInt(el, "more_count", 0)),
                UpdatedAtMs = GetLong(el, "updated_at_ms", 0L),
            };
        }

        private static string GetNullableStrProp(JsonElement el, string prop)
        {
            // Returns null for a missing property, a non-string value (including a number) or a
            // blank string, and otherwise the trimmed text, so both "  " and JSON null map to
            // null.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p))
                return null;
            if (p.ValueKind == JsonValueKind.String)
            {
                var s = p.GetString();
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            return null;
        }

        private static double? GetNullableDoubleProp(JsonElement el, string prop)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p))
                return null;
            // A JSON number is taken directly. A string is parsed with the invariant culture, so
            // "12.5" gives 12.5 while "12,5" gives null.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) && !double.IsNaN(d))
                return d;
            // NaN is checked here because double.TryParse accepts the text "NaN" under
            // NumberStyles.Float. Such a value becomes null instead of a NaN percent.
            if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ds) && !double.IsNaN(ds))
                return ds;
            return null;
        }

        internal static string ParseReplyPreviewSenders(JsonElement el)
        {
            // Accepts either one preformatted string, returned trimmed, or an array of names. Any
            // other kind, or a missing property, gives an empty string.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("reply_preview_senders", out var prop))
                return string.Empty;
            if (prop.ValueKind == JsonValueKind.String)
                return prop.GetString()?.Trim() ?? string.Empty;
            if (prop.ValueKind == JsonValueKind.Array)
            {
                var names = new List<string>();
                // Names are trimmed and de-duplicated case-insensitively in first-seen order, then
                // capped at three: ["Ann", "ann", " Bob ", "Cy", "Dee"] gives "Ann, Bob, Cy".
                // Skipped and duplicate items do not count toward the cap.
                foreach (var item in prop.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var v = item.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(v) && !names.Contains(v, StringComparer.OrdinalIgnoreCase))
                        names.Add(v);
                    if (names.Count >= 3) break;
                }
                return string.Join(", ", names);
            }
            return string.Empty;
        }

        internal static Dictionary<string, List<string>> ParseReactions(JsonElement el)
        {
            // Maps each reaction key, compared ordinally, to the non-blank user strings under it.
            // A missing or non-object "reactions" yields an empty dictionary, never null.
            var reactions = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("reactions", out var prop) || prop.ValueKind != JsonValueKind.Object)
                return reactions;
            foreach (var entry in prop.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Array) continue;
                var users = new List<string>();
                foreach (var item in entry.Value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var v = item.GetString();
                    if (!string.IsNullOrWhiteSpace(v))
                        users.Add(v);
                }
                // Keys whose array holds no usable name are left out, so {"like": [""], "ok":
                // ["amy"]} gives only "ok". Duplicate names within one list are kept as sent.
                if (users.Count > 0)
                    reactions[entry.Name] = users;
            }
            return reactions;
        }

        // ──────────────────────────────────────────────────────────────────────

        private async Task<HttpResponseMessage> SendWithBestTokenAsync(
            Func<HttpRequestMessage> buildRequest,
            CancellationToken ct,
            HttpClient clientOverride = null,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            // Auth state is captured before the first send. The generation, user and server
            // snapshot lets the 401 branch below tell whether another caller changed the session
            // while this request was in flight.
            var client = clientOverride ?? _http;
            var reqAuthGen = _auth.AuthGeneration;
            var reqUser = _auth.Username;
            var reqServer = _auth.ServerUrl;

            var primary = _auth.EffectiveToken;
            // The secondary is whichever of the session and license tokens is not the primary. It
            // is used only when DiscussAuthService.TokensShareSubject returns true for the pair;
            // otherwise it is blanked and the secondary retry is skipped.
            var secondaryCandidate = string.Equals(primary, _auth.SessionToken, StringComparison.Ordinal)
                ? _auth.LicenseToken
                : _auth.SessionToken;
            var secondary = DiscussAuthService.TokensShareSubject(primary, secondaryCandidate)
                ? secondaryCandidate
                : string.Empty;

            // buildRequest is called again for every attempt because HttpClient will not send the
            // same HttpRequestMessage twice. At most three sends happen: primary, one secondary,
            // and one with a newer or refreshed token.
            using var req = buildRequest();
            ApplyAuthAndTenantHeaders(req, primary);
            var resp = await client.SendAsync(req, completionOption, ct).ConfigureAwait(false);

            var retriedSecondary = false;
            // Tokens are swapped only on same-origin requests, because ApplyAuthAndTenantHeaders
            // attaches no token elsewhere, so resending a foreign request with another token would
            // change nothing.
            if (IsSameServerOriginRequest(req) && await ShouldRetryWithSecondaryAsync(resp, secondary, primary, ct).ConfigureAwait(false))
            {
                retriedSecondary = true;
                // Each superseded response is disposed before it is replaced. The caller owns
                // whichever response is finally returned and must dispose it.
                resp.Dispose();

                using var retryReq = buildRequest();
                ApplyAuthAndTenantHeaders(retryReq, secondary);
                resp = await client.SendAsync(retryReq, completionOption, ct).ConfigureAwait(false);
            }

            // Only a 401 that is still there after the optional secondary retry reaches this
            // branch. Any 403 is returned as is.
            if (IsSameServerOriginRequest(req) && resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A changed AuthGeneration means another request refreshed or logged out in the
                // meantime, so this branch reuses that outcome instead of starting a second
                // refresh.
                if (_auth.AuthGeneration != reqAuthGen)
                {
                    // Another request already refreshed or logged out. Retry with the new token once.
                    var latest = _auth.HasAnyToken
                        && string.Equals(_auth.Username, reqUser, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(_auth.ServerUrl, reqServer, StringComparison.OrdinalIgnoreCase)
                        ? _auth.EffectiveToken
                        : string.Empty;
                    // The newer token is tried only when it is non-blank, differs from the
                    // rejected primary and was not already sent as the secondary; otherwise the
                    // 401 is returned. It is read only while user and server still match, so a
                    // request begun for one account is never resent under another.
                    if (!string.IsNullOrWhiteSpace(latest)
                        && !string.Equals(latest, primary, StringComparison.Ordinal)
                        && !(retriedSecondary && string.Equals(latest, secondary, StringComparison.Ordinal)))
                    {
                        resp.Dispose();
                        using var retryReq = buildRequest();
                        ApplyAuthAndTenantHeaders(retryReq, latest);
                        resp = await client.SendAsync(retryReq, completionOption, ct).ConfigureAwait(false);
                    }
                }
                else if (_auth.HasRefreshToken || !string.IsNullOrWhiteSpace(primary))
                {
                    // A refresh is attempted only when the generation is unchanged, so the first
                    // caller to see the 401 does it. A failed refresh, or one that leaves no
                    // effective token, returns the original 401 response.
                    if (await _auth.TryRefreshSessionAsync(ct).ConfigureAwait(false))
                    {
                        var refreshedToken = _auth.EffectiveToken;
                        if (!string.IsNullOrWhiteSpace(refreshedToken))
                        {
                            resp.Dispose();
                            using var retryReq = buildRequest();
                            ApplyAuthAndTenantHeaders(retryReq, refreshedToken);
                            resp = await client.SendAsync(retryReq, completionOption, ct).ConfigureAwait(false);
                        }
                    }
                }
            }

            return resp;
        }

        private bool IsSameServerOriginRequest(HttpRequestMessage request)
        {
            // A request without an absolute URI resolves against the client's base address, so it
            // is treated as same origin and gets the credentials.
            if (request.RequestUri is null || !request.RequestUri.IsAbsoluteUri)
                return true; // Relative path; always same origin

            return IsSameServerOrigin(request.RequestUri.AbsoluteUri);
        }

        internal void ApplyAuthAndTenantHeaders(HttpRequestMessage request, string token)
        {
            // For other origins neither the bearer token nor the company header is attached.
            if (!IsSameServerOriginRequest(request))
                return;

            // A blank token leaves Authorization unset but still lets the company header through
            // below.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var companyId = _auth.GetActiveCompanyHeaderValue();
            // An X-Company-Id already set by the request builder is kept rather than overwritten.
            // TryAddWithoutValidation skips header format checks on the value.
            if (!string.IsNullOrEmpty(companyId) && !request.Headers.Contains("X-Company-Id"))
                request.Headers.TryAddWithoutValidation("X-Company-Id", companyId);
        }

        private static async Task<bool> ShouldRetryWithSecondaryAsync(
            HttpResponseMessage resp,
            string secondary,
            string primary,
            CancellationToken ct)
        {
            // There is no retry without a distinct secondary token. A 401 always qualifies, while
            // a 403 qualifies only when its body carries an account or token phrase, so a plain
            // permission 403 is returned without a second send.
            if (string.IsNullOrWhiteSpace(secondary) || string.Equals(secondary, primary, StringComparison.Ordinal))
                return false;

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return true; // expired/invalid token is not account-level revocation

            if (resp.StatusCode != HttpStatusCode.Forbidden)
                return false;

            // A body that cannot be read comes back as an empty string, which matches no phrase
            // and therefore means no retry.
            var body = await SafeReadBodyAsync(resp, ct).ConfigureAwait(false);
            return LooksLikeAccountOrTokenAuthRejection(body);
        }

        /// <summary>
        /// Inspect a pair of 401/403 responses (mobile + desktop URLs).
        /// If either indicates an account-level revocation, raise the global
        /// authentication rejected event so the UI can gracefully log out.
        /// </summary>
        private async Task InspectPairAuthFailureAsync(
            HttpResponseMessage mobileResp,
            HttpResponseMessage desktopResp,
            CancellationToken ct)
        {
            // A side counts as an auth failure on either 401 or 403. Both sides must fail that way
            // before a forced logout is considered at all.
            var mobAuth = mobileResp.StatusCode == HttpStatusCode.Unauthorized
                       || mobileResp.StatusCode == HttpStatusCode.Forbidden;
            var deskAuth = desktopResp.StatusCode == HttpStatusCode.Unauthorized
                        || desktopResp.StatusCode == HttpStatusCode.Forbidden;
            // Both bodies are read first so the desktop detail can be preferred, with the mobile
            // detail as fallback. An unreadable body becomes empty.
            var dBody = await SafeReadBodyAsync(desktopResp, ct).ConfigureAwait(false);
            var mBody = await SafeReadBodyAsync(mobileResp, ct).ConfigureAwait(false);

            // Build the best human-readable detail.
            var rawDetail = TryExtractDetail(dBody) ?? TryExtractDetail(mBody);
            var friendlyDetail = SanitizeAndTruncateError(rawDetail, 300);

            if (mobAuth && deskAuth)
            {
                // Only treat as account-level revocation when HTTP 401 or a
                // recognised revocation phrase is present.  A generic 403
                // (IP, CSRF, scope …) must NOT trigger a forced logout.
                var authRejected = desktopResp.StatusCode == HttpStatusCode.Unauthorized
                    || LooksLikeAccountOrTokenAuthRejection(friendlyDetail + " " + dBody + " " + mBody);
                if (authRejected)
                {
                    // isHard is set when the combined text names a deactivated or unapproved
                    // account, or when the last refresh already reported a hard revocation. It
                    // travels to the detailed event with the message.
                    var isHard = LooksLikeHardAccountRevocation(friendlyDetail + " " + dBody + " " + mBody)
                              || _auth.LastRefreshWasHardRevocation;
                    // When the server gave no readable detail, the stored message falls back to
                    // the desktop status, for example "Server rejected credentials (401)".
                    // Otherwise a non-auth failure is stored as e.g. "HTTP 500 / 401".
                    var stickyDetail = string.IsNullOrWhiteSpace(friendlyDetail)
                        ? $"Server rejected credentials ({(int)desktopResp.StatusCode})"
                        : friendlyDetail;
                    LastSyncError = stickyDetail;
                    RaiseAuthRejected(stickyDetail, isHard);
                    return;
                }
            }

            // Normal error (transient 5xx, network)
            LastSyncError = !string.IsNullOrWhiteSpace(friendlyDetail)
                ? friendlyDetail
                : $"HTTP {(int)desktopResp.StatusCode} / {(int)mobileResp.StatusCode}";
        }

        /// <summary>
        /// Variant used for helpers that only have a single HttpResponseMessage.
        /// </summary>
        private async Task InspectSingleAuthFailureAsync(HttpResponseMessage resp, CancellationToken ct, bool hardRevocationOnlyOn403 = false)
        {
            // Reads the bounded body, then applies the same rules as the body-only overload.
            var body = await SafeReadBodyAsync(resp, ct);
            InspectSingleAuthFailureFromBody(resp.StatusCode, body, hardRevocationOnlyOn403);
        }

        private void InspectSingleAuthFailureFromBody(HttpStatusCode statusCode, string body, bool hardRevocationOnlyOn403 = false)
        {
            // The cleaned detail is joined with the raw body, so phrase matching sees both the
            // display text and anything outside the detail field.
            var rawDetail = TryExtractDetail(body);
            var friendlyDetail = SanitizeAndTruncateError(rawDetail, 300);
            var combined = friendlyDetail + " " + body;
            // A 401 always counts as rejection. For a 403, hardRevocationOnlyOn403 narrows the
            // test to deactivation and approval phrases (or a prior hard revocation), while the
            // default also accepts revoked, expired and invalid session or token phrases. Example:
            // a 403 whose body says "Token expired" rejects by default but not with the flag set.
            var authRejected = statusCode == HttpStatusCode.Unauthorized
                || (statusCode == HttpStatusCode.Forbidden
                    && (hardRevocationOnlyOn403
                        ? LooksLikeHardAccountRevocation(combined) || _auth.LastRefreshWasHardRevocation
                        : ShouldTriggerGlobalAuthRejection(statusCode, combined)));

            if (authRejected)
            {
                // isHard is computed the same way for every status, so a 401 whose body says
                // "account deactivated" is also reported as hard.
                var isHard = LooksLikeHardAccountRevocation(combined) || _auth.LastRefreshWasHardRevocation;
                var stickyDetail = string.IsNullOrWhiteSpace(friendlyDetail)
                    ? $"Server rejected credentials ({(int)statusCode})"
                    : friendlyDetail;
                // LastSyncError is set before the events fire, so handlers that read it see the
                // rejection detail.
                LastSyncError = stickyDetail;
                RaiseAuthRejected(stickyDetail, isHard);
            }
            else
            {
                // Without a rejection only the message is stored, for example "HTTP 503" when the
                // body had no detail.
                LastSyncError = !string.IsNullOrWhiteSpace(friendlyDetail)
                    ? friendlyDetail
                    : $"HTTP {(int)statusCode}";
            }
        }

        private void RaiseAuthRejected(string detail, bool isHardRevocation)
        {
            // The detailed event fires before the string-only one. Both run synchronously on the
            // calling thread, so a handler that throws stops the second from running.
            AuthenticationRejectedDetailed?.Invoke(this, new AuthRejectionInfo(detail, isHardRevocation));
            AuthenticationRejected?.Invoke(this, detail);
        }

        /// <summary>True when <paramref name="text"/> indicates the account/session is gone on the server.</summary>
        internal static bool LooksLikeHardAccountRevocation(string text)
        {
            // Matching is a substring test on lower-cased text, so "Your Account Has Been
            // Deactivated." matches. The paid_plan_required code vetoes a match even when another
            // listed phrase appears in the same text.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var needle = text.ToLowerInvariant();
            // Plan gate is NOT logout, even though it may say "pay".
            if (needle.Contains("paid_plan_required", StringComparison.Ordinal))
                return false;

            // The underscore forms cover machine-readable codes. "not approved" and "unapproved"
            // match anywhere in the text, inside longer sentences too.
            return needle.Contains("account deactivated", StringComparison.Ordinal)
                || needle.Contains("user deactivated", StringComparison.Ordinal)
                || needle.Contains("account is deactivated", StringComparison.Ordinal)
                || needle.Contains("account has been deactivated", StringComparison.Ordinal)
                || needle.Contains("user is inactive", StringComparison.Ordinal)
                || needle.Contains("account is inactive", StringComparison.Ordinal)
                || needle.Contains("account inactive", StringComparison.Ordinal)
                || needle.Contains("not approved", StringComparison.Ordinal)
                || needle.Contains("pending approval", StringComparison.Ordinal)
                || needle.Contains("unapproved", StringComparison.Ordinal)
                || needle.Contains("account_deactivated", StringComparison.Ordinal)
                || needle.Contains("user_unapproved", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when the HTTP response indicates a session-level auth failure.
        /// Kept explicit so credential/CSRF/IP 403s do not eject users.
        /// </summary>
        internal static bool ShouldTriggerGlobalAuthRejection(HttpStatusCode statusCode, string detailAndBody)
        {
            // A 401 counts as a session failure without reading the body. Only a 403 goes through
            // the phrase test, and every other status returns false.
            if (statusCode == HttpStatusCode.Unauthorized)
                return true;
            if (statusCode != HttpStatusCode.Forbidden)
                return false;
            return LooksLikeAccountOrTokenAuthRejection(detailAndBody);
        }

        private static async Task<string> SafeReadBodyAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            try
            {
                // The read is capped at MaxErrorBodyBytes. Any failure, including cancellation,
                // yields an empty string, so callers need no exception handling here.
                return await ReadBoundedStringAsync(resp.Content, MaxErrorBodyBytes, ct);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when a 403 response body indicates the session/token is no longer valid on the server.
        /// Paid-plan gates and other permission 403s must not match.
        /// </summary>
        internal static bool LooksLikeAccountOrTokenAuthRejection(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // The text is lower-cased once. The plan-gate veto runs before the hard-revocation
            // check, so a paid_plan_required 403 never counts as rejection.
            var needle = text.ToLowerInvariant();

            // Excel plan gate is HTTP 403 with code paid_plan_required — not account deactivation.
            if (needle.Contains("paid_plan_required", StringComparison.Ordinal))
                return false;

            // Any hard revocation is also an auth rejection. The list below adds session, token,
            // license and device phrases, which point at a lost credential rather than a lost
            // account.
            if (LooksLikeHardAccountRevocation(text))
                return true;

            return needle.Contains("account deactivated", StringComparison.Ordinal)
                || needle.Contains("user deactivated", StringComparison.Ordinal)
                || needle.Contains("account is deactivated", StringComparison.Ordinal)
                || needle.Contains("user is inactive", StringComparison.Ordinal)
                || needle.Contains("account is inactive", StringComparison.Ordinal)
                || needle.Contains("account inactive", StringComparison.Ordinal)
                || needle.Contains("not approved", StringComparison.Ordinal)
                || needle.Contains("unapproved", StringComparison.Ordinal)
                || needle.Contains("session revoked", StringComparison.Ordinal)
                || needle.Contains("token revoked", StringComparison.Ordinal)
                || needle.Contains("session expired", StringComparison.Ordinal)
                || needle.Contains("token expired", StringComparison.Ordinal)
                || needle.Contains("invalid token", StringComparison.Ordinal)
                || needle.Contains("invalid session", StringComparison.Ordinal)
                || needle.Contains("license revoked", StringComparison.Ordinal)
                || needle.Contains("device revoked", StringComparison.Ordinal)
                || needle.Contains("account_deactivated", StringComparison.Ordinal)
                || needle.Contains("session_revoked", StringComparison.Ordinal)
                || needle.Contains("token_revoked", StringComparison.Ordinal);
        }

        internal static string TryExtractDetail(string json)
        {
            try
            {
                // Only a body whose first non-space character is '{' is parsed, so HTML and
                // plain-text error pages return null without an exception.
                if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    return null;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // detail is preferred over message, and each must be a string. An object or array
                // detail falls through to message and then to null.
                if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                    return d.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    return m.GetString();
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged and treated as having no detail.
                DiscussDiagnosticLogger.TraceSwallowed("api", "try_extract_detail", ex);
            }
            return null;
        }

        /// <summary>
        /// Sanitizes control characters from the raw error string and truncates it to a
        /// readable length (<paramref name="maxLen"/> characters) suitable for display
        /// in a Windows MessageBox.  Detects HTML pages and replaces them with a generic
        /// message so users don't see raw Nginx/Cloudflare HTML pages.
        /// </summary>
        internal static string SanitizeAndTruncateError(string raw, int maxLen = 300)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            // Detect general HTML pages
            var trimmed = raw.Trim();
            // HTML detection looks only at the start of the trimmed text. A full page is replaced
            // wholesale, while text that merely contains markup passes through.
            if (trimmed.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            {
                return "Server returned an unexpected HTML error page.";
            }

            var sb = new System.Text.StringBuilder(Math.Min(trimmed.Length, maxLen));
            var lastWasSpace = false;
            // Each run of control characters becomes one space, and a control character right
            // after a literal space adds nothing. With maxLen 5, "ab\r\ncdefg" builds "ab cd" and
            // stops at length 5; since the input was longer, the result is "ab cd...".
            foreach (var c in trimmed)
            {
                if (char.IsControl(c))
                {
                    // Collapse any control run into one space
                    if (!lastWasSpace)
                    {
                        sb.Append(' ');
                        lastWasSpace = true;
                    }
                    continue;
                }

                sb.Append(c);
                lastWasSpace = c == ' ';

                // Check length while building
                if (sb.Length >= maxLen)
                    break;
            }

            // The ellipsis is added only when the trimmed result still has maxLen characters, so
            // the returned text can be up to maxLen + 3 long. A cut that ends on a space loses
            // that space in the trim and shows no "...".
            var result = sb.ToString().Trim();
            return (trimmed.Length > maxLen && result.Length >= maxLen)
                ? result + "..."
                : result;
        }

        /// <summary>
        /// Basename only + strip remaining header-hostile characters (CR, LF, ", ;, …).
        /// </summary>
        private static string SanitizeUploadFileName(string fileName)
        {
            // Path.GetFileName drops any directory part, so "C:\temp\site;log.png" becomes
            // "site_log.png" after the character pass. A name that is empty at this point becomes
            // "attachment.bin".
            var baseName = Path.GetFileName((fileName ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(baseName))
                return "attachment.bin";

            var sb = new StringBuilder(baseName.Length);
            foreach (var c in baseName)
            {
                // Control characters, quotes, semicolons and both slash kinds are replaced with
                // underscores rather than removed, so the name keeps its length and extension.
                if (char.IsControl(c) || c is '"' or ';' or '\\' or '/' or '\0')
                    sb.Append('_');
                else
                    sb.Append(c);
            }

            // Leading and trailing dots and spaces are trimmed, so "..." collapses to
            // "attachment.bin" and ".env" becomes "env".
            var cleaned = sb.ToString().Trim('.', ' ');
            return string.IsNullOrWhiteSpace(cleaned) ? "attachment.bin" : cleaned;
        }

        /// <summary>
        /// Allow-list for extra headers on an upload: exactly Content-Type and Content-MD5, plus
        /// any name starting with x-amz-, all compared case-insensitively.
        /// </summary>
        private static bool IsAllowedUploadHeaderName(string name) =>
            name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Content-MD5", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("x-amz-", StringComparison.OrdinalIgnoreCase);

        internal static string GuessMimeType(string fileName)
        {
            // The extension is lower-cased first, so "Site.JPG" maps to image/jpeg. A name with no
            // extension or an unknown one gets application/octet-stream.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                // Images
                ".png"             => "image/png",
                ".jpg" or ".jpeg"
                                   => "image/jpeg",
                ".jfif"            => "image/jpeg",
                ".webp"            => "image/webp",
                ".gif"             => "image/gif",
                // Audio
                ".m4a"             => "audio/mp4",
                ".aac"             => "audio/aac",
                ".mp3"             => "audio/mpeg",
                ".wav"             => "audio/wav",
                ".ogg" or ".opus"  => "audio/ogg",
                // Video
                ".mp4"             => "video/mp4",
                ".mov"             => "video/quicktime",
                ".m4v"             => "video/x-m4v",
                ".mkv"             => "video/x-matroska",
                ".webm"            => "video/webm",
                // Documents — PDF
                ".pdf"             => "application/pdf",
                // Documents — Excel / Word / PowerPoint
                ".xlsx"            => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".xlsm"            => "application/vnd.ms-excel.sheet.macroEnabled.12",
                ".xlsb"            => "application/vnd.ms-excel.sheet.binary.macroEnabled.12",
                ".xls"             => "application/vnd.ms-excel",
                ".docx"            => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".doc"             => "application/msword",
                ".pptx"            => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".ppt"             => "application/vnd.ms-powerpoint",
                // Text / Data
                ".csv"             => "text/csv",
                ".txt" or ".log"   => "text/plain",
                ".json"            => "application/json",
                ".xml"             => "application/xml",
                // Project / CAD
                ".mpp" or ".mpt"   => "application/vnd.ms-project",
                ".dwg" or ".dxf"   => "application/acad",
                // Archives
                ".zip"             => "application/zip",
                ".rar"             => "application/vnd.rar",
                ".7z"              => "application/x-7z-compressed",
                _                  => "application/octet-stream"
            };
        }

        // ── JSON helpers ───────────────────────────────────────────────

        private static string GetStr(JsonElement el, string prop, string fallback = "")
        {
            // Strings are returned untrimmed, and a number comes back as its raw JSON text, so
            // 1.50 gives "1.50" and 42 gives "42". Booleans, null, objects and arrays give the
            // fallback.
            if (el.ValueKind != JsonValueKind.Object) return fallback;
            return el.TryGetProperty(prop, out var p) ? p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? fallback,
                JsonValueKind.Number => p.GetRawText(),
                _                   => fallback,
            } : fallback;
        }

        private static int GetInt(JsonElement el, string prop, int fallback = 0)
        {
            // A JSON number must be an integer within Int32 range, so 3.7 or 3000000000 give the
            // fallback. A numeric string such as "12" is parsed instead.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p)) return fallback;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i)) return i;
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s)) return s;
            return fallback;
        }

        private static long GetLong(JsonElement el, string prop, long fallback = 0)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p)) return fallback;
            // Applies the same rules as GetInt widened to Int64, so millisecond values beyond
            // Int32 range, such as updated_at_ms, still parse.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var i)) return i;
            if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out var s)) return s;
            return fallback;
        }

        private static double GetDouble(JsonElement el, string prop, double fallback = 0)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p)) return fallback;
            // Unlike GetNullableDoubleProp, this returns NaN for the string "NaN" instead of the
            // fallback, because the parsed value is not checked.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var value)) return value;
            if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
            return fallback;
        }

        private static long? GetNullableLong(JsonElement el, string prop)
        {
            // Returns null, not 0, when the property is missing or is neither an Int64 number nor
            // a parseable string, so absence stays distinct from zero.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var p)) return null;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var i)) return i;
            if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out var s)) return s;
            return null;
        }
    }
}
