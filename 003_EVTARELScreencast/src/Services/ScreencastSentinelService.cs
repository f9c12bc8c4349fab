/*
 * Reports this process's exceptions to the backend, the same job the Scheduler's sentinel does for
 * the add-in: App's global handlers and handled failures call CaptureException or
 * ReportHandledException; each report is masked (ScreencastLogger.Sanitize), built into a
 * ScreencastErrorReportDto with the last 25 breadcrumbs, written to the log, and spooled as a JSON
 * file under %LOCALAPPDATA%\EVTAREL.Scheduler\sentinel\screencast (at most 10 kept), so a report
 * made while the process dies is sent on a later start. FlushPendingReportsAsync posts the spooled
 * files oldest first to {server}/api/v1/desktop-errors with the session's bearer token, in the
 * backend's snake_case keys; 2xx, 400 and 422 remove a file, anything else stops until the next
 * flush. Repeats of one error within 10 minutes and more than 10 reports an hour are dropped,
 * except terminating ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.Services;

public sealed class ScreencastSentinelService : IDisposable
{
    public const int MaxBreadcrumbs = 25;
    public const int MaxPendingFiles = 10;
    public const int MaxReportsPerHour = 10;
    public static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(10);

    private static readonly Lazy<ScreencastSentinelService> s_shared = new(() => new ScreencastSentinelService(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL.Scheduler", "sentinel", "screencast"),
        new HttpClient { Timeout = TimeSpan.FromSeconds(10) }));

    private static readonly JsonSerializerOptions s_json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static readonly string[] IgnoredMessagePatterns =
    {
        "the operation was canceled",
        "the task was canceled",
        "a task was canceled",
        "network error",
    };

    private readonly string _spoolDir;
    private readonly HttpClient _http;
    private readonly object _breadcrumbLock = new();
    private readonly Queue<string> _breadcrumbs = new();
    private readonly object _rateLock = new();
    private readonly Dictionary<string, DateTime> _lastSentByKey = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _reportTimesUtc = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly object _configLock = new();
    private Func<string>? _getServerUrl;
    private Func<string>? _getToken;
    private volatile bool _disposed;

    public ScreencastSentinelService(string spoolDirectory, HttpClient httpClient)
    {
        _spoolDir = spoolDirectory;
        _http = httpClient;
    }

    public static ScreencastSentinelService Shared => s_shared.Value;

    /// <summary>Masks tokens, keys, credentials and user names in text, as the log does.</summary>
    public static string SanitizeText(string? input) => ScreencastLogger.Sanitize(input ?? string.Empty);

    /// <summary>The launch arguments for the log, each through App.RedactArgForLog, space-separated.</summary>
    public static string RedactCommandLineArgs(string[]? args)
    {
        if (args == null || args.Length == 0) return string.Empty;
        return string.Join(" ", args.Select(App.RedactArgForLog).Where(a => a.Length > 0));
    }

    /// <summary>Cancellations and the listed network-noise messages are not reported (aggregates are unwrapped).</summary>
    public static bool IsIgnoredClientException(Exception? ex)
    {
        if (ex == null) return true;
        Exception inner = Unwrap(ex);
        if (inner is OperationCanceledException) return true;
        string message = (inner.Message ?? string.Empty).Trim().ToLowerInvariant();
        return IgnoredMessagePatterns.Any(p => message.Contains(p, StringComparison.Ordinal));
    }

    public void ConfigureSession(Func<string> serverUrl, Func<string> token)
    {
        lock (_configLock)
        {
            _getServerUrl = serverUrl;
            _getToken = token;
        }
    }

    /// <summary>Keeps the last 25 masked one-line entries, category at most 32 and detail at most 180 characters.</summary>
    public void RecordBreadcrumb(string category, string detail)
    {
        try
        {
            string cat = Truncate(SanitizeText(category).Trim(), 32);
            if (cat.Length == 0) cat = "Breadcrumb";
            string msg = Truncate(SanitizeText(detail).Replace('\r', ' ').Replace('\n', ' ').Trim(), 180);
            string line = string.Format(CultureInfo.InvariantCulture, "{0:o} [{1}] {2}", DateTime.UtcNow, cat, msg);
            lock (_breadcrumbLock)
            {
                while (_breadcrumbs.Count >= MaxBreadcrumbs) _breadcrumbs.Dequeue();
                _breadcrumbs.Enqueue(line);
            }
        }
        catch { }
    }

    public bool ReportHandledException(Exception ex, string source, bool triggerAsyncFlush = true) =>
        CaptureException(ex, source, terminating: false, handled: true, triggerAsyncFlush);

    /// <summary>
    /// Logs and spools one report; true when it was spooled. A terminating report is marked fatal,
    /// skips the repeat and hourly limits and is left for the next start to send.
    /// </summary>
    public bool CaptureException(Exception ex, string source, bool terminating, bool handled, bool triggerAsyncFlush = true)
    {
        try
        {
            if (_disposed || IsIgnoredClientException(ex)) return false;
            ScreencastErrorReportDto payload = BuildPayload(ex, source, terminating, handled);
            string key = payload.ErrorType + "|" + payload.FunctionName + "|" + payload.LineNumber + "|" + Truncate(payload.Message, 120);
            if (!terminating && ShouldSuppress(key)) return false;

            ScreencastLogger.Error($"[Sentinel] {payload.Severity} in {payload.Context}: {payload.ErrorType}: {payload.Message}");
            Spool(payload);
            if (!terminating && triggerAsyncFlush) _ = Task.Run(() => FlushPendingReportsAsync());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends spooled reports oldest first; returns how many the server accepted. Nothing is sent
    /// without a token or to a server outside App's trusted list; a flush already running makes
    /// this one return 0 at once.
    /// </summary>
    public async Task<int> FlushPendingReportsAsync(CancellationToken ct = default)
    {
        if (_disposed) return 0;
        string url, token;
        lock (_configLock)
        {
            url = SafeCall(_getServerUrl);
            token = SafeCall(_getToken);
        }
        url = App.SanitizeTrustedServerUrl(url, fallback: string.Empty);
        if (string.IsNullOrEmpty(url) || string.IsNullOrWhiteSpace(token)) return 0;
        if (!await _flushGate.WaitAsync(0, ct).ConfigureAwait(false)) return 0;
        try
        {
            if (!Directory.Exists(_spoolDir)) return 0;
            int delivered = 0;
            foreach (string path in Directory.GetFiles(_spoolDir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                byte[] body;
                try { body = File.ReadAllBytes(path); }
                catch (IOException) { continue; }
                using var request = new HttpRequestMessage(HttpMethod.Post, url + "/api/v1/desktop-errors");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                request.Headers.TryAddWithoutValidation("X-Client-Version", "Screencast/" + AppVersion());
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                try
                {
                    using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode && status != 400 && status != 422) break;
                    TryDelete(path);
                    if (response.IsSuccessStatusCode) delivered++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    break;   // a network failure keeps the file for the next flush
                }
            }
            return delivered;
        }
        finally
        {
            try { _flushGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _flushGate.Dispose();
        _http.Dispose();
    }

    private ScreencastErrorReportDto BuildPayload(Exception ex, string source, bool terminating, bool handled)
    {
        Exception real = Unwrap(ex);
        string errorType = Truncate(SanitizeText(real.GetType().Name), 160);
        string message = Truncate(SanitizeText(real.Message), 2000);
        if (string.IsNullOrWhiteSpace(message)) message = errorType;
        string stack = SanitizeText(ex.ToString());
        if (stack.Length > 16000) stack = stack.Substring(stack.Length - 16000);

        string sourceFile = string.Empty, function = string.Empty;
        int line = 0;
        StackFrame? frame = new StackTrace(real, true).GetFrames()
            .FirstOrDefault(f => f.GetMethod()?.DeclaringType?.Namespace?.StartsWith("EVTAREL", StringComparison.Ordinal) == true);
        if (frame != null)
        {
            sourceFile = SanitizeText(frame.GetFileName() ?? string.Empty);
            if (sourceFile.Length > 500) sourceFile = sourceFile.Substring(sourceFile.Length - 500);
            MethodBase? method = frame.GetMethod();
            function = Truncate(SanitizeText(method?.DeclaringType?.FullName + "." + method?.Name), 240);
            line = Math.Max(0, frame.GetFileLineNumber());
        }

        string context = string.IsNullOrWhiteSpace(source) ? "EVTAREL.Screencast" : source;
        if (!handled) context += " (unhandled)";

        List<string> crumbs;
        lock (_breadcrumbLock) crumbs = _breadcrumbs.ToList();

        return new ScreencastErrorReportDto
        {
            ErrorType = errorType,
            Message = message,
            StackTrace = stack,
            SourceFile = sourceFile,
            LineNumber = line,
            FunctionName = function,
            Context = Truncate(SanitizeText(context), 320),
            Severity = terminating ? "fatal" : "error",
            AppVersion = Truncate(AppVersion(), 64),
            OsVersion = Truncate("Windows " + Environment.OSVersion.Version, 120),
            Breadcrumbs = crumbs,
        };
    }

    /// <summary>The same error within 10 minutes, or an 11th report within an hour, is dropped.</summary>
    private bool ShouldSuppress(string key)
    {
        DateTime now = DateTime.UtcNow;
        lock (_rateLock)
        {
            if (_lastSentByKey.TryGetValue(key, out DateTime last) && now - last < DedupeWindow) return true;
            while (_reportTimesUtc.Count > 0 && now - _reportTimesUtc.Peek() > TimeSpan.FromHours(1)) _reportTimesUtc.Dequeue();
            if (_reportTimesUtc.Count >= MaxReportsPerHour) return true;
            _lastSentByKey[key] = now;
            _reportTimesUtc.Enqueue(now);
            return false;
        }
    }

    /// <summary>Writes the report as &lt;UTC stamp&gt;_&lt;guid&gt;.json, then keeps only the newest 10 files.</summary>
    private void Spool(ScreencastErrorReportDto payload)
    {
        try
        {
            Directory.CreateDirectory(_spoolDir);
            string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".json";
            string path = Path.Combine(_spoolDir, name);
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(payload, s_json));
            File.Move(path + ".tmp", path, overwrite: true);
            foreach (string old in Directory.GetFiles(_spoolDir, "*.json").OrderByDescending(p => p, StringComparer.Ordinal).Skip(MaxPendingFiles))
            {
                TryDelete(old);
            }
        }
        catch (Exception ex)
        {
            ScreencastLogger.Warn("[Sentinel] Spool failed: " + ex.Message);
        }
    }

    private static Exception Unwrap(Exception ex) =>
        ex is AggregateException agg && agg.InnerExceptions.Count > 0 ? Unwrap(agg.InnerExceptions[0]) : ex;

    private static string SafeCall(Func<string>? provider)
    {
        try { return provider?.Invoke()?.Trim() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string AppVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;

    private static string Truncate(string value, int max) => value.Length > max ? value.Substring(0, max) : value;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
