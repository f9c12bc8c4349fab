/*
 * Immutable details of one update status change, set once through init accessors and read by event
 * handlers.
 */
using System;

namespace EVTAREL.Discuss.Services;

public sealed class DesktopUpdateStatusEventArgs : EventArgs
{
    public DesktopUpdateState State
    {
        get;
        init;
    }

    public string Message { get; init; } = string.Empty;

    public DesktopUpdateManifest? Manifest
    {
        get;
        init;
    }

    public bool UserInitiated
    {
        get;
        init;
    }

    /// <summary>
    /// Stays null unless the sender sets it.
    /// </summary>
    public int? DownloadProgressPercent
    {
        get;
        init;
    }
}
