/*
 * Removes echo of the far-end audio from each microphone frame, then gates and levels what
 * remains, rewriting the caller's buffer in place. The far-end path pushes remote samples into a
 * ring buffer with a running write count, which serves as the shared timeline. Each microphone
 * frame looks that history up to estimate the echo delay, subtract a 128-tap NLMS echo estimate
 * and adapt the weights only while the far end is active and no double talk is seen. The residual
 * then passes a gate and an AGC stage, with a soft knee on peaks. Both entry points take the same
 * lock, so they may run on different threads.
 */
namespace EVTAREL.Screencast.Audio;

/// <summary>
/// Single-stage NLMS AEC, echo gate (with residual expander) and AGC.
/// </summary>
public sealed class FullDuplexAudioDsp
{
    /// <summary>
    /// All sizes are in 16 kHz samples: a frame of 320 is 20 ms, the ring of 16384 holds about 1.02
    /// s, and the delay search reaches 5120 samples (320 ms).
    /// </summary>
    public const int SampleRate = 16000;
    public const int FrameSamples = 320;
    public const int FilterTaps = 128;
    public const int FarRingSize = 16384;
    public const int MaxSearchDelaySamples = 5120;

    private const float NlmsStepSize = 0.42f;
    private const float NlmsEpsilon = 1.5e6f;
    private const float TargetSpeechRms = 4200f;
    private const float PeakSoftKnee = 26000f;

    /// <summary>
    /// Indexed by logical sample number modulo FarRingSize; a sample stays readable until 16384
    /// newer ones overwrite it.
    /// </summary>
    private readonly float[] _farRing = new float[FarRingSize];
    private readonly float[] _weights = new float[FilterTaps];
    private readonly float[] _workMic = new float[FrameSamples];
    private readonly float[] _workErr = new float[FrameSamples];
    private readonly float[] _tapVec = new float[FilterTaps];
    private readonly object _sync = new();

    /// <summary>
    /// Total far-end samples ever written; it is both the ring write position and the end of the
    /// timeline that delays count back from.
    /// </summary>
    private long _farSamplesWritten;
    private int _estimatedDelaySamples;
    private int _frameCounter;
    private float _noiseFloorRms = 140f;
    private float _smoothedGateGain;
    private int _speechHangoverFrames;
    private float _agcGain = 1f;
    private int _farActiveHangoverFrames;
    private float _farRecentPeakRms;

    public float LastMicLevel01 { get; private set; }
    /// <summary>Diagnóstico: ganho atual do AGC do microfone (≈1 = neutro, até 3.2 = +32 dB).</summary>
    public float CurrentAgcGain { get { lock (_sync) return _agcGain; } }
    /// <summary>Diagnóstico: atraso (em amostras de 16 kHz) estimado entre o áudio remoto original e o que chega no mic.</summary>
    public int EstimatedDelaySamples { get { lock (_sync) return _estimatedDelaySamples; } }
    /// <summary>Diagnóstico: piso de ruído do microfone estimado (RMS).</summary>
    public float NoiseFloorRms { get { lock (_sync) return _noiseFloorRms; } }

    /// <summary>
    /// Adds a block of far-end audio to the echo history. The block's RMS keeps the far-end
    /// activity hangover and the decaying peak RMS up to date, and both decide when the delay
    /// search and adaptation may run.
    /// </summary>
    public void FeedFarEndSamples(short[] samples16k)
    {
        if (samples16k == null || samples16k.Length == 0) return;
        FeedFarEndSamples(samples16k.AsSpan());
    }

    public void FeedFarEndSamples(ReadOnlySpan<short> samples16k)
    {
        if (samples16k.IsEmpty) return;

        double frameEnergy = 0;
        lock (_sync)
        {
            for (int i = 0; i < samples16k.Length; i++)
            {
                float s = samples16k[i];
                _farRing[_farSamplesWritten % FarRingSize] = s;
                _farSamplesWritten++;
                frameEnergy += s * s;
            }

            float farRms = MathF.Sqrt((float)(frameEnergy / samples16k.Length));
            if (farRms > 65f)
            {
                _farActiveHangoverFrames = 14;
                // The peak decays by 0.85 per active block and by 0.88 per quiet one.
                // ProcessMicFrame compares it against the current far window to trigger extra
                // delay searches.
                _farRecentPeakRms = Math.Max(farRms, _farRecentPeakRms * 0.85f);
            }
            else
            {
                _farRecentPeakRms *= 0.88f;
            }
        }
    }

