/*
 * Records a call as one mono 16 kHz 16-bit WAV, mixing queued remote frames into near-end frames
 * as they arrive, and stops writing at a byte cap. Start opens the file with a zero-length header.
 * Remote frames wait in a short queue, and each near-end push takes one of them, sums the two and
 * appends the result. The header sizes are rewritten when the cap is hit and again at Stop. Static
 * helpers build timestamped default paths, check caller-given paths and delete old default-named
 * recordings.
 */
using System.IO;

namespace EVTAREL.Screencast.Audio;

public sealed record MeetingRecordingArtifact(
    string FilePath,
    TimeSpan Duration,
    long SizeBytes,
    bool ReachedSizeLimit);

/// <summary>
/// Receives 16 kHz mono frames (caller + callee mix) and writes a single PCM WAV.
/// </summary>
public sealed class MeetingAudioRecorder : IDisposable
{
    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int BitsPerSample = 16;
    public const int WavHeaderBytes = 44;
    /// <summary>
    /// 24 MiB gives about 786 seconds of audio: (25165824 − 44) / 32000 bytes per second.
    /// </summary>
    public const long DefaultMaxFileBytes = 24L * 1024 * 1024;

    private readonly object _sync = new();
    private readonly Queue<short[]> _remoteQueue = new();
    private readonly long _maxFileBytes;

    private FileStream? _stream;
    private string _filePath = string.Empty;
    private long _dataBytesWritten;
    private bool _isRecording;
    private bool _reachedLimit;
    private bool _isDisposed;
    private readonly byte[] _writeBuf = new byte[4096];

    public MeetingAudioRecorder(long maxFileBytes = DefaultMaxFileBytes)
    {
        // The floor is header plus one sample (46 bytes), so at least one sample can always be
        // written.
        _maxFileBytes = Math.Max(WavHeaderBytes + 2L, maxFileBytes);
    }

    public bool IsRecording { get { lock (_sync) return _isRecording; } }
    public string CurrentFilePath { get { lock (_sync) return _filePath; } }
    public long MaxFileBytes => _maxFileBytes;
    public TimeSpan CurrentDuration
    {
        get { lock (_sync) return TimeSpan.FromSeconds(_dataBytesWritten / (double)(SampleRate * 2)); }
    }

