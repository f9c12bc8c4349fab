/*
 * Holds window-frame styling outcomes as an immutable value type with record equality.
 */
using System.Windows.Interop;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// BackdropKind defaults to None when callers omit it.
/// </summary>
public readonly record struct DwmShellApplyResult(bool DarkModeApplied, bool RoundedCornersApplied, bool HardwareBackdropActive, DwmBackdropKind BackdropKind = DwmBackdropKind.None);