    /// <summary>
    /// Processes up to 320 samples in place and returns the cleaned audio in the same array. Longer
    /// buffers keep their tail samples untouched.
    /// </summary>
    public void ProcessMicFrame(short[] micPcm16k, int sampleCount)
    {
        if (micPcm16k == null || sampleCount <= 0) return;

        int n = Math.Min(sampleCount, Math.Min(micPcm16k.Length, FrameSamples));
        lock (_sync)
        {
            _frameCounter++;

            double micEnergy = 0;
            for (int i = 0; i < n; i++)
            {
                float s = micPcm16k[i];
                _workMic[i] = s;
                micEnergy += s * s;
            }
            float micRms = MathF.Sqrt((float)(micEnergy / n));
            // Measures the most recent four frames of far audio (80 ms at n = 320), not the
            // delay-aligned window, so activity is seen even before the delay is known.
            float farWindowRms = ComputeLatestFarWindowRmsLocked(n);

            if (farWindowRms > 65f)
                _farActiveHangoverFrames = 14;
            else if (_farActiveHangoverFrames > 0)
                _farActiveHangoverFrames--;
            bool canSeeFarEnd = farWindowRms > 65f || _farActiveHangoverFrames > 0;

            // The delay search runs every sixth frame, or sooner when the far window exceeds 70%
            // of the recent peak, which keeps its cost bounded.
            if (canSeeFarEnd && (_frameCounter % 6 == 1 || farWindowRms > _farRecentPeakRms * 0.7f))
                UpdateCoarseDelayEstimateLocked(n, micRms);

            double errorEnergy = 0;
            // Until the history holds FilterTaps + n samples, the echo stage is skipped and the
            // mic passes through unchanged.
            if (_farSamplesWritten >= FilterTaps + n)
            {
                float alignedFarRms = ComputeAlignedFarWindowRmsLocked(n, _estimatedDelaySamples);
                // Double talk: the mic is above both 1.45 times the aligned echo level and 380
                // RMS. Adapting then would teach the filter the near-end voice.
                bool doubleTalkSuspected = micRms > Math.Max(alignedFarRms * 1.45f, 380f) && alignedFarRms > 60f;
                bool adaptFilter = canSeeFarEnd && alignedFarRms > 65f && !doubleTalkSuspected;

                // Mic sample i lines up with the far sample written delay samples before the
                // matching point of this frame.
                long farBaseIndex = (_farSamplesWritten - n) - _estimatedDelaySamples;
                for (int i = 0; i < n; i++)
                {
                    double echoEstimate = 0;
                    float farSq = 0;
                    long farSampleIndex = farBaseIndex + i;
                    for (int tap = 0; tap < FilterTaps; tap++)
                    {
                        // Reads out of range or already overwritten return 0, so the taps beyond
                        // the history count as silence.
                        float r = ReadFarLocked(farSampleIndex - tap);
                        _tapVec[tap] = r;
                        echoEstimate += _weights[tap] * r;
                        farSq += r * r;
                    }

                    float errorSample = _workMic[i] - (float)echoEstimate;
                    _workErr[i] = errorSample;
                    errorEnergy += errorSample * errorSample;

                    if (adaptFilter && farSq > 100f)
                    {
                        // Normalised step. For example, with farSq = 1e6, mu = 0.42 / 2.5e6 ≈
                        // 1.68e-7. The large epsilon keeps steps small on quiet far audio.
                        float mu = NlmsStepSize / (farSq + NlmsEpsilon);
                        float scale = mu * errorSample;
                        for (int tap = 0; tap < FilterTaps; tap++)
                            _weights[tap] = Math.Clamp(_weights[tap] + scale * _tapVec[tap], -3.5f, 3.5f);
                    }
                }
            }
            else
            {
                Array.Copy(_workMic, _workErr, n);
                errorEnergy = micEnergy;
            }

            float errorRms = MathF.Sqrt((float)(errorEnergy / n));

            // Single-stage gate: simpler chain (AEC → gate → AGC). When the far end is silent a
            // decaying hangover tail keeps syllable ends; during echo, frames without clear
            // near-end speech get a fixed expander gain (~-17 dB).
            bool speechBreak = false;
            float instGateTarget;
            if (!canSeeFarEnd)
            {
                // The noise floor follows the residual only while the far end is silent, so echo
                // is not counted as noise.
                _noiseFloorRms = WinMmAudioBridge.UpdateNoiseFloorEstimate(_noiseFloorRms, errorRms);
                float speechOpenThreshold = Math.Max(130f, _noiseFloorRms * 2.0f);
                if (errorRms <= speechOpenThreshold)
                {
                    if (_speechHangoverFrames > 0)
                    {
                        _speechHangoverFrames--;
                        // The hangover tail falls off linearly: 12 frames after speech the target
                        // drops from about 0.32 to 0.
                        instGateTarget = 0.35f * (_speechHangoverFrames / 12f);
                    }
                    else
                        instGateTarget = 0f;
                }
                else
                {
                    speechBreak = errorRms > speechOpenThreshold * 1.25f;
                    _speechHangoverFrames = 12;
                    float ratio = speechOpenThreshold / (errorRms + 1f);
                    // Example: with threshold 280 and residual 560, ratio ≈ 0.499 and the target ≈
                    // 0.75. Just above the threshold, the clamp keeps it at 0.2.
                    instGateTarget = Math.Clamp(1f - ratio * ratio, 0.2f, 1f);
                }
            }
            else
            {
                float farEcho = ComputeAlignedFarWindowRmsLocked(n, _estimatedDelaySamples);
                float residualNoise = Math.Max(_noiseFloorRms * 1.9f, Math.Max(180f, farEcho * 0.45f));
                bool strongSpeech =
                    errorRms > residualNoise &&
                    (errorRms > micRms * 0.25f || micRms > farEcho * 1.2f);

                if (strongSpeech)
                {
                    speechBreak = true;
                    _speechHangoverFrames = 10;
                    instGateTarget = Math.Clamp((errorRms - residualNoise * 0.5f) / (errorRms + 1f), 0.72f, 1f);
                }
                else
                {
                    _speechHangoverFrames = 0;
                    if (errorRms < Math.Max(220f, _noiseFloorRms * 1.6f))
                        instGateTarget = 0f;
                    else
                    {
                        // Expander door: ~-17 dB attenuation on echo-dominant frames.
                        instGateTarget = 0.14f;
                    }
                }
            }

            // AGC update before gating; gain falls at rate 0.16 and rises at rate 0.06.
            if (speechBreak && errorRms > 180f)
            {
                // Example: a residual of 2100 gives a desired gain of 2.0. From a gain of 1 the
                // rising rate 0.06 moves it to 1.06 in this frame.
                float desired = Math.Clamp(TargetSpeechRms / errorRms, 0.55f, 3.2f);
                float step = desired < _agcGain ? 0.16f : 0.06f;
                _agcGain += step * (desired - _agcGain);
            }

            float gateGain = instGateTarget * _agcGain;
            // With both target and ramp already near zero, the frame is zeroed outright and the
            // ramp is skipped.
            if (gateGain <= 0.002f && _smoothedGateGain <= 0.01f)
            {
                _smoothedGateGain = 0f;
                Array.Clear(micPcm16k, 0, n);
                LastMicLevel01 = 0f;
                return;
            }

            // The gate opens faster than it closes.
            float rampRate = gateGain > _smoothedGateGain ? 0.55f : 0.18f;
            // The per-frame ramp step is spread evenly across the samples. Example: from 0 toward
            // 1 at 0.55 over 320 samples, each sample adds 0.55 / 320.
            float delta = (_smoothedGateGain + rampRate * (gateGain - _smoothedGateGain) - _smoothedGateGain) / n;

            double outLin = 0;
            for (int i = 0; i < n; i++)
            {
                _smoothedGateGain += delta;
                float amplified = _workErr[i] * _smoothedGateGain;
                float abs = MathF.Abs(amplified);
                // Above 26000 only a quarter of the excess passes. The hard clamp below still
                // catches what remains.
                if (abs > PeakSoftKnee)
                {
                    float excess = abs - PeakSoftKnee;
                    float compressed = PeakSoftKnee + excess * 0.25f;
                    amplified = amplified >= 0 ? compressed : -compressed;
                }
                int rounded = (int)MathF.Round(amplified);
                if (rounded > 32767) rounded = 32767;
                else if (rounded < -32768) rounded = -32768;
                short outS = (short)rounded;
                micPcm16k[i] = outS;
                outLin += outS * outS;
            }

            float outRms = MathF.Sqrt((float)(outLin / n));
            float above = Math.Max(0f, outRms - 90f);
            // Meter level. Output RMS up to 90 reads as 0, 9590 reads as 1, and 2465 reads as
            // sqrt(2375/9500) = 0.5.
            LastMicLevel01 = Math.Clamp(MathF.Sqrt(above / 9500f), 0f, 1f);
        }
    }

