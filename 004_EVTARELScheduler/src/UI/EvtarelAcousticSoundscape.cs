/*
 * Plays short synthesized WAV cues for toast notifications and for a settings preview. TryPlay is
 * the single gate: unless a preview is forced, it checks the user's soundscape setting, the
 * shell's notification state and a 180 ms throttle, then hands playback to a thread-pool work
 * item. CreateCueWav builds each cue's WAV bytes once by summing enveloped sine tones from
 * AddTone, and the result is kept in a shared cache. A lock makes queued cues play one after
 * another.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EVTAREL.Scheduler.Models;
using EvtarelAcousticCue = EVTAREL.Scheduler.Services.EvtarelAcousticCue;
using SettingsService = EVTAREL.Scheduler.Services.SettingsService;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>Semantic interface sound cues (synthetic WAV, no external assets).</summary>
    public static class EvtarelAcousticSoundscape
    {
        private const int SampleRateHz = 22050;
        private const long MinIntervalMs = 180;

        // Peak amplitude cap.
        private const double MaxPeakAmplitude = 0.12d;

        // QNS_ACCEPTSNOTIFICATIONS — Shell API; skips cues while presenting or fullscreen OS state.
        private const int QunsAcceptsNotifications = 5;

        private static readonly ConcurrentDictionary<EvtarelAcousticCue, byte[]> CueWavCache =
            new ConcurrentDictionary<EvtarelAcousticCue, byte[]>();

        private static readonly object PlaySync = new object();
        /// <summary>
        /// Holds the Stopwatch timestamp of the last accepted non-preview cue. A value of 0 means
        /// nothing has played yet, which switches the throttle off for the first call.
        /// </summary>
        private static long _lastPlayedTick;

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int pquns);

        public static bool IsEnabled()
        {
            try
            {
                AppSettings s = SettingsService.Instance != null ? SettingsService.Instance.Current : null;
                // Any exception while reading the singleton, including one from its constructor
                // loading the file, counts as disabled.
                return s != null && s.General != null && s.General.EnableSubtleSoundscape;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when normal notification sound rules apply (not presenting / OS interruption).</summary>
        private static bool UserNotificationAllowsPresentationSound()
        {
            try
            {
                int state;
                // A return of 0 means the call succeeded, and only then is the state compared. A
                // failed call or a thrown exception falls through to allowing sound.
                if (SHQueryUserNotificationState(out state) == 0)
                    return state == QunsAcceptsNotifications;
            }
            catch
            {
            }

            return true;
        }

        public static EvtarelAcousticCue? InferCueForToast(string title, string message, EvtarelCornerToastTone tone)
        {
            if (tone == EvtarelCornerToastTone.Error)
                return EvtarelAcousticCue.Error;
            if (tone == EvtarelCornerToastTone.Warning)
                return EvtarelAcousticCue.Attention;

            // Success toasts are split by keyword. A title "Layout saved" lowercases to text
            // containing "layout" and gets the Export cue, while "Task updated" matches none and
            // gets Confirm. Tones other than Error, Warning and Success return null, so nothing
            // plays.
            if (tone == EvtarelCornerToastTone.Success)
            {
                string blob = ((title ?? string.Empty) + " " + (message ?? string.Empty)).ToLowerInvariant();
                if (blob.Contains("export") ||
                    blob.Contains("snapshot") ||
                    blob.Contains("istei") ||
                    blob.Contains("layout") ||
                    blob.Contains("mapping") ||
                    blob.Contains("diagram"))
                {
                    return EvtarelAcousticCue.Export;
                }

                return EvtarelAcousticCue.Confirm;
            }

            return null;
        }

        public static void PlayForToast(string title, string message, EvtarelCornerToastTone tone)
        {
            EvtarelAcousticCue? cue = InferCueForToast(title, message, tone);
            if (!cue.HasValue)
                return;

            TryPlay(cue.Value, false);
        }

        /// <summary>Preview cue from Settings even when the subtle-soundscape toggle is off (ignores OS notification state).</summary>
        public static void PlayPreview()
        {
            TryPlay(EvtarelAcousticCue.Confirm, true);
        }

        public static bool TryPlay(EvtarelAcousticCue cue, bool forcePreview)
        {
            if (!forcePreview)
            {
                if (!IsEnabled())
                    return false;

                if (!UserNotificationAllowsPresentationSound())
                    return false;
            }

            long timestamp = Stopwatch.GetTimestamp();
            long previous = Interlocked.Read(ref _lastPlayedTick);

            // A preview skips both the interval check and the CompareExchange. It therefore never
            // moves _lastPlayedTick and is never held back by the throttle.
            if (!forcePreview && previous > 0)
            {
                // Ticks are converted to milliseconds. With a Frequency of 10,000,000 and
                // 1,500,000 ticks since the last cue, elapsedMs is 150, which is below 180, so the
                // cue is dropped.
                double elapsedMs = (timestamp - previous) * 1000.0 / Math.Max(1, Stopwatch.Frequency);

                if (elapsedMs < MinIntervalMs)
                    return false;
            }

            // If another thread stored a newer timestamp after previous was read, the exchange
            // fails and this call backs off, so two racing callers cannot both pass the throttle.
            if (!forcePreview && Interlocked.CompareExchange(ref _lastPlayedTick, timestamp, previous) != previous)
                return false;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // WAV building and playback run on the thread pool. PlaySync blocks until the
                    // sound ends, and the lock makes later cues wait rather than overlap. Errors
                    // are swallowed, so returning true only means the cue was queued.
                    byte[] wav = CueWavCache.GetOrAdd(cue, CreateCueWav);
                    lock (PlaySync)
                    {
                        using (var ms = new MemoryStream(wav, false))
                        using (var player = new SoundPlayer(ms))
                        {
                            player.PlaySync();
                        }
                    }
                }
                catch
                {
                }
            });

            return true;
        }

        private static byte[] CreateCueWav(EvtarelAcousticCue cue)
        {
            int durMs;
            switch (cue)
            {
                case EvtarelAcousticCue.Confirm:
                    durMs = 190;
                    break;
                case EvtarelAcousticCue.Export:
                    durMs = 265;
                    break;
                case EvtarelAcousticCue.Attention:
                    durMs = 135;
                    break;
                case EvtarelAcousticCue.Error:
                    durMs = 165;
                    break;
                // Cue values not listed here get 150 ms, and no tone case matches them below, so
                // the result is silence.
                default:
                    durMs = 150;
                    break;
            }

            // For Confirm, 22050 × 190 / 1000 gives 4189 samples, which is 8378 data bytes at two
            // bytes each and 8422 bytes with the 44-byte header.
            int samples = SampleRateHz * durMs / 1000;
            int dataBytes = samples * 2;
            int fileSize = 44 + dataBytes;

            using (var ms = new MemoryStream(fileSize))
            using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                // BinaryWriter writes little-endian, as the 44-byte PCM header requires. The
                // header holds the RIFF size excluding its first 8 bytes, a 16-byte fmt chunk
                // (format 1, one channel, the sample rate, bytes per second, 2-byte blocks, 16
                // bits per sample), then the data chunk length.
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(fileSize - 8);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(SampleRateHz);
                w.Write(SampleRateHz * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(dataBytes);

                for (int i = 0; i < samples; i++)
                {
                    double t = i / (double)SampleRateHz;
                    double signal = 0;

                    // Every tone ends inside its cue, so none is cut off; for example, 0.130 +
                    // 0.130 = 0.260 s fits within Export's 265 ms.
                    switch (cue)
                    {
                        case EvtarelAcousticCue.Confirm:
                            signal = AddTone(t, 0.000, 0.105, 659.25, 0.068, 0.14)
                                     + AddTone(t, 0.055, 0.130, 987.77, 0.082, MaxPeakAmplitude);
                            break;

                        case EvtarelAcousticCue.Export:
                            signal = AddTone(t, 0.000, 0.105, 523.25, 0.058, MaxPeakAmplitude)
                                     + AddTone(t, 0.065, 0.115, 659.25, 0.072, MaxPeakAmplitude)
                                     + AddTone(t, 0.130, 0.130, 783.99, 0.086, MaxPeakAmplitude);
                            break;

                        case EvtarelAcousticCue.Attention:
                            signal = AddTone(t, 0.000, 0.130, 440.00, 0.062, 0.08);
                            break;

                        case EvtarelAcousticCue.Error:
                            // A harmonic scale of 0 makes both Error tones plain sines.
                            signal = AddTone(t, 0.000, 0.085, 196.00, 0.076, 0.0)
                                     + AddTone(t, 0.055, 0.105, 146.83, 0.072, 0.0);
                            break;
                    }

                    // The summed signal is clipped to ±0.12 before scaling, so no sample exceeds
                    // ±3932 (0.12 × 32767, rounded).
                    double amplitude = Clamp(Math.Round(Clamp(signal, -MaxPeakAmplitude, MaxPeakAmplitude) * 32767), -32768, 32767);
                    w.Write((short)amplitude);
                }

                w.Flush();
                return ms.ToArray();
            }
        }

        private static double AddTone(
            double t,
            double start,
            double duration,
            double hz,
            double amp,
            double harmonicScale)
        {
            double localT = t - start;

            // A tone contributes only within [start, start + duration) and returns 0 elsewhere, so
            // each cue is built by summing overlapping calls.
            if ((localT < 0) || (localT >= duration))
                return 0;

            // The envelope ramps linearly over the first 8 ms, then multiplies an exponential fall
            // by (1 − decay), so it reaches exactly 0 at the end. With duration 0.1 s and localT
            // 0.05 s, decay is 0.5 and env is exp(−2.4) × 0.5 ≈ 0.045.
            double attack = localT < 0.008 ? (localT / 0.008) : 1.0;
            double decay = Clamp(localT / duration, 0, 1);
            double env = attack * Math.Exp(-4.8 * decay) * (1 - decay);
            double wave = Math.Sin(2 * Math.PI * hz * localT);
            double harmonic = harmonicScale > 0 ? Math.Sin(2 * Math.PI * (hz * 2.0) * localT) * harmonicScale * (1 - decay) : 0;
            // The doubled-frequency harmonic fades with (1 − decay), and dividing by 1 +
            // harmonicScale keeps the combined peak at or below amp.
            return ((wave + harmonic) / (1.0 + harmonicScale)) * amp * env;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }
}
