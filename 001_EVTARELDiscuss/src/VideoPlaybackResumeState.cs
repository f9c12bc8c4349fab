using System;

namespace EVTAREL.Discuss
{
    /// <summary>
    /// Represents the playback resume information for a video element.
    /// </summary>
    /// <param name="Position">The playback position.</param>
    /// <param name="AutoPlay">Indicates whether the element should automatically resume playback.</param>
    /// <param name="IsMuted">Indicates whether the element is muted.</param>
    /// <param name="SpeedRatio">The playback speed ratio.</param>
    /// <param name="IsLooping">Indicates whether the video should loop.</param>
    /// <param name="RotationDegrees">The rotation angle to apply, if any.</param>
    public sealed record VideoPlaybackResumeState(
        TimeSpan Position,
        bool AutoPlay,
        bool IsMuted,
        double SpeedRatio,
        bool IsLooping,
        int? RotationDegrees = null);
}
