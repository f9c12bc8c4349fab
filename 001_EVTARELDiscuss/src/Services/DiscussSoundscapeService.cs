/*
 * Plays short synthesized UI sounds, first deciding whether a cue may play and then playing it on
 * a background task. TryPlay passes the caller's context and the shared last-played time to
 * ShouldPlayCue, claims that time atomically, and hands playback to a worker that fetches or
 * builds the cue's WAV bytes and plays them under a lock. InferCueForToast maps a toast message to
 * a cue by keyword. BuildCueWavBytes renders a cue into a 16-bit mono PCM WAV by summing enveloped
 * sine notes from NoteSample. The WAV cache is static, so every instance shares the cues already
 * built.
 */
namespace EVTAREL.Discuss.Services;

/// <summary>Brief UI audio cues; not voice replies or call media.</summary>
public sealed class DiscussSoundscapeService
{
    /// <summary>Peak amplitude limit for cue samples; avoids clipping when notes are layered.</summary>
    private const double MaxPeakAmplitude = 0.12;

    /// <summary>
    /// Serializes playback across worker tasks, so cues from one instance play one after another
    /// instead of overlapping.
    /// </summary>
    private readonly object _playSync = new();

    /// <summary>
    /// Holds one rendered WAV per cue for the life of the process; under contention GetOrAdd may
    /// build a cue more than once, but it keeps a single array.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<DiscussAcousticCue, byte[]>
        CueWavCache = new();

    public const int SampleRateHz = 22050;

    /// <summary>
    /// Minimum gap between non-preview cues, compared against Environment.TickCount64 values.
    /// </summary>
    public const long MinIntervalMs = 180L;

    private bool _isEnabled;
    /// <summary>
    /// Zero means nothing has played yet, which ShouldPlayCue treats as no throttle.
    /// </summary>
    private long _lastPlayedTickMs;

    public bool IsEnabled
    {
        // Volatile access lets a value set on one thread be seen by whichever thread calls
        // TryPlay.
        get => System.Threading.Volatile.Read(ref _isEnabled);
        set => System.Threading.Volatile.Write(ref _isEnabled, value);
    }

    internal static bool ShouldPlayCue(
        bool isEnabled,
        bool canShowDesktopAlerts,
        bool isCallRingingOrActive,
        bool isVoiceRecordingOrPlaying,
        bool isSilentAction,
        long nowTickMs,
        long lastPlayedTickMs,
        bool forcePreview = false)
    {
        // A preview bypasses the enabled flag, the desktop-alert permission and the throttle, but
        // never a ringing or active call, voice audio or a silent action.
        if (!forcePreview && !isEnabled) return false;
        if (!forcePreview && !canShowDesktopAlerts) return false;
        if (isCallRingingOrActive || isVoiceRecordingOrPlaying || isSilentAction) return false;
        // Example: last played at 1000 and now 1100 gives a gap of 100, under 180, so the cue is
        // dropped.
        if (!forcePreview && lastPlayedTickMs > 0 && nowTickMs - lastPlayedTickMs < MinIntervalMs) return false;

        return true;
    }

    internal static DiscussAcousticCue? InferCueForToast(string? message, bool isWarning)
    {
        var normalized = (message ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized))
            return isWarning ? DiscussAcousticCue.Attention : null;

        if (isWarning)
        {
            if (normalized.Contains("error")
                || normalized.Contains("fail")
                || normalized.Contains("unable")
                || normalized.Contains("denied")
                || normalized.Contains("cannot")
                || normalized.Contains("invalid"))
            {
                return DiscussAcousticCue.Error;
            }

            return DiscussAcousticCue.Attention;
        }

        // Mute phrases are checked before the export and confirm lists, so "Sent silently" returns
        // null instead of matching "sent".
        if (normalized.Contains("turned off")
            || normalized.Contains("muted")
            || normalized.Contains("without notification sound")
            || normalized.Contains("sent silently"))
        {
            return null;
        }

        if (normalized.Contains("export")
            || normalized.Contains("saved to")
            || normalized.Contains("downloaded")
            || normalized.Contains("pdf")
            || normalized.Contains("excel")
            || normalized.Contains("brief"))
        {
            return DiscussAcousticCue.Export;
        }

        if (normalized.Contains("copied")
            || normalized.Contains("marked")
            || normalized.Contains("edited")
            || normalized.Contains("forwarded")
            || normalized.Contains("enabled")
            || normalized.Contains("updated")
            || normalized.Contains("connected")
            || normalized.Contains("scheduled")
            || normalized.Contains("sent")
            || normalized.Contains("cleared"))
        {
            return DiscussAcousticCue.Confirm;
        }

