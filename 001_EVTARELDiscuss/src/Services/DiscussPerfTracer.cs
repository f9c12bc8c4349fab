/*
 * Collects scroll-smoothness and navigation-timing measurements only while a session is active,
 * turning each measurement into one JSON line and adding it to per-surface and per-route totals. A
 * session starts from the environment variable or command-line flag in Initialize, from an IPC
 * request, or from tests. Each start stops any earlier writer, clears the statistics and opens a
 * fresh bounded channel. Recording calls serialize on the caller's thread and post lines into that
 * channel, and one background task drains it in batches and appends them to the log, rotating the
 * file past the size cap. Shutdown can append a summary record built from the accumulated
 * statistics before the channel is completed and the writer is awaited.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Scroll and navigation performance tracer for the Discuss workspace.
///
/// - Completely dormant until enabled via <c>EVTAREL_PERF_TRACE=1</c>, <c>--perf-trace</c>, or an IPC request.
/// - When disabled, every recording method is a single volatile bool read and immediate return.
/// - All disk IO runs on a single background task that drains a bounded Channel&lt;string&gt;.
/// - File rotation bounds the log at 4 MiB + one <c>.prev</c> backup.
/// - Emits a JSONL stream.
/// </summary>
public static class DiscussPerfTracer
{
    /// <summary>
    /// Checked before each batch is appended, so the live file can exceed this by up to one batch
    /// before it is rotated to .prev.
    /// </summary>
    private const long MaxLogFileBytes = 4L * 1024L * 1024L; // 4 MiB current log file cap.
    /// <summary>
    /// Maximum number of queued lines. With DropOldest, a full channel discards the oldest pending
    /// line, so recording callers never block.
    /// </summary>
    private const int ChannelCapacity = 2048;

    /// <summary>
    /// Serializes session start and stop. When both locks are held, this one is always taken first,
    /// then StatsLock.
    /// </summary>
    private static readonly object LifecycleLock = new();
    /// <summary>
    /// Guards ScrollStats and NavStats, which the recording methods update from any thread.
    /// </summary>
    private static readonly object StatsLock = new();
    private static readonly Dictionary<string, ScrollAggregate> ScrollStats = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps every settled time per route so the summary can compute percentiles; the lists are
    /// cleared only when a session starts.
    /// </summary>
    private static readonly Dictionary<string, List<double>> NavStats = new(StringComparer.Ordinal);

    /// <summary>
    /// Volatile so the disabled fast path in the recording methods is a single read with no lock.
    /// It is set before the writer starts and cleared before the channel is completed.
    /// </summary>
    private static volatile bool _enabled;
    /// <summary>
    /// Non-null only while a session's channel is open; EnqueueRecord reads it once into a local.
    /// </summary>
    private static Channel<string>? _channel;
    private static Task? _writerTask;
    private static string? _activeLogPath;

    public static bool IsEnabled => _enabled;

    /// <summary>
    /// When this is non-blank, ResolveLogFilePath returns it instead of the default path, and that
    /// includes IPC enables.
    /// </summary>
    internal static string? LogFilePathOverrideForTests;

    internal static string ResolveLogFilePath()
    {
        var overridePath = LogFilePathOverrideForTests;
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EVTAREL.Scheduler",
            "logs",
            "perf_trace.jsonl");
    }

    /// <summary>
    /// The command-line flag counts only when the launch is not an external URI. The environment
    /// value counts when, after trimming, it equals "1" or, ignoring case, "true". When neither
    /// applies, any running session is stopped without a summary, so calling this again can switch
    /// tracing off. If both apply, the session is labelled "cli".
    /// </summary>
    public static void Initialize(string?[]? args, bool isExternalUri, string? envVarOverrideForTests = null)
    {
        var envRaw = envVarOverrideForTests ?? Environment.GetEnvironmentVariable("EVTAREL_PERF_TRACE") ?? string.Empty;
        var envTrimmed = envRaw.Trim();
        var envEnabled = string.Equals(envTrimmed, "1", StringComparison.Ordinal)
                         || string.Equals(envTrimmed, "true", StringComparison.OrdinalIgnoreCase);
        var cliEnabled = !isExternalUri
                         && args != null
                         && Array.Exists(args, static a => string.Equals(a, "--perf-trace", StringComparison.OrdinalIgnoreCase));

        if (!envEnabled && !cliEnabled)
        {
            ShutdownInternal(emitSummary: false, timeoutMs: 250);
            return;
        }

        var source = cliEnabled ? "cli" : "env";
        StartSession(ResolveLogFilePath(), source);
    }

    /// <summary>
    /// Rejects a blank path, then sets the override so later ResolveLogFilePath calls return the
    /// same path as this session.
    /// </summary>
    internal static void EnableForTests(string logFilePath)
    {
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            throw new ArgumentException("Log file path is required.", nameof(logFilePath));
        }

        LogFilePathOverrideForTests = logFilePath;
        StartSession(logFilePath, "test");
    }

    /// <summary>
    /// Stops the current writer before deleting, so no pending batch is appended to a file that is
    /// being removed. A failed delete is logged and the new session still starts, appending to
    /// whatever file remains. StartSession then finds nothing running, so its own stop does
    /// nothing.
    /// </summary>
    public static void EnableViaIpc(bool resetLogFile = true)
    {
        var logPath = ResolveLogFilePath();
        lock (LifecycleLock)
        {
            StopWriterLocked(emitSummary: false, timeoutMs: 500);
            if (resetLogFile)
            {
                try
                {
                    if (File.Exists(logPath))
                    {
                        File.Delete(logPath);
                    }

                    var prev = logPath + ".prev";
                    if (File.Exists(prev))
                    {
                        File.Delete(prev);
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("perf", "ipc_reset_log", ex);
                }
            }
        }

        StartSession(logPath, "ipc");
    }

    /// <summary>
    /// Stops any session without a summary, waiting up to one second for the writer, then clears
    /// the path override.
    /// </summary>
    internal static void ResetForTests()
    {
        ShutdownInternal(emitSummary: false, timeoutMs: 1000);
        LogFilePathOverrideForTests = null;
    }

    /// <summary>
    /// The stop, the stats reset, channel creation, setting the flag and starting the writer all
    /// happen under LifecycleLock, so a concurrent start or stop never sees a half-built session.
    /// The writer gets this channel's reader and path directly, so it keeps draining its own
    /// channel even after a later session replaces the fields.
    /// </summary>
    private static void StartSession(string logPath, string source)
    {
        Channel<string> newChannel;
        lock (LifecycleLock)
        {
            StopWriterLocked(emitSummary: false, timeoutMs: 500);

            lock (StatsLock)
            {
                // Statistics cover only the current session, so the summary never mixes in data
                // from earlier sessions.
                ScrollStats.Clear();
                NavStats.Clear();
            }

            _activeLogPath = logPath;
            newChannel = Channel.CreateBounded<string>(new BoundedChannelOptions(ChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });
            _channel = newChannel;
            _enabled = true;
            _writerTask = Task.Run(() => RunWriterLoopAsync(newChannel.Reader, logPath));
        }

        EnqueueRecord(new
        {
            ts = DateTimeOffset.UtcNow.ToString("O"),
            kind = "session_start",
            pid = Environment.ProcessId,
            version = "2.16.0",
            source = SanitizeIdentifier(source)
        });
    }

    /// <summary>
    /// A session is kept if it has at least two frame deltas, a first frame of 25 ms or more, or a
    /// single delta of 20 ms or more. Negative inputs are clamped to zero. For example, ten deltas
    /// totalling 200 ms give avg_fps = 10 × 1000 / 200 = 50.0.
    /// </summary>
    public static void RecordScrollSession(string surface, double firstFrameMs, IReadOnlyList<double> frameDeltasMs, double travelPx, bool isDirect = false)
    {
        if (!_enabled)
        {
            return;
        }

        // Null or empty deltas are dropped before any statistics change.
        if (frameDeltasMs == null || frameDeltasMs.Count == 0)
        {
            return;
        }

        var interesting = firstFrameMs >= 25;
        if (frameDeltasMs.Count < 2 && !interesting)
        {
            // Fewer than 2 frame deltas and no slow first frame: only keep the session if a single delta was >= 20ms.
            for (int i = 0; i < frameDeltasMs.Count; i++)
            {
                if (frameDeltasMs[i] >= 20)
                {
                    interesting = true;
                    break;
                }
            }

            if (!interesting)
            {
                return;
            }
        }

        var safeSurface = SanitizeIdentifier(surface);
        var n = frameDeltasMs.Count;
        // Percentiles need a sorted copy; the caller's list is left unchanged.
        var sorted = new double[n];
        double total = 0;
        var gt17 = 0;
        var gt33 = 0;
        var gt50 = 0;
        for (var i = 0; i < n; i++)
        {
            var delta = Math.Max(0, frameDeltasMs[i]);
            sorted[i] = delta;
            total += delta;
            if (delta > 17.0) gt17++;
            if (delta > 33.4) gt33++;
            if (delta > 50.0) gt50++;
        }

        Array.Sort(sorted);
        var p50 = Percentile(sorted, 0.50);
        var p95 = Percentile(sorted, 0.95);
        var p99 = Percentile(sorted, 0.99);
        // The maximum is the last element of the ascending array; n is at least 1 at this point.
        var max = sorted[n - 1];
        // A zero total, such as when every delta was clamped to zero, reports 0 fps instead of
        // dividing by zero.
        var fps = total > 0.0 ? Math.Round((n * 1000.0) / total, 1) : 0.0;
        var firstFrameDelay = Math.Round(Math.Max(0, firstFrameMs), 2);
        var travelRounded = Math.Round(Math.Max(0, travelPx), 1);

        // Per-surface totals accumulate across scroll sessions until the next StartSession, and
        // the worst frame only ever increases.
        lock (StatsLock)
        {
            if (!ScrollStats.TryGetValue(safeSurface, out var agg))
            {
                agg = new ScrollAggregate();
                ScrollStats[safeSurface] = agg;
            }

            agg.TotalSessions++;
            agg.TotalFrames += n;
            agg.Gt17Ms += gt17;
            agg.Gt33Ms += gt33;
            agg.Gt50Ms += gt50;
            if (max > agg.WorstFrameMs)
            {
                agg.WorstFrameMs = max;
            }
        }

        EnqueueRecord(new
        {
            ts = DateTimeOffset.UtcNow.ToString("O"),
            kind = isDirect ? "scroll_direct" : "scroll",
            surface = safeSurface,
            frames = n,
            duration_ms = Math.Round(total, 2),
            avg_fps = fps,
            p50_ms = Math.Round(p50, 2),
            p95_ms = Math.Round(p95, 2),
            p99_ms = Math.Round(p99, 2),
            max_ms = Math.Round(max, 2),
            gt_17ms = gt17,
            gt_33ms = gt33,
            gt_50ms = gt50,
            first_frame_ms = firstFrameDelay,
            travel_px = travelRounded
        });
    }

    /// <summary>
    /// Returns null when tracing is disabled, so callers must use null-conditional calls. The scope
    /// measures time from its own creation.
    /// </summary>
    public static NavigationTraceScope? BeginNavigation(string route, System.Windows.Threading.Dispatcher? dispatcher)
    {
        if (!_enabled)
        {
            return null;
        }

        return new NavigationTraceScope(SanitizeIdentifier(route), dispatcher);
    }

    /// <summary>
    /// Times one navigation from creation: sync work, an approximate first paint, data ready and
    /// settled. Each Mark method acts only on its first call. The flags are ints so that
    /// Interlocked.Exchange can claim them across threads.
    /// </summary>
    public sealed class NavigationTraceScope
    {
        private readonly string _route;
        private readonly long _startTick;
        private readonly System.Windows.Threading.Dispatcher? _dispatcher;
        private double _syncMs;
        /// <summary>
        /// A value of -1 means first paint has not been captured yet; readers substitute another
        /// time when they see a negative value.
        /// </summary>
        private double _firstPaintMs = -1;
        private int _syncRecorded;
        private int _firstPaintRecorded;
        private int _completed;

        internal NavigationTraceScope(string route, System.Windows.Threading.Dispatcher? dispatcher)
        {
            _route = route;
            _startTick = Stopwatch.GetTimestamp();
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Posts a Render-priority callback, so the first-paint time is taken when the dispatcher
        /// reaches render-priority work after the sync part. If the dispatch fails, the failure is
        /// logged and first paint stays unset.
        /// </summary>
        public void MarkSyncWorkComplete()
        {
            if (Interlocked.Exchange(ref _syncRecorded, 1) != 0)
            {
                return;
            }

            _syncMs = ElapsedMs();
            if (_dispatcher != null)
            {
                try
                {
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        if (Interlocked.Exchange(ref _firstPaintRecorded, 1) == 0)
                        {
                            Volatile.Write(ref _firstPaintMs, ElapsedMs());
                        }
                    }));
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("perf", "nav_first_paint_dispatch", ex);
                }
            }
        }

        /// <summary>
        /// If sync work was never marked, the sync time equals the data time. With a dispatcher,
        /// the result is recorded from a Render-priority callback whose time becomes the settled
        /// time, and a missing first paint falls back to that time. Example: data at 40 ms,
        /// callback at 55 ms and no first paint give first_paint 55 and settled 55.
        /// </summary>
        public void MarkSettled(int itemCount = -1)
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }

            var dataMs = ElapsedMs();
            if (Volatile.Read(ref _syncRecorded) == 0)
            {
                _syncMs = dataMs;
            }

            if (_dispatcher != null)
            {
                try
                {
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    {
                        var settledMs = ElapsedMs();
                        var firstPaintMs = Volatile.Read(ref _firstPaintMs);
                        if (firstPaintMs < 0)
                        {
                            firstPaintMs = settledMs;
                        }

                        RecordNavigationResult(_route, _syncMs, firstPaintMs, dataMs, settledMs, itemCount);
                    }));
                    return;
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("perf", "nav_settled_dispatch", ex);
                }
            }

            // No dispatcher was available or BeginInvoke threw: record the navigation immediately so it isn't dropped.
            var fallbackFirstPaintMs = Volatile.Read(ref _firstPaintMs);
            if (fallbackFirstPaintMs < 0)
            {
                fallbackFirstPaintMs = dataMs;
            }

            // Here settled equals the data time, because no later render point can be observed.
            RecordNavigationResult(_route, _syncMs, fallbackFirstPaintMs, dataMs, dataMs, itemCount);
        }

        /// <summary>
        /// Converts raw Stopwatch ticks to milliseconds; for example, 30,000 ticks at a frequency
        /// of 10,000,000 Hz is 3 ms.
        /// </summary>
        private double ElapsedMs()
        {
            return (Stopwatch.GetTimestamp() - _startTick) * 1000.0 / Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// Rechecks the flag because results can arrive while tracing is disabled, for example from a
    /// dispatcher callback after shutdown; such results are dropped.
    /// </summary>
    internal static void RecordNavigationResult(string route, double syncMs, double firstPaintMs, double dataMs, double settledMs, int itemCount)
    {
        if (!_enabled)
        {
            return;
        }

        var safeRoute = SanitizeIdentifier(route);
        // Only the settled time is kept per route for the summary; the other timings appear only
        // in this line.
        var settled = Math.Round(Math.Max(0, settledMs), 2);
        lock (StatsLock)
        {
            if (!NavStats.TryGetValue(safeRoute, out var list))
            {
                list = new List<double>();
                NavStats[safeRoute] = list;
            }

            list.Add(settled);
        }

        EnqueueRecord(new
        {
            ts = DateTimeOffset.UtcNow.ToString("O"),
            kind = "nav",
            route = safeRoute,
            sync_ms = Math.Round(Math.Max(0, syncMs), 2),
            first_paint_ms = Math.Round(Math.Max(0, firstPaintMs), 2),
            data_ms = Math.Round(Math.Max(0, dataMs), 2),
            settled_ms = settled,
            item_count = itemCount
        });
    }

    /// <summary>
    /// The public shutdown path, which appends the summary line before stopping; tracing stays off
    /// until a new session starts.
    /// </summary>
    public static void FlushAndShutdown(int timeoutMs = 1000)
    {
        ShutdownInternal(emitSummary: true, timeoutMs: timeoutMs);
    }

    private static void ShutdownInternal(bool emitSummary, int timeoutMs)
    {
        lock (LifecycleLock)
        {
            StopWriterLocked(emitSummary, timeoutMs);
        }
    }

    /// <summary>
    /// The caller must hold LifecycleLock. The summary is queued while the channel is still open,
    /// so it sits behind every line already recorded. Clearing _enabled before completing the
    /// channel makes recording calls return early, and a record already past that check finds the
    /// channel completed, so TryWrite drops it. Task.Wait returns false on timeout without
    /// throwing, so the writer may still be flushing after this returns. The wait lasts at least
    /// 100 ms.
    /// </summary>
    private static void StopWriterLocked(bool emitSummary, int timeoutMs)
    {
        if (!_enabled && _channel == null && _writerTask == null)
        {
            return;
        }

        if (emitSummary && _enabled)
        {
            EnqueueSummaryLocked();
        }

        _enabled = false;
        var channel = _channel;
        var task = _writerTask;
        _channel = null;
        _writerTask = null;
        _activeLogPath = null;

        if (channel != null)
        {
            try
            {
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("perf", "complete_channel", ex);
            }
        }

        if (task != null)
        {
            try
            {
                task.Wait(Math.Max(100, timeoutMs));
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("perf", "wait_writer_shutdown", ex);
            }
        }
    }

    /// <summary>
    /// Builds anonymous snapshots of the stats under StatsLock and serializes them after releasing
    /// it. Nav p50 and p95 use the same nearest-rank Percentile as scroll sessions. Any exception
    /// is logged, and shutdown continues without a summary.
    /// </summary>
    private static void EnqueueSummaryLocked()
    {
        try
        {
            Dictionary<string, object> scrollSummary;
            Dictionary<string, object> navSummary;
            lock (StatsLock)
            {
                scrollSummary = ScrollStats.ToDictionary(
                    kvp => kvp.Key,
                    kvp => (object)new
                    {
                        total_sessions = kvp.Value.TotalSessions,
                        total_frames = kvp.Value.TotalFrames,
                        gt_17ms = kvp.Value.Gt17Ms,
                        gt_33ms = kvp.Value.Gt33Ms,
                        gt_50ms = kvp.Value.Gt50Ms,
                        worst_frame_ms = Math.Round(kvp.Value.WorstFrameMs, 2)
                    },
                    StringComparer.Ordinal);

                navSummary = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kvp in NavStats)
                {
                    if (kvp.Value.Count == 0)
                    {
                        continue;
                    }

                    var arr = kvp.Value.ToArray();
                    Array.Sort(arr);
                    navSummary[kvp.Key] = new
                    {
                        count = arr.Length,
                        p50_ms = Math.Round(Percentile(arr, 0.50), 2),
                        p95_ms = Math.Round(Percentile(arr, 0.95), 2),
                        max_ms = Math.Round(arr[arr.Length - 1], 2)
                    };
                }
            }

            EnqueueRecord(new
            {
                ts = DateTimeOffset.UtcNow.ToString("O"),
                kind = "summary",
                scroll = scrollSummary,
                nav = navSummary
            });
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("perf", "enqueue_summary", ex);
        }
    }

    /// <summary>
    /// Serializes on the caller's thread. If the channel is missing or completed, the record is
    /// silently lost. Serialization errors are logged and never thrown to the recording caller.
    /// </summary>
    private static void EnqueueRecord(object payload)
    {
        var channel = _channel;
        if (channel == null)
        {
            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(payload);
            channel.Writer.TryWrite(json);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("perf", "serialize_record", ex);
        }
    }

    /// <summary>
    /// Creates the log directory once, then waits for lines and writes up to 128 per batch, so
    /// several lines share one file open. The loop ends once the channel is completed and empty,
    /// after the final batch is written. An exception that escapes the loop ends this writer and is
    /// logged.
    /// </summary>
    private static async Task RunWriterLoopAsync(ChannelReader<string> reader, string logPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var batch = new List<string>(64);
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                batch.Clear();
                while (reader.TryRead(out var line))
                {
                    batch.Add(line);
                    if (batch.Count >= 128)
                    {
                        break;
                    }
                }

                if (batch.Count == 0)
                {
                    continue;
                }

                WriteBatchToFile(logPath, batch);
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("perf", "writer_loop", ex);
        }
    }

    /// <summary>
    /// Checks rotation before opening the file, then appends the batch without a byte-order mark,
    /// so the file stays one JSON object per line. FileShare.ReadWrite lets other readers open the
    /// log while it is being written. A failed write loses only this batch.
    /// </summary>
    private static void WriteBatchToFile(string logPath, List<string> lines)
    {
        try
        {
            RotateIfOversized(logPath);
            using var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            for (int i = 0; i < lines.Count; i++)
            {
                writer.WriteLine(lines[i]);
            }

            writer.Flush();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("perf", "write_batch", ex);
        }
    }

    /// <summary>
    /// When the log exceeds the cap, any earlier backup is deleted and the current file is renamed
    /// to .prev, so at most one backup exists and the next append creates a new file. Errors are
    /// logged, and the append then goes to the existing file.
    /// </summary>
    private static void RotateIfOversized(string logPath)
    {
        try
        {
            var info = new FileInfo(logPath);
            if (!info.Exists || info.Length <= MaxLogFileBytes)
            {
                return;
            }

            var backup = logPath + ".prev";
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            File.Move(logPath, backup);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("perf", "rotate_log", ex);
        }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, underscore, hyphen and dot, and stops after 48 kept
    /// characters; for example, "chat list/main" becomes "chatlistmain". Null, blank or fully
    /// filtered input becomes "unknown".
    /// </summary>
    internal static string SanitizeIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var span = value.AsSpan();
        var max = Math.Min(48, span.Length);
        var sb = new System.Text.StringBuilder(max);
        for (var i = 0; i < span.Length && sb.Length < 48; i++)
        {
            var c = span[i];
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.')
            {
                sb.Append(c);
            }
        }

        return sb.Length > 0 ? sb.ToString() : "unknown";
    }

    /// <summary>
    /// Nearest-rank percentile on an ascending array: index = ceil(q × n) − 1, clamped to the array
    /// bounds. For n = 20, q = 0.95 gives index 18 and q = 0.50 gives index 9. An empty array
    /// returns 0, and a single element is returned for every q.
    /// </summary>
    private static double Percentile(double[] sorted, double q)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        if (sorted.Length == 1)
        {
            return sorted[0];
        }

        var index = (int)Math.Clamp(Math.Ceiling(q * sorted.Length) - 1, 0, sorted.Length - 1);
        return sorted[index];
    }

    /// <summary>
    /// Running per-surface totals for the current session, changed only under StatsLock.
    /// </summary>
    private sealed class ScrollAggregate
    {
        public int TotalSessions;
        public int TotalFrames;
        public int Gt17Ms;
        public int Gt33Ms;
        public int Gt50Ms;
        public double WorstFrameMs;
    }
}
