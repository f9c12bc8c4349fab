/*
 * Corner toast tones; Info is zero, the default value.
 */
namespace EVTAREL.Scheduler.UI
{
    public enum EvtarelCornerToastTone
    {
        Info,
        Success,
        Warning,
        Error
    }
}
