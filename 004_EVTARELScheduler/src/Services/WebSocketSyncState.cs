/*
 * Sync connection states; Disconnected is zero, the default value.
 */
namespace EVTAREL.Scheduler.Services
{
    public enum WebSocketSyncState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting
    }
}
