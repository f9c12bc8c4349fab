/*
 * Shared pieces of CloudSyncApiClient's files: choosing the server URL (the caller's, else the
 * signed-in one, else the default) and refusing one the client does not trust, cache keys that
 * never hold a raw token, the route prefixes and the safe reading of an error body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    public static partial class CloudSyncApiClient
    {
        /// <summary>Project-scoped integration routes: {Prefix}{folder}/cutoffs, …/tasks/{task}/discussion.</summary>
        private const string Prefix = "/api/integration/projects/";
        private const string TeamMembersUrl = "/api/integration/team-members";
        private const string JsonContentType = "application/json";
        /// <summary>Marks a transmittal broadcast as sent by the Scheduler add-in.</summary>
        private const string AlvaNexBroadcastHeaderValue = "scheduler-transmittal";

        /// <summary>
        /// The caller's server URL when given, else the signed-in one, else the default, without a
        /// trailing slash. A URL the client does not trust (not https, or an unknown host that is
        /// not loopback) is refused with ArgumentException.
        /// </summary>
        private static string NormalizeServerUrl(string serverUrl, string fallbackServerUrl)
        {
            string chosen = !string.IsNullOrWhiteSpace(serverUrl)
                ? serverUrl
                : !string.IsNullOrWhiteSpace(fallbackServerUrl) ? fallbackServerUrl : AppSettings.DefaultServerUrl;
            chosen = chosen.Trim().TrimEnd('/');
            if (!IsApprovedApiEndpoint(chosen))
                throw new ArgumentException("The server address is not a trusted EVTAREL endpoint: " + chosen);
            return chosen;
        }

        private static string ResolveBaseUrl(string serverUrl, string fallbackServerUrl) => NormalizeServerUrl(serverUrl, fallbackServerUrl);

        private static string ResolveApiBaseUrl(string serverUrl, string fallbackServerUrl) => NormalizeServerUrl(serverUrl, fallbackServerUrl);

        private static string NormalizeServerUrlForApi(string serverUrl, string fallbackServerUrl) => NormalizeServerUrl(serverUrl, fallbackServerUrl);

        /// <summary>A URL taken from a response may be fetched only from the same trusted server.</summary>
        private static bool IsSafeServerUrl(string url, string baseUrl) => IsMatchingApiEndpoint(url, baseUrl);

        public static bool IsHttpsUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The hosted EVTAREL servers, or https on this machine.</summary>
        public static bool IsTrustedHostedEvtarelUrl(string url) => IsApprovedApiEndpoint(url);

        /// <summary>Server plus a hash of the token, so caches are kept apart per account without storing the token.</summary>
        private static string BuildAuthCacheKey(string baseUrl, string token)
        {
            return (baseUrl ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant() + "|" + HashToken(token);
        }

        private static string BuildServerKey(string serverUrl, string token) => BuildAuthCacheKey(serverUrl, token);

        private static string ComputeIdentityScope(string baseUrl, string token) => BuildAuthCacheKey(baseUrl, token);

        private static string HashToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "anon";
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>The response body, or an empty string when it cannot be read.</summary>
        private static async Task<string> SafeReadText(HttpResponseMessage response)
        {
            if (response?.Content == null) return string.Empty;
            try { return await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>A server without the by-file route answers 404 or 405; the project route is tried then.</summary>
        private static bool ShouldUseProjectScopedFallback(HttpResponseMessage response)
        {
            return response != null
                && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed);
        }
    }
}
