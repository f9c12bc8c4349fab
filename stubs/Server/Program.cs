/*
 * Stand-in for the maker's backend, which can't be had. It serves, over HTTPS on this machine, the
 * REST routes that the Scheduler's clients call (CloudSyncApiClient, LicenseApiClient,
 * DesktopOAuthRelayService, AiCopilotApiClient, PhotoScanApiClient, SchedulerSentinelService,
 * SuiteAuthCoordinator and the drawing/analytics clients the UI calls), plus the routes Discuss
 * posts field-progress reports, photos and discussion messages with. It keeps what it is sent
 * (Store) and answers from that. Sign-in accepts the user it is given and issues a token that every
 * other route requires; the licence routes always refuse; the AI routes answer with no actions.
 *
 * Settings (command line --name value, or environment EVTAREL_SERVER_NAME):
 *   port  HTTPS port on localhost (default 5443)
 *   cert  PEM certificate, key  PEM private key (start.sh makes both)
 *   data  data folder (default: data beside the project)
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using EVTAREL.ServerStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("EVTAREL_SERVER_");
string Setting(string name, string fallback) =>
    string.IsNullOrWhiteSpace(builder.Configuration[name]) ? fallback : builder.Configuration[name];

int port = int.Parse(Setting("port", "5443"));
string certPath = Setting("cert", null);
string keyPath = Setting("key", null);
string dataDir = Path.GetFullPath(Setting("data", Path.Combine(builder.Environment.ContentRootPath, "data")));

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = 200L * 1024 * 1024;
    options.ListenLocalhost(port, listen =>
    {
        if (certPath == null) throw new InvalidOperationException("No certificate: start the server with start.sh, or pass --cert and --key.");
        listen.UseHttps(System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(certPath, keyPath));
    });
});
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 200L * 1024 * 1024);

var app = builder.Build();
var store = Store.Open(dataDir);

// Every route except sign-in, the refusing licence routes and the browser pages needs a session.
var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    if (http.Request.HasFormContentType) await http.Request.ReadFormAsync();
    string user = Http.Caller(http, store);
    if (user == null)
        return Results.Json(new { success = false, error = "authentication_required", message = "Sign in to the EVTAREL server first." }, Http.Json, statusCode: 401);
    http.Items["user"] = user;
    return await next(context);
});

AuthRoutes.Map(app, api, store);
CloudSyncRoutes.Map(api, store);
FieldProgressRoutes.Map(api, store);
AiRoutes.Map(api, store);
DrawingRoutes.Map(app, api, store);
AnalyticsRoutes.Map(api, store);

app.Run();

/// <summary>Helpers the route files share: caller lookup, JSON options and reading request bodies.</summary>
static class Http
{
    /// <summary>Writes property names exactly as the anonymous objects spell them.</summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string User(HttpContext http) => (string)http.Items["user"];

    /// <summary>
    /// The token comes as a bearer header (most clients), X-Suite-Access-Token (licence client),
    /// ?token= (photo fetches) or the form field token (schedule upload).
    /// </summary>
    public static string Caller(HttpContext http, Store store)
    {
        string token = null;
        string auth = http.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = auth.Substring(7).Trim();
        if (string.IsNullOrEmpty(token)) token = http.Request.Headers["X-Suite-Access-Token"].ToString();
        if (string.IsNullOrEmpty(token)) token = http.Request.Query["token"].ToString();
        if (string.IsNullOrEmpty(token) && http.Features.Get<IFormFeature>()?.Form is { } form) token = form["token"].ToString();
        if (string.IsNullOrEmpty(token)) return null;
        lock (store.Gate)
            return store.Sessions.FirstOrDefault(s => s.AccessToken == token)?.Username;
    }

    public static IResult Ok(object value, int status = 200) => Results.Json(value, Json, statusCode: status);

    public static IResult Error(int status, string message) =>
        Results.Json(new { success = false, error = message, message }, Json, statusCode: status);

    public static async Task<JsonElement> Body(HttpContext http)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(http.Request.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}").RootElement.Clone();
        }
    }

    /// <summary>
    /// Finds a member by name ignoring case and underscores, so project_file, projectFile and
    /// ProjectFile all match: the clients write snake_case, camelCase and PascalCase keys.
    /// </summary>
    public static JsonElement? Find(JsonElement e, params string[] names)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (string name in names)
        {
            string wanted = name.Replace("_", "");
            foreach (var p in e.EnumerateObject())
                if (string.Equals(p.Name.Replace("_", ""), wanted, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind != JsonValueKind.Null)
                    return p.Value;
        }
        return null;
    }

    public static string Str(JsonElement e, params string[] names)
    {
        var v = Find(e, names);
        if (v == null) return null;
        return v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString() : v.Value.GetRawText();
    }

    public static double? Num(JsonElement e, params string[] names)
    {
        var v = Find(e, names);
        if (v == null) return null;
        if (v.Value.ValueKind == JsonValueKind.Number) return v.Value.GetDouble();
        return double.TryParse(Str(e, names), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    public static bool Bool(JsonElement e, params string[] names)
    {
        var v = Find(e, names);
        return v != null && (v.Value.ValueKind == JsonValueKind.True
            || (v.Value.ValueKind == JsonValueKind.String && bool.TryParse(v.Value.GetString(), out bool b) && b));
    }

    public static List<int> Ints(JsonElement e, params string[] names)
    {
        var list = new List<int>();
        var v = Find(e, names);
        if (v != null && v.Value.ValueKind == JsonValueKind.Array)
            foreach (var item in v.Value.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int i)) list.Add(i);
        return list;
    }

    public static string Query(HttpContext http, params string[] names)
    {
        foreach (string name in names)
        {
            string value = http.Request.Query[name].ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }
}
