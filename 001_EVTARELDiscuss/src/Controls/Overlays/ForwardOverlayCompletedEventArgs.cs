/*
 * Defines the event payload a forwarding overlay hands back when it completes; every property is
 * set once through an object initializer, and the collection and text members start empty rather
 * than null.
 */
using EVTAREL.Discuss.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Interop = System.Windows.Interop;
using MediaColor = System.Windows.Media.Color;
using WinForms = System.Windows.Forms;

namespace EVTAREL.Discuss.Controls.Overlays;

public sealed class ForwardOverlayCompletedEventArgs : EventArgs
{
    public bool ShouldStageInComposer { get; init; }
    public int ForwardedCount { get; init; }
    public ForwardTargetOption? PrimaryTarget { get; init; }
    public bool DropAuthor { get; init; }
    public bool DropCaptions { get; init; }
    /// <summary>
    /// Both lists default to a shared empty array, so handlers can enumerate them without a null
    /// check when the initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<DiscussMessageItem> SourceMessages { get; init; } = Array.Empty<DiscussMessageItem>();
    public IReadOnlyList<ForwardTargetOption> SelectedTargets { get; init; } = Array.Empty<ForwardTargetOption>();
    public string ForwardComment { get; init; } = string.Empty;
    public string PreviousTargetThreadId { get; init; } = string.Empty;
}
