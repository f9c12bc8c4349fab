/*
 * Small helpers of the services: JSON dictionaries (JavaScriptSerializer), loose number parsing for
 * AI values, bounded stream copies, muting MS Project's alerts while a view is rebuilt, the
 * authorised HTTP calls of the older cloud routes, and the publish destination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using MSP = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Parses text into loosely typed dictionaries with one shared serializer; every getter first
    /// tries the exact key, then a case-insensitive match, and answers with a fallback or null
    /// instead of throwing.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Raising MaxJsonLength lets large payloads through, where the serializer's default limit
        /// would throw.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>The JSON object as a dictionary, or null when the text is not an object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            // Blank or null text returns null before the serializer is called.
            if (string.IsNullOrWhiteSpace(json)) return null;
            // DeserializeObject yields a dictionary only for a JSON object; an array, a scalar or
            // malformed text (whose exception is caught) all end as null.
            try { return Serializer.DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static string Serialize(object value) => Serializer.Serialize(value);

        private static bool TryGet(Dictionary<string, object> dict, string key, out object value)
        {
            value = null;
            if (dict == null || key == null) return false;
            // The dictionary's own comparer is tried first, then a linear scan ignoring case;
            // "TaskId" finds "taskId", and when two keys differ only by case the first one
            // enumerated wins.
            if (dict.TryGetValue(key, out value)) return true;
            foreach (var pair in dict)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) { value = pair.Value; return true; }
            }
            return false;
        }

        /// <summary>The value under the key converted to T, or the fallback when absent, null or not convertible.</summary>
        public static T GetValue<T>(Dictionary<string, object> dict, string key, T fallback)
        {
            object raw;
            if (!TryGet(dict, key, out raw) || raw == null) return fallback;
            try
            {
                // A value already of type T is returned unchanged, so no conversion or culture
                // applies.
                if (raw is T typed) return typed;
                // Nullable targets are unwrapped, so int? converts the value as an int.
                var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                // Strings use the invariant culture, so 12.5 becomes "12.5" on any machine.
                if (target == typeof(string)) return (T)(object)Convert.ToString(raw, CultureInfo.InvariantCulture);
                // ChangeType rounds to even for whole-number targets (2.7 becomes 3, 2.5 becomes
                // 2), and text such as "abc" throws and yields the fallback.
                return (T)Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        public static int? GetNullableInt(Dictionary<string, object> dict, string key)
        {
            object raw;
            if (!TryGet(dict, key, out raw) || raw == null) return null;
            // Text "12" converts; text "12.5" throws and gives null, while the number 12.5 rounds
            // to even and gives 12.
            try { return Convert.ToInt32(raw, CultureInfo.InvariantCulture); } catch { return null; }
        }

        public static List<object> GetArray(Dictionary<string, object> dict, string key)
        {
            object raw;
            if (!TryGet(dict, key, out raw) || raw == null) return null;
            // The serializer delivers arrays as object[], which is copied into a new list; an
            // existing List<object> is returned as the same instance; any other value gives null.
            if (raw is object[] array) return new List<object>(array);
            if (raw is ArrayList list) return new List<object>(list.ToArray());
            return raw as List<object>;
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> dict, string key)
        {
            object raw;
            // A key that holds a non-object value gives null, just as a missing key does.
            return TryGet(dict, key, out raw) ? raw as Dictionary<string, object> : null;
        }
    }

    public static class AiValueParser
    {
        /// <summary>A number from a JSON value or text ("12", "12.5", "12,5", "40%"); null when there is none.</summary>
        public static double? ToNullableDouble(object raw)
        {
            if (raw == null) return null;
            // NaN and infinities count as no number.
            if (raw is double d) return double.IsNaN(d) || double.IsInfinity(d) ? (double?)null : d;
            // Boxed numbers of these four types convert directly; other types fall through to the
            // text path.
            if (raw is int || raw is long || raw is decimal || raw is float) return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            // Trims, drops trailing percent signs and trims again: " 40 % " becomes "40" and
            // returns 40, not 0.4.
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim().TrimEnd('%').Trim();
            if (string.IsNullOrEmpty(text)) return null;
            double value;
            // NumberStyles.Float allows no group separators, so "12,5" fails here and is tried
            // again below.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            // Commas become decimal points: "12,5" gives 12.5, but "1,234.5" turns into "1.234.5"
            // and gives null.
            if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            return null;
        }
    }

    public static class BoundedStreamCopier
    {
        /// <summary>Copies the stream into the file, failing (and deleting the file) past maxBytes.</summary>
        public static async Task CopyToFileAsync(Stream source, string path, long maxBytes)
        {
            // 81920 bytes is the buffer size Stream.CopyTo uses by default.
            var buffer = new byte[81920];
            long total = 0;
            try
            {
                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // readers out until the copy ends.
                using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The limit is checked before the chunk is written: with maxBytes 100000,
                        // the second 81920-byte read brings the total to 163840 and throws before
                        // writing.
                        if (total > maxBytes) throw new InvalidDataException("The download is larger than " + maxBytes + " bytes.");
                        await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // By the time the catch runs, the using block has already closed the stream, so
                // the partial file can be deleted; any failure, including a read error from the
                // source, removes it.
                try { File.Delete(path); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Turns MS Project's alerts and screen updates off while views and tables are rebuilt and puts
    /// them back afterwards; nested leases restore only when the outermost one ends.
    /// </summary>
    public static class MacroInteractionSuppressionLease
    {
        /// <summary>
        /// Gate serialises changes to the depth and the saved values across threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static int _depth;
        /// <summary>
        /// The saved values start true, so if reading them fails, restoring turns alerts and screen
        /// updates back on.
        /// </summary>
        private static bool _savedDisplayAlerts = true;
        private static bool _savedScreenUpdating = true;

        public static void SuppressMacroInteractions(MSP.Application app)
        {
            if (app == null) return;
            lock (Gate)
            {
                // Only the outermost call saves the settings; a nested call would read the
                // already-muted false and restore false at the end. Depth 0 to 1 saves; 1 to 2
                // does not.
                if (_depth++ == 0)
                {
                    try { _savedDisplayAlerts = app.DisplayAlerts; } catch { }
                    try { _savedScreenUpdating = app.ScreenUpdating; } catch { }
                }
                // Muting is applied again on every call, nested ones included.
                try { app.DisplayAlerts = false; } catch { }
                try { app.ScreenUpdating = false; } catch { }
            }
        }

        public static void RestoreMacroInteractions(MSP.Application app)
        {
            if (app == null) return;
            lock (Gate)
            {
                // A restore at depth 0 does nothing, 2 to 1 only counts down, and only 1 to 0
                // writes the saved values back; every Suppress needs exactly one Restore, or
                // alerts stay off. A null app changes no depth on either side.
                if (_depth == 0 || --_depth > 0) return;
                try { app.DisplayAlerts = _savedDisplayAlerts; } catch { }
                try { app.ScreenUpdating = _savedScreenUpdating; } catch { }
            }
        }
    }

    /// <summary>Raised when the cloud rejects the stored token, so the pane can ask for a new sign-in.</summary>
    public static class AuthenticationManager
    {
        /// <summary>
        /// Static event: handlers stay referenced until they unsubscribe.
        /// </summary>
        public static event EventHandler TokenInvalidated;

        public static void OnTokenInvalidated()
        {
            // Sender is null because the event is static; an exception from a handler is swallowed
            // so the request path that raised it carries on.
            try { TokenInvalidated?.Invoke(null, EventArgs.Empty); } catch { }
        }
    }

    /// <summary>
    /// Sends the older cloud-sync requests: each call gets a fresh HttpClient that carries the
    /// signed-in bearer token, so the caller may set its own timeout.
    /// </summary>
    public static class HttpClientProvider
    {
        private static HttpClient CreateClient()
        {
            // With redirects off, a 3xx answer comes back as the response itself; with cookies
            // off, a request carries only the headers set here.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            var client = new HttpClient(handler, disposeHandler: true);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EVTARELScheduler/1.0");
            // Item1 is the server base URL and Item2 the token; without a token, no Authorization
            // header is added and the request goes out without one.
            var auth = CloudSyncApiClient.GetEffectiveAuth();
            if (auth != null && !string.IsNullOrWhiteSpace(auth.Item2))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.Item2);
            return client;
        }

        public static async Task<HttpResponseMessage> MakeRequestAsync(Func<HttpClient, Task<HttpResponseMessage>> send)
        {
            // The client is disposed once the send completes; the returned response belongs to the
            // caller, who must dispose it.
            using (var client = CreateClient())
            {
                return await send(client).ConfigureAwait(false);
            }
        }

        /// <summary>As MakeRequestAsync, sent once more after a network failure or a 5xx answer.</summary>
        public static async Task<HttpResponseMessage> MakeRequestWithRetryAsync(Func<HttpClient, Task<HttpResponseMessage>> send, bool allowRetry = true)
        {
            // With retries off there is one attempt, and its exceptions reach the caller.
            if (!allowRetry) return await MakeRequestAsync(send).ConfigureAwait(false);
            try
            {
                var response = await MakeRequestAsync(send).ConfigureAwait(false);
                // Any status under 500, 4xx included, is returned as is.
                if ((int)response.StatusCode < 500) return response;
                // The 5xx response is disposed before the second attempt.
                response.Dispose();
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            // After a 5xx, an HttpRequestException or a TaskCanceledException (which HttpClient
            // also raises on timeout), it waits 750 ms and sends once more, so there are at most
            // two sends; errors from the second send propagate.
            await Task.Delay(750).ConfigureAwait(false);
            return await MakeRequestAsync(send).ConfigureAwait(false);
        }

        /// <summary>
        /// Kept as a separate entry point; it behaves exactly as MakeRequestAsync.
        /// </summary>
        public static Task<HttpResponseMessage> MakeBinaryRequestAsync(Func<HttpClient, Task<HttpResponseMessage>> send) => MakeRequestAsync(send);

        /// <summary>
        /// The client is disposed after send's task completes, so send must read whatever it needs
        /// from the response before finishing.
        /// </summary>
        public static async Task<T> MakeStreamingRequestAsync<T>(Func<HttpClient, Task<T>> send)
        {
            using (var client = CreateClient())
            {
                return await send(client).ConfigureAwait(false);
            }
        }

        public static async Task<HttpResponseMessage> MakePostRequestAsync(string url, string body, string contentType)
        {
            using (var client = CreateClient())
            {
                // Replaces HttpClient's default 100-second timeout with 30 seconds.
                client.Timeout = TimeSpan.FromSeconds(30);
                // A null body posts empty content, and a null content type defaults to JSON.
                return await client.PostAsync(url, new StringContent(body ?? string.Empty, Encoding.UTF8, contentType ?? "application/json")).ConfigureAwait(false);
            }
        }

        /// <summary>The body of a request to the signed-in server's path, or null when it fails.</summary>
        public static async Task<string> MakeApiRequestAsync(string urlPath, ApiRequestOptions options)
        {
            var auth = CloudSyncApiClient.GetEffectiveAuth();
            // No token means null, without sending anything.
            if (auth == null || string.IsNullOrWhiteSpace(auth.Item2)) return null;
            // A path starting with "http" (which also covers https) is used as is; otherwise
            // slashes are trimmed on both sides so base "B/" and path "/api/x" join as "B/api/x".
            string url = urlPath != null && urlPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? urlPath
                : auth.Item1.TrimEnd('/') + "/" + (urlPath ?? string.Empty).TrimStart('/');
            options = options ?? new ApiRequestOptions();
            try
            {
                using (var client = CreateClient())
                {
                    // Options without a timeout get 30 seconds.
                    client.Timeout = options.Timeout ?? TimeSpan.FromSeconds(30);
                    var request = new HttpRequestMessage(new HttpMethod(options.Method ?? "GET"), url);
                    // Content is attached only when there is a body, so a bodiless GET sends none.
                    if (options.Body != null) request.Content = new StringContent(options.Body, Encoding.UTF8, options.ContentType ?? "application/json");
                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        // A 401 raises TokenInvalidated first, then falls through to return null
                        // like any other non-success status.
                        if (response.StatusCode == HttpStatusCode.Unauthorized) AuthenticationManager.OnTokenInvalidated();
                        if (!response.IsSuccessStatusCode) return null;
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // Every exception, timeouts included, becomes null, so callers cannot tell a
                // network failure from a rejected request.
                return null;
            }
        }
    }

    /// <summary>Where a publish goes: the live project or a rehearsal copy.</summary>
    public enum PublishTarget
    {
        /// <summary>
        /// Production is the enum's zero value, so it is also the default of an unset field.
        /// </summary>
        Production,
        Rehearsal
    }

    /// <summary>Keeps the destination the user last chose for a publish.</summary>
    public static class GoLiveGuard
    {
        /// <summary>
        /// Static for the whole process, starting at Production; nothing here saves it between
        /// runs.
        /// </summary>
        public static PublishTarget LastDestination { get; set; } = PublishTarget.Production;
    }

    public static class PublishTargetHelper
    {
        /// <summary>
        /// Only Rehearsal maps to "rehearsal"; anything else, even a number cast to the enum, sends
        /// "production".
        /// </summary>
        public static string ToWireString(PublishTarget target) => target == PublishTarget.Rehearsal ? "rehearsal" : "production";
    }
}
