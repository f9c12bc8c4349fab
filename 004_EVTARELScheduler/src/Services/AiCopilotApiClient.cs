/*
 * Talks to the suite server's AI schedule routes, chat history, server-side undo and redo, and
 * task photo listing, and downloads photos with host checks and a size cap. Each network method
 * resolves a base URL and bearer token, checks the base URL, builds a request with shared headers,
 * sends it on a shared lazily created HttpClient, and turns the status and JSON body into a result
 * object. Only cancellation escapes as an exception; every other failure becomes a result with
 * Success false. Photo downloads fall back to inline base64 thumbnails, and decoded bitmaps sit in
 * a static, lock-guarded cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// HTTP client for Gemini 4 AI Schedule Copilot, native Scheduler undo/redo, and task photo vault.
    /// Routes: /api/ai-chatbot/execute, /api/ai-chatbot/chat-history, /api/ai-chatbot/undo, /api/ai-chatbot/redo,
    /// /api/hvac-tracker/task-photos.
    /// </summary>
    public static class AiCopilotApiClient
    {
        /// <summary>
        /// Used whenever no server URL is given or the stored token has none. It must keep passing
        /// IsTrustedEvtarelBaseUrl, so it needs to be HTTPS on the default port with a host listed
        /// in ApprovedEvtarelApiHosts.
        /// </summary>
        public const string DefaultEvtarelServerUrl = "https://suite.example";
        /// <summary>
        /// Size cap of 20 MiB (20,971,520 bytes). It applies both to decoded base64 thumbnails and
        /// to streamed HTTP photo bodies.
        /// </summary>
        public const long MaxPhotoBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Returned as Error, with AuthRequired set, for every AI route when there is no token or
        /// the server answers 401. Photo routes use their own sign-in text.
        /// </summary>
        public const string SuiteSignInPromptMessage = "Sign in to your EVTAREL Suite account to use Gemini 4 AI Schedule Copilot (offline RSA licenses cannot authorize cloud AI routes).";

        static readonly HashSet<string> ApprovedEvtarelApiHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "suite.example",
            "www.suite.example"
        };

        /// <summary>
        /// Shared client for all authenticated suite calls, created on first use and never
        /// disposed. Automatic redirects are off so a 3xx comes back to DownloadPhotoBytesAsync,
        /// which decides whether to follow it. Cookies are off so auth rests only on the
        /// per-request bearer header.
        /// </summary>
        static readonly Lazy<HttpClient> _evtarelApiClient = new Lazy<HttpClient>(() =>
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true);
            // Three minutes leaves room for long AI execute calls; the client is shared, so every
            // suite call gets this timeout.
            client.Timeout = TimeSpan.FromMinutes(3d);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        });

        /// <summary>
        /// Separate client for photos on public hosts, with no default headers, so a bearer token
        /// never reaches those hosts. With auto-redirect off, a 3xx response ends as a failed
        /// download instead of being followed.
        /// </summary>
        static readonly Lazy<HttpClient> _unauthenticatedMediaClient = new Lazy<HttpClient>(() =>
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true);
            client.Timeout = TimeSpan.FromSeconds(25d);
            return client;
        });

        /// <summary>
        /// Guards every read, write and clear of _photoImageCache, because DownloadPhotoImageAsync
        /// can run on several threads at once.
        /// </summary>
        static readonly object _photoImageCacheLock = new object();
        /// <summary>
        /// The cache owns these bitmaps. Callers always get copies, and entries are disposed when
        /// the cache is cleared, so a cached bitmap must never be handed out directly.
        /// </summary>
        static readonly Dictionary<string, Bitmap> _photoImageCache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses one predecessor token, anchored to the whole token and case-insensitive. It takes
        /// a numeric id, an optional link code and an optional signed decimal lag with optional
        /// letters after it. "12" gives id 12 with no type; "7FF+1.5" gives id 7, type FF, lag 1.5
        /// and an empty unit.
        /// </summary>
        static readonly Regex PredecessorTokenRegex = new Regex(
            @"^(?<id>\d+)\s*(?<type>FS|SS|FF|SF)?\s*(?:(?<lag>[+-]?\d+(?:\.\d+)?)\s*(?<unit>[a-z]+)?)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol flags with |=, so protocols already enabled
        /// stay on. Failures are swallowed so the type initializer can never throw and make the
        /// whole class unusable.
        /// </summary>
        static AiCopilotApiClient()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public check; loopback HTTP is never accepted here. Every network method in this class
        /// uses this overload before sending.
        /// </summary>
        public static bool IsTrustedEvtarelBaseUrl(string url)
        {
            return IsTrustedEvtarelBaseUrl(url, false);
        }

        internal static bool IsTrustedEvtarelBaseUrl(string url, bool allowLoopbackCloudProxy)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            Uri parsed;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed))
            {
                return false;
            }

            // Any user:password@ part rejects the URL, because credentials embedded in a URL would
            // be sent along with requests.
            if (!string.IsNullOrEmpty(parsed.UserInfo))
            {
                return false;
            }

            // HTTPS is judged by host type first. An IP literal never reaches the host list, and a
            // named host always needs the default port.
            if (parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // Numeric hosts are trusted only when they are loopback addresses.
                if (parsed.HostNameType == UriHostNameType.IPv4
                    || parsed.HostNameType == UriHostNameType.IPv6)
                {
                    return parsed.IsLoopback;
                }

                return parsed.IsDefaultPort && ApprovedEvtarelApiHosts.Contains(parsed.Host);
            }

            // Any scheme other than HTTPS or HTTP, such as file or ftp, always ends here as false.
            return allowLoopbackCloudProxy
                && parsed.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && parsed.IsLoopback;
        }

        public static bool IsTrustedEvtarelOrigin(string targetUrl, string evtarelApiBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(targetUrl) || !IsTrustedEvtarelBaseUrl(evtarelApiBaseUrl))
            {
                return false;
            }

            Uri target;
            if (!Uri.TryCreate(targetUrl.Trim(), UriKind.Absolute, out target))
            {
                return false;
            }

            Uri baseUri;
            if (!Uri.TryCreate(evtarelApiBaseUrl.Trim(), UriKind.Absolute, out baseUri))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(target.UserInfo))
            {
                return false;
            }

            return string.Equals(target.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(target.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
                && target.Port == baseUri.Port;
        }

        /// <summary>
        /// Allows a photo URL for the unauthenticated client. It must be absolute HTTPS with no
        /// user info, not loopback, not localhost or a .local, .internal or .lan name, and, when
        /// the host is an IP literal, not in a private or special range. Other host names pass on
        /// name alone.
        /// </summary>
        public static bool IsSafeExternalMediaUrl(string targetUrl)
        {
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                return false;
            }

            Uri parsed;
            if (!Uri.TryCreate(targetUrl.Trim(), UriKind.Absolute, out parsed))
            {
                return false;
            }

            if (!parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(parsed.UserInfo))
            {
                return false;
            }

            if (parsed.IsLoopback)
            {
                return false;
            }

            // Uri.Host can be empty for some absolute URIs; the ?? and Trim make sure the suffix
            // checks below never see null.
            var host = (parsed.Host ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            IPAddress parsedIp;
            // TryParse only succeeds for IP-literal hosts; for DNS names this check is skipped and
            // the earlier name rules decide.
            if (IPAddress.TryParse(host, out parsedIp) && IsPrivateOrSpecialNetworkAddress(parsedIp))
            {
                return false;
            }

            return true;
        }

        static bool IsPrivateOrSpecialNetworkAddress(IPAddress address)
        {
            if (address == null)
            {
                return true;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            // Normalize IPv4-mapped IPv6 so ::ffff:127.0.0.1 cannot bypass IPv4 rules.
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            // The byte count tells the family after mapping: 4 bytes for IPv4, 16 for IPv6. An
            // IPv4-mapped address has already been turned into its 4-byte form here.
            var bytes = address.GetAddressBytes();
            if (bytes.Length == 4)
            {
                byte b0 = bytes[0];
                byte b1 = bytes[1];
                if (b0 == 0) return true; // 0.0.0.0/8
                if (b0 == 10) return true; // 10.0.0.0/8
                if (b0 == 127) return true; // 127.0.0.0/8
                if (b0 == 169 && b1 == 254) return true; // link-local (includes cloud metadata 169.254.0.0/16)
                if (b0 == 172 && b1 >= 16 && b1 <= 31) return true; // 172.16.0.0/12
                if (b0 == 192 && b1 == 168) return true; // 192.168.0.0/16
                if (b0 == 100 && b1 >= 64 && b1 <= 127) return true; // 100.64.0.0/10 (CGNAT)
                if (b0 >= 224) return true; // multicast / reserved / broadcast
                return false;
            }

            // For IPv6, fd00::1 is blocked because 0xfd & 0xfe equals 0xfc, and the unspecified
            // address (all zero bytes) is blocked by the loop below. Other global addresses fall
            // through to false.
            if (bytes.Length == 16)
            {
                if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || address.IsIPv6Teredo)
                {
                    return true;
                }

                // fc00::/7 unique-local
                if ((bytes[0] & 0xfe) == 0xfc)
                {
                    return true;
                }

                bool allZero = true;
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] != 0) { allZero = false; break; }
                }
                if (allZero) return true; // ::
            }

            return false;
        }

        /// <summary>
        /// Decides where a photo URL may be fetched and whether the bearer token may go with it. On
        /// false, both out values stay null and false, and the caller falls back to the thumbnail
        /// or reports a block. A suite origin always wins over the public-media rule, so a suite
        /// URL is never fetched without its token.
        /// </summary>
        public static bool ResolvePhotoFetchTarget(string rawUrl, string evtarelApiBaseUrl, out string resolvedUrl, out bool requiresEvtarelAuth)
        {
            resolvedUrl = null;
            requiresEvtarelAuth = false;

            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            string trimmed = rawUrl.Trim();
            // Trailing slashes are removed so that joining with a path that starts with "/" gives
            // exactly one slash. With a null base, the checks below reject any relative or
            // same-origin URL.
            string trustedBase = (evtarelApiBaseUrl ?? string.Empty).Trim().TrimEnd('/');

            // Data URIs are refused here because inline images travel in ThumbnailBase64. The
            // match is ordinal and case-sensitive.
            if (trimmed.StartsWith("data:", StringComparison.Ordinal))
            {
                return false;
            }

            if (trimmed.StartsWith("/", StringComparison.Ordinal))
            {
                if (!IsTrustedEvtarelBaseUrl(trustedBase))
                {
                    return false;
                }

                string combined = trustedBase + trimmed;
                if (!IsTrustedEvtarelOrigin(combined, trustedBase))
                {
                    return false;
                }

                resolvedUrl = combined;
                requiresEvtarelAuth = true;
                return true;
            }

            // An absolute URL on the same origin as the base is fetched with the token, unchanged.
            if (IsTrustedEvtarelOrigin(trimmed, trustedBase))
            {
                resolvedUrl = trimmed;
                requiresEvtarelAuth = true;
                return true;
            }

            // Anything else must meet the public-media rules and is fetched with no credentials at
            // all.
            if (IsSafeExternalMediaUrl(trimmed))
            {
                resolvedUrl = trimmed;
                requiresEvtarelAuth = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the request into the JSON body for the execute route. Null task and link entries
        /// are dropped, and links with a blank source or target are dropped. Duration is clamped at
        /// zero and rounded to 2 places; progress is clamped to 0..1 and rounded to 4, so 1.23456
        /// becomes 1 and 0.123456 becomes 0.1235. Blank task and link types get the default
        /// constants. Throws ArgumentNullException for a null request.
        /// </summary>
        public static string SerializeExecuteRequest(AiChatbotExecuteRequestDto request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var tasks = new List<Dictionary<string, object>>();
            if (request.TasksContext != null)
            {
                foreach (var task in request.TasksContext)
                {
                    if (task == null)
                    {
                        continue;
                    }

                    var row = new Dictionary<string, object>
                    {
                        { "id", task.Id ?? string.Empty },
                        { "text", task.Text ?? string.Empty },
                        { "start_date", task.StartDate },
                        { "end_date", task.EndDate },
                        { "duration", Math.Round(Math.Max(0d, task.Duration), 2) },
                        { "progress", Math.Round(Math.Max(0d, Math.Min(1d, task.Progress)), 4) },
                        { "parent", task.Parent },
                        { "type", string.IsNullOrWhiteSpace(task.Type) ? EVTAREL.Scheduler.Constants.TaskTypes.Task : task.Type },
                        { "owners", task.Owners ?? string.Empty },
                        { "is_critical", task.IsCritical },
                        { "is_summary", task.IsSummary },
                        { "predecessors", task.Predecessors ?? string.Empty }
                    };
                    // "wbs" is added only when there is a value, so the server sees the key
                    // missing rather than empty.
                    if (!string.IsNullOrWhiteSpace(task.Wbs))
                    {
                        row["wbs"] = task.Wbs;
                    }

                    tasks.Add(row);
                }
            }

            var links = new List<Dictionary<string, object>>();
            if (request.LinksContext != null)
            {
                foreach (var link in request.LinksContext)
                {
                    if (link == null || string.IsNullOrWhiteSpace(link.Source) || string.IsNullOrWhiteSpace(link.Target))
                    {
                        continue;
                    }

                    links.Add(new Dictionary<string, object>
                    {
                        { "id", link.Id ?? string.Empty },
                        { "source", link.Source },
                        { "target", link.Target },
                        { "type", string.IsNullOrWhiteSpace(link.Type) ? EVTAREL.Scheduler.Constants.LinkTypes.FinishToStart : link.Type },
                        { "lag", link.Lag }
                    });
                }
            }

            // background_mode is always false here, so this client always waits for the full
            // response instead of leaving work running on the server. A blank response style
            // becomes the default constant.
            var payload = new Dictionary<string, object>
            {
                { EVTAREL.Scheduler.Constants.ChatbotRequestKeys.Prompt, request.Prompt ?? string.Empty },
                { EVTAREL.Scheduler.Constants.ChatbotRequestKeys.Filename, request.Filename },
                { "tasks_context", tasks },
                { "links_context", links },
                { "data_date", request.DataDate },
                { "response_style", string.IsNullOrWhiteSpace(request.ResponseStyle) ? EVTAREL.Scheduler.Constants.ChatbotResponseStyles.Default : request.ResponseStyle },
                { "background_mode", false },
                { EVTAREL.Scheduler.Constants.ChatbotRequestKeys.UseWebSearch, request.UseWebSearch }
            };

            // project_info is left out entirely when it is null or empty, instead of being sent as
            // an empty object.
            if (request.ProjectInfo != null && request.ProjectInfo.Count > 0)
            {
                payload["project_info"] = request.ProjectInfo;
            }

            return JsonHelper.Serialize(payload);
        }

        /// <summary>
        /// Body for undo and redo: a single filename field, with null sent as an empty string.
        /// </summary>
        public static string SerializeUndoRedoRequest(string filename)
        {
            return JsonHelper.Serialize(new Dictionary<string, object>
            {
                { EVTAREL.Scheduler.Constants.ChatbotRequestKeys.Filename, filename ?? string.Empty }
            });
        }

        /// <summary>
        /// Maps a status code and body to a result. A 401 short-circuits to the sign-in prompt
        /// before the body is parsed. An unparsable body gives an HTTP-status message for codes of
        /// 400 and up, and an "invalid response" message otherwise. Errors with a JSON body use
        /// ExtractServerErrorMessage. A 2xx body still fails unless it carries success true,
        /// because the default here is false.
        /// </summary>
        public static AiChatbotExecuteResponseDto ParseExecuteResponse(string json, int statusCode = 200)
        {
            var result = new AiChatbotExecuteResponseDto
            {
                StatusCode = statusCode
            };

            if (statusCode == 401)
            {
                result.Success = false;
                result.AuthRequired = true;
                result.Error = SuiteSignInPromptMessage;
                return result;
            }

            var root = JsonHelper.ParseObject(json);
            if (root == null)
            {
                result.Success = false;
                result.Error = statusCode >= 400 ? string.Format(CultureInfo.InvariantCulture, "EVTAREL API request failed (HTTP {0}).", statusCode) : "Invalid EVTAREL API response.";
                return result;
            }

            if (statusCode >= 400)
            {
                result.Success = false;
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            if (!JsonHelper.GetValue(root, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Success, false))
            {
                result.Success = false;
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            result.Success = true;
            // The payload is read from the "data" object when there is one; otherwise fields are
            // read straight from the root, so both wrapped and flat server responses work.
            var data = JsonHelper.GetObject(root, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Data) ?? root;
            result.ThoughtProcess = JsonHelper.GetValue(data, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.ThoughtProcess, string.Empty);
            result.ThinkingMs = JsonHelper.GetValue(data, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.ThinkingMs, 0);
            result.Summary = JsonHelper.GetValue(data, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Summary, string.Empty);
            // Only records whether restored_data is present; its contents are not copied into the
            // result.
            result.HasRestoredData = JsonHelper.GetObject(data, "restored_data") != null;

            // Each suggestion is converted with the invariant culture and trimmed. Nulls and blank
            // entries are skipped, so a list like [" A ", "", null] yields just "A".
            var suggestions = JsonHelper.GetArray(data, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Suggestions);
            if (suggestions != null)
            {
                foreach (var item in suggestions)
                {
                    if (item != null)
                    {
                        var text = Convert.ToString(item, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            result.Suggestions.Add(text.Trim());
                        }
                    }
                }
            }

            result.Actions = ParseActions(JsonHelper.GetArray(data, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Actions));

            // Text from message actions becomes the explanation. Two messages are joined with a
            // blank line between them. With no messages, Summary is used, and "Done." when Summary
            // is also blank.
            var explanations = new List<string>();
            foreach (var action in result.Actions)
            {
                if (string.Equals(action.Action, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Message, StringComparison.OrdinalIgnoreCase))
                {
                    var msg = action.GetString(EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Text);
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        explanations.Add(msg);
                    }
                }
            }

            result.ExplanationText = explanations.Count > 0
                ? string.Join(Environment.NewLine + Environment.NewLine, explanations)
                : !string.IsNullOrWhiteSpace(result.Summary) ? result.Summary : "Done.";

            return result;
        }

        /// <summary>
        /// Uses the same 401, unparsable-body and HTTP-error handling as ParseExecuteResponse.
        /// Unlike execute, a missing success field counts as true here, so a bare message list
        /// still reads as a success.
        /// </summary>
        public static AiChatHistoryResponseDto ParseHistoryResponse(string json, int statusCode = 200)
        {
            var result = new AiChatHistoryResponseDto
            {
                StatusCode = statusCode
            };

            if (statusCode == 401)
            {
                result.Success = false;
                result.AuthRequired = true;
                result.Error = SuiteSignInPromptMessage;
                return result;
            }

            var root = JsonHelper.ParseObject(json);
            if (root == null)
            {
                result.Success = false;
                result.Error = statusCode >= 400 ? string.Format(CultureInfo.InvariantCulture, "Chat history request failed (HTTP {0}).", statusCode) : "Invalid chat history response.";
                return result;
            }

            if (statusCode >= 400)
            {
                result.Success = false;
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            result.Success = JsonHelper.GetValue(root, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Success, true);
            // hasMore and total are left as the server sends them, so callers can page with
            // offset; they are not recomputed from the number of messages.
            result.HasMore = JsonHelper.GetValue(root, "hasMore", false);
            result.Total = JsonHelper.GetValue(root, "total", 0);

            var messages = JsonHelper.GetArray(root, "messages");
            if (messages != null)
            {
                foreach (var item in messages)
                {
                    var msg = item as Dictionary<string, object>;
                    if (msg == null)
                    {
                        continue;
                    }

                    // Non-object entries were already skipped. A missing role defaults to the
                    // model role, and ThinkingMs stays null when absent, so a zero and a missing
                    // value can be told apart.
                    result.History.Add(new AiChatHistoryItemDto
                    {
                        Role = JsonHelper.GetValue(msg, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Role, EVTAREL.Scheduler.Constants.ChatbotConversationRoles.Model),
                        Text = JsonHelper.GetValue(msg, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Text, string.Empty),
                        ImageUrl = JsonHelper.GetValue(msg, "imageUrl", (string)null),
                        ThoughtProcess = JsonHelper.GetValue(msg, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.ThoughtProcess, string.Empty),
                        ThinkingMs = JsonHelper.GetNullableInt(msg, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.ThinkingMs),
                        Actions = ParseActions(JsonHelper.GetArray(msg, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Actions)),
                        Timestamp = JsonHelper.GetValue(msg, "timestamp", (string)null)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Parses undo and redo results. The 401, unparsable-body and HTTP-error handling matches
        /// the other parsers, and a missing success field counts as failure. On success, restored
        /// task and link rows are kept as raw dictionaries for the caller to apply.
        /// </summary>
        public static AiUndoRedoResponseDto ParseUndoRedoResponse(string json, int statusCode = 200)
        {
            var result = new AiUndoRedoResponseDto
            {
                StatusCode = statusCode
            };

            if (statusCode == 401)
            {
                result.Success = false;
                result.AuthRequired = true;
                result.Error = SuiteSignInPromptMessage;
                return result;
            }

            var root = JsonHelper.ParseObject(json);
            if (root == null)
            {
                result.Success = false;
                result.Error = statusCode >= 400 ? string.Format(CultureInfo.InvariantCulture, "Undo/redo request failed (HTTP {0}).", statusCode) : "Invalid undo/redo response.";
                return result;
            }

            if (statusCode >= 400)
            {
                result.Success = false;
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            result.Success = JsonHelper.GetValue(root, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Success, false);
            if (!result.Success)
            {
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            result.Prompt = JsonHelper.GetValue(root, EVTAREL.Scheduler.Constants.ChatbotRequestKeys.Prompt, string.Empty);
            var tasks = JsonHelper.GetArray(root, "tasks");
            if (tasks != null)
            {
                foreach (var item in tasks)
                {
                    var row = item as Dictionary<string, object>;
                    if (row != null)
                    {
                        result.RestoredTasks.Add(row);
                    }
                }
            }

            // The counts reflect only the object entries kept above. With tasks [ {...}, 5 ],
            // TaskCount is 1.
            result.TaskCount = result.RestoredTasks.Count;
            var links = JsonHelper.GetArray(root, "links");
            if (links != null)
            {
                foreach (var item in links)
                {
                    var row = item as Dictionary<string, object>;
                    if (row != null)
                    {
                        result.RestoredLinks.Add(row);
                    }
                }
            }

            result.LinkCount = result.RestoredLinks.Count;
            return result;
        }

        /// <summary>
        /// Parses the task photo list. A 401 gives a photo-specific sign-in message instead of
        /// SuiteSignInPromptMessage. Otherwise it follows the same error order as the other
        /// parsers, and any 2xx JSON object counts as success without a success field.
        /// </summary>
        public static TaskPhotosResponseDto ParseTaskPhotosResponse(string json, int statusCode = 200)
        {
            var result = new TaskPhotosResponseDto
            {
                StatusCode = statusCode
            };

            if (statusCode == 401)
            {
                result.Success = false;
                result.AuthRequired = true;
                result.Error = "Sign in to your EVTAREL Suite account to view project photos.";
                return result;
            }

            var root = JsonHelper.ParseObject(json);
            if (root == null)
            {
                result.Success = false;
                result.Error = statusCode >= 400 ? string.Format(CultureInfo.InvariantCulture, "Task photos request failed (HTTP {0}).", statusCode) : "Invalid task photos response.";
                return result;
            }

            if (statusCode >= 400)
            {
                result.Success = false;
                result.Error = ExtractServerErrorMessage(root, statusCode);
                return result;
            }

            result.Success = true;
            result.ProjectFolder = JsonHelper.GetValue(root, "projectFolder", string.Empty);
            result.TaskId = JsonHelper.GetValue(root, "taskId", string.Empty);
            result.TotalPhotos = JsonHelper.GetValue(root, "totalPhotos", 0);

            var photos = JsonHelper.GetArray(root, "photos");
            if (photos != null)
            {
                foreach (var item in photos)
                {
                    var row = item as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }

                    // Source defaults to "url", and a missing id becomes 0. Url and
                    // ThumbnailBase64 may both be null; DownloadPhotoBytesAsync handles each
                    // combination.
                    result.Photos.Add(new TaskPhotoItemDto
                    {
                        Id = JsonHelper.GetValue(row, "id", 0),
                        Source = JsonHelper.GetValue(row, "source", "url"),
                        Url = JsonHelper.GetValue(row, "url", (string)null),
                        ThumbnailBase64 = JsonHelper.GetValue(row, "thumbnailBase64", (string)null),
                        Caption = JsonHelper.GetValue(row, "caption", string.Empty),
                        Sender = JsonHelper.GetValue(row, "sender", string.Empty),
                        CapturedAt = JsonHelper.GetValue(row, "capturedAt", (string)null)
                    });
                }
            }

            // When the server omits totalPhotos or sends 0 but still lists photos, the count of
            // parsed photos is used instead. Three photos with totalPhotos 0 gives 3.
            if (result.TotalPhotos == 0 && result.Photos.Count > 0)
            {
                result.TotalPhotos = result.Photos.Count;
            }

            return result;
        }

        /// <summary>
        /// Decodes an inline thumbnail, either bare base64 or a data URI. Returns false, leaving
        /// bytes null, for blank, overlong, malformed, empty or over-cap input; the catch turns
        /// FormatException into false.
        /// </summary>
        public static bool TryDecodeBase64PhotoBytes(string thumbnailBase64, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(thumbnailBase64))
            {
                return false;
            }

            try
            {
                string trimmed = thumbnailBase64.Trim();
                // Everything up to and including the first comma is dropped, so
                // "data:image/png;base64,AAAA" becomes "AAAA". A comma at the very end is kept,
                // and then the decode fails.
                int comma = trimmed.IndexOf(',');
                if (comma >= 0 && comma < trimmed.Length - 1)
                {
                    trimmed = trimmed.Substring(comma + 1);
                }

                // Overlong text is rejected before Convert.FromBase64String allocates anything, so
                // a huge string cannot force a large buffer.
                if (trimmed.Length > 27962040)
                {
                    return false;
                }

                byte[] decoded = Convert.FromBase64String(trimmed);
                if (decoded == null || decoded.Length == 0 || decoded.Length > MaxPhotoBytes)
                {
                    return false;
                }

                bytes = decoded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only object entries that have a non-blank action name, trimmed. Data is always
        /// non-null. When "data" is not an object, an empty case-insensitive dictionary is used. A
        /// message action whose data is a plain string gets it stored as text, so
        /// {"action":"message","data":"Hi"} gives Data {text: "Hi"}.
        /// </summary>
        static List<AiScheduleActionDto> ParseActions(List<object> rawActions)
        {
            var actions = new List<AiScheduleActionDto>();
            if (rawActions == null)
            {
                return actions;
            }

            foreach (var item in rawActions)
            {
                var dict = item as Dictionary<string, object>;
                if (dict == null)
                {
                    continue;
                }

                var action = JsonHelper.GetValue(dict, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Action, string.Empty).Trim();
                if (string.IsNullOrEmpty(action))
                {
                    continue;
                }

                var data = JsonHelper.GetObject(dict, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Data);
                if (data == null)
                {
                    data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    object flatValue;
                    if (dict.TryGetValue(EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Data, out flatValue) && flatValue is string && string.Equals(action, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Message, StringComparison.OrdinalIgnoreCase))
                    {
                        data[EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Text] = flatValue;
                    }
                }

                actions.Add(new AiScheduleActionDto
                {
                    Action = action,
                    Data = data
                });
            }

            return actions;
        }

        /// <summary>
        /// Picks the most specific error text. The top-level message comes first, then
        /// error.message when error is an object, then error converted to a string, and last a
        /// generic text with the status code. For {"error":"quota"} the result is "quota".
        /// </summary>
        static string ExtractServerErrorMessage(Dictionary<string, object> root, int statusCode)
        {
            if (root != null)
            {
                var msg = JsonHelper.GetValue(root, EVTAREL.Scheduler.Constants.SyncJsonKeys.Message, (string)null);
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    return msg;
                }

                object errorValue;
                if (root.TryGetValue(EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Error, out errorValue) && errorValue != null)
                {
                    var errDict = errorValue as Dictionary<string, object>;
                    if (errDict != null)
                    {
                        var errMsg = JsonHelper.GetValue(errDict, EVTAREL.Scheduler.Constants.ChatbotJsonKeys.Message, (string)null);
                        if (!string.IsNullOrWhiteSpace(errMsg))
                        {
                            return errMsg;
                        }
                    }

                    // An error object without a usable message falls through to this conversion,
                    // which yields the dictionary's type name rather than its contents.
                    var asText = Convert.ToString(errorValue, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(asText))
                    {
                        return asText;
                    }
                }
            }

            return string.Format(CultureInfo.InvariantCulture, "EVTAREL API request failed (HTTP {0}).", statusCode);
        }

        /// <summary>
        /// Builds a request with shared headers. The Authorization header is added only when a
        /// token is given. The workspace header is added only when a token is present and
        /// SuiteSessionVault accepts the URL's origin. Version headers are added through
        /// TryAddWithoutValidation inside a try, so a bad version string never stops the request.
        /// </summary>
        static HttpRequestMessage CreateRequest(HttpMethod method, string url, string trimmedToken)
        {
            var req = new HttpRequestMessage(method, url);
            if (!string.IsNullOrWhiteSpace(trimmedToken))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", trimmedToken.Trim());
                if (SuiteSessionVault.IsTrustedEvtarelOrigin(url))
                {
                    var companyHeader = SuiteSessionVault.GetActiveCompanyHeaderValue();
                    if (!string.IsNullOrWhiteSpace(companyHeader))
                    {
                        req.Headers.TryAddWithoutValidation("X-EVTAREL-Active-Workspace", companyHeader);
                    }
                }
            }

            try
            {
                req.Headers.TryAddWithoutValidation("User-Agent", string.Format(System.Globalization.CultureInfo.InvariantCulture, "EVTAREL-Scheduler-CSharp/{0}", Services.VersionProvider.GetDisplayVersion()));
                req.Headers.TryAddWithoutValidation("X-EVTAREL-Client-Version", Services.VersionProvider.GetDisplayVersion());
            }
            catch
            {
                // ignore invalid header exceptions
            }
            return req;
        }

        /// <summary>
        /// Returns (base URL without a trailing slash, trimmed token); the token is empty when none
        /// is found. Stored credentials are loaded only when serverUrl is blank and bearerToken is
        /// null, so passing an empty token skips the lookup and results in the sign-in path. With
        /// allowLoopbackCloudProxy set, only the suite bearer token is used; otherwise the
        /// encrypted token is the fallback. Load failures are swallowed and yield the default URL
        /// with no token.
        /// </summary>
        static Tuple<string, string> ResolveBaseUrlAndToken(string serverUrl, string bearerToken, bool allowLoopbackCloudProxy)
        {
            if (string.IsNullOrWhiteSpace(serverUrl) && bearerToken == null)
            {
                try
                {
                    if (allowLoopbackCloudProxy)
                    {
                        var suiteToken = LicenseService.LoadEffectiveSuiteBearerToken();
                        if (suiteToken != null && !string.IsNullOrWhiteSpace(suiteToken.Item2))
                        {
                            return Tuple.Create(
                                !string.IsNullOrWhiteSpace(suiteToken.Item1) ? suiteToken.Item1.Trim().TrimEnd('/') : DefaultEvtarelServerUrl,
                                suiteToken.Item2.Trim());
                        }

                        return Tuple.Create(DefaultEvtarelServerUrl, string.Empty);
                    }

                    // When the suite token is missing, the encrypted token is tried. A token with
                    // a blank value is treated as no token at all.
                    var token = LicenseService.LoadEffectiveSuiteBearerToken() ?? LicenseService.LoadEncryptedToken();
                    if (token != null && !string.IsNullOrWhiteSpace(token.Item2))
                    {
                        return Tuple.Create(
                            !string.IsNullOrWhiteSpace(token.Item1) ? token.Item1.Trim().TrimEnd('/') : DefaultEvtarelServerUrl,
                            token.Item2.Trim());
                    }
                }
                catch (Exception)
                {
                }
                return Tuple.Create(DefaultEvtarelServerUrl, string.Empty);
            }

            // Explicit arguments are used as given: a blank serverUrl falls back to the default,
            // and a null token becomes empty.
            return Tuple.Create(
                !string.IsNullOrWhiteSpace(serverUrl) ? serverUrl.Trim().TrimEnd('/') : DefaultEvtarelServerUrl,
                (bearerToken ?? string.Empty).Trim());
        }

        /// <summary>POST /api/ai-chatbot/execute with optional server and bearer override.</summary>
        public static async Task<AiChatbotExecuteResponseDto> ExecuteChatbotAsync(
            AiChatbotExecuteRequestDto request,
            string serverUrl = null,
            string bearerToken = null,
            HttpClient apiClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            // A null request is a caller bug and throws; every other failure comes back as a
            // result object.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var resolved = ResolveBaseUrlAndToken(serverUrl, bearerToken, allowLoopbackCloudProxy: true);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;
            // Checked before the URL, so with no token the caller always sees AuthRequired with
            // StatusCode 401 and no request is sent, even when the URL would also be rejected.
            if (string.IsNullOrWhiteSpace(trimmedToken))
            {
                return new AiChatbotExecuteResponseDto
                {
                    Success = false,
                    AuthRequired = true,
                    StatusCode = 401,
                    Error = SuiteSignInPromptMessage
                };
            }

            // Resolved or caller-supplied bases are rechecked here. StatusCode 0 marks a result
            // that never reached the network.
            if (!IsTrustedEvtarelBaseUrl(baseUrl))
            {
                return new AiChatbotExecuteResponseDto
                {
                    Success = false,
                    StatusCode = 0,
                    Error = "EVTAREL server URL is not trusted."
                };
            }

            string url = baseUrl + "/api/ai-chatbot/execute";
            string json = SerializeExecuteRequest(request);
            // A caller-supplied client replaces the shared one, along with its timeout and
            // redirect settings.
            HttpClient client = apiClientOverride ?? _evtarelApiClient.Value;

            try
            {
                using (var req = CreateRequest(HttpMethod.Post, url, trimmedToken))
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    req.Content = content;
                    // The body is read as a string even for error codes, so the server's JSON
                    // error message can be shown. A null content becomes an empty string and then
                    // hits the "invalid response" path.
                    using (var resp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        string raw = resp.Content != null
                            ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                            : string.Empty;
                        return ParseExecuteResponse(raw, (int)resp.StatusCode);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell a user cancel apart from a failure.
                // Other exceptions, including timeouts that do not surface as cancellation, become
                // Success false with the exception message.
                throw;
            }
            catch (Exception ex)
            {
                return new AiChatbotExecuteResponseDto
                {
                    Success = false,
                    Error = "EVTAREL API request failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Fetches one page of chat history for a project file. A blank filename fails locally.
        /// Auth and URL checks match ExecuteChatbotAsync, but a rejected URL leaves StatusCode at
        /// 0.
        /// </summary>
        public static async Task<AiChatHistoryResponseDto> GetChatHistoryAsync(
            string filename,
            int limit = 60,
            int offset = 0,
            string serverUrl = null,
            string bearerToken = null,
            HttpClient apiClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                return new AiChatHistoryResponseDto { Success = false, Error = "Missing project filename." };
            }

            var resolved = ResolveBaseUrlAndToken(serverUrl, bearerToken, allowLoopbackCloudProxy: true);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;
            if (string.IsNullOrWhiteSpace(trimmedToken))
            {
                return new AiChatHistoryResponseDto
                {
                    Success = false,
                    AuthRequired = true,
                    StatusCode = 401,
                    Error = SuiteSignInPromptMessage
                };
            }

            if (!IsTrustedEvtarelBaseUrl(baseUrl))
            {
                return new AiChatHistoryResponseDto { Success = false, Error = "EVTAREL server URL is not trusted." };
            }

            // Limit is clamped to 1..500 and offset to 0 or more. A limit of 1000 becomes 500, 0
            // becomes 1, and an offset of -5 becomes 0.
            int safeLimit = Math.Max(1, Math.Min(500, limit));
            int safeOffset = Math.Max(0, offset);
            // Backslashes become forward slashes before escaping, so "Proj\Plan.mpp" is sent as
            // Proj%2FPlan.mpp, matching the filename form used by undo and redo.
            string url = string.Format(CultureInfo.InvariantCulture,
                "{0}/api/ai-chatbot/chat-history?filename={1}&limit={2}&offset={3}",
                baseUrl,
                Uri.EscapeDataString(filename.Replace("\\", "/").Trim()),
                safeLimit,
                safeOffset);
            HttpClient client = apiClientOverride ?? _evtarelApiClient.Value;

            try
            {
                using (var req = CreateRequest(HttpMethod.Get, url, trimmedToken))
                using (var resp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    string raw = resp.Content != null
                        ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : string.Empty;
                    return ParseHistoryResponse(raw, (int)resp.StatusCode);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new AiChatHistoryResponseDto { Success = false, Error = "Chat history request failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Asks the server to step the file's AI change history back one step. Restored rows come
        /// back in the result; nothing is changed locally here.
        /// </summary>
        public static Task<AiUndoRedoResponseDto> UndoAsync(
            string filename,
            string serverUrl = null,
            string bearerToken = null,
            HttpClient apiClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            return PostUndoRedoAsync("/api/ai-chatbot/undo", filename, serverUrl, bearerToken, apiClientOverride, cancellationToken);
        }

        /// <summary>
        /// Mirror of UndoAsync on the redo route, with the same checks and result shape.
        /// </summary>
        public static Task<AiUndoRedoResponseDto> RedoAsync(
            string filename,
            string serverUrl = null,
            string bearerToken = null,
            HttpClient apiClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            return PostUndoRedoAsync("/api/ai-chatbot/redo", filename, serverUrl, bearerToken, apiClientOverride, cancellationToken);
        }

        /// <summary>
        /// Shared path for undo and redo. It validates the filename, resolves and checks
        /// credentials and the base URL, posts the normalized filename, and parses the reply with
        /// ParseUndoRedoResponse. routePath must start with "/" because it is appended directly to
        /// the base URL.
        /// </summary>
        static async Task<AiUndoRedoResponseDto> PostUndoRedoAsync(
            string routePath,
            string filename,
            string serverUrl,
            string bearerToken,
            HttpClient apiClientOverride,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                return new AiUndoRedoResponseDto { Success = false, Error = "Missing project filename." };
            }

            var resolved = ResolveBaseUrlAndToken(serverUrl, bearerToken, allowLoopbackCloudProxy: true);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;
            if (string.IsNullOrWhiteSpace(trimmedToken))
            {
                return new AiUndoRedoResponseDto
                {
                    Success = false,
                    AuthRequired = true,
                    StatusCode = 401,
                    Error = SuiteSignInPromptMessage
                };
            }

            if (!IsTrustedEvtarelBaseUrl(baseUrl))
            {
                return new AiUndoRedoResponseDto { Success = false, Error = "EVTAREL server URL is not trusted." };
            }

            string url = baseUrl + routePath;
            // The filename is normalized the same way GetChatHistoryAsync does it, so both routes
            // refer to the same server-side file key.
            string json = SerializeUndoRedoRequest(filename.Replace("\\", "/").Trim());
            HttpClient client = apiClientOverride ?? _evtarelApiClient.Value;

            try
            {
                using (var req = CreateRequest(HttpMethod.Post, url, trimmedToken))
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    req.Content = content;
                    using (var resp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                    {
                        string raw = resp.Content != null
                            ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                            : string.Empty;
                        return ParseUndoRedoResponse(raw, (int)resp.StatusCode);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new AiUndoRedoResponseDto { Success = false, Error = "Undo/redo request failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Lists photos for one task. A blank folder or task id returns an empty success without
        /// any request. Credentials are resolved with allowLoopbackCloudProxy false, so the
        /// encrypted stored token is accepted as a fallback here. The folder is cut down to its
        /// first path segment before it is sent.
        /// </summary>
        public static async Task<TaskPhotosResponseDto> GetTaskPhotosAsync(
            string projectFolder,
            string taskId,
            string serverUrl = null,
            string bearerToken = null,
            HttpClient apiClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(projectFolder) || string.IsNullOrWhiteSpace(taskId))
            {
                // Success true with zero photos lets the UI show an empty gallery instead of an
                // error when there is nothing to look up.
                return new TaskPhotosResponseDto { Success = true, ProjectFolder = projectFolder ?? string.Empty, TaskId = taskId ?? string.Empty, TotalPhotos = 0 };
            }

            var resolved = ResolveBaseUrlAndToken(serverUrl, bearerToken, allowLoopbackCloudProxy: false);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;
            if (string.IsNullOrWhiteSpace(trimmedToken))
            {
                return new TaskPhotosResponseDto
                {
                    Success = false,
                    AuthRequired = true,
                    StatusCode = 401,
                    ProjectFolder = projectFolder,
                    TaskId = taskId,
                    Error = "Sign in to your EVTAREL Suite account to view project photos."
                };
            }

            if (!IsTrustedEvtarelBaseUrl(baseUrl))
            {
                return new TaskPhotosResponseDto
                {
                    Success = false,
                    ProjectFolder = projectFolder,
                    TaskId = taskId,
                    Error = "EVTAREL server URL is not trusted."
                };
            }

            // "Proj\Plans\a.mpp" becomes "Proj", which is sent as the filename query value
            // together with the trimmed task id.
            string folder = NormalizeProjectFolderSegment(projectFolder);
            string task = taskId.Trim();
            string url = string.Format(CultureInfo.InvariantCulture,
                "{0}/api/hvac-tracker/task-photos?filename={1}&task_id={2}",
                baseUrl, Uri.EscapeDataString(folder), Uri.EscapeDataString(task));
            HttpClient client = apiClientOverride ?? _evtarelApiClient.Value;

            try
            {
                using (var req = CreateRequest(HttpMethod.Get, url, trimmedToken))
                using (var resp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    string raw = resp.Content != null
                        ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : string.Empty;
                    return ParseTaskPhotosResponse(raw, (int)resp.StatusCode);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The exception path reports the normalized folder and trimmed id, while the
                // earlier local failures report the raw arguments.
                return new TaskPhotosResponseDto
                {
                    Success = false,
                    ProjectFolder = folder,
                    TaskId = task,
                    Error = "Task photos request failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Gets photo bytes in a fixed order. The inline thumbnail is used unless full resolution
        /// is asked for. Next comes a suite URL with the token, or a public HTTPS URL without it.
        /// The thumbnail is the fallback whenever the URL is missing, rejected, answers with an
        /// error, or throws. Redirects from suite URLs are followed at most once, and only to a
        /// public non-suite URL, without the token. Cancellation is rethrown.
        /// </summary>
        public static async Task<PhotoDownloadResult> DownloadPhotoBytesAsync(
            TaskPhotoItemDto photo,
            string serverUrl = null,
            string bearerToken = null,
            bool preferFullResolution = false,
            HttpClient evtarelApiClientOverride = null,
            HttpClient externalMediaClientOverride = null,
            CancellationToken cancellationToken = default)
        {
            if (photo == null)
            {
                return new PhotoDownloadResult { Success = false, Error = "Photo is null." };
            }

            byte[] inlineBytes;
            // Thumbnail bytes are always labeled image/jpeg; the real format is not checked.
            if (!preferFullResolution && TryDecodeBase64PhotoBytes(photo.ThumbnailBase64, out inlineBytes))
            {
                return new PhotoDownloadResult
                {
                    Success = true,
                    Bytes = inlineBytes,
                    ContentType = "image/jpeg",
                    UsedAuthenticatedClient = false,
                    UsedBase64Thumbnail = true
                };
            }

            if (string.IsNullOrWhiteSpace(photo.Url))
            {
                if (TryDecodeBase64PhotoBytes(photo.ThumbnailBase64, out inlineBytes))
                {
                    return new PhotoDownloadResult
                    {
                        Success = true,
                        Bytes = inlineBytes,
                        ContentType = "image/jpeg",
                        UsedBase64Thumbnail = true
                    };
                }

                return new PhotoDownloadResult { Success = false, Error = "Photo has no downloadable URL." };
            }

            // Explicit arguments win; otherwise stored credentials are loaded with
            // allowLoopbackCloudProxy false. The token may be empty; that only matters if the URL
            // turns out to need auth.
            var resolved = ResolveBaseUrlAndToken(serverUrl, bearerToken, allowLoopbackCloudProxy: false);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;

            string resolvedUrl;
            bool requiresEvtarelAuth;
            // A rejected URL still yields an image when an inline thumbnail exists, even when
            // preferFullResolution was set. Only when there is no thumbnail does the result report
            // WasBlockedForSecurity.
            if (!ResolvePhotoFetchTarget(photo.Url, baseUrl, out resolvedUrl, out requiresEvtarelAuth))
            {
                if (TryDecodeBase64PhotoBytes(photo.ThumbnailBase64, out inlineBytes))
                {
                    return new PhotoDownloadResult
                    {
                        Success = true,
                        Bytes = inlineBytes,
                        ContentType = "image/jpeg",
                        UsedBase64Thumbnail = true
                    };
                }

                return new PhotoDownloadResult
                {
                    Success = false,
                    WasBlockedForSecurity = true,
                    Error = "Photo URL is not trusted (only EVTAREL Suite HTTPS URLs receive authentication)."
                };
            }

            try
            {
                // Public URLs go to the media client, which carries no Authorization header, so
                // the suite token never leaves suite origins.
                if (!requiresEvtarelAuth)
                {
                    return await FetchExternalHttpsPhotoAsync(
                            externalMediaClientOverride ?? _unauthenticatedMediaClient.Value,
                            resolvedUrl,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                HttpClient client = evtarelApiClientOverride ?? _evtarelApiClient.Value;
                // ResponseHeadersRead lets the status and Content-Length be checked before the
                // body is streamed, so an oversized body is never buffered.
                using (var req = CreateRequest(HttpMethod.Get, resolvedUrl, trimmedToken))
                using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    int statusCode = (int)resp.StatusCode;
                    if (statusCode == 301 || statusCode == 302 || statusCode == 303 || statusCode == 307 || statusCode == 308)
                    {
                        Uri location = resp.Headers != null ? resp.Headers.Location : null;
                        string redirectUrl = location != null
                            ? (location.IsAbsoluteUri ? location.AbsoluteUri : new Uri(new Uri(resolvedUrl), location).AbsoluteUri)
                            : null;
                        if (string.IsNullOrWhiteSpace(redirectUrl))
                        {
                            return new PhotoDownloadResult { Success = false, Error = "Photo download redirected without a Location header." };
                        }

                        // The redirect target is fetched on the unauthenticated client, so a
                        // signed storage URL works while the bearer token stays on the suite
                        // origin.
                        if (IsSafeExternalMediaUrl(redirectUrl) && !IsTrustedEvtarelOrigin(redirectUrl, baseUrl))
                        {
                            return await FetchExternalHttpsPhotoAsync(
                                    externalMediaClientOverride ?? _unauthenticatedMediaClient.Value,
                                    redirectUrl,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }

                        return new PhotoDownloadResult
                        {
                            Success = false,
                            WasBlockedForSecurity = true,
                            Error = "Photo download redirect target is not an allowed public HTTPS URL."
                        };
                    }

                    // A suite error status still falls back to the thumbnail. Only with no
                    // thumbnail is the HTTP code reported.
                    if (!resp.IsSuccessStatusCode)
                    {
                        if (TryDecodeBase64PhotoBytes(photo.ThumbnailBase64, out inlineBytes))
                        {
                            return new PhotoDownloadResult
                            {
                                Success = true,
                                Bytes = inlineBytes,
                                ContentType = "image/jpeg",
                                UsedBase64Thumbnail = true
                            };
                        }

                        return new PhotoDownloadResult
                        {
                            Success = false,
                            UsedAuthenticatedClient = true,
                            Error = string.Format(CultureInfo.InvariantCulture, "Photo download failed (HTTP {0}).", (int)resp.StatusCode)
                        };
                    }

                    // Null here means either an empty body or one over MaxPhotoBytes; both are
                    // reported as empty data.
                    byte[] raw = await ReadHttpResponseBytesAsync(resp, cancellationToken).ConfigureAwait(false);
                    if (raw == null || raw.Length == 0)
                    {
                        return new PhotoDownloadResult { Success = false, UsedAuthenticatedClient = true, Error = "Photo download returned empty data." };
                    }

                    // The server's media type is used when there is one; otherwise image/jpeg is
                    // assumed.
                    string contentType = resp.Content != null && resp.Content.Headers != null && resp.Content.Headers.ContentType != null
                        ? resp.Content.Headers.ContentType.MediaType
                        : "image/jpeg";

                    return new PhotoDownloadResult
                    {
                        Success = true,
                        Bytes = raw,
                        ContentType = contentType ?? "image/jpeg",
                        UsedAuthenticatedClient = true
                    };
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Network and parsing errors also fall back to the thumbnail, so a valid inline
                // image always wins over an error message.
                if (TryDecodeBase64PhotoBytes(photo.ThumbnailBase64, out inlineBytes))
                {
                    return new PhotoDownloadResult
                    {
                        Success = true,
                        Bytes = inlineBytes,
                        ContentType = "image/jpeg",
                        UsedBase64Thumbnail = true
                    };
                }

                return new PhotoDownloadResult { Success = false, Error = "Photo download failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Fetches a public HTTPS photo with no credentials. The URL is checked again here, because
        /// redirect targets and direct links both come through this path. Responses other than
        /// success, including 3xx from a client that does not follow redirects, return a failure
        /// without falling back to a thumbnail.
        /// </summary>
        static async Task<PhotoDownloadResult> FetchExternalHttpsPhotoAsync(
            HttpClient externalClient,
            string externalHttpsUrl,
            CancellationToken cancellationToken)
        {
            if (!IsSafeExternalMediaUrl(externalHttpsUrl))
            {
                return new PhotoDownloadResult
                {
                    Success = false,
                    WasBlockedForSecurity = true,
                    Error = "Photo URL is not an allowed public HTTPS URL."
                };
            }

            using (var req = new HttpRequestMessage(HttpMethod.Get, externalHttpsUrl))
            {
                // Clears any Authorization on the request itself; headers set as defaults on an
                // override client are not affected by this.
                req.Headers.Authorization = null;
                using (var resp = await externalClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        return new PhotoDownloadResult
                        {
                            Success = false,
                            UsedAuthenticatedClient = false,
                            Error = string.Format(CultureInfo.InvariantCulture, "External photo download failed (HTTP {0}).", (int)resp.StatusCode)
                        };
                    }

                    byte[] raw = await ReadHttpResponseBytesAsync(resp, cancellationToken).ConfigureAwait(false);
                    if (raw == null || raw.Length == 0)
                    {
                        return new PhotoDownloadResult { Success = false, UsedAuthenticatedClient = false, Error = "External photo download returned empty data." };
                    }

                    string contentType = resp.Content != null && resp.Content.Headers != null && resp.Content.Headers.ContentType != null
                        ? resp.Content.Headers.ContentType.MediaType
                        : "image/jpeg";

                    return new PhotoDownloadResult
                    {
                        Success = true,
                        Bytes = raw,
                        ContentType = contentType ?? "image/jpeg",
                        UsedAuthenticatedClient = false
                    };
                }
            }
        }

        /// <summary>
        /// Reads a body while enforcing MaxPhotoBytes twice: once against the declared
        /// Content-Length, and again by counting bytes as they stream, since the header can be
        /// missing or wrong. Returns null for no content or over-cap bodies. With 16 KiB reads, a
        /// 21,000,000-byte body stops on the read that pushes the total past 20,971,520.
        /// </summary>
        static async Task<byte[]> ReadHttpResponseBytesAsync(HttpResponseMessage resp, CancellationToken cancellationToken)
        {
            if (resp == null || resp.Content == null)
            {
                return null;
            }

            long? contentLength = resp.Content.Headers != null ? resp.Content.Headers.ContentLength : null;
            if (contentLength.HasValue && contentLength.Value > MaxPhotoBytes)
            {
                return null;
            }

            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffered = new System.IO.MemoryStream())
            {
                var buffer = new byte[16384];
                long total = 0L;
                int read;
                // The cancellation token is passed to every read, so a slow download can be
                // stopped partway through.
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > MaxPhotoBytes)
                    {
                        return null;
                    }

                    buffered.Write(buffer, 0, read);
                }

                return buffered.ToArray();
            }
        }

        /// <summary>
        /// Returns the first path segment after turning backslashes into slashes and trimming the
        /// ends. "\Proj\sub\file.mpp" becomes "Proj", "Proj" stays "Proj", and null or blank gives
        /// an empty string.
        /// </summary>
        public static string NormalizeProjectFolderSegment(string projectFolderOrPath)
        {
            if (string.IsNullOrWhiteSpace(projectFolderOrPath))
            {
                return string.Empty;
            }

            string normalized = projectFolderOrPath.Replace("\\", "/").Trim().Trim('/');
            int slash = normalized.IndexOf('/');
            // Leading slashes were trimmed, so index 0 cannot occur; -1 means there is one
            // segment, and it is returned as is.
            if (slash <= 0)
            {
                return normalized;
            }

            return normalized.Substring(0, slash).Trim();
        }

        /// <summary>
        /// Disposes every cached bitmap before emptying the cache, so GDI handles are released. A
        /// failed Dispose is ignored so the loop always finishes clearing.
        /// </summary>
        public static void ClearPhotoImageCache()
        {
            lock (_photoImageCacheLock)
            {
                foreach (var kv in _photoImageCache)
                {
                    try { if (kv.Value != null) kv.Value.Dispose(); } catch { }
                }
                _photoImageCache.Clear();
            }
        }

        /// <summary>
        /// Returns a decoded image for display, or null on any failure. The cache is keyed by a
        /// hash of the credentials, the resolution mode, and the photo's source, id and URL, so
        /// switching accounts or servers never reuses another session's image. Every hit and every
        /// miss returns a new Bitmap that the caller owns and must dispose.
        /// </summary>
        public static async Task<Image> DownloadPhotoImageAsync(TaskPhotoItemDto photo, bool preferFullResolution = false, CancellationToken cancellationToken = default)
        {
            if (photo == null)
            {
                return null;
            }

            // Always uses stored credentials; explicit ones cannot be passed, and the same values
            // are passed on to DownloadPhotoBytesAsync so the key matches the credentials actually
            // used.
            var resolved = ResolveBaseUrlAndToken(null, null, allowLoopbackCloudProxy: false);
            string baseUrl = resolved.Item1;
            string trimmedToken = resolved.Item2;
            string cacheKey = ComputePhotoImageCacheKey(baseUrl, trimmedToken) + "|" + (preferFullResolution ? "full" : "thumb") + "|" + (photo.Source ?? "") + "|" + photo.Id + "|" + (photo.Url ?? "");

            lock (_photoImageCacheLock)
            {
                Bitmap cached;
                if (_photoImageCache.TryGetValue(cacheKey, out cached) && cached != null)
                {
                    try
                    {
                        // A copy is returned so the caller can dispose it freely. If copying
                        // fails, the code falls through to a fresh download.
                        return new Bitmap(cached);
                    }
                    catch
                    {
                    }
                }
            }

            // Passing both client overrides as null means the shared clients are always used here.
            var result = await DownloadPhotoBytesAsync(photo, baseUrl, trimmedToken, preferFullResolution, null, null, cancellationToken).ConfigureAwait(false);
            if (result == null || !result.Success || result.Bytes == null || result.Bytes.Length == 0)
            {
                return null;
            }

            try
            {
                // Image.FromStream needs its stream to stay alive. Copying into a new Bitmap
                // detaches the pixels, so the MemoryStream and the source image can be disposed
                // when the using blocks end.
                using (var ms = new System.IO.MemoryStream(result.Bytes))
                using (var img = System.Drawing.Image.FromStream(ms))
                {
                    var bmp = new Bitmap(img);
                    lock (_photoImageCacheLock)
                    {
                        // The cache is bounded by clearing all of it once it holds 120 entries,
                        // not by removing single entries, so the next access starts empty.
                        if (_photoImageCache.Count >= 120)
                        {
                            foreach (var kv in _photoImageCache)
                            {
                                try { if (kv.Value != null) kv.Value.Dispose(); } catch { }
                            }
                            _photoImageCache.Clear();
                        }

                        // The cache stores its own copy, separate from bmp, so disposal by the
                        // caller never breaks a cached entry.
                        _photoImageCache[cacheKey] = new Bitmap(bmp);
                    }

                    return bmp;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns the base URL and token into 12 hex characters from the first 6 bytes of a SHA-256
        /// hash, so the raw token never appears in cache keys. Different credentials almost always
        /// give different prefixes.
        /// </summary>
        static string ComputePhotoImageCacheKey(string baseUrl, string bearer)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The newline separator keeps base and token apart, so "ab"+"c" and "a"+"bc" hash
                // differently.
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes((baseUrl ?? string.Empty) + "\n" + (bearer ?? string.Empty)));
                var sb = new StringBuilder(12);
                for (int i = 0; i < 6 && i < raw.Length; i++)
                {
                    sb.Append(raw[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        /// <summary>Builds a Schedule Copilot execute request from a project snapshot.</summary>
        public static AiChatbotExecuteRequestDto BuildExecuteRequestFromSnapshot(
            string prompt,
            string cloudFilename,
            ProjectSnapshot snapshot,
            string responseStyle = "default",
            bool useWebSearch = false,
            int maxTasks = 1500)
        {
            // Builds the execute request from a snapshot. Only tasks that are active, not Flag1,
            // named and with a positive Uid are used, up to maxTasks. Parents come from the
            // outline levels of summary tasks, durations are turned from minutes into days, and
            // predecessor strings become links among the included tasks only. A null snapshot
            // yields a request carrying only the prompt, filename and options.
            var request = new AiChatbotExecuteRequestDto
            {
                Prompt = (prompt ?? string.Empty).Trim(),
                Filename = string.IsNullOrWhiteSpace(cloudFilename) ? null : cloudFilename.Replace("\\", "/").Trim(),
                ResponseStyle = string.IsNullOrWhiteSpace(responseStyle) ? EVTAREL.Scheduler.Constants.ChatbotResponseStyles.Default : responseStyle,
                Stream = false,
                UseWebSearch = useWebSearch
            };

            if (snapshot == null)
            {
                return request;
            }

            // A year of 1980 or earlier is treated as unset, so placeholder dates never reach the
            // server as a data date.
            DateTime? statusDate = snapshot.StatusDate;
            if (statusDate.HasValue && statusDate.Value.Year > 1980)
            {
                request.DataDate = statusDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Minutes per day from the project calendar, defaulting to 480. With 480,
            // hours_per_day becomes 8.
            double fallbackMpd = snapshot.Calendar != null && snapshot.Calendar.MinutesPerDay > 0
                ? snapshot.Calendar.MinutesPerDay
                : 480d;

            request.ProjectInfo = new Dictionary<string, object>
            {
                { "calendar_name", snapshot.Calendar != null && !string.IsNullOrWhiteSpace(snapshot.Calendar.Name) ? snapshot.Calendar.Name : "Standard" },
                { "hours_per_day", Math.Round(fallbackMpd / 60d, 2) }
            };

            DateTime? projStart = snapshot.StartDate;
            if (projStart.HasValue && projStart.Value.Year > 1980)
            {
                request.ProjectInfo["project_start"] = projStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Project info has already been set, so a project with no tasks still sends its
            // calendar and start date.
            if (snapshot.Tasks == null || snapshot.Tasks.Count == 0)
            {
                return request;
            }

            // Maps display Id to Uid, because predecessor strings refer to Id while the server
            // context uses Uid. The first task with a given Id wins, and Ids of 0 or less are
            // never mapped.
            var uidToIndex = new Dictionary<int, int>();
            var activeTasks = new List<TaskData>();
            foreach (var task in snapshot.Tasks)
            {
                // Tasks failing this filter are left out of both the task context and the link
                // source map.
                if (task == null || !task.IsActive || task.Flag1 || string.IsNullOrWhiteSpace(task.Name) || task.Uid <= 0)
                {
                    continue;
                }

                activeTasks.Add(task);
                if (task.Id > 0 && !uidToIndex.ContainsKey(task.Id))
                {
                    uidToIndex[task.Id] = task.Uid;
                }
            }

            // Holds, for each outline level, the Uid of the last summary task seen at that level.
            // A task at level 3 looks at level 2, then level 1, for its parent.
            var levelParents = new Dictionary<int, string>();
            int taskCount = 0;
            int linkCounter = 1;
            var phpmCapableUids = new HashSet<int>();

            foreach (var task in activeTasks)
            {
                // Tasks past maxTasks are left out, and so are their links, because only Uids
                // added to phpmCapableUids can be link ends.
                if (taskCount >= maxTasks)
                {
                    break;
                }

                // With summary Uid 10 at level 1, a task at level 2 gets parent "10". A level-1
                // task gets the no-parent constant.
                string parentId = EVTAREL.Scheduler.Constants.ParentReferences.None;
                for (int lvl = task.OutlineLevel - 1; lvl >= 1; lvl--)
                {
                    string candidate;
                    if (levelParents.TryGetValue(lvl, out candidate))
                    {
                        parentId = candidate;
                        break;
                    }
                }

                // Recorded after the task's own parent lookup, so a summary is a parent to the
                // tasks after it but never to itself.
                if (task.IsSummary)
                {
                    levelParents[task.OutlineLevel] = task.Uid.ToString(CultureInfo.InvariantCulture);
                }

                // A task calendar with positive minutes per day overrides the project value. 960
                // minutes on a 480-minute calendar gives 2.0 days; on a 600-minute calendar it
                // gives 1.6.
                double taskMpd = fallbackMpd;
                CalendarData taskCal;
                if (!string.IsNullOrWhiteSpace(task.CalendarName) && snapshot.Calendars != null &&
                    snapshot.Calendars.TryGetValue(task.CalendarName, out taskCal) && taskCal != null && taskCal.MinutesPerDay > 0)
                {
                    taskMpd = taskCal.MinutesPerDay;
                }

                // Gemini treats duration as working days. Native scheduler stores minutes — never leak the raw value.
                double durationDays = task.IsMilestone ? 0d : Math.Round(Math.Max(0d, task.DurationMinutes) / taskMpd, 2);
                // Explicit WBS is preferred, falling back to the outline number, so each task gets
                // a WBS when either one is set.
                string wbs = !string.IsNullOrWhiteSpace(task.Wbs)
                    ? task.Wbs.Trim()
                    : (task.OutlineNumber ?? string.Empty).Trim();

                string uidStr = task.Uid.ToString(CultureInfo.InvariantCulture);
                string taskType = task.IsSummary
                    ? EVTAREL.Scheduler.Constants.TaskTypes.Summary
                    : (task.IsMilestone ? EVTAREL.Scheduler.Constants.TaskTypes.Milestone : EVTAREL.Scheduler.Constants.TaskTypes.Task);

                // Start and finish dates use the same year-1980 cutoff as the status date. Percent
                // complete is scaled to 0..1, so 150 becomes 1 and 45 becomes 0.45.
                request.TasksContext.Add(new AiChatbotContextTaskDto
                {
                    Id = uidStr,
                    Text = task.Name.Trim(),
                    StartDate = task.Start.HasValue && task.Start.Value.Year > 1980
                        ? task.Start.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : null,
                    EndDate = task.Finish.HasValue && task.Finish.Value.Year > 1980
                        ? task.Finish.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : null,
                    Duration = durationDays,
                    Progress = Math.Max(0d, Math.Min(1d, task.PercentComplete / 100d)),
                    Parent = parentId,
                    Type = taskType,
                    Owners = task.ResourceNames ?? string.Empty,
                    IsCritical = task.IsCritical,
                    IsSummary = task.IsSummary,
                    Predecessors = task.Predecessors ?? string.Empty,
                    Wbs = wbs
                });

                phpmCapableUids.Add(task.Uid);
                taskCount++;
            }

            // Runs as a second pass because a predecessor can appear after its successor in the
            // list. At this point every included Uid is known.
            foreach (var task in activeTasks)
            {
                if (!phpmCapableUids.Contains(task.Uid) || string.IsNullOrWhiteSpace(task.Predecessors))
                {
                    continue;
                }

                // Tokens may be separated by commas or semicolons, and empty pieces are dropped.
                // "3FS, 5SS;" gives the tokens "3FS" and "5SS".
                string[] parts = task.Predecessors.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // Tokens that do not fit the grammar, such as "3FS lag", are skipped one by
                    // one; they do not cancel the other links.
                    Match m = PredecessorTokenRegex.Match(part.Trim());
                    if (!m.Success)
                    {
                        continue;
                    }

                    int pid;
                    if (!int.TryParse(m.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                    {
                        continue;
                    }

                    int sourceUid;
                    // The source must map to an included task and must differ from the target, so
                    // links to dropped tasks and self-links are never sent.
                    if (!uidToIndex.TryGetValue(pid, out sourceUid) || !phpmCapableUids.Contains(sourceUid) || sourceUid == task.Uid)
                    {
                        continue;
                    }

                    // Any code other than SS, FF or SF, including an empty type group, results in
                    // finish-to-start.
                    string linkCode = (m.Groups["type"].Value ?? EVTAREL.Scheduler.Constants.ChatbotLinkTypeCodes.FinishToStart).ToUpperInvariant();
                    string linkType = EVTAREL.Scheduler.Constants.LinkTypes.FinishToStart;
                    if (linkCode == EVTAREL.Scheduler.Constants.ChatbotLinkTypeCodes.StartToStart) linkType = EVTAREL.Scheduler.Constants.LinkTypes.StartToStart;
                    else if (linkCode == EVTAREL.Scheduler.Constants.ChatbotLinkTypeCodes.FinishToFinish) linkType = EVTAREL.Scheduler.Constants.LinkTypes.FinishToFinish;
                    else if (linkCode == EVTAREL.Scheduler.Constants.ChatbotLinkTypeCodes.StartToFinish) linkType = EVTAREL.Scheduler.Constants.LinkTypes.StartToFinish;

                    // Lag stays 0 when the token has no number. "7FF+1.5" gives 1.5 and "7FF-2"
                    // gives -2.
                    double lag = 0d;
                    double lagParsed;
                    if (m.Groups["lag"].Success && double.TryParse(m.Groups["lag"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lagParsed))
                    {
                        lag = lagParsed;
                    }

                    // Link ids are numbered in emission order from 1 with the link prefix. They
                    // are unique within one request but not stable between requests.
                    request.LinksContext.Add(new AiChatbotContextLinkDto
                    {
                        Id = EVTAREL.Scheduler.Constants.PrefixedIdentifiers.LinkPrefix + (linkCounter++).ToString(CultureInfo.InvariantCulture),
                        Source = sourceUid.ToString(CultureInfo.InvariantCulture),
                        Target = task.Uid.ToString(CultureInfo.InvariantCulture),
                        Type = linkType,
                        Lag = lag
                    });
                }
            }

            return request;
        }
    }
}
