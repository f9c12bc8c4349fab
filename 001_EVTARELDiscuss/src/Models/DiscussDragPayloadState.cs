/*
 * Immutable snapshot of what a drag over the composer carries: the detected kind, accepted paths
 * or text, a rejection notice, and the overlay title and subtitle strings. The computed flags
 * decide whether the drop counts, whether the overlay shows, and whether it splits into two zones.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Discuss.Models;

/// <summary>Registry-free inspection result for an OLE drag operation over the Discuss composer.</summary>
public sealed class DiscussDragPayloadState
{
    /// <summary>
    /// Shared instance for "nothing acceptable"; all members are init-only, so callers cannot
    /// change it.
    /// </summary>
    public static readonly DiscussDragPayloadState Empty = new() { MimeState = DiscussDragMimeState.None };

    public DiscussDragMimeState MimeState { get; init; }

    public IReadOnlyList<string> ValidFiles { get; init; } = Array.Empty<string>();

    public bool IsInMemoryBitmap { get; init; }

    public string PlainText { get; init; } = string.Empty;

    public string RejectionReason { get; init; } = string.Empty;

    public string QuickTitle { get; init; } = "Drop photo here";
    public string QuickSubtitle { get; init; } = "to send it in a quick way";

    public string UncompressedTitle { get; init; } = "Drop image here";
    public string UncompressedSubtitle { get; init; } = "to send it without compression";

    public string SingleTitle { get; init; } = "Drop file here";
    public string SingleSubtitle { get; init; } = "to send it as a document";

    public bool HasValidDrop => MimeState != DiscussDragMimeState.None;
    /// <summary>
    /// PlainText counts as a valid drop through HasValidDrop but is left out here, so a text drop
    /// never shows the overlay.
    /// </summary>
    public bool ShowOverlay => MimeState is DiscussDragMimeState.PhotoFiles
        or DiscussDragMimeState.VideoFiles
        or DiscussDragMimeState.Files;
    public bool ShowDualDropZones => MimeState == DiscussDragMimeState.PhotoFiles;
}
