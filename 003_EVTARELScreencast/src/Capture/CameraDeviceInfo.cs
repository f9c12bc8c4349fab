/*
 * Identifier and display name describing one camera device.
 */
namespace EVTAREL.Screencast.Capture;

public sealed record CameraDeviceInfo(string Id, string Name);
