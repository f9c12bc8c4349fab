/*
 * Collects log lines from any thread, removes secrets from them and appends them in batches to a
 * local log file through one background writer. Info, Warn and Error go through Log, which runs
 * Sanitize, stamps the line with local time and level, and posts it to a bounded channel without
 * waiting. WriterLoopAsync drains that channel and hands each batch to WriteBatchToDisk, which
 * rotates the file and appends under a lock. Sanitize first replaces any strings registered
 * through RegisterRuntimeSecret and then applies a fixed chain of regular expressions. Logging
 * failures are swallowed so capture code is never interrupted, and at process exit Flush waits
 * briefly for the queue to empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace EVTAREL.Screencast.Logging
{
    public static class ScreencastLogger
    {
        /// <summary>
        /// Capacity of the channel declared below; once 512 lines are waiting, DropOldest discards
        /// the oldest queued line to make room, so a stalled disk loses old lines rather than
        /// blocking capture threads.
        /// </summary>
        private const int LogChannelCapacity = 512;
        /// <summary>
        /// Size at which RotateIfNeeded moves the log aside; it is checked before each append, so
        /// the file can exceed this by up to one batch.
        /// </summary>
        private const long MaxLogFileBytes = 5 * 1024 * 1024; // 5 MB

        // --- Melhoria de Performance: Threading, I/O e I/O do Disco ---
        private static readonly object _fileLock = new();
        /// <summary>
        /// Assigned once in the static constructor, either under the local application data folder
        /// or as a bare relative name that resolves against the current working directory.
        /// </summary>
        private static readonly string _logPath;
        /// <summary>
        /// Every pattern below shares this limit; a match that runs longer throws
        /// RegexMatchTimeoutException, which Sanitize turns into a fixed placeholder for the whole
        /// message.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250d);

        // --- Melhoria de Performance: Expressões Regulares Compiladas ---
        private static readonly Lazy<Regex> _cliTokenSanitizer = new(() => new Regex(@"(--token(?:=|\s+))[^\s&""';]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _tokenSanitizer = new(() => new Regex(@"(?<prefix>--token=|[?&](?:token|access_token|refresh_token|api_key|key|sig|signature|X-Amz-Signature|X-Amz-Credential|X-Amz-Security-Token)=|Bearer\s+)(?<val>[^\s&""'#]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches a full three-part token whose first two parts start with "eyJ"; it runs before
        /// the two-part pattern below, which would otherwise match only the front of such a token
        /// and leave the last part in the log.
        /// </summary>
        private static readonly Lazy<Regex> _jwtSanitizer = new(() => new Regex(@"\beyJ[A-Za-z0-9_-]{8,}\.eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b", RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _signedTokenSanitizer = new(() => new Regex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{16,}\b", RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _pemSanitizer = new(() => new Regex(@"-----BEGIN[^-\r\n]*KEY-----[\s\S]*?-----END[^-\r\n]*KEY-----", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _rsaXmlSanitizer = new(() => new Regex(@"<RSAKeyValue>[\s\S]*?</RSAKeyValue>", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _googleApiKeySanitizer = new(() => new Regex(@"AIza[0-9A-Za-z\-_]{20,}", RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _prefixedApiKeySanitizer = new(() => new Regex(@"\b(?:re|sk|pk)_[A-Za-z0-9_\-]{12,}\b", RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _telegramBotSanitizer = new(() => new Regex(@"(bot\d{6,15}:)[A-Za-z0-9_-]{20,}", RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> _urlCredSanitizer = new(() => new Regex(@"((?:postgres(?:ql)?|redis|amqp|https?|wss?)://[^:\s/]+:)[^@\s]+(@)", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Generic key=value or key: value catch-all, applied last so the more specific patterns
        /// have already put their own labels on the values they recognise.
        /// </summary>
        private static readonly Lazy<Regex> _genericSecretSanitizer = new(() => new Regex(@"((?:password|passwd|pwd|secret|api_key|apikey|api_hash|token|access_token|refresh_token|license_token|session_token|session_string|fernet_key|authorization|x-api-key|x-evtarel-sentinel-key|cookie|set-cookie|evtarel_session)\s*[=:]\s*['""]?)[^\s,'""&;}\]]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly object _runtimeSecretLock = new();
        /// <summary>
        /// Copy-on-write list: writers build a new array under _runtimeSecretLock and publish it
        /// with one volatile store, so Sanitize can enumerate it without taking the lock.
        /// </summary>
        private static volatile string[] _runtimeSecrets = Array.Empty<string>();
        /// <summary>
        /// Matches a drive letter followed by a Users folder and keeps the path prefix while
        /// replacing only the next folder name, the account name.
        /// </summary>
        private static readonly Lazy<Regex> _userPathSanitizer = new(() => new Regex(@"([A-Za-z]:[\\/]+Users[\\/]+)[^\\/\s'"";:,)]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));

        // --- Melhoria de Performance: Fila de Eventos Não-Bloqueante com Channel ---
        private static readonly Channel<string> _logChannel = Channel.CreateBounded<string>(
            new BoundedChannelOptions(LogChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });

        /// <summary>
        /// Completes only if WaitToReadAsync returns false, and nothing in this class completes the
        /// channel's writer.
        /// </summary>
        private static readonly Task _writerTask;

        /// <summary>
        /// True while the writer loop holds lines it has taken from the channel but not yet
        /// written to disk.
        /// </summary>
        private static volatile bool _batchInFlight;

        /// <summary>
        /// Runs once before first use of the class, so the log path, the writer task and the exit
        /// hook all exist before the first line is queued.
        /// </summary>
        static ScreencastLogger()
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists; any failure here,
                // such as an unavailable profile folder, falls through to the relative fallback
                // below.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL.Scheduler");
                Directory.CreateDirectory(root);
                _logPath = Path.Combine(root, "screencast.log");
            }
            catch
            {
                _logPath = "screencast.log";
            }

            // The delegate returns a Task, so StartNew yields a Task<Task>; Unwrap keeps the inner
            // loop task. LongRunning only affects the start; after the first await the loop
            // continues on pool threads.
            _writerTask = Task.Factory.StartNew(WriterLoopAsync, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            // ProcessExit handlers have limited time to run, so the wait is bounded at 400 ms and
            // any exception is swallowed.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    // Aguarda até 400ms pelo esvaziamento da fila no encerramento do processo
                    Flush(400);
                }
                catch { }
            };
        }

        public static void Info(string message) => Log("INFO", message);
        public static void Warn(string message) => Log("WARN", message);
        public static void Error(string message, Exception? ex = null)
        {
            // The exception's ToString text, including its stack trace, is appended to the message
            // and goes through Sanitize like the rest of it.
            string full = ex != null ? $"{message} | EX: {ex}" : message;
            Log("ERROR", full);
        }

        /// <summary>
        /// Adds an exact string to be replaced wherever it appears in later log lines; null, blank
        /// and values shorter than 8 characters after trimming are ignored, and duplicates are
        /// skipped.
        /// </summary>
        public static void RegisterRuntimeSecret(string? secret)
        {
            if (string.IsNullOrWhiteSpace(secret))
                return;

            string normalized = secret.Trim();
            if (normalized.Length < 8)
                return;

            lock (_runtimeSecretLock)
            {
                var current = _runtimeSecrets;
                foreach (string existing in current)
                {
                    if (string.Equals(existing, normalized, StringComparison.Ordinal))
                        return;
                }

                // Keeps at most 8 secrets: with 8 already stored, the copy starts at index 1, so
                // the oldest is dropped and indices 1 to 7 plus the new value make 8 again.
                var replacement = new List<string>(Math.Min(current.Length + 1, 8));
                for (int i = current.Length >= 8 ? current.Length - 7 : 0; i < current.Length; i++)
                    replacement.Add(current[i]);
                replacement.Add(normalized);
                _runtimeSecrets = replacement.ToArray();
            }
        }

        internal static void ClearRuntimeSecretsForTests()
        {
            lock (_runtimeSecretLock)
                _runtimeSecrets = Array.Empty<string>();
        }

        /// <summary>
        /// Public and also used by Log; returns an empty string for null or empty input and
        /// replaces the whole message with a placeholder if any pattern times out. Other exceptions
        /// are not caught here.
        /// </summary>
        public static string Sanitize(string message)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;
            try
            {
                string result = message;

                // Reads the volatile field once, so a concurrent RegisterRuntimeSecret cannot
                // change the array while it is enumerated; exact ordinal replacement runs before
                // the patterns so a registered secret is removed even when no pattern would match
                // it.
                foreach (string secret in _runtimeSecrets)
                {
                    if (!string.IsNullOrEmpty(secret))
                    {
                        result = result.Replace(secret, "[REDACTED_RUNTIME_SECRET]", StringComparison.Ordinal);
                    }
                }

                // Runs before the token pattern below, which needs "=" after the flag; this one
                // also covers "--token value" separated by whitespace.
                result = _cliTokenSanitizer.Value.Replace(result, "$1[REDACTED]");
                result = _tokenSanitizer.Value.Replace(result, "${prefix}[REDACTED]");
                result = _jwtSanitizer.Value.Replace(result, "[REDACTED_JWT]");
                result = _signedTokenSanitizer.Value.Replace(result, "[REDACTED_LICENSE_TOKEN]");
                result = _pemSanitizer.Value.Replace(result, "[REDACTED_RSA_KEY]");
                result = _rsaXmlSanitizer.Value.Replace(result, "[REDACTED_RSA_KEY]");
                result = _googleApiKeySanitizer.Value.Replace(result, "[REDACTED_API_KEY]");
                result = _prefixedApiKeySanitizer.Value.Replace(result, "[REDACTED_API_KEY]");
                result = _telegramBotSanitizer.Value.Replace(result, "$1[REDACTED]");
                result = _urlCredSanitizer.Value.Replace(result, "$1[REDACTED]$2");
                result = _userPathSanitizer.Value.Replace(result, "$1[REDACTED_USER]");
                // Runs after the user-path pattern and all the specific patterns, so values they
                // already replaced are not matched again under a generic label.
                result = _genericSecretSanitizer.Value.Replace(result, "$1[REDACTED]");

                return result;
            }
            catch (RegexMatchTimeoutException)
            {
                return "[REDACTED_REGEX_TIMEOUT]";
            }
        }

        /// <summary>
        /// Formats and queues one line; TryWrite returns false only if the channel is completed,
        /// and that result is ignored, so a line is either queued or silently lost.
        /// </summary>
        private static void Log(string level, string message)
        {
            try
            {
                string sanitized = Sanitize(message);
                string formatted = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {sanitized}";
                _logChannel.Writer.TryWrite(formatted);
            }
            catch
            {
                // Ignora erros de log para não travar o fluxo de captura/rede
            }
        }

        /// <summary>
        /// Polls the queued count and the in-flight batch every 5 ms until both are done or timeoutMs passes; with 500 ms
        /// the loop sleeps at most about 100 times.
        /// </summary>
        internal static void Flush(int timeoutMs = 500)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                while ((_logChannel.Reader.Count > 0 || _batchInFlight) && sw.ElapsedMilliseconds < timeoutMs)
                {
                    Thread.Sleep(5);
                }
            }
            catch { }
        }

        /// <summary>
        /// The only reader of the channel, matching SingleReader; it wakes when lines arrive and
        /// keeps going until WaitToReadAsync reports the channel completed.
        /// </summary>
        private static async Task WriterLoopAsync()
        {
            var reader = _logChannel.Reader;
            var batch = new StringBuilder(4096);

            try
            {
                while (await reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    batch.Clear();
                    int count = 0;
                    _batchInFlight = true;

                    // At most 64 lines per disk write, so a steady stream of lines is split into
                    // batches instead of one unbounded string.
                    while (count < 64 && reader.TryRead(out string? line))
                    {
                        batch.AppendLine(line);
                        count++;
                    }

                    if (batch.Length > 0)
                    {
                        WriteBatchToDisk(batch.ToString());
                    }
                    _batchInFlight = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// The file lock keeps rotation and append from interleaving, and any I/O failure drops
        /// this batch without stopping the writer loop.
        /// </summary>
        private static void WriteBatchToDisk(string text)
        {
            lock (_fileLock)
            {
                try
                {
                    // Rotation happens before the append, so the batch goes into the fresh file
                    // when the old one reached the limit.
                    RotateIfNeeded();
                    File.AppendAllText(_logPath, text, Encoding.UTF8);
                }
                catch { }
            }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                var fi = new FileInfo(_logPath);
                // A missing file or one under 5 MB is left as it is; only one backup is kept, so
                // older content beyond the ".1" file is lost.
                if (!fi.Exists || fi.Length < MaxLogFileBytes) return;
                string backup = _logPath + ".1";
                // File.Move fails if the destination exists, so the old backup is deleted first.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(_logPath, backup);
            }
            catch { }
        }
    }
}
