/*
 * Hands out three shared HttpClient instances, created lazily on first use with 6 second, 30
 * second and 5 minute timeouts, and builds request messages that carry per-call authentication. A
 * client's Timeout applies to every request it sends, so Get maps a requested timeout onto the
 * nearest bucket instead of creating new clients. Callers take a message from CreateRequest and
 * send it through a client from Get, and the clients themselves hold no per-user headers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.Utilities
{
    /// <summary>
    /// Delade HttpClient-instanser för hela AppDomain, en per timeout-nivå.
    /// </summary>
    public static class HttpClientFactory
    {
        /// <summary>
        /// Standard (30s) timeout HttpClient
        /// </summary>
        private static readonly Lazy<HttpClient> _default = new Lazy<HttpClient>(() =>
            CreateDefault(TimeSpan.FromSeconds(30)));

        /// <summary>
        /// Lång (5m) timeout HttpClient
        /// </summary>
        private static readonly Lazy<HttpClient> _extended = new Lazy<HttpClient>(() =>
            CreateDefault(TimeSpan.FromMinutes(5)));

        /// <summary>
        /// Kort (6s) timeout HttpClient
        /// </summary>
        private static readonly Lazy<HttpClient> _quick = new Lazy<HttpClient>(() =>
            CreateDefault(TimeSpan.FromSeconds(6)));

        /// <summary>
        /// Hämtar en delad HttpClient-instans utifrån önskad timeout.
        /// </summary>
        /// <param name="timeout">Request-timeout. Upp till 10s ger kort, upp till 30s standard, annars lång.</param>
        /// <returns>Shared, thread-safe HttpClient instance.</returns>
        public static HttpClient Get(TimeSpan? timeout = null)
        {
            if (timeout == null)
            {
                return _default.Value;
            }

            // Upp till 10 s - kort klient.
            if (timeout.Value.TotalSeconds <= 10)
            {
                // Buckets round both ways: a requested 8 seconds gets the 6 second client and 45
                // seconds gets the 5 minute one, so the effective limit is the bucket's, not the
                // request's.
                return _quick.Value;
            }

            // Upp till 30 s - standardklient.
            if (timeout.Value.TotalSeconds <= 30)
            {
                return _default.Value;
            }

            // Längre - lång klient.
            return _extended.Value;
        }
        /// <summary>
        /// Authentication goes on the message rather than on DefaultRequestHeaders because every
        /// caller shares the same clients. A null or whitespace token yields a bare message with
        /// neither header.
        /// </summary>
        public static HttpRequestMessage CreateRequest(HttpMethod method, string url, string bearerToken = null)
        {
            HttpRequestMessage msg = new HttpRequestMessage(method, url);

            // Bearer-token, samt aktivt företag för betrodda ursprung.
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                msg.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearerToken);

                // The company header is added only when a token is present and
                // SuiteSessionVault.IsTrustedEvtarelOrigin accepts the URL. It is skipped when
                // the lookup returns a blank value.
                if (SuiteSessionVault.IsTrustedEvtarelOrigin(url))
                {
                    string activeCompany = SuiteSessionVault.GetActiveCompanyHeaderValue();
                    if (!string.IsNullOrWhiteSpace(activeCompany))
                    {
                        msg.Headers.TryAddWithoutValidation("x-active-company", activeCompany);
                    }
                }
            }

            return msg;
        }
        /// <summary>
        /// Create HttpClient with standard settings.
        /// </summary>
        private static HttpClient CreateDefault(TimeSpan timeout)
        {
            // With redirects off, 3xx responses come back to the caller unfollowed. With cookies
            // off, no cookie container is shared between the callers of one client.
            HttpClientHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            };

            HttpClient client = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = timeout,
                DefaultRequestHeaders =
                {
                    { "User-Agent", "EVTARELScheduler/1.0" },
                    { "Accept", "application/json" },
                },
            };

            return client;
        }
    }
}
