/*
 * Plays a looping ringtone, synthesized in memory, for one incoming call at a time. The WAV bytes
 * are generated once per process on first use and then shared. Each StartRinging wraps those bytes
 * in a fresh read-only stream and SoundPlayer, and StopLocked tears both down again. All mutable
 * state is guarded by _sync, and every replacement of the player goes through StopLocked, so at
 * most one player exists. After Dispose, StartRinging does nothing.
 */
using System.Media;

namespace EVTAREL.Discuss.Services;

public sealed class CallRingtoneService : IDisposable
{
    /// <summary>
    /// Lazy delays synthesis until the first ring, and its default mode builds the bytes only once
    /// even when threads race.
    /// </summary>
    private static readonly Lazy<byte[]> CachedRingtoneWav = new(BuildRingtoneWavBytes);

    private readonly object _sync = new();
    private SoundPlayer? _player;
    private MemoryStream? _wavStream;
    private string _activeCallId = string.Empty;
    private bool _disposed;

    /// <summary>
    /// Reports whether the shared bytes have been built yet.
    /// </summary>
    internal static bool IsRingtoneSynthesizedForTests => CachedRingtoneWav.IsValueCreated;

    public bool IsRinging
    {
        // Ringing requires both a call id and a live player.
        get { lock (_sync) return !string.IsNullOrEmpty(_activeCallId) && _player != null; }
    }

    public void StartRinging(string callId)
    {
        var normalized = (callId ?? string.Empty).Trim();
        lock (_sync)
        {
            if (_disposed) return;
            // Repeating the same non-empty call id while a player is live is a no-op, so the loop
            // is not restarted. An empty id always restarts it.
            if (!string.IsNullOrEmpty(normalized) &&
                string.Equals(_activeCallId, normalized, StringComparison.Ordinal) &&
                _player != null)
                return;

            // Any previous call's player is torn down first, so only one sound loops.
            StopLocked();
            try
            {
                var stream = new MemoryStream(CachedRingtoneWav.Value, writable: false);
                var player = new SoundPlayer(stream);
                // PlayLooping returns while the sound continues. The fields are set only after it
                // succeeds, so a failure leaves nothing recorded.
                player.PlayLooping();
                _wavStream = stream;
                _player = player;
                // An empty id is stored as a placeholder so that IsRinging still reports true.
                _activeCallId = string.IsNullOrEmpty(normalized) ? "__incoming__" : normalized;
            }
            catch
            {
                // A failed start ends silent and not ringing instead of throwing to the caller.
                StopLocked();
            }
        }
    }

    public void StopRinging()
    {
        lock (_sync)
            StopLocked();
    }

    private void StopLocked()
    {
        // The id is cleared first, so IsRinging is false even if disposal below fails.
        _activeCallId = string.Empty;
        if (_player != null)
        {
            // Each teardown step has its own try, so a failed Stop still lets Dispose and the
            // stream cleanup run.
            try { _player.Stop(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_locked", ex); }
            try { _player.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_locked_dispose", ex); }
            _player = null;
        }

        if (_wavStream != null)
        {
            try { _wavStream.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_locked_dispose_2", ex); }
            _wavStream = null;
        }
    }

    internal static byte[] BuildRingtoneWavBytes()
    {
        const int sampleRate = 22050;
        const int ringtoneSamples = 61740;
        // 61740 samples at 22050 Hz is exactly 2.8 s of 16-bit mono audio, which gives 123480 data
        // bytes after a 44-byte header.
        const int dataSize = ringtoneSamples * sizeof(short);
        const double frequencyA = 3287.6767119817187;
        const double frequencyB = 4142.189913758142;
        const double frequencyC = 4925.954448975724;

        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after its own 8 bytes, which is the 36 remaining header
        // bytes plus the data.
        writer.Write(36 + dataSize);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk records size 16, PCM format 1, one channel, the sample rate, a byte rate
        // of 44100, 2-byte blocks and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        for (var i = 0; i < ringtoneSamples; i++)
        {
            // Synthesize a smooth two-pulse ringtone cycle without relying on bundled audio files.
            var tSec = i / (double)sampleRate;
            var envelope = 0d;
            // The first pulse covers 0–0.38 s and the second covers 0.52–0.95 s. The rest up to
            // 2.8 s is silence, so the loop repeats every 2.8 s.
            if (tSec < 0.38d)
                envelope = Envelope(tSec, 0.38d);
            else if (tSec >= 0.52d && tSec < 0.95d)
                envelope = Envelope(tSec - 0.52d, 0.43d);

            var raw = 0d;
            if (envelope > 0)
            {
                var droneA = Math.Sin(frequencyA * tSec);
                var droneB = Math.Sin(frequencyB * tSec) * 0.72;
                var droneC = Math.Sin(frequencyC * tSec) * 0.4;
                // Dividing by 2.12 (1 + 0.72 + 0.4) keeps the summed sines within ±1, and the
                // factor 0.28 caps the peak at about 28% of full scale.
                raw = ((droneA + droneB + droneC) / 2.12) * envelope * 0.28;
            }

            // The value is clamped before the cast so it cannot wrap.
            var sample = (short)Math.Clamp(raw * short.MaxValue, short.MinValue, short.MaxValue);
            writer.Write(sample);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// The envelope rises linearly over 25 ms, holds at 1, then falls linearly over the last 140
    /// ms. For example, with a 0.38 s pulse at 0.30 s elapsed, 0.08 s remain, giving 0.08/0.14 ≈
    /// 0.57.
    /// </summary>
    private static double Envelope(double elapsedSec, double pulseLengthSec)
    {
        const double attack = 0.025;
        const double release = 0.14;
        if (elapsedSec < attack)
            return elapsedSec / attack;
        var remainingToEnd = pulseLengthSec - elapsedSec;
        if (remainingToEnd < release)
            return Math.Max(0, remainingToEnd / release);
        return 1;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated calls are ignored.
            if (_disposed) return;
            _disposed = true;
            StopLocked();
        }
    }
}
