/*
 * Discuss's crash and error reporter, the same job as the Scheduler's SchedulerSentinelService: a
 * bounded breadcrumb trail, secrets masked out of every text, reports built from exceptions,
 * de-duplicated (10 minutes) and capped (10 an hour), spooled to disk under DPAPI, and sent to
 * POST /api/v1/desktop-errors with the signed-in session's token. Spooled reports carry the account
 * scope they were written under and are sent only while that same account is signed in.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Reports flow from CaptureException to Spool (one file per report) to FlushPendingReportsAsync. A
/// flush sends only files whose stored scope equals the account scope at flush time.
/// </summary>
public sealed class DiscussSentinelService
{
    /// <summary>
    /// At most 25 breadcrumbs are held, and the oldest is dropped first. Spool prunes files to nine
    /// before writing, so at most ten remain after each write.
    /// </summary>
    public const int MaxBreadcrumbs = 25;
    public const int MaxPendingFiles = 10;
    public const int MaxReportsPerHour = 10;
    public static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Each mask regex gives up after 250 ms, and SanitizeText then replaces the whole text rather
    /// than returning it partly masked.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The same extra entropy must be given to Unprotect. Spool files written with other bytes fail
    /// to decrypt, and ReadSpool's null makes the flush delete them.
    /// </summary>
    private static readonly byte[] SpoolEntropy = Encoding.UTF8.GetBytes("EVTAREL_Discuss_Sentinel_Spool_v1");

    /// <summary>Masks in this order; the generic key=value pattern runs last so earlier markers are not matched again.</summary>
    private static readonly Lazy<(Regex Pattern, string Replacement)[]> Masks = new(() => new[]
    {
        (R(@"(?i)(--token\s+)\S+"), "$1[REDACTED]"),
        (R(@"(?i)bearer\s+[A-Za-z0-9+/=_\-.]+"), "[REDACTED]"),
        (R(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}(?:\.[A-Za-z0-9_-]+)?"), "[REDACTED_JWT]"),
        (R(@"\b(?:PMDML1|PMDSS1)\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]+)?\b"), "[REDACTED_SIGNED_TOKEN]"),
        (R(@"-----BEGIN[A-Z ]+PRIVATE KEY-----[\s\S]*?-----END[A-Z ]+PRIVATE KEY-----"), "[REDACTED_PRIVATE_KEY]"),
        (R(@"(?i)<RSAKeyValue>[\s\S]*?</RSAKeyValue>"), "[REDACTED_PRIVATE_KEY]"),
        (R(@"AIza[0-9A-Za-z_\-]{30,}"), "[REDACTED_API_KEY]"),
        (R(@"\b(?:ghp_|github_pat_|gho_|sk_live_|sk_test_|xoxb-|xoxp-)[A-Za-z0-9_\-]{8,}\b"), "[REDACTED_API_KEY]"),
        (R(@"\b[0-9]{6,12}:[A-Za-z0-9_\-]{20,}\b"), "[REDACTED]"),
        (R(@"(?i)(PRAGMA\s+key\s*=\s*)['""][^'""]+['""]"), "$1[REDACTED]"),
        (R(@"(?i)(https?://)[^:/\s@]+:[^@/\s]+@"), "$1[REDACTED]@"),
        (R(@"(?i)t\.me/\+[A-Za-z0-9_\-]{8,}"), "[REDACTED]"),
        (R(@"(?i)C:\\Users\\[^\\\s]+"), @"C:\Users\[REDACTED]"),
        (R(@"(?i)(api[_-]?key|password|passcode|secret|refresh_token|session[_-]?token|license[_-]?token|access[_-]?token|token)([=:]\s*)['""]?[^\s'"",;&]+"), "$1$2[REDACTED]"),
    });

    /// <summary>
    /// The regexes are compiled and time-bounded, and are built once on the first SanitizeText
    /// call.
    /// </summary>
    private static Regex R(string pattern) => new(pattern, RegexOptions.Compiled, RegexTimeout);

    private static readonly Lazy<DiscussSentinelService> LazyShared = new(() => new DiscussSentinelService(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL.Scheduler", "DiscussSentinel")));

    /// <summary>The process-wide reporter.</summary>
    public static DiscussSentinelService Shared => LazyShared.Value;

    /// <summary>
    /// _configLock guards the delegates and _readVault, and _breadcrumbLock guards the trail.
    /// _sentTimes is locked on itself, and _recentKeys is a concurrent map.
    /// </summary>
    private readonly object _configLock = new();
    private readonly object _breadcrumbLock = new();
    private readonly Queue<string> _breadcrumbs = new();
    private readonly ConcurrentDictionary<string, DateTime> _recentKeys = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _sentTimes = new();
    /// <summary>
    /// A gate of one taken with zero wait: a flush that starts while another runs returns 0 at once
    /// instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly string _spoolDirectory;
    private Func<string?>? _getServerUrl, _getSessionToken, _getLicenseToken, _getPlanTier, _getAccountKey;
    private Func<int>? _getScalePercent;
    /// <summary>
    /// When no delegates are configured, this chooses whether the session stored on disk by
    /// SuiteSessionVault is used instead.
    /// </summary>
    private bool _readVault;

    /// <summary>
    /// This clock stamps breadcrumbs, the dedupe and hourly windows, and spool file names.
    /// </summary>
    internal Func<DateTime> UtcNowProvider { get; set; } = () => DateTime.UtcNow;
    internal HttpMessageHandler? HttpHandlerOverrideForTests { get; set; }

    internal DiscussSentinelService(string spoolDirectory) => _spoolDirectory = spoolDirectory;

    /// <summary>Registers where reports go and which session sends them; the delegates are read at send time.</summary>
    public void ConfigureSession(Func<string?> getServerUrl, Func<string?> getSessionToken, Func<string?> getLicenseToken,
        Func<string?> getPlanTier, Func<int> getScalePercent, Func<string?> getAccountKey)
    {
        // All six delegates are swapped under one lock, so CurrentSession never sees a mix of old
        // and new. Configuring a session turns off the disk fallback.
        lock (_configLock)
        {
            (_getServerUrl, _getSessionToken, _getLicenseToken, _getPlanTier, _getScalePercent, _getAccountKey) =
                (getServerUrl, getSessionToken, getLicenseToken, getPlanTier, getScalePercent, getAccountKey);
            _readVault = false;
        }
    }

    /// <summary>
    /// Forgets the signed-in session so nothing more is sent under it. A sign-out or another account
    /// (clearSuiteToken, clearActiveLicenseFile, resetProfileKey) also drops the old account's
    /// breadcrumbs; reloadAfterDisk lets reports go out with the suite session on disk, if any.
    /// </summary>
    public void ClearSessionCredentials(bool clearSuiteToken = false, bool resetProfileKey = false, bool reloadAfterDisk = false, bool clearActiveLicenseFile = false)
    {
        lock (_configLock)
        {
            _getServerUrl = _getSessionToken = _getLicenseToken = _getPlanTier = _getAccountKey = null;
            _getScalePercent = null;
            // With reloadAfterDisk true, CurrentSession and CurrentScope read SuiteSessionVault;
            // otherwise flushes send nothing until ConfigureSession runs again.
            _readVault = reloadAfterDisk;
        }
        // Clearing only the session delegates keeps the breadcrumbs.
        if (clearSuiteToken || resetProfileKey || clearActiveLicenseFile)
            lock (_breadcrumbLock) _breadcrumbs.Clear();
    }

    public void RecordBreadcrumb(string category, string detail)
    {
        // Any failure while masking or formatting drops the breadcrumb silently, so callers never
        // see an exception.
        try
        {
            var cat = SanitizeText(category).Trim();
            if (cat.Length == 0) cat = "Breadcrumb";
            // Masking runs before the cuts, so a cut never keeps the unmasked start of a secret.
            // The category is capped at 32 characters, and the detail is flattened to one line and
            // capped at 180.
            if (cat.Length > 32) cat = cat[..32];
            var msg = SanitizeText(detail).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (msg.Length > 180) msg = msg[..180];
            var line = string.Format(CultureInfo.InvariantCulture, "{0:o} [{1}] {2}", UtcNowProvider(), cat, msg);
            lock (_breadcrumbLock)
            {
                while (_breadcrumbs.Count >= MaxBreadcrumbs) _breadcrumbs.Dequeue();
                _breadcrumbs.Enqueue(line);
            }
        }
        catch { }
    }

    public IReadOnlyList<string> GetBreadcrumbsSnapshot()
    {
        // The trail is copied under the lock, so callers can enumerate it while captures continue.
        lock (_breadcrumbLock) return _breadcrumbs.ToArray();
    }

    /// <summary>Masks tokens, keys, signed URLs, credentials in URLs and user profile paths; a regex timeout drops the whole text.</summary>
    public static string SanitizeText(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        try
        {
            var s = input;
            // Each pattern runs on the previous output, so order matters: "Bearer abc" becomes
            // [REDACTED] before the generic token=value rule could see it.
            foreach (var (pattern, replacement) in Masks.Value) s = pattern.Replace(s, replacement);
            return s;
        }
        catch (RegexMatchTimeoutException)
        {
            return "[REDACTED_REGEX_TIMEOUT]";
        }
    }

    /// <summary>
    /// Builds a masked report and spools it (a crash also goes to the breadcrumb trail). Cancellations
    /// are not reported; a non-fatal report repeated within 10 minutes, or past 10 an hour, is
    /// dropped. Returns true when the report was spooled.
    /// </summary>
    public bool CaptureException(Exception ex, string context, bool isFatal = false, bool isCrash = false, bool flush = true)
    {
        try
        {
            // Null and cancellation return false. The whole capture is inside try, so reporting
            // never throws into the caller.
            if (ex == null || ex is OperationCanceledException) return false;
            // An AggregateException is described by its inner exception for type, message and
            // frame, while stack_trace uses the outer ex.ToString().
            var real = ex is AggregateException { InnerException: not null } agg ? agg.InnerException! : ex;
            // The first stack frame whose type is in an EVTAREL namespace supplies file, line and
            // function; with none, these become empty strings and 0.
            var frame = new StackTrace(real, true).GetFrames()?.FirstOrDefault(f => f.GetMethod()?.DeclaringType?.Namespace?.StartsWith("EVTAREL", StringComparison.Ordinal) == true);
            var message = Cut(SanitizeText(real.Message), 2000);
            var stack = SanitizeText(ex.ToString());
            // Only the last 16000 characters of the stack text are kept.
            if (stack.Length > 16000) stack = stack[^16000..];
            var payload = new Dictionary<string, object?>
            {
                ["error_type"] = Cut(real.GetType().Name, 160),
                ["message"] = message.Length == 0 ? real.GetType().Name : message,
                ["stack_trace"] = stack,
                ["source_file"] = Cut(SanitizeText(Path.GetFileName(frame?.GetFileName() ?? string.Empty)), 500),
                ["line_number"] = Math.Max(0, frame?.GetFileLineNumber() ?? 0),
                ["function_name"] = Cut(SanitizeText(frame?.GetMethod()?.Name ?? string.Empty), 240),
                ["context"] = Cut(SanitizeText(string.IsNullOrWhiteSpace(context) ? "EVTAREL.Discuss" : context), 320),
                ["severity"] = isFatal || isCrash ? "fatal" : "error",
                ["app_version"] = typeof(DiscussSentinelService).Assembly.GetName().Version?.ToString() ?? string.Empty,
                ["os_version"] = "Windows " + Environment.OSVersion.Version,
                ["dpi_scale"] = Math.Clamp(Read(() => _getScalePercent?.Invoke() ?? 100), 50, 500),
                ["plan_tier"] = Cut(SanitizeText(Read(() => _getPlanTier?.Invoke()) ?? string.Empty), 40),
                ["breadcrumbs"] = GetBreadcrumbsSnapshot()
            };
            // The dedupe key is type|function|line|the first 120 masked message characters. Fatal
            // reports skip both dedupe and the hourly cap and are not counted in them.
            if (!isFatal && ShouldSuppress($"{payload["error_type"]}|{payload["function_name"]}|{payload["line_number"]}|{Cut(message, 120)}"))
                return false;
            // The crash breadcrumb is added after the payload snapshot, so it appears only in
            // later reports.
            if (isCrash) RecordBreadcrumb("crash", context);
            // The envelope stores the account scope as it is now, next to the payload kept as a
            // JSON string.
            Spool(JsonSerializer.Serialize(new { scope = CurrentScope(), payload_json = JsonSerializer.Serialize(payload) }));
            // Fatal reports are only spooled here and wait for a later flush; other reports start
            // a flush in the background.
            if (flush && !isFatal) _ = Task.Run(() => FlushPendingReportsAsync());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the spooled reports of the signed-in account, oldest first: 2xx, 400 and 422 remove the
    /// file, anything else stops the run. Returns how many were delivered.
    /// </summary>
    public async Task<int> FlushPendingReportsAsync(CancellationToken ct = default)
    {
        // The session is read once, so the whole run uses one server, token and scope.
        var (server, token, scope) = CurrentSession();
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(token) || !Directory.Exists(_spoolDirectory)) return 0;
        if (!server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return 0;
        // Passing a zero timeout means the call does not wait for a running flush.
        if (!await _flushGate.WaitAsync(0, ct).ConfigureAwait(false)) return 0;
        int delivered = 0;
        try
        {
            using var http = HttpHandlerOverrideForTests != null ? new HttpClient(HttpHandlerOverrideForTests, false) : new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            // File names begin with the UTC stamp yyyyMMddHHmmssfff, so an ordinal sort sends the
            // oldest first.
            foreach (var file in Directory.GetFiles(_spoolDirectory, "*.report").OrderBy(f => f, StringComparer.Ordinal))
            {
                string? envelope = ReadSpool(file);
                // A file that cannot be read or decrypted is deleted and skipped.
                if (envelope == null) { TryDelete(file); continue; }
                using var doc = JsonDocument.Parse(envelope);
                // Reports from another account's scope are left on disk for when that account
                // signs in.
                if (!string.Equals(doc.RootElement.GetProperty("scope").GetString(), scope, StringComparison.Ordinal)) continue;
                using var req = new HttpRequestMessage(HttpMethod.Post, server.TrimEnd('/') + "/api/v1/desktop-errors")
                {
                    Content = new StringContent(doc.RootElement.GetProperty("payload_json").GetString() ?? "{}", Encoding.UTF8, "application/json")
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                int code = (int)resp.StatusCode;
                // 400 and 422 delete the file without counting it. Any other failure, such as 401
                // or 500, stops the run and keeps this file and all later ones.
                if (!resp.IsSuccessStatusCode && code != 400 && code != 422) break;
                TryDelete(file);
                if (resp.IsSuccessStatusCode) delivered++;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException or KeyNotFoundException)
        {
        }
        finally
        {
            _flushGate.Release();
        }
        return delivered;
    }

    private bool ShouldSuppress(string key)
    {
        var now = UtcNowProvider();
        // A repeat key within 10 minutes is suppressed without touching the hourly count. A key
        // suppressed by the cap is not recorded, so it can pass once the cap frees.
        if (_recentKeys.TryGetValue(key, out var last) && now - last < DedupeWindow) return true;
        lock (_sentTimes)
        {
            while (_sentTimes.Count > 0 && now - _sentTimes.Peek() > TimeSpan.FromHours(1)) _sentTimes.Dequeue();
            // With 10 reports in the last hour, the eleventh is suppressed until the oldest is
            // more than an hour old.
            if (_sentTimes.Count >= MaxReportsPerHour) return true;
            _sentTimes.Enqueue(now);
        }
        _recentKeys[key] = now;
        return false;
    }

    private (string? Server, string? Token, string Scope) CurrentSession()
    {
        Func<string?>? server, token, license;
        bool readVault;
        // The delegates are copied under the lock and invoked outside it.
        lock (_configLock) (server, token, license, readVault) = (_getServerUrl, _getSessionToken, _getLicenseToken, _readVault);
        if (server != null)
        {
            var t = Read(() => token?.Invoke());
            // A blank session token falls back to the license token.
            return (Read(() => server()), string.IsNullOrWhiteSpace(t) ? Read(() => license?.Invoke()) : t, CurrentScope());
        }
        if (!readVault) return (null, null, string.Empty);
        var rec = Read(() => SuiteSessionVault.Read());
        // The disk session is used only when signed in; otherwise a null server makes the flush
        // send nothing.
        return rec is { SignedIn: true } ? (rec.ServerUrl, rec.AccessToken, CurrentScope()) : (null, null, string.Empty);
    }

    /// <summary>The signed-in account ("server|user"), hashed so the spool does not name it.</summary>
    private string CurrentScope()
    {
        Func<string?>? key;
        bool readVault;
        lock (_configLock) (key, readVault) = (_getAccountKey, _readVault);
        // From the disk session, the key is the server URL without a trailing '/', lowercased,
        // then '|' and the lowercased username.
        string raw = key != null ? Read(() => key()) ?? string.Empty
            : readVault ? Read(() => SuiteSessionVault.Read()) is { SignedIn: true } r ? r.ServerUrl.TrimEnd('/').ToLowerInvariant() + "|" + r.Username.ToLowerInvariant() : string.Empty
            : string.Empty;
        // The scope is the first 16 hex characters (64 bits) of SHA-256 over the raw key; an empty
        // key gives an empty scope.
        return raw.Length == 0 ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }

    private void Spool(string envelopeJson)
    {
        Directory.CreateDirectory(_spoolDirectory);
        var files = Directory.GetFiles(_spoolDirectory, "*.report").OrderBy(f => f, StringComparer.Ordinal).ToList();
        // With 12 files present, i runs 0 to 2 and deletes the three oldest, leaving nine before
        // the new write.
        for (int i = 0; i <= files.Count - MaxPendingFiles; i++) TryDelete(files[i]);
        var bytes = Encoding.UTF8.GetBytes(envelopeJson);
        // On Windows the file is encrypted with DPAPI for the current user; elsewhere it is
        // written as plain UTF-8.
        if (OperatingSystem.IsWindows()) bytes = ProtectedData.Protect(bytes, SpoolEntropy, DataProtectionScope.CurrentUser);
        var name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmssfff}_{1:N}.report", UtcNowProvider(), Guid.NewGuid());
        File.WriteAllBytes(Path.Combine(_spoolDirectory, name), bytes);
    }

    private static string? ReadSpool(string file)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (OperatingSystem.IsWindows()) bytes = ProtectedData.Unprotect(bytes, SpoolEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static T Read<T>(Func<T> provider)
    {
        // Any exception from the provider becomes the default value: null for strings and 0 for
        // int, which the dpi clamp raises to 50.
        try { return provider(); } catch { return default!; }
    }

    private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;
}
