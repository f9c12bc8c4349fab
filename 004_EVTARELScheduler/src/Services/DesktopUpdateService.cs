/*
 * Defines the data carried by desktop update checks: a release manifest, per-component entries
 * with hash, size and download location, a delta plan weighing changed components against the full
 * installer size, a downloaded delta's path and size, and event arguments reporting update state
 * and progress. The types hold values only. Constructors turn null text into empty strings and a
 * null component list into an empty list, but the manifest's Components and the event's Manifest
 * may still be null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// A parameterless constructor and settable properties let it be filled property by property;
    /// the other constructor replaces null text with empty strings and defaults FileCount to 0.
    /// </summary>
    public sealed class DesktopUpdateComponent
    {
        public string Name { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string DownloadUrl { get; set; } = string.Empty;
        public int FileCount { get; set; }

        public DesktopUpdateComponent() { }

        public DesktopUpdateComponent(string name, string sha256, long sizeBytes, string downloadUrl, int fileCount = 0)
        {
            Name = name ?? string.Empty;
            Sha256 = sha256 ?? string.Empty;
            SizeBytes = sizeBytes;
            DownloadUrl = downloadUrl ?? string.Empty;
            FileCount = fileCount;
        }
    }

    /// <summary>
    /// Values are set only in the constructor, and ChangedComponents is never null, so callers can
    /// enumerate it directly.
    /// </summary>
    public sealed class DeltaUpdatePlan
    {
        public IReadOnlyList<DesktopUpdateComponent> ChangedComponents { get; private set; }
        public long TotalDeltaBytes { get; private set; }
        public long FullInstallerBytes { get; private set; }

        public DeltaUpdatePlan(IReadOnlyList<DesktopUpdateComponent> changedComponents, long totalDeltaBytes, long fullInstallerBytes)
        {
            ChangedComponents = changedComponents ?? new List<DesktopUpdateComponent>();
            TotalDeltaBytes = totalDeltaBytes;
            FullInstallerBytes = fullInstallerBytes;
        }
    }

    /// <summary>
    /// DeltaPlanPath is never null; it is empty when none was given.
    /// </summary>
    public sealed class DeltaDownloadResult
    {
        public string DeltaPlanPath { get; private set; }
        public long TotalBytes { get; private set; }

        public DeltaDownloadResult(string deltaPlanPath, long totalBytes)
        {
            DeltaPlanPath = deltaPlanPath ?? string.Empty;
            TotalBytes = totalBytes;
        }
    }

    public sealed class DesktopUpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string BuildId { get; set; } = string.Empty;
        public string GitCommit { get; set; } = string.Empty;
        /// <summary>
        /// Channel and DownloadUrl start from AppUrlConfig defaults, so a manifest lacking those
        /// values still names the configured channel and installer.
        /// </summary>
        public string Channel { get; set; } = AppUrlConfig.DefaultDesktopUpdateChannel;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string PublishedAt { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = AppUrlConfig.DefaultDesktopInstallerUrl;
        public string ReleaseNotes { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        public string SignatureV2 { get; set; } = string.Empty;
        public string SignatureV3 { get; set; } = string.Empty;
        public string SourceBaseUrl { get; set; } = string.Empty;
        public string LocalSourceExePath { get; set; } = string.Empty;
        /// <summary>
        /// No initializer, so this may be null; check before indexing.
        /// </summary>
        public IDictionary<string, DesktopUpdateComponent> Components { get; set; }
        public bool UpdateAvailable { get; set; }
    }

    public sealed class DesktopUpdateStatusEventArgs : EventArgs
    {
        public DesktopUpdateState State { get; set; }
        public DesktopUpdateManifest Manifest { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool UserInitiated { get; set; }
        /// <summary>
        /// Null means no progress value is given, as distinct from 0 percent.
        /// </summary>
        public int? DownloadProgressPercent { get; set; }

        public DesktopUpdateStatusEventArgs() { }
    }
}