        return null;
    }

    public bool TryPlay(
        DiscussAcousticCue cue,
        bool canShowDesktopAlerts,
        bool isCallRingingOrActive,
        bool isVoiceRecordingOrPlaying,
        bool isSilentAction = false,
        bool forcePreview = false)
    {
        var enabledSnapshot = IsEnabled;
        var now = Environment.TickCount64;
        var lastSnapshot = System.Threading.Interlocked.Read(ref _lastPlayedTickMs);

        if (!ShouldPlayCue(
                enabledSnapshot,
                canShowDesktopAlerts,
                isCallRingingOrActive,
                isVoiceRecordingOrPlaying,
                isSilentAction,
                nowTickMs: now,
                lastPlayedTickMs: lastSnapshot,
                forcePreview: forcePreview))
        {
            return false;
        }

        // Claims the throttle slot atomically. If another caller stored a newer time since the
        // snapshot, this call plays nothing, so two near-simultaneous calls produce one cue.
        // Previews never move the timestamp.
        if (!forcePreview &&
            System.Threading.Interlocked.CompareExchange(ref _lastPlayedTickMs, now, lastSnapshot) != lastSnapshot)
        {
            return false;
        }

        // Runs off the caller's thread because PlaySync blocks until the sound ends; a true result
        // means the cue was scheduled, not that it was heard.
        _ = System.Threading.Tasks.Task.Run(
            () =>
            {
                try
                {
                    var wavBytes = CueWavCache.GetOrAdd(cue, BuildCueWavBytes);
                    lock (_playSync)
                    {
                        using var ms = new System.IO.MemoryStream(wavBytes, writable: false);
                        using var player = new System.Media.SoundPlayer(ms);
                        player.PlaySync();
                    }
                }
                catch (Exception ex)
                {
                    // Rendering and playback failures are logged and dropped, so they never reach
                    // the caller.
                    DiscussDiagnosticLogger.TraceSwallowed("audio", "try_play", ex);
                }
            });

        return true;
    }

    internal static byte[] BuildCueWavBytes(DiscussAcousticCue cue)
    {
        var durationMs = cue switch
        {
            DiscussAcousticCue.Send => 100,
            DiscussAcousticCue.Confirm => 190,
            DiscussAcousticCue.Export => 265,
            DiscussAcousticCue.Attention => 135,
            DiscussAcousticCue.Error => 165,
            _ => 150
        };

        // Example: Send lasts 100 ms, giving 22050 * 100 / 1000 = 2205 samples and 4410 data bytes
        // after the 44-byte header.
        var samples = SampleRateHz * durationMs / 1000;
        var dataSize = samples * 2;

        using var ms = new System.IO.MemoryStream(44 + dataSize);
        using var writer = new System.IO.BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true);

        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // sample data.
        writer.Write(36 + dataSize);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        // Format fields follow the WAV layout: PCM, one channel, the sample rate, a byte rate of
        // two bytes per sample, block align 2 and 16 bits per sample.
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRateHz);
        writer.Write(SampleRateHz * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        for (var n = 0; n < samples; n++)
        {
            var t = n / (double)SampleRateHz;
            double mix;

            switch (cue)
            {
                case DiscussAcousticCue.Send:
                    // The notes overlap in time, with the second starting 28 ms into the first, so
                    // their samples are summed before the peak clamp.
                    mix = NoteSample(t, 0.00, 0.065, 523.25, 0.055, 0.18)
                        + NoteSample(t, 0.028, 0.068, 783.99, 0.070, 0.18);
                    break;
                case DiscussAcousticCue.Confirm:
                    mix = NoteSample(t, 0.00, 0.105, 659.25, 0.068, 0.14)
                        + NoteSample(t, 0.055, 0.130, 987.77, 0.082, 0.12);
                    break;
                case DiscussAcousticCue.Export:
                    mix = NoteSample(t, 0.00, 0.105, 523.25, 0.058, 0.12)
                        + NoteSample(t, 0.065, 0.115, 659.25, 0.072, 0.12)
                        + NoteSample(t, 0.13, 0.130, 783.99, 0.086, 0.12);
                    break;
                case DiscussAcousticCue.Attention:
                    mix = NoteSample(t, 0.00, 0.130, 440.0, 0.062, 0.08);
                    break;
                case DiscussAcousticCue.Error:
                    // A harmonic weight of 0 leaves plain sine tones.
                    mix = NoteSample(t, 0.00, 0.085, 196.0, 0.076, 0.0)
                        + NoteSample(t, 0.055, 0.105, 146.83, 0.072, 0.0);
                    break;
                default:
                    mix = 0;
                    break;
            }

            // Hard-limits the summed notes, then scales them to 16-bit, where 0.12 becomes about
            // 3932 of the 32767 range.
            var peak = System.Math.Clamp(mix, -MaxPeakAmplitude, MaxPeakAmplitude);
            var s = (short)System.Math.Clamp(System.Math.Round(peak * 32767.0), short.MinValue, short.MaxValue);
            writer.Write(s);
        }

        writer.Flush();
        return ms.ToArray();
    }

    private static double NoteSample(
        double t,
        double startSec,
        double durationSec,
        double freqHz,
        double peakGain,
        double harmonicWeight)
    {
        // Returns silence outside [start, start + duration), so every note can be summed over the
        // whole cue without checking its window.
        var local = t - startSec;
        if (local < 0d || local >= durationSec)
            return 0d;

        var attackSec = 0.008;
        // Linear fade-in over the first 8 ms avoids a click at the note's start.
        var attackEnv = local < attackSec ? local / attackSec : 1d;

        var phase = System.Math.Clamp(local / durationSec, 0d, 1d);
        var decay = System.Math.Exp(-4.8 * phase);
        // Combines exponential decay with a linear ramp that reaches zero at the note's end.
        // Halfway through, the decay is e^-2.4 ≈ 0.091 and the ramp is 0.5, giving about 0.045
        // once the attack is done.
        var envAmplitude = attackEnv * decay * (1d - phase);

        var wavePrimary = System.Math.Sin(2.0 * System.Math.PI * freqHz * local);
        // Adds a tone at twice the frequency that fades out linearly with the note.
        var waveHarmonic = harmonicWeight > 0d
            ? System.Math.Sin(2.0 * System.Math.PI * (freqHz * 2.0) * local) * harmonicWeight * (1d - phase)
            : 0d;

        // Dividing by 1 + harmonicWeight keeps the combined waveform within ±1 before peakGain and
        // the envelope scale it.
        return (wavePrimary + waveHarmonic) / (1d + harmonicWeight) * peakGain * envAmplitude;
    }
}
