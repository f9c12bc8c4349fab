/*
 * Immutable records describe the microphone and camera choices offered in settings; the audio
 * record's DisplayName shows fixed text for the system-default entry and the device's own Name for
 * every other entry.
 */
namespace EVTAREL.Discuss.Services;

/// <summary>
/// A selectable audio input device, surfaced to the microphone/audio settings UI.
/// </summary>
/// <param name="IsSystemDefault">True for the synthetic "System Default (Windows)" entry, which is not a real device.</param>
public sealed record AudioDeviceOption(uint DeviceIndex, string DeviceId, string Name, bool IsSystemDefault)
{
    public string DisplayName => IsSystemDefault ? "System Default (Windows)" : Name;
}

/// <summary>
/// A selectable video capture device, surfaced to the web camera settings UI.
/// </summary>
public sealed record CameraDeviceOption(string DeviceId, string Name);
