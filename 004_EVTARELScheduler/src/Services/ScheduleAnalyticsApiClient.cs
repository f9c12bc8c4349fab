/*
 * Analytics around the S-curve and the cloud revisions: the comparison of two published
 * revisions, the historical cut-off points of a cloud project, the server-built outline deck,
 * and the baseline curve, which is computed here from the snapshot's baseline dates on the live
 * curve's period boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>The raw answer of a binary (PowerPoint) request.</summary>
    public class PptxResponse
    {
        /// <summary>
        /// The HTTP status as a number. PostPptx also sets 401 itself, without sending anything,
        /// when there is no token or the server is not trusted.
        /// </summary>
        public int StatusCode { get; set; }
        public byte[] Content { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>The signed-in suite server and bearer token.</summary>
    public class SuiteAuthContext
    {
        /// <summary>
        /// Stored without a trailing slash, so callers append "/" plus a relative path.
        /// </summary>
        public string ServerUrl { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// False for a null, empty or whitespace token; every request path checks it before
        /// building a URL.
        /// </summary>
        public bool HasToken => !string.IsNullOrWhiteSpace(Token);
    }

    /// <summary>
    /// Success is true only when the answer deserialized to a non-null DTO. RequiresSuiteSignIn
    /// marks a missing token or an HTTP 401, and IsPermissionDenied marks a 403. Other failures set
    /// only ErrorMessage.
    /// </summary>
    public class CloudRevisionCompareResult
    {
        public bool Success { get; set; }
        public CloudRevisionCompareDto Data { get; set; }
        public string ErrorMessage { get; set; }
        public bool RequiresSuiteSignIn { get; set; }
        public bool IsPermissionDenied { get; set; }
    }

    /// <summary>Requests to the suite server with the signed-in bearer token.</summary>
    public class ApiClientBase
    {
        /// <summary>
        /// One serializer shared by every request. MaxJsonLength at int.MaxValue lifts the default
        /// size limit, so large revision comparisons still deserialize.
        /// </summary>
        protected static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

        /// <summary>
        /// Prefers the suite bearer token from LicenseService when it is non-blank. Otherwise it
        /// falls back to the cloud sync credentials, whose token may itself be blank, so callers
        /// must test HasToken.
        /// </summary>
        public static SuiteAuthContext GetEffectiveSuiteAuth()
        {
            var suite = LicenseService.LoadEffectiveSuiteBearerToken();
            if (suite != null && !string.IsNullOrWhiteSpace(suite.Item2))
                return new SuiteAuthContext { ServerUrl = suite.Item1.TrimEnd('/'), Token = suite.Item2 };
            // Taken even when this token is empty; the server address still comes back for the
            // trust check.
            var auth = CloudSyncApiClient.GetEffectiveAuth();
            return new SuiteAuthContext { ServerUrl = auth.Item1.TrimEnd('/'), Token = auth.Item2 };
        }

        /// <summary>Posts the arguments as a JSON array to the relative path and returns the bytes of the answer.</summary>
        public PptxResponse PostPptx(string relativePath, object[] args, int timeoutMs)
        {
            var auth = GetEffectiveSuiteAuth();
            // Neither failure sends a request: a 401 response with a JSON "message" body is built
            // locally, so ExtractServerMessage shows the sign-in text like a server answer.
            if (!auth.HasToken || !CloudSyncApiClient.IsTrustedHostedEvtarelUrl(auth.ServerUrl))
                return new PptxResponse { StatusCode = 401, Content = Encoding.UTF8.GetBytes("{\"message\":\"Sign in with your EVTAREL Suite account.\"}") };
            string url = auth.ServerUrl + "/" + (relativePath ?? string.Empty).TrimStart('/');
            // A timeout of zero or less becomes 100000 ms. A new client is created and disposed
            // for each call.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 100000) })
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, auth.Token))
            {
                // A null argument list is sent as an empty JSON array "[]".
                request.Content = new StringContent(Serializer.Serialize(args ?? new object[0]), Encoding.UTF8, "application/json");
                // Blocks until the answer arrives. The status is not checked here: error bodies
                // come back as bytes too, and the caller decides from StatusCode.
                using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    return new PptxResponse
                    {
                        StatusCode = (int)response.StatusCode,
                        Content = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(),
                        ContentType = response.Content.Headers.ContentType?.MediaType
                    };
                }
            }
        }

        /// <summary>The "message" or "error" of a JSON error answer, else the status line.</summary>
        public string ExtractServerMessage(PptxResponse response)
        {
            if (response == null) return "No response.";
            try
            {
                // A null body is treated as empty text, and any parse failure is swallowed by the
                // catch below.
                string text = response.Content == null ? string.Empty : Encoding.UTF8.GetString(response.Content);
                var json = JsonHelper.ParseObject(text);
                // "message" wins over "error"; if both are missing or blank, the status line is
                // used.
                string message = JsonHelper.GetValue(json, "message", (string)null) ?? JsonHelper.GetValue(json, "error", (string)null);
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            catch { }
            return "The server answered HTTP " + response.StatusCode + ".";
        }
    }

    public class ScheduleAnalyticsApiClient : ApiClientBase
    {
        /// <summary>
        /// The analytics methods below are static. The shared instance serves the inherited
        /// PostPptx and ExtractServerMessage.
        /// </summary>
        public static ScheduleAnalyticsApiClient Instance { get; } = new ScheduleAnalyticsApiClient();

        /// <summary>Compares two published revisions of a cloud project (by revision id).</summary>
        public static async Task<CloudRevisionCompareResult> CompareCloudRevisionsAsync(int revisionIdA, int revisionIdB, string labelA, string labelB, CancellationToken cancellationToken)
        {
            var auth = GetEffectiveSuiteAuth();
            // The sign-in check comes before the trust check, so a missing token always reports
            // RequiresSuiteSignIn.
            if (!auth.HasToken)
                return new CloudRevisionCompareResult { RequiresSuiteSignIn = true, ErrorMessage = "Sign in with your EVTAREL Suite account to compare cloud revisions." };
            if (!CloudSyncApiClient.IsTrustedHostedEvtarelUrl(auth.ServerUrl))
                return new CloudRevisionCompareResult { ErrorMessage = "The server address is not a trusted EVTAREL endpoint." };
            // Revision ids go in as plain numbers. The labels are URL-escaped, and a null label is
            // sent as an empty value.
            string url = auth.ServerUrl + "/api/analytics/revisions/compare?rev_a=" + revisionIdA + "&rev_b=" + revisionIdB
                + "&label_a=" + Uri.EscapeDataString(labelA ?? string.Empty) + "&label_b=" + Uri.EscapeDataString(labelB ?? string.Empty);
            try
            {
                // Uses a client from HttpClientFactory with a 30-second timeout, and passes the
                // caller's cancellation token.
                using (var request = HttpClientFactory.CreateRequest(HttpMethod.Get, url, auth.Token))
                using (var response = await HttpClientFactory.Get(TimeSpan.FromSeconds(30)).SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status checks but is only parsed on success.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return new CloudRevisionCompareResult { RequiresSuiteSignIn = true, ErrorMessage = "Your EVTAREL Suite session has expired. Sign in again to compare revisions." };
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                        return new CloudRevisionCompareResult { IsPermissionDenied = true, ErrorMessage = "You do not have access to this project's revisions." };
                    if (!response.IsSuccessStatusCode)
                        return new CloudRevisionCompareResult { ErrorMessage = "The server answered HTTP " + (int)response.StatusCode + "." };
                    var data = Serializer.Deserialize<CloudRevisionCompareDto>(body);
                    if (data != null)
                    {
                        // Labels sent back by the server win; the caller's labels only fill
                        // blanks.
                        if (string.IsNullOrWhiteSpace(data.LabelA)) data.LabelA = labelA;
                        if (string.IsNullOrWhiteSpace(data.LabelB)) data.LabelB = labelB;
                    }
                    return new CloudRevisionCompareResult { Success = data != null, Data = data, ErrorMessage = data == null ? "Empty answer." : null };
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it. Network and JSON errors become
                // an ErrorMessage instead.
                throw;
            }
            catch (Exception ex)
            {
                return new CloudRevisionCompareResult { ErrorMessage = ex.Message };
            }
        }

        /// <summary>The published cut-offs of the cloud project (empty when it has none or is unknown).</summary>
        public static async Task<List<CloudCutoffPointDto>> GetHistoricalCutoffsAsync(ProjectSnapshot snapshot, int? cloudProjectId, string cloudProjectFolder)
        {
            // Without a folder, an empty list is returned and no request is made.
            if (string.IsNullOrWhiteSpace(cloudProjectFolder)) return new List<CloudCutoffPointDto>();
            var response = await CloudSyncApiClient.GetSCurveCutoffsAsync(cloudProjectFolder).ConfigureAwait(false);
            // A null answer or list gives an empty list. Cutoffs without a date are dropped, and
            // the rest are sorted by ascending date.
            return response?.Cutoffs?.Where(c => c != null && c.Date.HasValue).OrderBy(c => c.Date.Value).ToList() ?? new List<CloudCutoffPointDto>();
        }

        /// <summary>
        /// The baseline S-curve on the given boundaries: each non-summary task with baseline
        /// dates counts with its baseline working minutes, spread over its baseline start..finish
        /// on its calendar. A scope limits the tasks to its descendants.
        /// </summary>
        public static BaselineCurveResult ComputeBaselineSCurve(ProjectSnapshot snapshot, WorkPackageScope scope, List<DateTime> boundaries, DateTime statusDate, List<string> labels)
        {
            var result = new BaselineCurveResult();
            // Returns an empty result with HasBaselineData false and no points.
            if (snapshot?.Tasks == null || boundaries == null || boundaries.Count == 0) return result;

            // A scope whose descendant list is null or empty filters nothing: every task
            // qualifies.
            HashSet<int> members = scope != null && scope.DescendantTaskIds != null && scope.DescendantTaskIds.Count > 0
                ? new HashSet<int>(scope.DescendantTaskIds)
                : null;
            var fallback = snapshot.Calendar ?? CalendarData.CreateDefaultStandard();
            var weighted = new List<Tuple<TaskData, CalendarData, double>>();
            foreach (var task in snapshot.Tasks)
            {
                // Summary, inactive or unbaselined tasks are skipped, because a task missing
                // either baseline date has no span to spread.
                if (task == null || task.IsSummary || !task.IsActive || !task.BaselineStart.HasValue || !task.BaselineFinish.HasValue) continue;
                if (members != null && !members.Contains(task.Id)) continue;
                var calendar = SCurveCalculator.GetTaskCalendar(task, fallback, snapshot.Calendars);
                double minutes = SCurveCalculator.GetWorkingMinutes(task.BaselineStart.Value, task.BaselineFinish.Value, calendar);
                // The stored baseline duration is preferred. If it is zero, the working minutes
                // are used, e.g. two 480-minute days give a weight of 960.
                double weight = task.BaselineDurationMinutes > 0 ? task.BaselineDurationMinutes : minutes;
                // Zero-weight tasks are left out, so the total used as a divisor below stays
                // positive.
                if (weight <= 0) continue;
                weighted.Add(Tuple.Create(task, calendar, weight));
            }

            double total = weighted.Sum(w => w.Item3);
            result.BaselineTaskCount = weighted.Count;
            result.HasBaselineData = weighted.Count > 0 && total > 0;
            if (!result.HasBaselineData) return result;
            // The latest baseline finish among the weighted tasks only.
            result.BaselineFinishDate = weighted.Max(w => w.Item1.BaselineFinish.Value);

            // The planned cumulative percent at a moment. Tasks already finished add their full
            // weight, unstarted ones add nothing, and running ones add weight times the share of
            // working minutes elapsed. Example: weights 960 and 480 (total 1440), with the first
            // finished and the second half done, give (960+240)/1440 = 83.3%.
            Func<DateTime, double> percentAt = moment =>
            {
                double earned = 0;
                foreach (var w in weighted)
                {
                    DateTime start = w.Item1.BaselineStart.Value, finish = w.Item1.BaselineFinish.Value;
                    if (moment >= finish) { earned += w.Item3; continue; }
                    if (moment <= start) continue;
                    double span = SCurveCalculator.GetWorkingMinutes(start, finish, w.Item2);
                    double done = SCurveCalculator.GetWorkingMinutes(start, moment, w.Item2);
                    // A span of zero working minutes adds nothing, which avoids dividing by zero.
                    earned += span > 0 ? w.Item3 * Math.Min(1.0, done / span) : 0;
                }
                // Clamped to the range 0..100.
                return Math.Max(0, Math.Min(100, earned / total * 100.0));
            };

            // One point per boundary. A missing label falls back to the date as "dd MMM".
            for (int i = 0; i < boundaries.Count; i++)
            {
                result.Points.Add(new BaselineCurvePoint
                {
                    Date = boundaries[i],
                    PeriodLabel = labels != null && i < labels.Count ? labels[i] : boundaries[i].ToString("dd MMM"),
                    BaselineCumulativePercent = i == 0 ? 0 : percentAt(boundaries[i].Date.AddDays(1).AddTicks(-1))
                });
            }
            // Measured at the end of the status day, the same way as the boundary points.
            result.CurrentBaselinePercentAtStatus = percentAt(statusDate.Date.AddDays(1).AddTicks(-1));
            return result;
        }
    }
}
