/*
 * Describes a published release through mutable properties, and a record that pairs a partial
 * update's changed components with byte totals. Every string starts empty except the channel and
 * download path.
 */
using System.Collections.Generic;

namespace EVTAREL.Discuss.Services;

public sealed class DesktopUpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string BuildId { get; set; } = string.Empty;
    public string GitCommit { get; set; } = string.Empty;
    public string Channel { get; set; } = "release";
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string PublishedAt { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a path with no host.
    /// </summary>
    public string DownloadUrl { get; set; } = "/api/desktop/v1/update/download";
    public string ReleaseNotes { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string SignatureV2 { get; set; } = string.Empty;
    public string SignatureV3 { get; set; } = string.Empty;
    public string SourceBaseUrl { get; set; } = string.Empty;
    public string LocalSourceExePath { get; set; } = string.Empty;
    /// <summary>
    /// Left null unless components are supplied.
    /// </summary>
    public IReadOnlyDictionary<string, DesktopUpdateComponent>? Components { get; set; }
    public bool UpdateAvailable { get; set; }
}

/// <summary>
/// Positional record holding both the delta total and the full installer size, so the two can be
/// compared.
/// </summary>
public sealed record DeltaUpdatePlan(
    IReadOnlyList<DesktopUpdateComponent> ChangedComponents,
    long TotalDeltaBytes,
    long FullInstallerBytes);
