/*
 * Captures what the default playback device is playing (WASAPI loopback, through NAudio) and turns
 * it into 20 ms frames of 16 kHz mono 16-bit PCM for WinMmAudioBridge, which mixes them into the
 * microphone and uses them as the echo canceller's far-end reference. The device's own format
 * (usually 48 kHz stereo float) is averaged to mono and resampled linearly. Frames wait in a
 * bounded queue; when the bridge falls behind, the oldest are dropped.
 */
using System;
using System.Collections.Concurrent;
using EVTAREL.Screencast.Logging;
using NAudio.Wave;

namespace EVTAREL.Screencast.Audio;

public sealed class WasapiLoopbackCapturer : IDisposable
{
    private const int FrameSamples = WinMmAudioBridge.SamplesPerFrame20Ms;
    /// <summary>Half a second of frames.</summary>
    private const int MaxQueuedFrames = 25;

    private readonly ConcurrentQueue<short[]> _frames = new();
    private readonly object _sync = new();
    private WasapiLoopbackCapture? _capture;
    private readonly short[] _frameBuilder = new short[FrameSamples];
    private int _frameFill;
    /// <summary>Position of the next 16 kHz output sample, in source samples.</summary>
    private double _sourcePosition;
    private float _lastSourceSample;
    private volatile bool _isRunning;

    public bool IsRunning => _isRunning;

    /// <summary>Starts capture on the default render device; false when WASAPI cannot start.</summary>
    public bool Start()
    {
        lock (_sync)
        {
            if (_isRunning) return true;
            try
            {
                _capture = new WasapiLoopbackCapture();
                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += (_, _) => _isRunning = false;
                _capture.StartRecording();
                _isRunning = true;
                return true;
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn("[WasapiLoopbackCapturer] Start failed: " + ex.Message);
                _capture?.Dispose();
                _capture = null;
                return false;
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _isRunning = false;
            try { _capture?.StopRecording(); } catch { }
        }
    }

    /// <summary>Copies the oldest waiting 20 ms frame into dst320; false when none is waiting.</summary>
    public bool TryDequeueFrame16k(short[] dst320)
    {
        if (dst320 == null || dst320.Length < FrameSamples || !_frames.TryDequeue(out short[]? frame)) return false;
        Array.Copy(frame, dst320, FrameSamples);
        return true;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _isRunning = false;
            try { _capture?.StopRecording(); } catch { }
            _capture?.Dispose();
            _capture = null;
        }
        _frames.Clear();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        WaveFormat? format = _capture?.WaveFormat;
        if (format == null || e.BytesRecorded <= 0) return;
        int channels = Math.Max(1, format.Channels);
        int bytesPerSample = format.BitsPerSample / 8;
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        int frameBytes = bytesPerSample * channels;
        if (frameBytes <= 0) return;
        double step = format.SampleRate / (double)WinMmAudioBridge.SampleRate;
        int sourceFrames = e.BytesRecorded / frameBytes;

        for (int i = 0; i < sourceFrames; i++)
        {
            float mono = 0f;
            for (int c = 0; c < channels; c++)
            {
                int offset = i * frameBytes + c * bytesPerSample;
                mono += isFloat
                    ? BitConverter.ToSingle(e.Buffer, offset)
                    : bytesPerSample == 2 ? BitConverter.ToInt16(e.Buffer, offset) / 32768f : 0f;
            }
            mono /= channels;

            // Every output instant that falls between the previous and this source sample is
            // interpolated from the two.
            while (_sourcePosition <= 1.0)
            {
                float value = _lastSourceSample + (mono - _lastSourceSample) * (float)_sourcePosition;
                AppendSample((short)Math.Clamp(value * 32767f, short.MinValue, short.MaxValue));
                _sourcePosition += step;
            }
            _sourcePosition -= 1.0;
            _lastSourceSample = mono;
        }
    }

    private void AppendSample(short sample)
    {
        _frameBuilder[_frameFill++] = sample;
        if (_frameFill < FrameSamples) return;
        _frameFill = 0;
        _frames.Enqueue((short[])_frameBuilder.Clone());
        while (_frames.Count > MaxQueuedFrames && _frames.TryDequeue(out _)) { }
    }
}
