/*
 * Acoustic cue kinds; Confirm is zero, the default value.
 */
namespace EVTAREL.Scheduler.Services
{
    public enum EvtarelAcousticCue
    {
        Confirm,
        Export,
        Attention,
        Error
    }
}
