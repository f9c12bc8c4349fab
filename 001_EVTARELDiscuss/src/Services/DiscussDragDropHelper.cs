/*
 * Checks chosen or dropped file paths against upload rules and turns a drop into a payload state
 * that the composer uses for its overlay and labels. TryValidateUploadFile checks one path and
 * stops at the first failure. InspectDroppedFiles runs much the same check chain over many paths,
 * skips failures, then picks photo, video or file mode and adds a notice about what was skipped.
 * Bitmap and text drops get fixed states, and ResolveHoveredDropZone splits the overlay at its
 * midline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Pure inspection + routing helpers for Discuss file/image drag-and-drop.
/// Kept free of WPF/Windows APIs so path semantics, extension normalization, and
/// hardcoded 500 MB / 128 MB policy ceilings are deterministically unit-testable without IDataObject.
/// </summary>
public static class DiscussDragDropHelper
{
    /// <summary>
    /// Photo formats that may take the compressed album route; .gif is not included and has its own
    /// check.
    /// </summary>
    private static readonly HashSet<string> CompressiblePhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".webp", ".bmp",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".webm",
    };

    /// <summary>
    /// MaxAlbumPhotos caps drops that still get the dual photo overlay; MaxBatchFiles ends
    /// collection in InspectDroppedFiles.
    /// </summary>
    public const int MaxAlbumPhotos = 10;
    public const int MaxBatchFiles = 20;

    /// <summary>Hard policy ceiling enforced during cross-validation (500 MB).</summary>
    public const long MaxAttachmentBytes = 500L * 1024L * 1024L;

    /// <summary>Hard policy ceiling enforced during cross-validation for video uploads (128 MB).</summary>
    public const long MaxVideoBytes = 128L * 1024L * 1024L;

    /// <summary>
    /// Accepts the extension with or without its dot in any case: "PNG" becomes ".PNG" and matches
    /// the case-insensitive set.
    /// </summary>
    public static bool IsCompressiblePhotoExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
            return false;

        var normalized = ext.StartsWith('.') ? ext.Trim() : "." + ext.Trim();
        return CompressiblePhotoExtensions.Contains(normalized);
    }

    public static bool IsAnimatedGifExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
            return false;

        var normalized = ext.StartsWith('.') ? ext.Trim() : "." + ext.Trim();
        return string.Equals(normalized, ".gif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The result also picks the 128 MB ceiling in both validators.
    /// </summary>
    public static bool IsVideoExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
            return false;

        var normalized = ext.StartsWith('.') ? ext.Trim() : "." + ext.Trim();
        return VideoExtensions.Contains(normalized);
    }

    public static bool IsSupportedUploadExtension(string? ext) =>
        DiscussAttachmentPolicy.IsAllowedUploadExtension(ext);

    /// <summary>
    /// Validates one chosen file and returns false with a user-facing reason at the first failed
    /// check, in this order: network prefix, resolved network path, folder, existence, link, empty,
    /// blocked type, blocked display-name type, size. On success info holds the FileInfo. Any
    /// exception goes to the catch and gives a generic access message.
    /// </summary>
    public static bool TryValidateUploadFile(
        string? rawPath,
        string? displayFileNameOverride,
        out string fullPath,
        out FileInfo? info,
        out string errorReason)
    {
        // Outs are reset first so a false return carries no values from earlier calls; fullPath
        // can still hold the resolved path when a later check fails.
        fullPath = string.Empty;
        info = null;
        errorReason = string.Empty;

        var trimmed = (rawPath ?? string.Empty).Trim();
        // Null, blank and double-slash inputs in either slash style are refused before any file
        // system call.
        if (string.IsNullOrWhiteSpace(trimmed) ||
            trimmed.StartsWith("\\\\", StringComparison.Ordinal) ||
            trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            errorReason = "Network or UNC attachment paths are not allowed.";
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(trimmed);
            // Repeated on the resolved form, so a network path that only shows up after
            // GetFullPath is still refused.
            if (fullPath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                errorReason = "Network or UNC attachment paths are not allowed.";
                return false;
            }

            // Tested before FileInfo.Exists, which is false for a directory and would otherwise
            // give the vaguer not-found message.
            if (Directory.Exists(fullPath))
            {
                errorReason = "Folders cannot be attached directly.";
                return false;
            }

            var candidate = new FileInfo(fullPath);
            if (!candidate.Exists)
            {
                errorReason = "Selected file does not exist on disk.";
                return false;
            }

            if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fullPath))
            {
                errorReason = "Symbolic link or junction attachments are not allowed.";
                return false;
            }

            // FileInfo.Length is never negative, so this catches exactly the zero-byte case,
            // whatever the file type.
            if (candidate.Length <= 0)
            {
                errorReason = $"Empty files cannot be sent ({candidate.Name}).";
                return false;
            }

            // Lowercased with its dot, so "Report.PDF" is checked as ".pdf"; with no extension the
            // message shows "(no extension)".
            var ext = (candidate.Extension ?? string.Empty).ToLowerInvariant();
            if (!IsSupportedUploadExtension(ext))
            {
                errorReason = $"File type '{(string.IsNullOrEmpty(ext) ? "(no extension)" : ext)}' is blocked for security.";
                return false;
            }

            // The display name is checked on its own, so an allowed file on disk cannot be
            // labelled with a blocked extension.
            if (!string.IsNullOrWhiteSpace(displayFileNameOverride))
            {
                var overrideExt = DiscussAttachmentPolicy.NormalizeExtension(
                    Path.GetFileName(displayFileNameOverride.Trim()));
                if (!IsSupportedUploadExtension(overrideExt))
                {
                    errorReason =
                        $"Display filename type '{(string.IsNullOrEmpty(overrideExt) ? "(no extension)" : overrideExt)}' is blocked for security.";
                    return false;
                }
            }

            var isVideo = IsVideoExtension(ext);
            // Example: a 200 MB .mp4 is over the 134,217,728-byte video ceiling and fails; a 200
            // MB file of another allowed type is under the 524,288,000-byte ceiling and passes.
            long ceiling = isVideo ? MaxVideoBytes : MaxAttachmentBytes;
            if (candidate.Length > ceiling)
            {
                errorReason = $"File '{candidate.Name}' exceeds the {(isVideo ? "128 MB video" : "500 MB attachment")} limit.";
                return false;
            }

            info = candidate;
            return true;
        }
        catch
        {
            errorReason = "Selected file path could not be accessed.";
            return false;
        }
    }

    /// <summary>
    /// Inspect materialized file paths from a CF_HDROP DataObject while an explicit dialog is active.
    /// </summary>
    public static DiscussDragPayloadState InspectDroppedFiles(
        IEnumerable<string>? candidatePaths,
        bool hasActiveDialog)
    {
        // Keeps up to MaxBatchFiles distinct valid files and records only the first name or
        // extension for each kind of rejection, then picks a mode from what is left.
        if (!hasActiveDialog || candidatePaths is null)
            return DiscussDragPayloadState.Empty;

        var valid = new List<string>();
        var skippedFolders = 0;
        var skippedUnc = 0;
        var skippedLinks = 0;
        string? unsupportedExt = null;
        string? oversizedName = null;
        string? emptyFileName = null;
        var oversizedIsVideo = false;

        // Same check order as TryValidateUploadFile, except that missing files are skipped without
        // being counted and there is no display-name check.
        foreach (var raw in candidatePaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var trimmed = raw.Trim();
            if (trimmed.StartsWith("\\\\", StringComparison.Ordinal) ||
                trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                skippedUnc++;
                continue;
            }

            try
            {
                var full = Path.GetFullPath(trimmed);
                if (full.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    skippedUnc++;
                    continue;
                }

                if (Directory.Exists(full))
                {
                    skippedFolders++;
                    continue;
                }

                var info = new FileInfo(full);
                if (!info.Exists)
                    continue;

                if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(full))
                {
                    skippedLinks++;
                    continue;
                }

                if (info.Length <= 0)
                {
                    emptyFileName ??= info.Name;
                    continue;
                }

                var ext = (info.Extension ?? string.Empty).ToLowerInvariant();
                if (!IsSupportedUploadExtension(ext))
                {
                    unsupportedExt ??= string.IsNullOrEmpty(ext) ? "(no extension)" : ext;
                    continue;
                }

                var isVideo = IsVideoExtension(ext);
                long ceiling = isVideo ? MaxVideoBytes : MaxAttachmentBytes;
                if (info.Length > ceiling)
                {
                    // Only the first oversized file is kept, with a flag that makes the message
                    // quote the matching limit.
                    if (oversizedName is null)
                    {
                        oversizedName = info.Name;
                        oversizedIsVideo = isVideo;
                    }
                    continue;
                }

                // Duplicates are matched on the full path ignoring case, so the same file dropped
                // twice is kept once.
                if (!valid.Any(existing =>
                        string.Equals(existing, info.FullName, StringComparison.OrdinalIgnoreCase)))
                {
                    valid.Add(info.FullName);
                }

                // Paths after the 20th valid file are never inspected, so their rejections cannot
                // reach the notice.
                if (valid.Count >= MaxBatchFiles)
                    break;
            }
            catch
            {
                // Skip paths that cannot be accessed.
            }
        }

        // With nothing valid, one reason is picked by fixed priority: oversized, unsupported type,
        // empty, link, network, folder. A folder plus a 0-byte file reports the empty file.
        // Missing files alone leave the reason empty.
        if (valid.Count == 0)
        {
            string reason;
            if (oversizedName is not null)
            {
                reason = oversizedIsVideo
                    ? $"Video '{oversizedName}' exceeds the 128 MB limit."
                    : $"Attachment '{oversizedName}' exceeds the 500 MB limit.";
            }
            else if (unsupportedExt is not null)
            {
                reason = DiscussAttachmentPolicy.IsBlockedExecutableExtension(unsupportedExt)
                    ? $"Blocked executable file ({unsupportedExt}) cannot be sent for security."
                    : $"Unsupported attachment file type: {unsupportedExt}";
            }
            else if (emptyFileName is not null)
                reason = $"File '{emptyFileName}' is empty (0 bytes).";
            else if (skippedLinks > 0)
                reason = "Symbolic links and folder junctions cannot be attached.";
            else if (skippedUnc > 0)
                reason = "Network share (UNC) paths cannot be attached directly — copy the file locally first.";
            else if (skippedFolders > 0)
                reason = "Folders cannot be dropped directly — select files or a .zip archive.";
            else
                reason = string.Empty;

            return new DiscussDragPayloadState
            {
                MimeState = DiscussDragMimeState.None,
                RejectionReason = reason,
            };
        }

        // Needs 1 to 10 files, all compressible photos: 3 .jpg files get plural labels and the
        // dual overlay, while 11 .jpg files, or 2 .jpg plus a .gif, go to the later branches.
        if (valid.Count is > 0 and <= MaxAlbumPhotos &&
            valid.All(f => IsCompressiblePhotoExtension(Path.GetExtension(f))))
        {
            var many = valid.Count > 1;

            return new DiscussDragPayloadState
            {
                MimeState = DiscussDragMimeState.PhotoFiles,
                ValidFiles = valid,
                QuickTitle = many ? "Drop photos here" : "Drop photo here",
                QuickSubtitle = many ? "to send them in a quick way" : "to send it in a quick way",
                UncompressedTitle = many ? "Drop images here" : "Drop image here",
                UncompressedSubtitle = many ? "to send them without compression" : "to send it without compression",
                RejectionReason = BuildPartialSkipNotice(skippedFolders, unsupportedExt, oversizedName, emptyFileName),
            };
        }

        // All-video drops of any accepted count get video labels; mixed photo and video drops go
        // to generic file mode.
        if (valid.All(f => IsVideoExtension(Path.GetExtension(f))))
        {
            var many = valid.Count > 1;
            return new DiscussDragPayloadState
            {
                MimeState = DiscussDragMimeState.VideoFiles,
                ValidFiles = valid,
                SingleTitle = many ? "Drop videos here" : "Drop video here",
                SingleSubtitle = many ? "to send them as videos" : "to send it as a video",
                RejectionReason = BuildPartialSkipNotice(skippedFolders, unsupportedExt, oversizedName, emptyFileName),
            };
        }

        // Every accepted branch attaches the partial notice, so the user learns of skipped items
        // while the drop still proceeds.
        var many2 = valid.Count > 1;

        return new DiscussDragPayloadState
        {
            MimeState = DiscussDragMimeState.Files,
            ValidFiles = valid,
            SingleTitle = many2 ? "Drop files here" : "Drop file here",
            SingleSubtitle = many2 ? "to send them as documents" : "to send it as a document",
            RejectionReason = BuildPartialSkipNotice(skippedFolders, unsupportedExt, oversizedName, emptyFileName),
        };
    }

    /// <summary>In-memory bitmap bindings (screenshot paste drops).</summary>
    public static DiscussDragPayloadState InspectBitmapDrop(bool hasActiveDialog)
    {
        // A bitmap has no path, so ValidFiles stays empty and IsInMemoryBitmap marks the state;
        // labels are always singular with the dual overlay.
        if (!hasActiveDialog)
            return DiscussDragPayloadState.Empty;

        return new DiscussDragPayloadState
        {
            MimeState = DiscussDragMimeState.PhotoFiles,
            IsInMemoryBitmap = true,
            QuickTitle = "Drop photo here",
            QuickSubtitle = "to send it in a quick way",
            UncompressedTitle = "Drop image here",
            UncompressedSubtitle = "to send it without compression",
        };
    }

    /// <summary>Plain-text composer insert (no overlay, not a committed file send).</summary>
    public static DiscussDragPayloadState InspectPlainTextDrop(string? plainText, bool hasActiveDialog)
    {
        // Non-blank text is stored exactly as given, without trimming.
        if (!hasActiveDialog || string.IsNullOrWhiteSpace(plainText))
            return DiscussDragPayloadState.Empty;

        return new DiscussDragPayloadState
        {
            MimeState = DiscussDragMimeState.PlainText,
            PlainText = plainText,
        };
    }

    /// <summary>
    /// Resolves which drop zone the cursor hovers: upper half is quick (compressed), lower half is uncompressed.
    /// </summary>
    public static DiscussDropTargetZone ResolveHoveredDropZone(
        bool showDualDropZones,
        double cursorY,
        double containerHeight)
    {
        if (!showDualDropZones)
            return DiscussDropTargetZone.SingleZone;

        // Height is floored at 1, so a zero or negative height gives a midline of 0.5. In a
        // 300-pixel overlay the midline is 150: cursorY 149 picks quick, 150 uncompressed.
        var midline = Math.Max(1d, containerHeight) * 0.5;
        return cursorY < midline
            ? DiscussDropTargetZone.QuickCompressed
            : DiscussDropTargetZone.UncompressedFile;
    }

    /// <summary>
    /// Names one skip for drops that still have valid files, by priority: oversized, unsupported
    /// type, empty file, folders. Empty when none of these four was recorded.
    /// </summary>
    private static string BuildPartialSkipNotice(
        int skippedFolders,
        string? unsupportedExt,
        string? oversizedName,
        string? emptyFileName = null)
    {
        if (oversizedName is not null)
            return $"Skipped '{oversizedName}' (exceeds size limit).";

        if (unsupportedExt is not null)
            return $"Skipped unsupported {unsupportedExt} file.";

        if (emptyFileName is not null)
            return $"Skipped empty file '{emptyFileName}' (0 bytes).";

        if (skippedFolders > 0)
            return "Skipped folder(s).";

        return string.Empty;
    }
}
