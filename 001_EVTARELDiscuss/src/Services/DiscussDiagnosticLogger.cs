/*
 * Collects diagnostic lines in a fixed-size in-memory queue and produces a redacted text bundle
 * from them. Info, Warn, Error and TraceSwallowed all end in Write, which redacts and flattens the
 * category and message, truncates them, stamps the line with UTC time and enqueues it under Sync,
 * dropping the oldest lines. TraceSwallowed first passes through a per-key cooldown table, so a
 * repeating failure is logged once per cooldown with a count of the dropped calls.
 * BuildRedactedDiagnosticBundle combines the context flags, sentinel breadcrumbs, a snapshot of
 * the queue and a file tail, then redacts the whole result again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace EVTAREL.Discuss.Services;

public static class DiscussDiagnosticLogger
{
    /// <summary>
    /// Write dequeues until fewer than 400 lines remain before it enqueues, so the queue and its
    /// snapshots never hold more than 400 lines.
    /// </summary>
    public const int MaxEntries = 400;
    /// <summary>
    /// Every redaction pattern uses this timeout. A timeout makes Redact return a placeholder in
    /// place of the whole text, so the line is lost rather than passed through unredacted.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Lazy, so each pattern is built on the first Redact call. It matches three dot-separated
    /// base64url segments, the first two starting with eyJ and each having at least 8 more
    /// characters.
    /// </summary>
    private static readonly Lazy<Regex> JwtRegex = new(() => new Regex(
        @"\beyJ[A-Za-z0-9_-]{8,}\.eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
        RegexOptions.Compiled, RegexTimeout));
    /// <summary>
    /// Group 1 keeps the separator, the parameter name and '=', and the value is replaced up to the
    /// next &amp;, whitespace, quote or #. For example, "?a=1&amp;token=abc&amp;b=2" becomes
    /// "?a=1&amp;token=[REDACTED]&amp;b=2".
    /// </summary>
    private static readonly Lazy<Regex> PresignedQueryRegex = new(() => new Regex(
        @"([?&](?:X-Amz-Signature|X-Amz-Credential|X-Amz-Security-Token|sig|signature|token|access_token|refresh_token|auth|api_key|key|code|passcode|password)=)[^&\s'""#]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
    /// <summary>
    /// $1 and $2 keep the key and both quotes, so the JSON shape survives. An empty string value is
    /// left as is because [^"]+ needs at least one character.
    /// </summary>
    private static readonly Lazy<Regex> JsonSecretFieldRegex = new(() => new Regex(
        @"(""(?:access_token|refresh_token|id_token|passcode|passcode_blob|license_token|client_secret|authorization|x-api-key|session_string|cookie|set-cookie|evtarel_session)""\s*:\s*"")[^""]+("")",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
    /// <summary>
    /// The value is replaced up to a semicolon, quote or line end. For example,
    /// "evtarel_session=abc" becomes "evtarel_session=[REDACTED]".
    /// </summary>
    private static readonly Lazy<Regex> CookieHeaderRegex = new(() => new Regex(
        @"((?:cookie|set-cookie|evtarel_session)\s*[=:]\s*['""]?)[^\r\n;'""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
    private static readonly Lazy<Regex> PragmaKeyRegex = new(() => new Regex(
        @"(PRAGMA\s+key\s*=\s*)[^\r\n;]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
    private static readonly object Sync = new();
    private static readonly Queue<string> Entries = new(MaxEntries + 1);
    /// <summary>
    /// A LastLoggedTickMs of 0 means "never logged", which is why TraceSwallowed stores 1 when the
    /// tick count is 0.
    /// </summary>
    private sealed class SwallowThrottleState
    {
        public long LastLoggedTickMs;
        public int SuppressedCount;
    }

    private static readonly TimeSpan DefaultSwallowCooldown = TimeSpan.FromSeconds(30);
    private const int MaxThrottleKeys = 512;
    private static readonly ConcurrentDictionary<string, SwallowThrottleState> SwallowThrottle =
        new(StringComparer.Ordinal);

    public static void Info(string category, string message) => Write("INFO", category, message);

    public static void Warn(string category, string message) => Write("WARN", category, message);

    public static void Error(string category, string message, Exception? ex = null)
    {
        // Only the exception type name and message are added; no stack trace or inner exception is
        // logged.
        var detail = ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}";
        Write("ERROR", category, detail);
    }

    /// <summary>
    /// Log a best-effort (swallowed) failure in a short finally-sweep catch path.
    /// Rate-limited per key so looping cleanup cannot explode the log ring.
    /// </summary>
    public static void TraceSwallowed(string category, string operation, Exception ex,
        TimeSpan? cooldownOverride = null)
    {
        if (ex is null) return;
        try
        {
            // The category and operation are redacted and flattened before they are built into the
            // throttle key. Write truncates the category to 32 characters later.
            var safeCategory = Redact(category).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (string.IsNullOrEmpty(safeCategory)) safeCategory = "app";
            var safeOp = Redact(operation).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (string.IsNullOrEmpty(safeOp)) safeOp = "op";

            // Cancellation is control flow, not a defect.
            if (ex is OperationCanceledException) return;

            var cooldown = cooldownOverride ?? DefaultSwallowCooldown;
            // A negative override is clamped to 0, and 0 turns throttling off for that call.
            var cooldownMs = Math.Max(0, (long)cooldown.TotalMilliseconds);
            var now = Environment.TickCount64;
            // The exception message is not part of the key, so failures with different messages
            // but the same type share one cooldown.
            var key = $"{safeCategory}|{safeOp}|{ex.GetType().Name}";

            // Cap memory: prune long-idle runtime keys when the map grows large.
            if (SwallowThrottle.Count > MaxThrottleKeys)
            {
                // The horizon is twice the cooldown, but never less than 5 minutes. With the 30 s
                // default, 60 000 ms is below the minimum, so keys idle for more than 300 000 ms
                // are removed.
                var idleHorizon = Math.Max(cooldownMs * 2, 300_000L);
                // Enumerating a ConcurrentDictionary while removing from it does not throw.
                foreach (var kvp in SwallowThrottle)
                {
                    if (now - System.Threading.Volatile.Read(ref kvp.Value.LastLoggedTickMs) > idleHorizon)
                        SwallowThrottle.TryRemove(kvp.Key, out _);
                }
                // Hard cap fallback if something is hammering unique keys.
                if (SwallowThrottle.Count > MaxThrottleKeys) SwallowThrottle.Clear();
            }

            var state = SwallowThrottle.GetOrAdd(key, _ => new SwallowThrottleState());
            int suppressed = 0;
            // The lock is per key, so the check and reset of the counters stay consistent when one
            // key is hit from several threads.
            lock (state)
            {
                // Example: with a 30 000 ms cooldown and the last log at tick 10 000, a call at 25
                // 000 is only counted. A call at 41 000 logs the message with the accumulated
                // count.
                if (state.LastLoggedTickMs != 0 && cooldownMs > 0
                    && now - state.LastLoggedTickMs < cooldownMs)
                {
                    state.SuppressedCount++;
                    return;
                }
                suppressed = state.SuppressedCount;
                state.SuppressedCount = 0;
                state.LastLoggedTickMs = now == 0 ? 1 : now;
            }

            var msg = suppressed > 0
                ? $"{safeOp} ({ex.GetType().Name}: {ex.Message}) [+{suppressed} suppressed]"
                : $"{safeOp} ({ex.GetType().Name}: {ex.Message})";
            // Write redacts the message again, which covers ex.Message, and truncates it to 600
            // characters.
            Write("TRACE", safeCategory, msg);
        }
        catch
        {
            // best-effort
        }
    }

    // exposed for tests
    internal static void ResetThrottleForTests() => SwallowThrottle.Clear();

    public static string Redact(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        try
        {
            // The order matters: a JWT inside a token= parameter is first replaced as a JWT, and
            // then the query pattern replaces that placeholder too.
            var text = DiscussSentinelService.SanitizeText(input);
            text = JwtRegex.Value.Replace(text, "[REDACTED_JWT]");
            text = PresignedQueryRegex.Value.Replace(text, "$1[REDACTED]");
            text = JsonSecretFieldRegex.Value.Replace(text, "$1[REDACTED]$2");
            text = CookieHeaderRegex.Value.Replace(text, "$1[REDACTED]");
            text = PragmaKeyRegex.Value.Replace(text, "$1[REDACTED]");
            return text;
        }
        catch (RegexMatchTimeoutException)
        {
            // The whole input is dropped, not just the part being matched.
            return "[REDACTED_REGEX_TIMEOUT]";
        }
    }

    public static IReadOnlyList<string> GetRecentEntriesSnapshot()
    {
        // ToArray copies the lines, so callers can iterate without holding Sync while Write keeps
        // enqueuing.
        lock (Sync)
            return Entries.ToArray();
    }

    public static void Clear()
    {
        lock (Sync)
            Entries.Clear();
    }

    public sealed record DiagnosticBundleContext(
        string AppVersion,
        string ServerHost,
        bool AppLockConfigured,
        bool BlockScreenCapture,
        bool MediaVaultEncrypted,
        int ReadPoolIdleCount,
        int ReadPoolPeakReaders,
        int ReadPoolHits,
        int ReadPoolOpens,
        string? ScreencastLogPathOverride = null);

    public static string BuildRedactedDiagnosticBundle(DiagnosticBundleContext ctx)
    {
        var sb = new StringBuilder(4096);
        sb.AppendLine("=== EVTAREL Discuss Redacted Diagnostic Bundle ===");
        sb.AppendLine($"GeneratedUtc: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}");
        sb.AppendLine($"AppVersion: {ctx.AppVersion}");
        sb.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription} | OS: {RuntimeInformation.OSDescription}");
        sb.AppendLine($"ServerHost: {Redact(ctx.ServerHost)}");
        sb.AppendLine();
        sb.AppendLine("--- Security & Storage Posture ---");
        // These labels depend only on the flags in the context; nothing is checked here.
        sb.AppendLine($"MediaVaultAes256Gcm: {(ctx.MediaVaultEncrypted ? "Enabled (PMDMV1 + DPAPI CurrentUser)" : "Off")}");
        sb.AppendLine($"AppLockPasscode: {(ctx.AppLockConfigured ? "Configured" : "Off")}");
        sb.AppendLine($"ScreenCaptureBlock: {(ctx.BlockScreenCapture ? "WDA_EXCLUDEFROMCAPTURE" : "Off")}");
        sb.AppendLine($"SqliteWalReadPool: idle={ctx.ReadPoolIdleCount}, peak={ctx.ReadPoolPeakReaders}, hits={ctx.ReadPoolHits}, opens={ctx.ReadPoolOpens}");
        sb.AppendLine();

        var breadcrumbs = DiscussSentinelService.Shared.GetBreadcrumbsSnapshot();
        sb.AppendLine($"--- Sentinel Breadcrumbs ({breadcrumbs.Count}) ---");
        if (breadcrumbs.Count == 0) sb.AppendLine("(none)");
        else foreach (var line in breadcrumbs) sb.AppendLine(Redact(line));
        sb.AppendLine();

        var recent = GetRecentEntriesSnapshot();
        sb.AppendLine($"--- Recent Diagnostic Log ({recent.Count}) ---");
        if (recent.Count == 0) sb.AppendLine("(none)");
        else foreach (var line in recent) sb.AppendLine(Redact(line));
        sb.AppendLine();

        // A blank override falls back to screencast.log under the local application data folder.
        var logPath = !string.IsNullOrWhiteSpace(ctx.ScreencastLogPathOverride)
            ? ctx.ScreencastLogPathOverride!
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVTAREL.Scheduler", "screencast.log");
        sb.AppendLine("--- EVTAREL.Screencast Log Tail ---");
        AppendRedactedLogTail(sb, logPath, maxLines: 80);
        // The final pass also covers values not redacted one by one, such as AppVersion.
        return Redact(sb.ToString());
    }

    private static void Write(string level, string category, string message)
    {
        try
        {
            var safeCategory = Redact(category).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (string.IsNullOrEmpty(safeCategory)) safeCategory = "app";
            // Truncation happens after redaction, so a placeholder near the limit may be cut
            // short, but no secret is uncovered.
            if (safeCategory.Length > 32) safeCategory = safeCategory[..32];

            var safeMessage = Redact(message).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (safeMessage.Length > 600) safeMessage = safeMessage[..600];

            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] [{safeCategory}] {safeMessage}";
            lock (Sync)
            {
                while (Entries.Count >= MaxEntries) Entries.Dequeue();
                Entries.Enqueue(line);
            }
        }
        catch
        {
            // best-effort; never throw from diagnostics
        }
    }

    private static void AppendRedactedLogTail(StringBuilder sb, string logPath, int maxLines)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
            {
                sb.AppendLine("(no screencast log found)");
                return;
            }

            // Collect only the last maxLines lines.
            var lines = new Queue<string>(maxLines + 1);
            // The share flags let the file be opened while another process keeps writing to it or
            // deletes it.
            using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, Encoding.UTF8))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (lines.Count >= maxLines) lines.Dequeue();
                    lines.Enqueue(line);
                }
            }

            if (lines.Count == 0)
            {
                sb.AppendLine("(empty)");
                return;
            }
            foreach (var l in lines) sb.AppendLine(Redact(l));
        }
        catch (Exception ex)
        {
            // Exception messages can contain the path, so they are redacted as well.
            sb.AppendLine($"(unavailable: {Redact(ex.Message)})");
        }
    }
}