    public static string GetDefaultRecordingsDir() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EVTAREL.Scheduler",
            "recordings");

    /// <summary>
    /// Accepts only non-blank, NUL-free paths ending in .wav, with no ".." segment and no colon
    /// outside a leading drive letter, that Path.GetFullPath can resolve.
    /// </summary>
    public static bool IsSafeWavOutputPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string trimmed = path.Trim();
        if (trimmed.IndexOf('\0') >= 0) return false;

        // "C:\rec\a.wav" passes because the search starts after the drive colon, while
        // "C:\rec\a.wav:x" or "rec:a.wav" is rejected.
        int colon = trimmed.IndexOf(':', trimmed.Length >= 2 && trimmed[1] == ':' ? 2 : 0);
        if (colon >= 0) return false;

        string[] segments = trimmed.Replace('/', Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
        foreach (string seg in segments)
            if (seg == "..") return false;

        if (!string.Equals(Path.GetExtension(trimmed), ".wav", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            _ = Path.GetFullPath(trimmed);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes default-named recordings whose last write time is older than the cutoff and returns
    /// how many went. Failures on single files, or on the whole directory, are swallowed, so it
    /// never throws.
    /// </summary>
    public static int PruneExpiredRecordings(TimeSpan maxAge, string? recordingsDir = null)
    {
        int removed = 0;
        try
        {
            string dir = string.IsNullOrWhiteSpace(recordingsDir)
                ? GetDefaultRecordingsDir()
                : recordingsDir.Trim();
            if (!Directory.Exists(dir)) return 0;

            // A zero or negative age falls back to 24 hours.
            DateTime cutoffUtc = DateTime.UtcNow - (maxAge > TimeSpan.Zero ? maxAge : TimeSpan.FromHours(24));
            foreach (string file in Directory.GetFiles(dir, "EVTAREL_Meeting_*.wav"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) >= cutoffUtc) continue;
                    File.Delete(file);
                    removed++;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return removed;
    }

    public static string BuildDefaultOutputPath(string callId)
    {
        string dir = GetDefaultRecordingsDir();
        Directory.CreateDirectory(dir);
        PruneExpiredRecordings(TimeSpan.FromHours(24), dir);

        string safeCallId = string.IsNullOrWhiteSpace(callId) ? "call" : callId.Trim();
        var core = new System.Text.StringBuilder(safeCallId.Length);
        foreach (char c in safeCallId)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                core.Append(c);
            else
                core.Append('_');
            if (core.Length >= 32) break;
        }
        string safeCore = core.Length > 0 ? core.ToString() : "call";
        // Local time at one-second resolution, so two starts in the same second with the same call
        // id share a stamp; a numeric suffix keeps their names apart.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string path = Path.Combine(dir, $"EVTAREL_Meeting_{stamp}_{safeCore}.wav");
        for (int n = 1; File.Exists(path); n++)
            path = Path.Combine(dir, $"EVTAREL_Meeting_{stamp}_{safeCore}_{n}.wav");
        return path;
    }

    public string Start(string? outputPath = null, string? callId = null)
    {
        lock (_sync)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(MeetingAudioRecorder));
            // A repeated Start while recording returns the current path and ignores new arguments.
            if (_isRecording && _stream != null) return _filePath;

            string target = string.IsNullOrWhiteSpace(outputPath)
                ? BuildDefaultOutputPath(callId ?? string.Empty)
                : outputPath.Trim();
            if (!IsSafeWavOutputPath(target))
                throw new ArgumentException("Unsafe meeting WAV output path.", nameof(outputPath));
            target = Path.GetFullPath(target);

            string? dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // FileMode.Create truncates an existing file. ReadWrite access is needed so the header
            // can be sought back to and rewritten.
            _stream = new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            WriteWavHeaderLocked(_stream, 0);
            _filePath = target;
            _dataBytesWritten = 0;
            _reachedLimit = false;
            _remoteQueue.Clear();
            _isRecording = true;
            return _filePath;
        }
    }

    /// <summary>
    /// Remote frames are copied and queued until a near-end push consumes them.
    /// </summary>
    public void PushRemoteFrame16k(short[]? remotePcm16k)
    {
        if (remotePcm16k == null || remotePcm16k.Length == 0) return;
        PushRemoteFrame16k(remotePcm16k.AsSpan());
    }

    public void PushRemoteFrame16k(ReadOnlySpan<short> remotePcm16k)
    {
        if (remotePcm16k.IsEmpty) return;
        lock (_sync)
        {
            if (!_isRecording || _reachedLimit) return;
            // The queue holds at most 12 frames and drops the oldest first, so a stalled near-end
            // path loses old remote audio.
            while (_remoteQueue.Count >= 12)
                _remoteQueue.Dequeue();
            var arr = new short[remotePcm16k.Length];
            remotePcm16k.CopyTo(arr);
            _remoteQueue.Enqueue(arr);
        }
    }

    /// <summary>
    /// Returns true when samples were written. It returns false when not recording, when the cap is
    /// already reached, or when this call reaches the cap with no room left.
    /// </summary>
    public bool PushNearEndFrame16k(short[]? nearPcm16k)
    {
        if (nearPcm16k == null || nearPcm16k.Length == 0) return false;
        lock (_sync)
        {
            if (!_isRecording || _stream == null || _reachedLimit) return false;

            // One remote frame pairs with each near-end frame whatever their lengths; near-end
            // samples beyond the remote length are recorded with silence.
            short[]? remote = _remoteQueue.Count > 0 ? _remoteQueue.Dequeue() : null;
            int maxCapacity = (int)Math.Min(int.MaxValue, _maxFileBytes - WavHeaderBytes);
            long remainingBytes = _maxFileBytes - WavHeaderBytes - _dataBytesWritten;
            if (remainingBytes < 2)
            {
                _reachedLimit = true;
                FinalizeHeaderLocked();
                return false;
            }

            int frameSamples = nearPcm16k.Length;
            // Truncates the last frame to the bytes left. Example: a cap of 46 gives 2 bytes, so a
            // single sample is written.
            int maxSamplesThisFrame = (int)Math.Min(frameSamples, remainingBytes / 2);
            int bytesThisFrame = maxSamplesThisFrame * 2;
            // The shared 4096-byte buffer covers frames of up to 2048 samples; larger frames get a
            // fresh array.
            byte[] buf = bytesThisFrame <= _writeBuf.Length ? _writeBuf : new byte[bytesThisFrame];

            for (int i = 0; i < maxSamplesThisFrame; i++)
            {
                short near = nearPcm16k[i];
                int remoteVal = (remote != null && i < remote.Length) ? remote[i] : 0;
                // The sum saturates; for example, 30000 + 10000 is written as 32767.
                short mixed = (short)Math.Clamp(near + remoteVal, short.MinValue, short.MaxValue);
                // WAV PCM is little-endian, so the low byte is written first.
                buf[i * 2] = (byte)(mixed & 0xFF);
                buf[i * 2 + 1] = (byte)((mixed >> 8) & 0xFF);
            }

            _stream.Write(buf, 0, bytesThisFrame);
            _dataBytesWritten += bytesThisFrame;
            if (_dataBytesWritten >= maxCapacity)
            {
                _reachedLimit = true;
                FinalizeHeaderLocked();
            }
            return true;
        }
    }

    /// <summary>
    /// Returns null only when no recording was ever started. Later calls return the same artifact
    /// again, since the path and byte count are kept.
    /// </summary>
    public MeetingRecordingArtifact? Stop()
    {
        lock (_sync)
        {
            if (!_isRecording && string.IsNullOrEmpty(_filePath)) return null;
            _isRecording = false;
            if (_stream != null)
            {
                try
                {
                    FinalizeHeaderLocked();
                    _stream.Flush();
                }
                finally
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
            _remoteQueue.Clear();
            long sizeBytes = WavHeaderBytes + _dataBytesWritten;
            double seconds = _dataBytesWritten / (double)(SampleRate * BitsPerSample / 8);
            return new MeetingRecordingArtifact(
                _filePath,
                TimeSpan.FromSeconds(seconds),
                sizeBytes,
                _reachedLimit);
        }
    }

    private void FinalizeHeaderLocked()
    {
        if (_stream == null) return;
        long originalPos = _stream.Position;
        _stream.Seek(0, SeekOrigin.Begin);
        WriteWavHeaderLocked(_stream, _dataBytesWritten);
        _stream.Seek(originalPos, SeekOrigin.Begin);
    }

    /// <summary>
    /// Writes the standard 44-byte PCM header at the stream's current position. The RIFF size is
    /// the data size plus the 36 header bytes that follow the size field.
    /// </summary>
    private static void WriteWavHeaderLocked(Stream stream, long dataBytes)
    {
        // The clamp keeps dataSize + 36 within uint range.
        uint dataSize = (uint)Math.Min(uint.MaxValue - 36, Math.Max(0, dataBytes));
        uint riffSize = dataSize + 36;
        ushort blockAlign = (ushort)(Channels * (BitsPerSample / 8));
        uint byteRate = (uint)SampleRate * blockAlign;

        // leaveOpen keeps the recording stream usable after the writer is disposed.
        using var bw = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        bw.Write(riffSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write((uint)16);
        bw.Write((ushort)1);
        bw.Write((ushort)Channels);
        bw.Write((uint)SampleRate);
        bw.Write(byteRate);
        bw.Write(blockAlign);
        bw.Write((ushort)BitsPerSample);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        Stop();
        _isDisposed = true;
    }
}
