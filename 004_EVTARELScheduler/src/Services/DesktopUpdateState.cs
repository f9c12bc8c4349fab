/*
 * Desktop update stages; Idle is zero, the default value.
 */
namespace EVTAREL.Scheduler.Services
{
    public enum DesktopUpdateState
    {
        Idle,
        Checking,
        Downloading,
        ReadyToInstall,
        UpToDate,
        Error
    }
}
