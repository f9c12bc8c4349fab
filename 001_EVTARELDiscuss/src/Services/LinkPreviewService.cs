/*
 * Turns a URL posted in a chat message into a preview card, and decides how long that card stays
 * valid. ExtractPreviewableUrl finds the first http or https link in a message. A link to the own
 * planning server is first handed to TryBuildLocalEvtarelPreview, which builds a fixed card from
 * the path and query alone. Other pages are fetched elsewhere, and their HTML goes to
 * ParseOpenGraphHtml. The address checks (IsSafePublicExternalImageUrl, IsPrivateOrUnsafeIp and
 * ResolveAndValidatePublicExternalUrlAsync) reject loopback, private and reserved targets.
 * IsCacheFresh then picks a lifetime from the record's Kind and HasPreview values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Resolves rich link previews for Discuss (Open Graph cards + local EVTAREL entity cards).
    /// </summary>
    public static class LinkPreviewService
    {
        // ── Cache TTL ──────────────────────────────────────────────────────
        private static readonly TimeSpan EvtarelEntityCacheTtl   = TimeSpan.FromMinutes(15);
        /// <summary>
        /// IsCacheFresh is the only reader of these lifetimes. A record with no preview expires
        /// after 10 minutes, a "evtarel_" card after 15 minutes, and any other card after 24
        /// hours.
        /// </summary>
        private static readonly TimeSpan ExternalWebCacheTtl = TimeSpan.FromHours(24);
        private static readonly TimeSpan NegativeCacheTtl    = TimeSpan.FromMinutes(10);

        /// <summary>
        /// A host in this set counts as the own server on any port, after trimming and dropping a
        /// trailing dot. Other hosts count only when they equal the active server's host.
        /// </summary>
        private static readonly HashSet<string> EvtarelKnownHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "portal.example",
            "dev.portal.example",
        };

        /// <summary>
        /// Every regex below is built with this limit. Every call site catches
        /// RegexMatchTimeoutException and then falls back to "no match" or the unchanged input, so
        /// a hostile page cannot stall parsing.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Group 1 is the share token: one path segment with no slash, query or fragment
        /// characters. The path is matched after its trailing slash has been removed.
        /// </summary>
        private static readonly Regex SharedSchedulePathRegex = new(
            @"^/schedule/shared/([^/?#]+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

        /// <summary>
        /// Matches a statement API path with a numeric id and an optional "/export-pdf" suffix.
        /// Group 1 is the id that goes into the card title.
        /// </summary>
        private static readonly Regex WmsApiPathRegex = new(
            @"^/api/v1/wms/(\d+)(?:/export-pdf)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

        /// <summary>
        /// This pattern and the workspace pattern below are both anchored with $. A drawings path
        /// therefore never also matches as a bare project path, so the order of the two checks does
        /// not change the result.
        /// </summary>
        private static readonly Regex ProjectDrawingsPathRegex = new(
            @"^/dashboard/projects/(\d+)/drawings$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

        private static readonly Regex ProjectWorkspacePathRegex = new(
            @"^/dashboard/projects/(\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

        /// <summary>
        /// Accepts 6 to 20 characters from letters, digits, underscore and hyphen. Every candidate
        /// id taken from a URL must pass this test before it is returned.
        /// </summary>
        private static readonly Regex YouTubeVideoIdRegex = new(
            @"^[A-Za-z0-9_-]{6,20}$",
            RegexOptions.Compiled, RegexTimeout);

        /// <summary>
        /// The lookahead requires end of string or one of = &amp; # ? after the suffix. A longer
        /// token that only starts with the same text is therefore left alone.
        /// </summary>
        private static readonly Regex GooglePlayBlurParamRegex = new(
            @"=s0-br30(?=$|[=&#?])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

        /// <summary>
        /// Group 1 holds everything between "&lt;meta" and the closing "&gt;" (a self-closing slash
        /// is excluded). Singleline lets one tag span several lines.
        /// </summary>
        private static readonly Regex MetaTagRegex = new(
            "<meta\\b([^>]*?)/?>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);

        /// <summary>
        /// The value is captured in one of three groups: double-quoted (2), single-quoted (3) or
        /// unquoted (4). ParseOpenGraphHtml takes whichever group succeeded.
        /// </summary>
        private static readonly Regex HtmlAttrRegex = new(
            @"([A-Za-z0-9:_-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))",
            RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);

        /// <summary>
        /// The lazy body stops at the first closing tag. Only the first title element is used.
        /// </summary>
        private static readonly Regex TitleTagRegex = new(
            @"<title\b[^>]*>(.*?)</title>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);

        private static readonly Regex CollapseWhitespaceRegex = new(
            @"\s+", RegexOptions.Compiled, RegexTimeout);

        public static string NormalizeUrlKey(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
                return string.Empty;

            var trimmed = rawUrl.Trim();
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
                return trimmed;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return trimmed;

            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme.ToLowerInvariant(),
                Host = uri.Host.ToLowerInvariant(),
            };

            if ((builder.Scheme == "https" && builder.Port == 443) ||
                (builder.Scheme == "http" && builder.Port == 80))
            {
                builder.Port = -1;
            }

            if (builder.Fragment == "#")
                builder.Fragment = string.Empty;

            // The trailing "#" check catches a marker that is still present after the builder has
            // rebuilt the URI.
            var key = builder.Uri.AbsoluteUri;
            if (key.EndsWith("#", StringComparison.Ordinal))
                key = key[..^1];

            return key;
        }

        /// <summary>
        /// Returns null for deleted, call and media messages, so these never get a card.
        /// </summary>
        public static string? ExtractPreviewableUrl(DiscussMessageItem? msg)
        {
            if (msg == null || msg.IsDeleted || msg.IsCallMessage || msg.IsVisualMedia ||
                msg.IsFileMedia || msg.IsAudioMedia || msg.IsImageAlbumGroup)
                return null;

            var content = msg.EffectiveContent;
            if (string.IsNullOrWhiteSpace(content))
                return null;

            var url = DiscussSearchSnippetBuilder.ExtractFirstUrl(TelegramMessageFormatter.ToPlainText(content));
            if (string.IsNullOrWhiteSpace(url))
            {
                var doc = TelegramMessageFormatter.Parse(content);
                foreach (var para in doc.Paragraphs)
                {
                    foreach (var run in para.Runs)
                    {
                        if (!string.IsNullOrWhiteSpace(run.LinkUrl) &&
                            (run.LinkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             run.LinkUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        {
                            url = run.LinkUrl;
                            // This break leaves only the run loop. The check after it leaves the
                            // paragraph loop, so the search stops at the first hit.
                            break;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(url))
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(url))
                return null;

            // The candidate must also pass the formatter's validation, and the scheme is checked
            // again on the value it returns. Anything that is not http(s) afterwards yields null.
            if (!TelegramMessageFormatter.TryValidateSafeExternalUrl(url, out var safeUrl, false))
                return null;

            return safeUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   safeUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? safeUrl
                : null;
        }

        /// <summary>
        /// Compares the host after trimming, dropping a trailing dot and lowercasing, so
        /// "Portal.Example." matches a known host. Non-http(s) URLs are never treated as the own
        /// server.
        /// </summary>
        public static bool IsEvtarelServerUrl(string? url, string? activeServerUrl)
        {
            if (string.IsNullOrWhiteSpace(url) ||
                !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
                return false;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;

            var host = (uri.Host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(host))
                return false;

            if (EvtarelKnownHosts.Contains(host))
                return true;

            if (!string.IsNullOrWhiteSpace(activeServerUrl) &&
                Uri.TryCreate(activeServerUrl.Trim(), UriKind.Absolute, out var activeUri))
            {
                var activeHost = (activeUri.Host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
                if (!string.IsNullOrEmpty(activeHost) &&
                    string.Equals(host, activeHost, StringComparison.OrdinalIgnoreCase))
                {
                    if ((host == "localhost" || host == "127.0.0.1") && uri.Port != activeUri.Port)
                        return false;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null unless the URL belongs to the own server. Otherwise it always returns a
        /// card, because the final branch is a catch-all. Branches are tried in order: shared
        /// schedule, schedule pages, method statements, transmittals, drawings, project workspace,
        /// pricing, installer download, then the generic workspace card.
        /// </summary>
        public static DiscussLinkPreviewData? TryBuildLocalEvtarelPreview(string rawUrl, string? activeServerUrl)
        {
            if (!IsEvtarelServerUrl(rawUrl, activeServerUrl))
                return null;

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return null;

            // Trailing slashes are removed so "/dashboard/schedule/" matches like
            // "/dashboard/schedule". The root path trims to empty and is set back to "/".
            var path = (uri.AbsolutePath ?? "/").TrimEnd('/');
            if (string.IsNullOrEmpty(path))
                path = "/";
            var pathLower = path.ToLowerInvariant();

            // These helpers turn a regex timeout into "no match", so the URL simply falls through
            // to the later branches.
            static Match SafeMatch(Regex regex, string input)
            {
                try { return regex.Match(input); }
                catch (RegexMatchTimeoutException) { return Match.Empty; }
            }

            static bool SafeIsMatch(Regex regex, string input)
            {
                try { return regex.IsMatch(input); }
                catch (RegexMatchTimeoutException) { return false; }
            }

            var query = ParseQueryParams(uri.Query);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Both keys are taken from the parsed URI, so the card carries the normalized form of
            // what was requested.
            var normalized = NormalizeUrlKey(uri.AbsoluteUri);
            var fullUrl = uri.AbsoluteUri;

            var sharedMatch = SafeMatch(SharedSchedulePathRegex, path);
            if (sharedMatch.Success)
            {
                // The token is unescaped and shortened for display. A 24-character token shows its
                // first 10 characters followed by "…", and a token of 10 characters or fewer is
                // shown whole.
                var tokenPreview = Uri.UnescapeDataString(sharedMatch.Groups[1].Value);
                if (tokenPreview.Length > 10)
                    tokenPreview = tokenPreview[..10] + "…";
                return CachedPreview(fullUrl, normalized, now, "evtarel_shared_schedule", "EVTAREL Shared Schedule", "SHARED SCHEDULE",
                    "green", "Shared Project Schedule", "Interactive read-only Gantt & S-curve link",
                    "Read-Only", tokenPreview);
            }

            if (pathLower is "/schedule/deep" or "/dashboard/schedule" or "/schedule" or
                "/dashboard/schedule/builder" or "/dashboard/schedule/v2/builder" or "/dashboard/schedule/v3/builder")
            {
                // Only the three builder paths contain "/builder". They get the "GANTT BUILDER"
                // badge and their own default title.
                var isBuilder = pathLower.Contains("/builder", StringComparison.Ordinal);
                var badge = isBuilder ? "GANTT BUILDER" : "SCHEDULE";

                // Keys are tried in the listed order, so "project" wins over "file" when both are
                // non-blank.
                var project = GetQueryValue(query, "project", "file");
                var taskId = GetQueryValue(query, "task", "task_id");
                // A value containing a path is cut down to its first non-empty segment. For
                // example, "Site A\Plan.mpp" becomes "Site A", and "Plan.mpp" alone becomes "Plan"
                // through the extension step below.
                if (project.Contains('/') || project.Contains('\\'))
                    project = project.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? project;
                if (project.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase) ||
                    project.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    project = System.IO.Path.GetFileNameWithoutExtension(project);

                // With project "Plan" and task "42" the title is "Plan · Task #42". With only a
                // task, the default title is used, and the task shows up in the description and
                // the chip.
                var title = !string.IsNullOrWhiteSpace(project)
                    ? (!string.IsNullOrWhiteSpace(taskId) ? $"{project} · Task #{taskId}" : project)
                    : (isBuilder ? "EVTAREL Gantt Schedule Builder" : "EVTAREL Construction Schedule");

                var desc = !string.IsNullOrWhiteSpace(taskId)
                    ? $"Open schedule task #{taskId} and critical path view"
                    : "Live MS Project schedule & S-curve analytics";

                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(taskId))
                    details.Add($"Task #{taskId}");

                return CachedPreview(fullUrl, normalized, now, "evtarel_schedule", "EVTAREL Schedule", badge,
                    "blue", title, desc, details.ToArray());
            }

            // The API regex runs before the branch test because its id is needed inside the
            // branch. The editor pages take their id from the query keys "id", "doc_id" and
            // "wms_id" instead, in that order.
            var wmsApiMatch = SafeMatch(WmsApiPathRegex, path);
            if (pathLower is "/dashboard/method" or "/dashboard/method/editor" || wmsApiMatch.Success)
            {
                var wmsId = wmsApiMatch.Success ? wmsApiMatch.Groups[1].Value :
                    GetQueryValue(query, "id", "doc_id", "wms_id");
                var wmsTitle = !string.IsNullOrWhiteSpace(wmsId)
                    ? $"Work Method Statement #{wmsId}"
                    : "EVTAREL Work Method Statement Studio";
                return CachedPreview(fullUrl, normalized, now, "evtarel_wms", "EVTAREL WMS Studio", "WMS METHOD",
                    "blue", wmsTitle, "Engineering methodology, tools catalog, and A4 PDF submission.");
            }

            if (pathLower is "/dashboard/transmittal-log" or "/dashboard/transmittal-sign-off")
            {
                var isSignOff = pathLower.Contains("sign-off", StringComparison.Ordinal);
                return CachedPreview(fullUrl, normalized, now, "evtarel_transmittal", "EVTAREL Transmittals",
                    isSignOff ? "SIGN-OFF" : "TRANSMITTAL", "green",
                    isSignOff ? "Transmittal Sign-Off" : "Transmittal Log",
                    "Track WMS & drawing submission approvals, signatories, and transmittal PDFs.");
            }

            if (pathLower is "/dashboard/drawings" || SafeIsMatch(ProjectDrawingsPathRegex, path))
            {
                return CachedPreview(fullUrl, normalized, now, "evtarel_drawing", "EVTAREL Drawings", "DRAWINGS",
                    "blue", "Construction Drawing Register", "Inspect drawing sheets, revisions, and discipline markups.");
            }

            var projectMatch = SafeMatch(ProjectWorkspacePathRegex, path);
            if (projectMatch.Success)
            {
                var projectId = projectMatch.Groups[1].Value;
                return CachedPreview(fullUrl, normalized, now, "evtarel_project", "EVTAREL Project", "PROJECT",
                    "blue", $"Project Workspace #{projectId}", "Open project tasks, schedule, and team workspace.");
            }

            if (pathLower is "/pricing" or "/dashboard/pricing")
            {
                return CachedPreview(fullUrl, normalized, now, "evtarel_pricing", "EVTAREL Plans", "PLANS",
                    "green", "EVTAREL Subscription Plans", "Compare Free, Plus, Pro, Team, and Enterprise engineering plans.");
            }

            if (pathLower == "/download/evtarel-scheduler")
            {
                return CachedPreview(fullUrl, normalized, now, "evtarel_app", "EVTAREL Desktop", "INSTALLER",
                    "blue", "EVTAREL Scheduler & Discuss Desktop", "Download the latest Windows MS Project add-in and EVTAREL Discuss desktop installer.");
            }

            // Any other own-server path gets a generic card. Its description is "Open " followed
            // by the trimmed path, or a fixed line for the root.
            return CachedPreview(fullUrl, normalized, now, "evtarel_app", "Planning EVTAREL", "EVTAREL",
                "blue", "Planning EVTAREL Workspace", path == "/" ? "Project scheduling, engineering coordination, and field progress." : $"Open {path}");
        }

        /// <summary>
        /// With no server record, the local card is used when the URL is the own server's.
        /// Otherwise a "web" record with HasPreview false is built, and IsCacheFresh keeps it for
        /// the short negative lifetime. A server record whose Kind lacks the "evtarel_" prefix is
        /// replaced by the local card for own-server URLs.
        /// </summary>
        public static DiscussLinkPreviewData MergeServerWithLocalFallback(
            DiscussLinkPreviewData? server,
            string requestedUrl,
            string? activeServerUrl)
        {
            if (server == null)
            {
                var fallback = TryBuildLocalEvtarelPreview(requestedUrl, activeServerUrl);
                return fallback ?? new DiscussLinkPreviewData
                {
                    Url = requestedUrl,
                    NormalizedUrl = NormalizeUrlKey(requestedUrl),
                    CanonicalUrl = requestedUrl,
                    Kind = "web",
                    HasPreview = false,
                    UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
            }

            if (IsEvtarelServerUrl(requestedUrl, activeServerUrl) &&
                !server.Kind.StartsWith("evtarel_", StringComparison.OrdinalIgnoreCase))
            {
                var local = TryBuildLocalEvtarelPreview(requestedUrl, activeServerUrl);
                if (local != null)
                    return local;
            }

            return server;
        }

        /// <summary>
        /// A missing record or a non-positive timestamp is never fresh. A negative age, from a
        /// timestamp ahead of nowMs, is clamped to 0 so the record counts as new. Example: a
        /// negative record aged 9 minutes is fresh, and at 11 minutes it is stale.
        /// </summary>
        public static bool IsCacheFresh(DiscussLinkPreviewData? record, long nowMs)
        {
            if (record == null || record.UpdatedAtMs <= 0)
                return false;

            var age = nowMs - record.UpdatedAtMs;
            if (age < 0)
                age = 0;

            if (!record.HasPreview)
                return age < (long)NegativeCacheTtl.TotalMilliseconds;

            if (record.Kind.StartsWith("evtarel_", StringComparison.OrdinalIgnoreCase))
                return age < (long)EvtarelEntityCacheTtl.TotalMilliseconds;

            return age < (long)ExternalWebCacheTtl.TotalMilliseconds;
        }

        /// <summary>
        /// Every card built here has HasPreview set to true and no image, with the canonical URL
        /// equal to the URL. Blank chips are dropped and at most the first 3 are kept.
        /// </summary>
        internal static DiscussLinkPreviewData CachedPreview(
            string url,
            string normalized,
            long nowMs,
            string kind,
            string siteName,
            string badge,
            string accent,
            string title,
            string description,
            params string[] chips)
        {
            return new DiscussLinkPreviewData
            {
                Url = url,
                NormalizedUrl = normalized,
                CanonicalUrl = url,
                Kind = kind,
                SiteName = siteName,
                Badge = badge,
                Accent = accent,
                Title = title,
                Description = description,
                ImageUrl = string.Empty,
                MetaChips = chips.Where(c => !string.IsNullOrWhiteSpace(c)).Take(3).ToList(),
                HasPreview = true,
                UpdatedAtMs = nowMs,
            };
        }

        /// <summary>
        /// Performs only syntax and name checks and resolves nothing. A DNS name passes if it has a
        /// dot and is not a local or internal name. ResolveAndValidatePublicExternalUrlAsync adds
        /// resolution on top of this check.
        /// </summary>
        public static bool IsSafePublicExternalImageUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl) || rawUrl.Length > 2048)
                return false;

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return false;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;

            // URLs that carry user info, such as "user@host", are refused outright.
            if (!string.IsNullOrEmpty(uri.UserInfo))
                return false;

            // Uri.Host wraps IPv6 literals in brackets. Removing them lets IPAddress.TryParse read
            // the address.
            var host = (uri.Host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(host))
                return false;

            if (host == "localhost" || host == "localhost.localdomain" ||
                host == "metadata.google.internal" ||
                host.EndsWith(".localhost", StringComparison.Ordinal) ||
                host.EndsWith(".local", StringComparison.Ordinal) ||
                host.EndsWith(".internal", StringComparison.Ordinal))
                return false;

            if (IPAddress.TryParse(host, out var ip))
                return !IsPrivateOrUnsafeIp(ip);

            // A single-label name such as "intranet" has no dot and is refused.
            if (!host.Contains('.', StringComparison.Ordinal))
                return false;

            return true;
        }

        public static bool IsPrivateOrUnsafeIp(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();

            if (IPAddress.IsLoopback(ip))
                return true;

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var octets = ip.GetAddressBytes();
                if (octets.Length != 4)
                    return true;

                if (octets[0] == 0) return true;
                if (octets[0] == 10) return true;
                if (octets[0] == 127) return true;
                if (octets[0] == 169 && octets[1] == 254) return true;
                if (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) return true;
                if (octets[0] == 192 && octets[1] == 168) return true;
                if (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127) return true; // CGN
                if (octets[0] >= 224) return true; // multicast / reserved

                return false;
            }

            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 any, none, loopback, link-local, site-local and multicast are all refused.
                if (ip.Equals(IPAddress.IPv6None) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6Loopback))
                    return true;
                if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal)
                    return true;

                var bytes = ip.GetAddressBytes();
                if (bytes.Length == 16 && (bytes[0] & 0xFE) == 0xFC)
                    return true; // unique local fc00::/7

                return false;
            }

            // Any address family other than IPv4 and IPv6 counts as unsafe.
            return true;
        }

        /// <summary>
        /// Runs the syntactic check first. A literal IP is judged directly without DNS. A name is
        /// resolved, and the result is false if no addresses come back or if any address is
        /// private. One bad address is enough to fail, so a name that resolves to both public and
        /// internal addresses is rejected.
        /// </summary>
        public static async Task<bool> ResolveAndValidatePublicExternalUrlAsync(string? rawUrl, CancellationToken ct = default)
        {
            if (!IsSafePublicExternalImageUrl(rawUrl))
                return false;

            if (!Uri.TryCreate(rawUrl!.Trim(), UriKind.Absolute, out var uri))
                return false;

            var host = (uri.Host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.');
            if (string.IsNullOrEmpty(host))
                return false;

            if (IPAddress.TryParse(host, out var literalIp))
                return !IsPrivateOrUnsafeIp(literalIp);

            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
                if (addresses == null || addresses.Length == 0)
                    return false;

                foreach (var addr in addresses)
                {
                    if (IsPrivateOrUnsafeIp(addr))
                        return false;
                }

                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public static string? TryExtractYouTubeVideoId(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl) ||
                !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return null;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return null;

            var host = (uri.Host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            if (host is not ("youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com" or
                "youtu.be" or "www.youtu.be"))
                return null;

            var path = (uri.AbsolutePath ?? string.Empty).Trim('/');
            var candidateId = string.Empty;

            if (host is "youtu.be" or "www.youtu.be")
            {
                var first = path.IndexOf('/');
                candidateId = first >= 0 ? path[..first] : path;
            }
            else if (path.Equals("watch", StringComparison.OrdinalIgnoreCase))
            {
                var query = ParseQueryParams(uri.Query);
                candidateId = GetQueryValue(query, "v");
            }
            else if (path.StartsWith("shorts/", StringComparison.OrdinalIgnoreCase) ||
                     path.StartsWith("embed/", StringComparison.OrdinalIgnoreCase) ||
                     path.StartsWith("live/", StringComparison.OrdinalIgnoreCase) ||
                     path.StartsWith("v/", StringComparison.OrdinalIgnoreCase))
            {
                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // A path such as "embed/" with no second segment leaves the candidate empty, and
                // the pattern then rejects it.
                if (parts.Length >= 2)
                    candidateId = parts[1];
            }
            else
            {
                var query = ParseQueryParams(uri.Query);
                candidateId = GetQueryValue(query, "v");
            }

            candidateId = candidateId.Trim();
            try
            {
                return YouTubeVideoIdRegex.IsMatch(candidateId) ? candidateId : null;
            }
            catch (RegexMatchTimeoutException)
            {
                return null;
            }
        }

        /// <summary>
        /// A kind of "video" or "youtube" decides the answer without parsing the URL. Otherwise the
        /// answer is whether a YouTube id can be extracted.
        /// </summary>
        public static bool IsVideoPreviewUrl(string rawUrl, string? kind = null)
        {
            if (string.Equals(kind, "video", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kind, "youtube", StringComparison.OrdinalIgnoreCase))
                return true;
            return TryExtractYouTubeVideoId(rawUrl) != null;
        }

        /// <summary>
        /// Only URLs containing that image host are rewritten, with the matching suffix replaced by
        /// "=w512". On a timeout the trimmed URL is returned unchanged.
        /// </summary>
        public static string NormalizeExternalPreviewImageUrl(string rawImageUrl)
        {
            if (string.IsNullOrWhiteSpace(rawImageUrl))
                return string.Empty;

            var normalized = rawImageUrl.Trim();
            if (normalized.Contains("play-lh.googleusercontent.com", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    normalized = GooglePlayBlurParamRegex.Replace(normalized, "=w512");
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }

            return normalized;
        }

        /// <summary>
        /// Returns null for blank HTML or a blank URL. Otherwise it always returns a record, with
        /// HasPreview false when nothing useful was found. Input longer than 1,600,000 characters
        /// is truncated before any regex runs.
        /// </summary>
        public static DiscussLinkPreviewData? ParseOpenGraphHtml(string htmlText, string requestedUrl)
        {
            if (string.IsNullOrWhiteSpace(htmlText) || string.IsNullOrWhiteSpace(requestedUrl))
                return null;

            var boundedHtml = htmlText.Length > 1_600_000 ? htmlText[..1_600_000] : htmlText;
            var requestedNormalized = NormalizeUrlKey(requestedUrl);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var metaMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Match mt in MetaTagRegex.Matches(boundedHtml))
                {
                    var attrsPart = mt.Groups[1].Value;
                    if (string.IsNullOrWhiteSpace(attrsPart))
                        continue;

                    // Within one tag, the first "property" or "name" attribute sets the key and
                    // the last "content" attribute sets the value. Across tags, the first
                    // occurrence of each key is kept.
                    string? prop = null;
                    string? content = null;
                    foreach (Match am in HtmlAttrRegex.Matches(attrsPart))
                    {
                        var attrName = am.Groups[1].Value;
                        var val = am.Groups[2].Success ? am.Groups[2].Value :
                            am.Groups[3].Success ? am.Groups[3].Value : am.Groups[4].Value;

                        if (attrName.Equals("property", StringComparison.OrdinalIgnoreCase) ||
                            attrName.Equals("name", StringComparison.OrdinalIgnoreCase))
                        {
                            if (prop == null) prop = WebUtility.HtmlDecode(val).Trim();
                        }
                        else if (attrName.Equals("content", StringComparison.OrdinalIgnoreCase))
                        {
                            content = WebUtility.HtmlDecode(val).Trim();
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(prop) &&
                        !string.IsNullOrWhiteSpace(content) &&
                        !metaMap.ContainsKey(prop))
                    {
                        metaMap[prop] = content;
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
            }

            // Open Graph is preferred, then Twitter, then the raw title element text, which Clean
            // decodes and tidies below.
            var title = PickMeta(new[] { "og:title", "twitter:title" });
            if (string.IsNullOrWhiteSpace(title))
            {
                try
                {
                    var titleMatch = TitleTagRegex.Match(boundedHtml);
                    if (titleMatch.Success)
                        title = titleMatch.Groups[1].Value;
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }

            // og:url is resolved against the requested URL, so a relative value works. It replaces
            // the requested URL only if the result passes the public-address check.
            var canonical = requestedUrl.Trim();
            var ogUrl = PickMeta(new[] { "og:url" });
            if (!string.IsNullOrWhiteSpace(ogUrl) &&
                Uri.TryCreate(requestedUrl.Trim(), UriKind.Absolute, out var requestedAbs) &&
                Uri.TryCreate(requestedAbs, ogUrl.Trim(), out var canonicalUri) &&
                IsSafePublicExternalImageUrl(canonicalUri.AbsoluteUri))
            {
                canonical = canonicalUri.AbsoluteUri;
            }

            var siteName = Clean(PickMeta(new[] { "og:site_name", "application-name" }), 80);
            if (string.IsNullOrWhiteSpace(siteName))
                siteName = ExtractDisplayHost(canonical);

            var normalizedTitle = Clean(title, 300);
            var description = Clean(PickMeta(new[] { "og:description", "twitter:description", "description" }), 600);
            // The image is resolved against the canonical URL, which may be the og:url rather than
            // the requested one. It is kept only if, after normalization, it passes the
            // public-address check.
            var imageRaw = PickMeta(new[] { "og:image", "og:image:secure_url", "twitter:image", "twitter:image:src" });

            var image = string.Empty;
            if (!string.IsNullOrWhiteSpace(imageRaw) &&
                Uri.TryCreate(canonical, UriKind.Absolute, out var canonicalBase) &&
                Uri.TryCreate(canonicalBase, imageRaw.Trim(), out var resolvedImage))
            {
                var normalizedImage = NormalizeExternalPreviewImageUrl(resolvedImage.AbsoluteUri);
                if (IsSafePublicExternalImageUrl(normalizedImage))
                    image = normalizedImage;
            }

            var hasMeaningfulPreview = (!string.IsNullOrWhiteSpace(normalizedTitle) &&
                                        !string.Equals(normalizedTitle, requestedUrl.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                        !string.Equals(normalizedTitle, canonical, StringComparison.OrdinalIgnoreCase)) ||
                                       !string.IsNullOrWhiteSpace(description) ||
                                       !string.IsNullOrWhiteSpace(image);

            return new DiscussLinkPreviewData
            {
                Url = requestedUrl.Trim(),
                NormalizedUrl = requestedNormalized,
                CanonicalUrl = canonical,
                Kind = "web",
                SiteName = siteName,
                Accent = hasMeaningfulPreview ? "blue" : "neutral",
                Title = string.IsNullOrWhiteSpace(normalizedTitle) ? canonical : normalizedTitle,
                Description = description,
                ImageUrl = image,
                HasPreview = hasMeaningfulPreview,
                UpdatedAtMs = now,
            };

            // This local function reads metaMap and returns the first non-blank value found in key
            // order, or an empty string.
            string PickMeta(string[] keys)
            {
                foreach (var key in keys)
                {
                    if (metaMap.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
                        return val;
                }

                return string.Empty;
            }
        }

        public static string ExtractDisplayHost(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl) ||
                !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
                return string.Empty;

            var host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.Ordinal) && host.Length > 4)
                return host[4..];
            return host;
        }

        /// <summary>
        /// Decodes HTML entities, collapses each run of whitespace to one space, trims, and cuts to
        /// at most limit characters. Example: "  A&amp;amp;\n\n B " becomes "A&amp; B". If the
        /// whitespace regex times out, the decoded text is only trimmed.
        /// </summary>
        internal static string Clean(string? raw, int limit)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var decoded = WebUtility.HtmlDecode(raw);
            string normalized;
            try
            {
                normalized = CollapseWhitespaceRegex.Replace(decoded, " ").Trim();
            }
            catch (RegexMatchTimeoutException)
            {
                normalized = decoded.Trim();
            }

            return normalized.Length <= limit ? normalized : normalized[..limit];
        }

        /// <summary>
        /// Keys are matched case-insensitively, and "+" becomes a space before unescaping. The
        /// first occurrence of a key wins. Example: "?Project=Plan+A&amp;project=B" gives project =
        /// "Plan A". A pair without "=" gets an empty value.
        /// </summary>
        private static Dictionary<string, string> ParseQueryParams(string? rawQuery)
        {
            var list = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(rawQuery))
                return list;

            var source = rawQuery.TrimStart('?');
            foreach (var pair in source.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = pair.IndexOf('=');
                var keyRaw = idx >= 0 ? pair[..idx] : pair;
                var valueRaw = idx >= 0 ? pair[(idx + 1)..] : string.Empty;

                var key = Uri.UnescapeDataString(keyRaw.Replace('+', ' '));
                var value = Uri.UnescapeDataString(valueRaw.Replace('+', ' '));
                if (!string.IsNullOrWhiteSpace(key) && !list.ContainsKey(key))
                    list[key] = value;
            }

            return list;
        }

        /// <summary>
        /// The URL must pass the formatter's validation, be http(s) and carry no user info. It is
        /// then accepted when its host and port equal those of the requested URL or the server URL.
        /// Failing that, it must pass the public-address check.
        /// </summary>
        public static bool IsSafeCanonicalUrl(string candidateUrl, string requestedUrl, string? evtarelServerUrl = null)
        {
            if (!TelegramMessageFormatter.TryValidateSafeExternalUrl(candidateUrl, out var safeUrl, false))
                return false;

            if (!Uri.TryCreate(safeUrl, UriKind.Absolute, out var uri))
                return false;

            var scheme = uri.Scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https")
                return false;

            if (!string.IsNullOrEmpty(uri.UserInfo))
                return false;

            if (Uri.TryCreate(requestedUrl?.Trim(), UriKind.Absolute, out var requestedUri) &&
                string.Equals(uri.Host, requestedUri.Host, StringComparison.OrdinalIgnoreCase) &&
                uri.Port == requestedUri.Port)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(evtarelServerUrl) &&
                Uri.TryCreate(evtarelServerUrl.Trim(), UriKind.Absolute, out var serverUri) &&
                string.Equals(uri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase) &&
                uri.Port == serverUri.Port)
            {
                return true;
            }

            return IsSafePublicExternalImageUrl(safeUrl);
        }

        /// <summary>
        /// Keys are tried in order, and the first non-blank value is returned trimmed. If none is
        /// found, the result is an empty string, never null, so callers can use Contains and
        /// EndsWith without a null check.
        /// </summary>
        private static string GetQueryValue(Dictionary<string, string> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (map.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }
    }
}
