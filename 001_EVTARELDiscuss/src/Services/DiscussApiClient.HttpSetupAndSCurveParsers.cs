/*
 * Turns the server's weekly-progress, revision, S-curve and forecast-completion JSON into model
 * objects, and carries the client's HTTP traffic. The parsers build nested results:
 * ParseSCurveData uses ParseSCurveScope, and both use ParseSCurvePoints and
 * ParseEstimatedCompletion; the basis and clone helpers attach reconciliation tooltips. Two
 * HttpClients are built once: a 30-second one for API calls and a 15-minute one for media. Media
 * takes the path ResolveAbsoluteUrl, then IsTrustedUrl, then FetchAuthenticatedBytesAsync, then
 * ReadBoundedBytesAsync, which enforces the byte cap and reports progress. Every trust check reads
 * _auth.ServerUrl at call time, so a changed server setting applies to later checks without
 * rebuilding the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    private static WeeklyProgressHistoryPoint ParseWeeklyProgressHistoryPoint(JsonElement el, string selectedAsOfDate)
    {
        // The raw date string serves three purposes: it is the selection key, the stored Date, and
        // the fallback when date_display is absent.
        string date = GetStr(el, "date", string.Empty);
        // Selection is a case-insensitive match of the raw date strings. A blank selectedAsOfDate
        // selects no point, even one whose date is also blank.
        bool isSelected = !string.IsNullOrWhiteSpace(selectedAsOfDate) &&
                          string.Equals(date, selectedAsOfDate, StringComparison.OrdinalIgnoreCase);

        // The period is clamped to 1 through 52 weeks. A sent 0 becomes 1, and 60 becomes 52.
        // Status falls back to "ontime" and Source to "schedule".
        return new WeeklyProgressHistoryPoint
        {
            WeekNumber = GetInt(el, "week_number", 0),
            WeekLabel = GetStr(el, "week_label", string.Empty),
            Date = date,
            DateDisplay = GetStr(el, "date_display", date),
            PlannedPct = GetDouble(el, "planned_pct", 0d),
            ActualPct = GetDouble(el, "actual_pct", 0d),
            ActualPctExact = GetNullableDouble(el, "actual_pct_exact"),
            PrevActualPctExact = GetNullableDouble(el, "prev_actual_pct_exact"),
            PrevDateDisplay = GetStr(el, "prev_date_display", string.Empty),
            IncrementPeriodWeeks = Math.Clamp(GetInt(el, "increment_period_weeks", 1), 1, 52),
            VariancePct = GetDouble(el, "variance_pct", 0d),
            AheadDelayDays = GetNullableInt(el, "ahead_delay_days"),
            CalendarAheadDelayDays = GetNullableInt(el, "calendar_ahead_delay_days"),
            DaysPastPlannedFinish = GetInt(el, "days_past_planned_finish", 0),
            PlannedFinishDate = GetStr(el, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(el, "planned_finish_display", string.Empty),
            Status = GetStr(el, "status", "ontime"),
            WeeklyIncrementPct = GetDouble(el, "weekly_increment_pct", 0d),
            Source = GetStr(el, "source", "schedule"),
            IsSelected = isSelected
        };
    }

    /// <summary>
    /// Builds one revision entry. IsSelected is true only when a revision id was given and equals
    /// this item's id.
    /// </summary>
    private static WeeklyProgressRevisionItem ParseWeeklyProgressRevisionItem(JsonElement el, int? selectedRevId)
    {
        // A missing id yields 0, so a selectedRevId of 0 marks every id-less revision as selected.
        int id = GetInt(el, "id", 0);
        // Planned and actual percentages stay null when absent rather than defaulting to 0, and
        // RevCode falls back to "REV 0".
        return new WeeklyProgressRevisionItem
        {
            Id = id,
            RevNumber = GetInt(el, "rev_number", 0),
            RevCode = GetStr(el, "rev_code", "REV 0"),
            StatusDate = GetStr(el, "status_date", string.Empty),
            StatusDateDisplay = GetStr(el, "status_date_display", string.Empty),
            PlannedPct = GetNullableDouble(el, "planned_pct"),
            ActualPct = GetNullableDouble(el, "actual_pct"),
            IsActive = GetBool(el, "is_active", false),
            IsBaseline = GetBool(el, "is_baseline", false),
            IsSelected = selectedRevId.HasValue && selectedRevId.Value == id
        };
    }

    /// <summary>
    /// Reads the basis that explains how weekly increments were computed, including the task counts
    /// per source that feed the reconciliation tooltips. PeriodWeeks is read as sent, with no 1–52
    /// clamp as applied to history points.
    /// </summary>
    private static WeeklyIncrementBasis ParseWeeklyIncrementBasis(JsonElement el)
    {
        return new WeeklyIncrementBasis
        {
            Source = GetStr(el, "source", "schedule"),
            BaselineDate = GetStr(el, "baseline_date", string.Empty),
            BaselineDateDisplay = GetStr(el, "baseline_date_display", string.Empty),
            PeriodWeeks = GetInt(el, "period_weeks", 1),
            ServerTaskCount = GetInt(el, "server_task_count", 0),
            Text4TaskCount = GetInt(el, "text4_task_count", 0),
            UnknownTaskCount = GetInt(el, "unknown_task_count", 0)
        };
    }

    /// <summary>
    /// Returns a new overall object and leaves o unchanged. Every property is copied except two:
    /// IncrementPeriodWeeks, which takes the given periodWeeks, and the tooltip, which is rebuilt
    /// from basis using o's previous and current exact actuals, its increment and its increment
    /// task count.
    /// </summary>
    private static WeeklyProgressOverall CloneOverallWithBasis(WeeklyProgressOverall o, WeeklyIncrementBasis basis, int periodWeeks)
    {
        // Any property not assigned here takes its default. A property added to
        // WeeklyProgressOverall must therefore also be copied here, or the clone silently drops
        // it.
        return new WeeklyProgressOverall
        {
            Name = o.Name,
            PlannedPct = o.PlannedPct,
            ActualPct = o.ActualPct,
            ActualPctExact = o.ActualPctExact,
            PrevActualPctExact = o.PrevActualPctExact,
            VariancePct = o.VariancePct,
            AheadDelayDays = o.AheadDelayDays,
            CalendarAheadDelayDays = o.CalendarAheadDelayDays,
            DaysPastPlannedFinish = o.DaysPastPlannedFinish,
            PlannedFinishDate = o.PlannedFinishDate,
            PlannedFinishDisplay = o.PlannedFinishDisplay,
            Status = o.Status,
            WeeklyIncrementPct = o.WeeklyIncrementPct,
            IncrementTaskCount = o.IncrementTaskCount,
            OverdueTaskCount = o.OverdueTaskCount,
            DelayedTaskCount = o.DelayedTaskCount,
            DurationDays = o.DurationDays,
            IncrementPeriodWeeks = periodWeeks,
            IncrementBasisTooltip = basis.BuildReconciliationTooltip(o.PrevActualPctExact, o.ActualPctExact, o.WeeklyIncrementPct, o.IncrementTaskCount)
        };
    }

    /// <summary>
    /// periodWeeks is supplied by the caller, not read from the element. The tooltip is built only
    /// when a basis is passed, otherwise it is an empty string.
    /// </summary>
    private static WeeklyProgressScopeItem ParseWeeklyProgressScopeItem(JsonElement el, int periodWeeks = 1, WeeklyIncrementBasis? basis = null)
    {
        double? actualExact = GetNullableDouble(el, "actual_pct_exact");
        double? prevActualExact = GetNullableDouble(el, "prev_actual_pct_exact");
        double weeklyIncrement = GetDouble(el, "weekly_increment_pct", 0d);
        // Scope rows pass 0 as the task count to the tooltip builder. The overall row passes its
        // own IncrementTaskCount.
        string tooltip = basis != null
            ? basis.BuildReconciliationTooltip(prevActualExact, actualExact, weeklyIncrement, 0)
            : string.Empty;

        return new WeeklyProgressScopeItem
        {
            Key = GetStr(el, "key", string.Empty),
            TaskId = GetInt(el, "task_id", 0),
            Wbs = GetStr(el, "wbs", string.Empty),
            OutlineNumber = GetStr(el, "outline_number", string.Empty),
            OutlineLevel = GetInt(el, "outline_level", 0),
            Name = GetStr(el, "name", string.Empty),
            PlannedPct = GetDouble(el, "planned_pct", 0d),
            ActualPct = GetDouble(el, "actual_pct", 0d),
            ActualPctExact = actualExact,
            PrevActualPctExact = prevActualExact,
            VariancePct = GetDouble(el, "variance_pct", 0d),
            AheadDelayDays = GetNullableInt(el, "ahead_delay_days"),
            CalendarAheadDelayDays = GetNullableInt(el, "calendar_ahead_delay_days"),
            DaysPastPlannedFinish = GetInt(el, "days_past_planned_finish", 0),
            PlannedFinishDate = GetStr(el, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(el, "planned_finish_display", string.Empty),
            Status = GetStr(el, "status", "ontime"),
            WeeklyIncrementPct = weeklyIncrement,
            LeafCount = GetInt(el, "leaf_count", 0),
            IncrementPeriodWeeks = periodWeeks,
            IncrementBasisTooltip = tooltip
        };
    }

    /// <summary>
    /// Returns null unless the element is an object with a non-blank date. Callers therefore get
    /// either a usable forecast or none at all.
    /// </summary>
    private static WeeklyProgressEstimatedCompletion? ParseEstimatedCompletion(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string date = GetStr(el, "date", string.Empty);
        if (string.IsNullOrWhiteSpace(date))
        {
            return null;
        }

        // DateDisplay and ForecastFinishDate both fall back to the raw date. Status falls back to
        // "ontrack", not the "ontime" used by history points and scope items. AlphaUsed falls back
        // to 0.3. The percentile dates stay empty and ProbabilityOnTime stays null when absent.
        return new WeeklyProgressEstimatedCompletion
        {
            Date = date,
            DateDisplay = GetStr(el, "date_display", date),
            ForecastFinishDate = GetStr(el, "forecast_finish_date", date),
            PlannedFinishDate = GetStr(el, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(el, "planned_finish_display", string.Empty),
            DelayDays = GetInt(el, "delay_days", 0),
            Status = GetStr(el, "status", "ontrack"),
            Trend = GetStr(el, "trend", "stable"),
            CompositeSpiT = GetDouble(el, "composite_spi_t", 0d),
            LatestSpiT = GetDouble(el, "latest_spi_t", 0d),
            AlphaUsed = GetDouble(el, "alpha_used", 0.3),
            TeacWeeks = GetDouble(el, "teac_weeks", 0d),
            WeeksAnalysed = GetInt(el, "weeks_analysed", 0),
            P10Date = GetStr(el, "p10_date", string.Empty),
            P10Display = GetStr(el, "p10_display", string.Empty),
            P50Date = GetStr(el, "p50_date", string.Empty),
            P50Display = GetStr(el, "p50_display", string.Empty),
            P80Date = GetStr(el, "p80_date", string.Empty),
            P80Display = GetStr(el, "p80_display", string.Empty),
            P90Date = GetStr(el, "p90_date", string.Empty),
            P90Display = GetStr(el, "p90_display", string.Empty),
            ProbabilityOnTime = GetNullableDouble(el, "probability_on_time"),
            RiskLevel = GetStr(el, "risk_level", string.Empty),
            IsProbabilistic = GetBool(el, "is_probabilistic", false)
        };
    }

    /// <summary>
    /// A non-array input yields an empty list, and non-object array entries are skipped. A
    /// malformed points field therefore never throws here.
    /// </summary>
    private static IReadOnlyList<WeeklyProgressSCurvePoint> ParseSCurvePoints(JsonElement arr)
    {
        if (arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<WeeklyProgressSCurvePoint>();
        }

        var points = new List<WeeklyProgressSCurvePoint>();
        foreach (JsonElement item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The display date is chosen in three steps: use date_display if it is non-blank;
            // otherwise reformat a yyyy-MM-dd date as dd-MMM-yyyy with invariant English month
            // abbreviations; otherwise show the raw date unchanged.
            string date = GetStr(item, "date", string.Empty);
            string dateDisplay = GetStr(item, "date_display", string.Empty);
            if (string.IsNullOrWhiteSpace(dateDisplay) &&
                DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            {
                dateDisplay = parsed.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }
            else if (string.IsNullOrWhiteSpace(dateDisplay))
            {
                dateDisplay = date;
            }

            // The week number comes from the short key "w". Actual values and actual increments
            // stay null when absent, so weeks without actuals are not plotted as zero.
            points.Add(new WeeklyProgressSCurvePoint
            {
                WeekNumber = GetInt(item, "w", 0),
                Label = GetStr(item, "label", string.Empty),
                Date = date,
                DateDisplay = dateDisplay,
                PlannedPct = GetDouble(item, "planned_pct", 0d),
                ActualPct = GetNullableDouble(item, "actual_pct"),
                PlannedIncrementPct = GetDouble(item, "planned_inc_pct", 0d),
                ActualIncrementPct = GetNullableDouble(item, "actual_inc_pct"),
                AheadDelayDays = GetNullableInt(item, "ahead_delay_days"),
                Source = GetStr(item, "source", "schedule")
            });
        }
        return points;
    }

    /// <summary>
    /// Parses one S-curve scope with the same point and forecast rules as the top level.
    /// fallbackOutlineLevel is used only when the element has no outline_level. ParseSCurveData
    /// passes 0 for plain scopes and the map key for outline scopes.
    /// </summary>
    private static WeeklyProgressSCurveScope ParseSCurveScope(JsonElement sEl, int fallbackOutlineLevel = 0)
    {
        IReadOnlyList<WeeklyProgressSCurvePoint> points = sEl.TryGetProperty("points", out JsonElement pointsEl)
            ? ParseSCurvePoints(pointsEl)
            : Array.Empty<WeeklyProgressSCurvePoint>();

        WeeklyProgressEstimatedCompletion? estimated = null;
        // The object check happens before the call, so a non-object forecast leaves
        // EstimatedCompletion null.
        if (sEl.TryGetProperty("estimated_completion", out JsonElement ecEl) && ecEl.ValueKind == JsonValueKind.Object)
        {
            estimated = ParseEstimatedCompletion(ecEl);
        }

        return new WeeklyProgressSCurveScope
        {
            Key = GetStr(sEl, "key", string.Empty),
            Name = GetStr(sEl, "name", string.Empty),
            Wbs = GetStr(sEl, "wbs", string.Empty),
            OutlineLevel = GetInt(sEl, "outline_level", fallbackOutlineLevel),
            PlannedPct = GetDouble(sEl, "planned_pct", 0d),
            ActualPct = GetDouble(sEl, "actual_pct", 0d),
            VariancePct = GetDouble(sEl, "variance_pct", 0d),
            AheadDelayDays = GetNullableInt(sEl, "ahead_delay_days"),
            CalendarAheadDelayDays = GetNullableInt(sEl, "calendar_ahead_delay_days"),
            DaysPastPlannedFinish = GetInt(sEl, "days_past_planned_finish", 0),
            Status = GetStr(sEl, "status", "ontrack"),
            WeeklyIncrementPct = GetDouble(sEl, "weekly_increment_pct", 0d),
            StatusWeekIndex = GetInt(sEl, "status_week_index", 0),
            SacWeekIndex = GetInt(sEl, "sac_week_index", 0),
            PlannedStartDate = GetStr(sEl, "planned_start_date", string.Empty),
            PlannedStartDisplay = GetStr(sEl, "planned_start_display", string.Empty),
            PlannedFinishDate = GetStr(sEl, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(sEl, "planned_finish_display", string.Empty),
            IsCompleted = GetBool(sEl, "is_completed", false),
            EstimatedCompletion = estimated,
            Points = points
        };
    }

    /// <summary>
    /// Builds the whole S-curve payload: top-level points and forecast, a flat scope list, and
    /// scopes grouped by outline level.
    /// </summary>
    private static WeeklyProgressSCurveData ParseSCurveData(JsonElement el)
    {
        IReadOnlyList<WeeklyProgressSCurvePoint> points = el.TryGetProperty("points", out JsonElement pointsEl)
            ? ParseSCurvePoints(pointsEl)
            : Array.Empty<WeeklyProgressSCurvePoint>();

        WeeklyProgressEstimatedCompletion? estimated = null;
        if (el.TryGetProperty("estimated_completion", out JsonElement ecEl) && ecEl.ValueKind == JsonValueKind.Object)
        {
            estimated = ParseEstimatedCompletion(ecEl);
        }

        var scopes = new List<WeeklyProgressSCurveScope>();
        // Only object entries become scopes. Any other value kind in the array is ignored.
        if (el.TryGetProperty("scopes", out JsonElement scopesEl) && scopesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement scopeEl in scopesEl.EnumerateArray())
            {
                if (scopeEl.ValueKind == JsonValueKind.Object)
                {
                    scopes.Add(ParseSCurveScope(scopeEl, 0));
                }
            }
        }

        // outline_scopes maps outline-level numbers, sent as property names, to scope arrays.
        var outlineScopes = new Dictionary<int, IReadOnlyList<WeeklyProgressSCurveScope>>();
        if (el.TryGetProperty("outline_scopes", out JsonElement outlineEl) && outlineEl.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty prop in outlineEl.EnumerateObject())
            {
                // Keys that are not integers, and values that are not arrays, are skipped. For
                // example, from {"1":[…],"x":[…],"2":{}} only level 1 is kept.
                if (!int.TryParse(prop.Name, out int level) || prop.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var levelScopes = new List<WeeklyProgressSCurveScope>();
                foreach (JsonElement scopeEl in prop.Value.EnumerateArray())
                {
                    if (scopeEl.ValueKind == JsonValueKind.Object)
                    {
                        levelScopes.Add(ParseSCurveScope(scopeEl, level));
                    }
                }
                // Assignment by index means a repeated level key keeps the last array read rather
                // than throwing.
                outlineScopes[level] = levelScopes;
            }
        }

        return new WeeklyProgressSCurveData
        {
            StatusDate = GetStr(el, "status_date", string.Empty),
            StatusDateDisplay = GetStr(el, "status_date_display", string.Empty),
            StatusWeekIndex = GetInt(el, "status_week_index", 0),
            SacWeekIndex = GetInt(el, "sac_week_index", 0),
            PlannedStartDate = GetStr(el, "planned_start_date", string.Empty),
            PlannedStartDisplay = GetStr(el, "planned_start_display", string.Empty),
            PlannedFinishDate = GetStr(el, "planned_finish_date", string.Empty),
            PlannedFinishDisplay = GetStr(el, "planned_finish_display", string.Empty),
            IsCompleted = GetBool(el, "is_completed", false),
            EstimatedCompletion = estimated,
            Points = points,
            Scopes = scopes,
            OutlineScopes = outlineScopes
        };
    }

    public event EventHandler<string>? AuthenticationRejected;

    public string ClientId => _clientId;

    /// <summary>
    /// Production constructor: both clients use handlers this class creates and owns.
    /// </summary>
    public DiscussApiClient(DiscussAuthService auth)
        : this(auth, null, null)
    {
    }

    /// <summary>
    /// Tests can inject handlers. An injected customHandler also serves media unless a
    /// customMediaHandler is given. Injected handlers are never disposed by this class.
    /// </summary>
    internal DiscussApiClient(DiscussAuthService auth, HttpMessageHandler? customHandler, HttpMessageHandler? customMediaHandler = null)
    {
        _auth = auth;

        // The default API handler follows no redirects, keeps no cookies, accepts every
        // compression method, and recycles pooled connections every two minutes.
        SocketsHttpHandler? defaultHandler = customHandler == null
            ? new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2)
            }
            : null;

        // True only when this class built the API handler itself. With an injected handler,
        // decompression is unknown, so the flag is false.
        IsPrimaryAutomaticDecompressionEnabled =
            defaultHandler is { AutomaticDecompression: System.Net.DecompressionMethods.All };

        HttpMessageHandler clientHandler = customHandler ?? defaultHandler!;
        // disposeHandler is true only for a handler created here, so an injected handler outlives
        // this client.
        _http = new HttpClient(clientHandler, disposeHandler: customHandler == null)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // A separate client with a much longer timeout for media downloads.
        HttpMessageHandler? mediaHandler = customMediaHandler ?? customHandler;
        // A media handler is created only when neither handler was injected. Unlike the API
        // handler, it does not set automatic decompression.
        if (customMediaHandler == null && customHandler == null)
        {
            mediaHandler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2)
            };
        }
        // This flag mirrors the ownership rule above: only a handler created here is disposed
        // along with the media client.
        _mediaHttp = new HttpClient(mediaHandler!, disposeHandler: customMediaHandler == null && customHandler == null)
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
        // Each instance gets a fresh id: "discuss_" followed by 16 lowercase hex digits from 8
        // random bytes.
        _clientId = $"discuss_{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()}";
    }

    public void Dispose()
    {
        // Disposes both clients. Each one disposes its handler only when that handler was created
        // in the constructor.
        _http.Dispose();
        _mediaHttp.Dispose();
    }

    /// <summary>
    /// Only the class itself can set this value. Callers read it.
    /// </summary>
    public string LastSyncError { get; private set; } = string.Empty;

    internal bool IsPrimaryAutomaticDecompressionEnabled { get; }

    public event EventHandler<AuthRejectionInfo>? AuthenticationRejectedDetailed;

    /// <summary>
    /// Allow only the configured Discuss server, a same-host localhost dev server on the
    /// configured port, or the trusted storage bucket host. All other hosts must use HTTPS.
    /// </summary>
    internal bool IsTrustedUrl(Uri uri)
    {
        // Any URL carrying user info, such as a user@ prefix, is rejected before the host is
        // looked at.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

        // The host is trimmed and lowercased so the comparisons below are exact string checks.
        var h = (uri.Host ?? "").Trim().ToLowerInvariant();
        if (h.Length == 0) return false;

        if (h == "localhost" || h == "127.0.0.1")
        {
            bool plainOk = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                           uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
            if (!plainOk)
                return false;

            // Only accept the dev host on the SAME port as the stored server.
            if (!Uri.TryCreate(_auth.ServerUrl, UriKind.Absolute, out var devServer))
                return false;

            var devH = (devServer.Host ?? "").Trim().ToLowerInvariant();
            if (devH != "localhost" && devH != "127.0.0.1")
                return false;

            if (!string.Equals(h, devH, StringComparison.OrdinalIgnoreCase))
                return false;

            // The configured server's scheme is not compared on this branch, so http and https on
            // the same loopback port are both accepted.
            return uri.Port == devServer.Port;
        }

        // Every non-loopback host needs https. Trust then comes from two places: the configured
        // server's host and port, or the one bucket host.
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            return false;

        // Port comparison uses effective ports, so an https URL with no explicit port (443)
        // matches a configured https server with no explicit port.
        if (Uri.TryCreate(_auth.ServerUrl, UriKind.Absolute, out var configured) &&
            string.Equals(h, configured.Host, StringComparison.OrdinalIgnoreCase) &&
            uri.Port == configured.Port)
        {
            return true;
        }

        return IsTrustedR2BucketHost(h);
    }

    /// <summary>
    /// The host is trimmed of whitespace and one or more trailing dots before a case-insensitive
    /// comparison. A fully qualified form ending in "." therefore matches TrustedR2AccountHost.
    /// </summary>
    internal static bool IsTrustedR2BucketHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        return string.Equals(host.Trim().TrimEnd('.'), TrustedR2AccountHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stricter than IsTrustedUrl: scheme, host and port must all equal the configured server's. An
    /// http URL never matches an https server, even on the same host.
    /// </summary>
    private bool IsSameServerOrigin(string absoluteUrl)
    {
        if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!Uri.TryCreate(_auth.ServerUrl, UriKind.Absolute, out var configured))
        {
            return false;
        }

        return string.Equals(uri.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(uri.Host, configured.Host, StringComparison.OrdinalIgnoreCase) &&
               uri.Port == configured.Port;
    }

    /// <summary>
    /// Escapes spaces in the path portion, and '#' in relative or discussion media paths,
    /// so they survive URI parsing. The query string is left untouched.
    /// </summary>
    private static string EscapeUnsafeMediaPathChars(string urlOrRelativePath)
    {
        // Path component is everything before the first '?'; the rest is preserved.
        int q = urlOrRelativePath.IndexOf('?');
        // For example, "/discussion/media/a b#1.png?x=1" splits into the path "/discussion/media/a
        // b#1.png" and the tail "?x=1".
        string pathOnly = q >= 0 ? urlOrRelativePath.Substring(0, q) : urlOrRelativePath;
        string tail     = q >= 0 ? urlOrRelativePath.Substring(q) : string.Empty;

        // Strings with no space and no '#' before the first '?' are returned unchanged.
        if (!pathOnly.Contains(' ') && !pathOnly.Contains('#')) return urlOrRelativePath;

        string escapedPath = pathOnly.Replace(" ", "%20", StringComparison.Ordinal);
        // In relative paths and discussion media paths, '#' is treated as part of a file name. In
        // other absolute URLs it is left alone, so it still marks a fragment. The example above
        // becomes "/discussion/media/a%20b%231.png?x=1".
        bool previewAbsolute = escapedPath.Contains("/discussion/media/", StringComparison.OrdinalIgnoreCase) ||
                               !escapedPath.Contains("://", StringComparison.Ordinal);
        if (previewAbsolute) escapedPath = escapedPath.Replace("#", "%23", StringComparison.Ordinal);

        return escapedPath + tail;
    }

    /// <summary>
    /// Resolve a media URL against the configured server. Returns an empty string for
    /// any URL that does not point at a trusted host.
    /// </summary>
    public string ResolveAbsoluteUrl(string relativeOrAbsoluteUrl)
    {
        // Null, empty or whitespace input returns an empty string, the same result as an untrusted
        // URL, so callers test for empty rather than null.
        if (string.IsNullOrWhiteSpace(relativeOrAbsoluteUrl))
        {
            return string.Empty;
        }

        string trimmed = relativeOrAbsoluteUrl.Trim();

        // Escaping runs before parsing, so a space or '#' in a file name cannot make Uri.TryCreate
        // fail or cut the path at a fragment.
        trimmed = EscapeUnsafeMediaPathChars(trimmed);

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? absolute))
        {
            if (!IsTrustedUrl(absolute!))
            {
                return string.Empty;
            }
            // The trimmed, escaped form is returned rather than absolute.ToString(), so the caller
            // gets the same escaping as the input.
            return trimmed;
        }

        // Anything else carrying a scheme separator is rejected rather than combined.
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        if (!trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            trimmed = "/" + trimmed;
        }

        string combined = baseUrl + trimmed;
        // The joined URL goes through the same trust check. With a non-loopback http server URL,
        // every relative path therefore resolves to an empty string, because https is required.
        if (!Uri.TryCreate(combined, UriKind.Absolute, out Uri? resolved) ||
            !IsTrustedUrl(resolved))
        {
            return string.Empty;
        }
        return combined;
    }

    public async Task<byte[]?> FetchAuthenticatedBytesAsync(string url, CancellationToken ct = default, long maxBytes = MaxMediaDownloadBytes, IProgress<(long Read, long? Total)>? progress = null)
    {
        // The cap is clamped to 1 through MaxMediaDownloadBytes: 0 becomes 1, and any larger
        // request is lowered to the ceiling.
        long cappedMax = Math.Clamp(maxBytes, 1, MaxMediaDownloadBytes);
        // The overload returns only the response from the four-argument call's result. The cap is
        // passed along with the URL.
        var resp = await SendMediaGetWithRedirectsAsync(url, cappedMax, ct).ConfigureAwait(false);
        try
        {
            // Null means no usable response. Oversized bodies also come back as null, from
            // ReadBoundedBytesAsync.
            if (resp == null) return null;
            return await ReadBoundedBytesAsync(resp.Content, cappedMax, ct, progress).ConfigureAwait(false);
        }
        finally
        {
            // The response is disposed on every path, including a failed or cancelled read.
            resp?.Dispose();
        }
    }

    private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendMediaGetWithRedirectsAsync(string url, long cappedMax, CancellationToken ct) =>
        (await SendMediaGetWithRedirectsAsync(url, cappedMax, ct, null).ConfigureAwait(false)).Item1;

    internal static async Task<byte[]?> ReadBoundedBytesAsync(HttpContent content, long maxBytes, CancellationToken ct, IProgress<(long Read, long? Total)>? progress = null)
    {
        // A declared Content-Length over the cap returns null before any body byte is read.
        long? expectedTotal = content.Headers.ContentLength;
        if (expectedTotal is long declared && declared > maxBytes)
        {
            return null;
        }

        // A zero report is sent first, so a progress bar can show the expected total, or none,
        // before data arrives.
        progress?.Report((0L, expectedTotal));
        await using Stream stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        // Reads in 80 KiB chunks. The running total is checked after each chunk, so a body with no
        // length header, or a wrong one, is still cut off once it passes maxBytes.
        byte[] buf = new byte[81920];
        long total = 0;
        long lastReportTick = Environment.TickCount64;
        while (true)
        {
            int read = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            // For example, with maxBytes 100000 and two 81920-byte chunks, the total reaches
            // 163840 on the second read and the method returns null. Bytes already buffered are
            // discarded.
            total += read;
            if (total > maxBytes)
            {
                return null;
            }

            ms.Write(buf, 0, read);
            if (progress != null)
            {
                long now = Environment.TickCount64;
                // Throttle progress reports, but always report the first chunk.
                if (now - lastReportTick < 50 && total != read)
                {
                    // total equals read only after the first non-empty chunk. Later chunks
                    // arriving within 50 ms of the last report are skipped; they are still
                    // buffered, only their report is dropped.
                    continue;
                }
                lastReportTick = now;
                progress.Report((total, expectedTotal));
            }
        }

        // The final report uses the byte count as the total when no length was declared, so the
        // display ends at 100%. For a 200000-byte body, three chunks within 50 ms give (0,200000),
        // (81920,200000) and then (200000,200000).
        progress?.Report((total, expectedTotal ?? total));
        // The array is a copy, so disposing the MemoryStream afterwards does not affect it.
        return ms.ToArray();
    }

    /// <summary>
    /// Same bounded read with a 16 MiB default cap and no progress reporting.
    /// </summary>
    internal static async Task<string> ReadBoundedStringAsync(HttpContent content, long maxBytes = 16L * 1024L * 1024L, CancellationToken ct = default)
    {
        byte[]? bytes = await ReadBoundedBytesAsync(content, maxBytes, ct, null).ConfigureAwait(false);
        // An over-cap body and an empty body both give an empty string, so callers cannot tell
        // them apart.
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }
        // The bytes are always decoded as UTF-8. Any charset in the response headers is not
        // consulted.
        return Encoding.UTF8.GetString(bytes);
    }
}
