/*
 * Declares three call quality levels, ordered from best to worst.
 */
namespace EVTAREL.Screencast.WebRtc;

public enum CallSignalQuality
{
    Good,
    Fair,
    Poor
}
