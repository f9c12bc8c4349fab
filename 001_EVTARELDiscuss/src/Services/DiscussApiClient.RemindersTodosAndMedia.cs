/*
 * Fetches message reminders and the to-do list from the discussion server, and opens media
 * downloads. Requests to the server itself go through SendWithBestTokenAsync. JSON replies are
 * read with ReadBoundedStringAsync, capped at MaxJsonResponseBytes, before parsing, and 401 or 403
 * replies go to InspectSingleAuthFailureAsync before failure is reported. On failure, reminders
 * return an empty list, to-dos return Ok false with a sanitized message, and media returns null.
 * The media path follows redirects by hand so each hop's host can be checked, and only same-origin
 * hops go through SendWithBestTokenAsync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// HTTP client for the EVTAREL discuss API used by the EVTAREL Discuss app.
    /// </summary>
    public sealed partial class DiscussApiClient : IDisposable
    {
        #region Reminders and To-Dos

        /// <summary>
        /// Fetch message reminders changed since <paramref name="sinceMs"/>.
        /// Returns an empty list when not connected, on HTTP failure or on an
        /// unreadable response.
        /// </summary>
        public async Task<List<DiscussMessageReminder>> FetchMessageRemindersAsync(
            long sinceMs,
            bool includeDone,
            int limit,
            CancellationToken ct = default)
        {
            var reminders = new List<DiscussMessageReminder>();
            // Without any token or a server URL there is nothing to ask, so the empty list comes
            // back without a request.
            if (!_auth.HasAnyToken || string.IsNullOrWhiteSpace(_auth.ServerUrl))
            {
                return reminders;
            }

            var url = BuildDiscussionRemindersUrl(_auth.ServerUrl, sinceMs, includeDone, limit);
            // The request is passed as a factory because an HttpRequestMessage can be sent only
            // once, so a fresh one can be built for each send.
            using var response = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);

            // Every non-success status yields the empty list, and only 401 and 403 are inspected
            // first.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(response, ct, false).ConfigureAwait(false);
                }
                return reminders;
            }

            // The body is read with a size cap, so an oversized reply is not buffered whole, and a
            // blank body means no reminders.
            var body = await ReadBoundedStringAsync(response.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body)) return reminders;

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Only an object holding a "reminders" array is read, and any other shape yields
                // the empty list.
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("reminders", out var remindersArray) &&
                    remindersArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in remindersArray.EnumerateArray())
                    {
                        var reminder = ParseReminderElementStatic(item);
                        // Items that ParseReminderElementStatic turns into null are skipped, not
                        // treated as errors.
                        if (reminder != null) reminders.Add(reminder);
                    }
                }
            }
            catch (Exception)
            {
                // unreadable payload — keep whatever was parsed so far
            }
            return reminders;
        }

        /// <summary>
        /// Fetch the user's To-Do list. On failure Ok is false and ErrorMessage
        /// holds a short, sanitized reason.
        /// </summary>
        public async Task<(bool Ok, List<DiscussTodoItem> Todos, string? ServerTime, string ErrorMessage)> FetchTodosAsync(
            CancellationToken ct = default)
        {
            var url = _auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/todos";
            try
            {
                using var response = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);

                // Auth failures are inspected but not returned early, so they fall through to the
                // non-success branch below.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(response, ct, false).ConfigureAwait(false);
                }

                // The body is read before the status check because error replies carry the detail
                // shown to the user.
                var body = await ReadBoundedStringAsync(response.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A 500 reply whose body yields no detail returns "Failed to load To-Dos (HTTP
                    // 500)."; otherwise the extracted detail, passed through
                    // SanitizeAndTruncateError with a limit of 300, is returned.
                    var detail = SanitizeAndTruncateError(TryExtractDetail(body), 300);
                    return (false, new List<DiscussTodoItem>(), null,
                        string.IsNullOrWhiteSpace(detail)
                            ? $"Failed to load To-Dos (HTTP {(int)response.StatusCode})."
                            : detail);
                }

                var todos = new List<DiscussTodoItem>();
                string? serverTime = null;
                // An empty success body is still Ok, with no items and a null server time, while a
                // malformed body throws from JsonDocument.Parse and becomes a failure below.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("server_time", out var serverTimeProp) &&
                            serverTimeProp.ValueKind == JsonValueKind.String)
                        {
                            // server_time is kept as the raw string only when it is a JSON string,
                            // and other types leave it null.
                            serverTime = serverTimeProp.GetString();
                        }
                        if (root.TryGetProperty("todos", out var todosArray) && todosArray.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in todosArray.EnumerateArray())
                            {
                                // Items that ParseTodoJson turns into null are dropped instead of
                                // failing the whole list.
                                var todo = ParseTodoJson(item, null);
                                if (todo != null) todos.Add(todo);
                            }
                        }
                    }
                }
                return (true, todos, serverTime, string.Empty);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, new List<DiscussTodoItem>(), null, SanitizeAndTruncateError(ex.Message, 300));
            }
        }

        #endregion

        #region Media download

        /// <summary>
        /// GET a media URL following up to two redirects by hand, only to trusted
        /// hosts. The bearer token is sent only to the server's own origin.
        /// Returns the open response on success, otherwise null plus the failing
        /// status code when there is one.
        /// </summary>
        private async Task<(HttpResponseMessage? Response, System.Net.HttpStatusCode? FailStatus)> SendMediaGetWithRedirectsAsync(
            string url,
            long cappedMax,
            CancellationToken ct,
            long? rangeStartBytes = null)
        {
            // A URL that cannot be resolved gives (null, null), with no status to report.
            var currentUrl = ResolveAbsoluteUrl(url);
            if (string.IsNullOrWhiteSpace(currentUrl)) return (null, null);

            try
            {
                // The loop runs hop 0 to 2, which is the first request plus at most two redirects.
                // A redirect seen on hop 2 is not followed and, being non-success, is returned as
                // a failure with its 3xx status.
                for (var hop = 0; hop <= 2; hop++)
                {
                    // Origin is checked on every hop, so after a redirect to another host the
                    // request goes straight through _mediaHttp instead of SendWithBestTokenAsync.
                    var sameServer = IsSameServerOrigin(currentUrl);
                    // The lambda reads currentUrl when invoked, so it always targets this hop's
                    // URL. A Range header for resuming is added only for a positive start offset.
                    Func<HttpRequestMessage> buildRequest = () =>
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, currentUrl);
                        if (rangeStartBytes is { } start && start > 0)
                            req.Headers.Range = new RangeHeaderValue(start, null);
                        return req;
                    };

                    HttpResponseMessage response;
                    if (sameServer)
                    {
                        // ResponseHeadersRead returns once headers arrive, which leaves the body
                        // unread for the caller and lets the size be checked first.
                        response = await SendWithBestTokenAsync(
                            buildRequest,
                            ct,
                            _mediaHttp,
                            HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        response = await _mediaHttp.SendAsync(
                            buildRequest(), HttpCompletionOption.ResponseHeadersRead, ct)
                            .ConfigureAwait(false);
                    }

                    var code = (int)response.StatusCode;
                    if ((code == 301 || code == 302 || code == 303 || code == 307 || code == 308) &&
                        response.Headers.Location != null &&
                        hop < 2 &&
                        Uri.TryCreate(currentUrl, UriKind.Absolute, out var baseUri))
                    {
                        var next = response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location
                            : new Uri(baseUri, response.Headers.Location);
                        // The redirect response is disposed before the trust check so it is
                        // released on both paths, and an untrusted target ends with (null, null).
                        response.Dispose();
                        if (!IsTrustedUrl(next))
                        {
                            return (null, null);
                        }

                        currentUrl = next.AbsoluteUri;
                        continue;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        var failReason = response.StatusCode;
                        // Auth failures are inspected only for same-origin hops, the only ones
                        // sent through SendWithBestTokenAsync.
                        if (sameServer &&
                            (failReason == System.Net.HttpStatusCode.Unauthorized || failReason == System.Net.HttpStatusCode.Forbidden))
                        {
                            await InspectSingleAuthFailureAsync(response, ct).ConfigureAwait(false);
                        }
                        response.Dispose();
                        return (null, failReason);
                    }

                    // The full size comes from the Content-Range total when present, else from the
                    // start offset plus Content-Length. For example, resuming at 1000 with
                    // Content-Length 500 expects 1500 bytes, and a total above cappedMax refuses
                    // the download. With neither header the size is unknown and the response is
                    // returned unchecked.
                    var contentRangeLength = response.Content.Headers.ContentRange?.Length;
                    var expectedTotalBytes = contentRangeLength ??
                        (response.Content.Headers.ContentLength is { } partialLength
                            ? (long?)((rangeStartBytes ?? 0L) + partialLength)
                            : null);
                    if (expectedTotalBytes is { } total && total > cappedMax)
                    {
                        response.Dispose();
                        return (null, null);
                    }

                    return (response, null);
                }

                return (null, null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other error, such as a malformed URL or a network failure, gives (null,
                // null) with no status.
                return (null, null);
            }
        }

        #endregion
    }
}
