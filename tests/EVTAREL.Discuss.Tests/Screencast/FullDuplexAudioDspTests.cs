// Screencast (003) SC-3: the microphone chain's full-duplex DSP (echo canceller, gate, AGC), driven
// the way WinMmAudioBridge drives it: played far-end frames in, 20 ms mic frames processed in place.
using EVTAREL.Screencast.Audio;
using Xunit;

namespace EVTAREL.Screencast.Tests;

public class FullDuplexAudioDspTests
{
    /// <summary>
    /// Every far and mic buffer is exactly one DSP frame long.
    /// </summary>
    private const int N = FullDuplexAudioDsp.FrameSamples;

    /// <summary>
    /// ProcessMicFrame works in place, so this is used to compare the same buffer before and after
    /// processing.
    /// </summary>
    private static double Rms(short[] s) => Math.Sqrt(s.Select(x => (double)x * x).Average());

    [Fact]
    public void Echo_DelayIsFoundAndTheEchoIsRemoved()
    {
        var dsp = new FullDuplexAudioDsp();
        var rng = new Random(7);
        const int delay = 480;   // 30 ms between loudspeaker and microphone
        var far = new List<short>();
        double lastMicRms = 0, lastOutRms = 0;
        for (int frame = 0; frame < 250; frame++)
        {
            var farFrame = new short[N];
            for (int i = 0; i < N; i++) farFrame[i] = (short)(rng.Next(-6000, 6000));
            far.AddRange(farFrame);
            // The far-end frame is fed before the mic frame that contains its echo, in the same
            // order as playback then capture.
            dsp.FeedFarEndSamples(farFrame);

            var mic = new short[N];
            // The mic frame copies the far signal from delay samples earlier, at half its level.
            // With 320-sample frames, frame 0 gives start -480, so the whole frame is zeros; frame
            // 1 gives start -160, so its first 160 samples are zeros.
            int start = far.Count - N - delay;
            for (int i = 0; i < N; i++) mic[i] = start + i >= 0 ? (short)(far[start + i] * 0.5) : (short)0;
            lastMicRms = Rms(mic);
            dsp.ProcessMicFrame(mic, N);
            lastOutRms = Rms(mic);
        }

        // After 250 frames, the estimate equals the exact 480-sample delay, and the residual is
        // under 5 % of the echo's RMS.
        Assert.Equal(delay, dsp.EstimatedDelaySamples);
        Assert.True(lastOutRms < lastMicRms * 0.05, $"echo left: {lastOutRms:0} of {lastMicRms:0}");
    }

    [Fact]
    public void NearEndSpeech_PassesAndIsLevelled_WhileQuietNoiseIsGated()
    {
        var dsp = new FullDuplexAudioDsp();
        short[] speech = new short[N];
        double outRms = 0;
        for (int frame = 0; frame < 60; frame++)
        {
            // Using frame * N + i keeps the 220 Hz sine in phase across frame boundaries.
            for (int i = 0; i < N; i++) speech[i] = (short)(1500 * Math.Sin(2 * Math.PI * 220 * (frame * N + i) / 16000.0));
            dsp.ProcessMicFrame(speech, N);
            outRms = Rms(speech);
        }
        // 1060 RMS in; the AGC raises it toward its 4200 target.
        Assert.True(dsp.CurrentAgcGain > 1.5f);
        Assert.True(outRms > 1060 * 1.5, $"speech out {outRms:0}");
        Assert.True(dsp.LastMicLevel01 > 0);

        var quiet = new FullDuplexAudioDsp();
        var rng = new Random(3);
        short[] hiss = new short[N];
        for (int frame = 0; frame < 20; frame++)
        {
            // Hiss within ±60 must be gated to exact zeros, and the reported level must be 0.
            for (int i = 0; i < N; i++) hiss[i] = (short)rng.Next(-60, 60);
            quiet.ProcessMicFrame(hiss, N);
        }
        Assert.All(hiss, s => Assert.Equal(0, s));
        Assert.Equal(0f, quiet.LastMicLevel01);
    }
}
