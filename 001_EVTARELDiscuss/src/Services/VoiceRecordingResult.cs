using System.Collections.Concurrent;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Result of a voice recording session.
/// </summary>
public sealed record VoiceRecordingResult(
    string FilePath,
    string FileName,
    int DurationSeconds,
    long FileSizeBytes,
    double[] WaveformBars
);