    private float ReadFarLocked(long logicalIndex)
    {
        if (logicalIndex < 0 || logicalIndex >= _farSamplesWritten) return 0f;
        // Rejects samples that the ring has already overwritten with newer audio.
        if (_farSamplesWritten - logicalIndex > FarRingSize) return 0f;
        return _farRing[logicalIndex % FarRingSize];
    }

    private float ComputeLatestFarWindowRmsLocked(int n)
    {
        if (_farSamplesWritten == 0) return 0f;
        // The window is capped at the number of samples written, so early calls average over what
        // exists.
        int take = (int)Math.Min(_farSamplesWritten, (long)n * 4);
        double sumSq = 0;
        long start = _farSamplesWritten - take;
        for (int i = 0; i < take; i++)
        {
            float x = ReadFarLocked(start + i);
            sumSq += x * x;
        }
        if (take <= 0) return 0f;
        return MathF.Sqrt((float)(sumSq / take));
    }

    private float ComputeAlignedFarWindowRmsLocked(int n, int delaySamples)
    {
        if (_farSamplesWritten <= delaySamples) return 0f;
        double sumSq = 0;
        long start = _farSamplesWritten - n - delaySamples;
        for (int i = 0; i < n; i++)
        {
            float x = ReadFarLocked(start + i);
            sumSq += x * x;
        }
        return MathF.Sqrt((float)(sumSq / n));
    }

    /// <summary>
    /// Coarse delay search. It scores normalised cross-correlation between the mic frame and far
    /// windows shifted in 32-sample steps, every second sample, and keeps the best score above
    /// 0.35. With no score above 0.35, the previous estimate stays.
    /// </summary>
    private void UpdateCoarseDelayEstimateLocked(int n, float micRms)
    {
        if (micRms < 60f || _farSamplesWritten < n + FilterTaps) return;

        // Caps the search at the history available, so early frames search shorter delays.
        int maxDelay = (int)Math.Min(MaxSearchDelaySamples, _farSamplesWritten - n - 1);
        if (maxDelay < 0) return;

        int bestDelay = _estimatedDelaySamples;
        float bestScore = 0.35f;
        const int step = 32;

        for (int delay = 0; delay <= maxDelay; delay += step)
        {
            double dot = 0;
            double farEnergy = 0;
            double micEnergy = 0;
            long farStart = (_farSamplesWritten - n) - delay;
            for (int i = 0; i < n; i += 2)
            {
                float x = _workMic[i];
                float y = ReadFarLocked(farStart + i);
                dot += x * y;
                farEnergy += y * y;
                micEnergy += x * x;
            }

            double denom = Math.Sqrt(farEnergy * micEnergy);
            // Near-silent windows would give unstable scores, so they are skipped.
            if (denom <= 1000) continue;
            float score = (float)(Math.Abs(dot) / denom);
            if (score > bestScore)
            {
                bestScore = score;
                bestDelay = delay;
            }
        }

        _estimatedDelaySamples = bestDelay;
    }
}
