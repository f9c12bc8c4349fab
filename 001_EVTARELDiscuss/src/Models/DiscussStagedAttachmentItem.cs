/*
 * Holds one file waiting to be sent from the chat composer and exposes the text, badge, dimensions
 * and preview that its chip binds to. An item is built by a factory: FromFileLightweight and
 * FromBitmapLightweight return quickly without reading the file, and FromFile decodes and reads
 * everything synchronously. After a lightweight build, HydratePreviewMetadataAsync fills in pixel
 * size, thumbnail and sheet count off the calling thread. Setters that change shared inputs also
 * raise change notifications for the derived properties, so bound text stays current.
 * RefreshModeSummary must run again whenever size, dimensions, sheet count or the compression
 * toggle changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Models
{
    /// <summary>Staged file row for composer chips.</summary>
    public sealed class DiscussStagedAttachmentItem : INotifyPropertyChanged
    {
        private string _modeSummaryText = string.Empty;
        private BitmapSource? _previewThumbnail;
        private long _fileSizeBytes;
        private string _fileSizeText = string.Empty;
        private int _pixelWidth;
        private int _pixelHeight;
        /// <summary>
        /// Null until HydratePreviewMetadataAsync or FromFile reads a positive sheet count. Only
        /// RefreshModeSummary reads it.
        /// </summary>
        private int? _xlsxSheetCount;

        public string SourceFilePath { get; init; } = string.Empty;
        public string FileName { get; init; } = string.Empty;
        public long FileSizeBytes
        {
            get => _fileSizeBytes;
            internal set
            {
                if (_fileSizeBytes != value) { _fileSizeBytes = value; OnPropertyChanged(); }
            }
        }
        public string FileSizeText
        {
            get => _fileSizeText;
            internal set
            {
                // Ordinal comparison, so a change in letter case still counts as a change and
                // notifies.
                if (!string.Equals(_fileSizeText, value, StringComparison.Ordinal))
                {
                    _fileSizeText = value ?? string.Empty;
                    OnPropertyChanged();
                    // CompactSubtitleText embeds the size text, so its binding is told to re-read.
                    OnPropertyChanged(nameof(CompactSubtitleText));
                }
            }
        }
        public string ExtensionBadgeText { get; init; } = "DOC";
        public string ExtensionBadgeBgHex { get; init; } = "#0284C7";
        public bool IsCompressibleImage { get; init; }
        public bool IsAnimatedGif { get; init; }
        public bool IsVideo { get; init; }

        public int PixelWidth
        {
            get => _pixelWidth;
            internal set
            {
                if (_pixelWidth != value)
                {
                    _pixelWidth = value;
                    OnPropertyChanged();
                    // Both the aspect ratio and the dimension subtitle derive from width, so each
                    // gets its own notification. PixelHeight below does the same.
                    OnPropertyChanged(nameof(EffectiveMediaAspectRatio));
                    OnPropertyChanged(nameof(CompactSubtitleText));
                }
            }
        }

        public int PixelHeight
        {
            get => _pixelHeight;
            internal set
            {
                if (_pixelHeight != value)
                {
                    _pixelHeight = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(EffectiveMediaAspectRatio));
                    OnPropertyChanged(nameof(CompactSubtitleText));
                }
            }
        }
        public bool IsTemporaryStagedFile { get; init; }
        public bool IsMarkedUp { get; init; }

        internal Task? PendingTempWriteTask { get; set; }

        /// <summary>
        /// Width / height, clamped to a sensible range.
        /// Falls back to 4:3 when unknown.
        /// </summary>
        public double EffectiveMediaAspectRatio =>
            (PixelWidth <= 0 || PixelHeight <= 0) ? 4.0 / 3.0 : Math.Clamp((double)PixelWidth / PixelHeight, 0.45, 2.6);

        /// <summary>
        /// Bounded preview thumbnail for compressible images/GIFs.
        /// </summary>
        public BitmapSource? PreviewThumbnail
        {
            get => _previewThumbnail;
            set
            {
                // Compared by reference, because BitmapSource has no value equality. Assigning the
                // same instance again raises nothing.
                if (!ReferenceEquals(_previewThumbnail, value))
                {
                    _previewThumbnail = value;
                    OnPropertyChanged();
                    // HasPreviewThumbnail has no setter of its own, so it is notified from here.
                    OnPropertyChanged(nameof(HasPreviewThumbnail));
                }
            }
        }

        public bool HasPreviewThumbnail => _previewThumbnail != null;

        public string MiddleElidedFileName => FormatMiddleElidedFileName(FileName);

        public string CompactSubtitleText
        {
            get
            {
                // Dimensions are shown only for media and only once both sides are known. Any
                // other file shows its size alone.
                if ((IsCompressibleImage || IsAnimatedGif || IsVideo) && PixelWidth > 0 && PixelHeight > 0)
                    return $"{PixelWidth} × {PixelHeight} • {FileSizeText}";
                return FileSizeText;
            }
        }

        /// <summary>
        /// Keeps the start and the end of the name, so the extension stays visible. The result is
        /// exactly maxChars long. Empty names, names already within the limit and a maxChars below
        /// 9 return the trimmed name unchanged.
        /// </summary>
        public static string FormatMiddleElidedFileName(string fileName, int maxChars = 28)
        {
            var normalized = (fileName ?? string.Empty).Trim();
            if (normalized.Length == 0 || maxChars < 9 || normalized.Length <= maxChars)
                return normalized;

            var extension = Path.GetExtension(normalized);
            // Three characters are reserved for the "..." that joins the two parts.
            var bodyMax = maxChars - 3;
            const int minPrefix = 5;
            var minSuffix = 4;
            // When the extension fits with room to spare, the kept tail is the extension plus six
            // characters or half the body, whichever is larger. Example:
            // "quarterly_financial_report_final_version.xlsx" (45 chars) with the default 28 gives
            // bodyMax 25. The extension ".xlsx" gives max(11, 12) = 12, so the result is
            // "quarterly_fin" + "..." + "version.xlsx".
            var desiredSuffix = extension.Length > 0 && extension.Length <= bodyMax - minPrefix - 3
                ? Math.Max(extension.Length + 6, bodyMax / 2)
                : bodyMax / 2;
            // The clamp keeps at least 4 tail characters and at least 5 head characters.
            int suffixLength = Math.Clamp(
                desiredSuffix,
                minSuffix,
                bodyMax - minPrefix);
            int prefixLength = bodyMax - suffixLength;
            return normalized[..prefixLength] + "..." + normalized[^suffixLength..];
        }

        /// <summary>Human-facing state clarifying resize vs no-compression mode for media.</summary>
        public string ModeSummaryText
        {
            get => _modeSummaryText;
            internal set
            {
                if (!string.Equals(_modeSummaryText, value, StringComparison.Ordinal))
                {
                    _modeSummaryText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>Recompute toggle-sensitive copy.</summary>
        public void RefreshModeSummary(bool compressImages)
        {
            var dims = PixelWidth > 0 && PixelHeight > 0
                ? $"{PixelWidth} × {PixelHeight} • "
                : string.Empty;

            // Branch order matters. Video is checked first and ignores both the dimensions and the
            // toggle. The toggle only changes the wording for photos and GIFs.
            if (IsVideo)
            {
                ModeSummaryText = "Video • " + FileSizeText;
                return;
            }

            if (IsCompressibleImage)
            {
                ModeSummaryText = compressImages
                    ? dims + "Compressed photo • " + FileSizeText
                    : dims + "Original file (no compression) • " + FileSizeText;
                return;
            }

            if (IsAnimatedGif)
            {
                ModeSummaryText = compressImages
                    ? dims + "GIF animation • " + FileSizeText
                    : dims + "Original GIF file • " + FileSizeText;
                return;
            }

            // Only a stored positive count switches the wording to spreadsheet. Every other file
            // gets the generic badge + "document" text.
            if (_xlsxSheetCount.HasValue && _xlsxSheetCount.Value > 0)
            {
                var sheetText = _xlsxSheetCount.Value == 1 ? "1 sheet" : $"{_xlsxSheetCount.Value} sheets";
                ModeSummaryText = $"{ExtensionBadgeText} spreadsheet ({sheetText}) • {FileSizeText}";
            }
            else
                ModeSummaryText = ExtensionBadgeText + " document • " + FileSizeText;
        }

        /// <summary>
        /// Minimal stage path for composer paint: path/name/size + badge only.
        /// No image decode, no spreadsheet open.
        /// </summary>
        public static DiscussStagedAttachmentItem FromFileLightweight(
            string filePath,
            bool isTemporary = false,
            string? displayFileNameOverride = null,
            bool isMarkedUp = false)
        {
            // Validation failure, or no FileInfo returned, surfaces as an
            // InvalidOperationException carrying the validator's message. The validated path is
            // discarded here because only the FileInfo is used.
            if (!DiscussDragDropHelper.TryValidateUploadFile(filePath, displayFileNameOverride,
                    out _, out var fi, out var validationError)
                || fi == null)
                throw new InvalidOperationException(validationError);

            var file = fi;
            var ext = (file.Extension ?? string.Empty).ToLowerInvariant();
            // The badge and the type flags come from the file on disk. A display-name override
            // only changes FileName.
            var badge = DiscussMessageItem.ResolveAttachmentBadge(file.Name);
            var compressible = DiscussDragDropHelper.IsCompressiblePhotoExtension(ext);
            var animated = DiscussDragDropHelper.IsAnimatedGifExtension(ext);
            var video = DiscussDragDropHelper.IsVideoExtension(ext);
            var size = file.Length;
            var displayName = !string.IsNullOrWhiteSpace(displayFileNameOverride)
                ? Path.GetFileName(displayFileNameOverride.Trim())
                : file.Name;

            // The setters raise PropertyChanged inside the initializer, but nothing can be
            // subscribed yet. Dimensions stay 0 and there is no thumbnail until hydration.
            var item = new DiscussStagedAttachmentItem
            {
                SourceFilePath = file.FullName,
                FileName = displayName,
                FileSizeBytes = size,
                FileSizeText = DiscussMessageItem.FormatByteSize(size),
                ExtensionBadgeText = badge.Text,
                ExtensionBadgeBgHex = badge.BgHex,
                IsCompressibleImage = compressible,
                IsAnimatedGif = animated,
                IsVideo = video,
                IsTemporaryStagedFile = isTemporary,
                IsMarkedUp = isMarkedUp
            };
            // For media this picks the compressed wording. For other files the flag has no effect.
            item.RefreshModeSummary(compressImages: compressible || animated);
            return item;
        }

        /// <summary>
        /// Lightweight paint path for a bitmap that was just staged to disk.
        /// Uses already-decoded pixels (thumbnail and dimensions) and a pixel-budget size
        /// estimate — no File.Exists / FileInfo / encode.
        /// </summary>
        public static DiscussStagedAttachmentItem FromBitmapLightweight(
            string stagedPngPath,
            BitmapSource sourceBitmap,
            bool compressImages,
            string? displayFileName = null)
        {
            BitmapSource src = sourceBitmap;
            // A frozen bitmap is read-only and can be used from any thread. One that cannot be
            // frozen in place is cloned and the clone is frozen instead.
            if (!src.IsFrozen)
            {
                if (src.CanFreeze)
                    src.Freeze();
                else
                {
                    var cloned = src.Clone();
                    cloned.Freeze();
                    src = cloned;
                }
            }

            BitmapSource preview = src;
            // Wide images are scaled evenly to 720 px wide for the chip. Example: 1920 × 1080 uses
            // scale 0.375, which gives 720 × 405. The reported dimensions stay those of the full
            // bitmap.
            if (src.PixelWidth > 720)
            {
                var scale = 720d / src.PixelWidth;
                var resized = new TransformedBitmap(src, new ScaleTransform(scale, scale));
                resized.Freeze();
                preview = resized;
            }

            // Size is estimated from the pixel count rather than measured, with a 1 KB floor.
            // Example: 1920 × 1080 = 2,073,600 / 3 = 691,200 bytes.
            long estSize = Math.Max(1024L, (long)src.PixelWidth * src.PixelHeight / 3L);
            var magicName = !string.IsNullOrWhiteSpace(displayFileName)
                ? displayFileName!
                : Path.GetFileName(stagedPngPath);
            // Here the badge comes from the display name when one is given, not from the staged
            // file name.
            var badge = DiscussMessageItem.ResolveAttachmentBadge(magicName);

            var item = new DiscussStagedAttachmentItem
            {
                SourceFilePath = Path.GetFullPath(stagedPngPath),
                FileName = magicName,
                FileSizeBytes = estSize,
                FileSizeText = DiscussMessageItem.FormatByteSize(estSize),
                ExtensionBadgeText = badge.Text,
                ExtensionBadgeBgHex = badge.BgHex,
                IsCompressibleImage = true,
                PixelWidth = src.PixelWidth,
                PixelHeight = src.PixelHeight,
                PreviewThumbnail = preview,
                IsTemporaryStagedFile = true
            };
            item.RefreshModeSummary(compressImages);
            return item;
        }

        /// <summary>Post-attach async metadata: bounded media thumbnail + xlsx sheet count.</summary>
        public async Task HydratePreviewMetadataAsync(bool compressImages, CancellationToken ct = default)
        {
            // Nothing is read when cancellation was already requested or there is no path to read.
            if (ct.IsCancellationRequested || string.IsNullOrWhiteSpace(SourceFilePath))
                return;

            if (IsCompressibleImage || IsAnimatedGif)
            {
                // The decode runs on the thread pool. The await resumes on the caller's context,
                // so the property setters below raise their notifications there. Cancellation that
                // hits before or inside the work surfaces as an exception from this await.
                var (w, h, bmp) = await Task.Run(
                    () =>
                    {
                        ct.ThrowIfCancellationRequested();
                        var bitmap = MediaCacheManager.DecodeBoundedPreviewWithDimensions(
                            SourceFilePath,
                            720,
                            out var dw,
                            out var dh);
                        return (dw, dh, bitmap);
                    },
                    ct);
                // A cancellation that arrives after the work finished returns silently and
                // discards the results.
                if (ct.IsCancellationRequested)
                    return;
                // Only positive values overwrite, so a failed decode keeps any dimensions set
                // earlier, such as those from FromBitmapLightweight.
                if (w > 0)
                    PixelWidth = w;
                if (h > 0)
                    PixelHeight = h;
                if (bmp != null)
                    PreviewThumbnail = bmp;
                RefreshModeSummary(compressImages);
                return;
            }

            // Every file that is neither media nor video is probed for a sheet count. The summary
            // changes only when that count is positive.
            if (!IsVideo)
            {
                var sheets = await Task.Run(
                    () =>
                    {
                        ct.ThrowIfCancellationRequested();
                        return DiscussAttachmentPolicy.TryReadXlsxSheetCount(SourceFilePath);
                    },
                    ct);
                if (ct.IsCancellationRequested)
                    return;

                if (sheets.HasValue && sheets.Value > 0)
                {
                    _xlsxSheetCount = sheets;
                    RefreshModeSummary(compressImages);
                }
            }
        }

        /// <exception cref="InvalidOperationException">Invalid path/size per <see cref="DiscussDragDropHelper.TryValidateUploadFile"/>.</exception>
        public static DiscussStagedAttachmentItem FromFile(
            string filePath,
            bool isTemporary = false,
            string? displayFileNameOverride = null,
            bool isMarkedUp = false)
        {
            if (!DiscussDragDropHelper.TryValidateUploadFile(filePath, displayFileNameOverride,
                    out var validatedPath, out var fi, out var validationError)
                || fi == null)
                throw new InvalidOperationException(validationError);

            var file = fi;
            var ext = (file.Extension ?? string.Empty).ToLowerInvariant();
            var badge = DiscussMessageItem.ResolveAttachmentBadge(file.Name);
            var compressible = DiscussDragDropHelper.IsCompressiblePhotoExtension(ext);
            var animated = DiscussDragDropHelper.IsAnimatedGifExtension(ext);
            var video = DiscussDragDropHelper.IsVideoExtension(ext);
            // Unlike the lightweight factory, this reads the sheet count and decodes the preview
            // synchronously on the calling thread.
            var xlsxSheets = DiscussAttachmentPolicy.TryReadXlsxSheetCount(validatedPath);

            int w = 0, h = 0;
            BitmapSource? preview = null;
            if (compressible || animated)
                preview = MediaCacheManager.DecodeBoundedPreviewWithDimensions(file.FullName, 720, out w, out h);

            var displayName = !string.IsNullOrWhiteSpace(displayFileNameOverride)
                ? Path.GetFileName(displayFileNameOverride.Trim())
                : file.Name;

            var item = new DiscussStagedAttachmentItem
            {
                SourceFilePath = file.FullName,
                FileName = displayName,
                FileSizeBytes = file.Exists ? file.Length : 0,
                FileSizeText = DiscussMessageItem.FormatByteSize(file.Exists ? file.Length : 0),
                ExtensionBadgeText = badge.Text,
                ExtensionBadgeBgHex = badge.BgHex,
                IsCompressibleImage = compressible,
                IsAnimatedGif = animated,
                IsVideo = video,
                PixelWidth = w,
                PixelHeight = h,
                PreviewThumbnail = preview,
                IsTemporaryStagedFile = isTemporary,
                IsMarkedUp = isMarkedUp
            };
            item.RefreshModeSummary(compressImages: compressible || animated);

            // The spreadsheet line is written straight into ModeSummaryText, and _xlsxSheetCount
            // is set too. A later RefreshModeSummary therefore keeps the spreadsheet wording.
            if (xlsxSheets.HasValue && xlsxSheets.Value > 0)
            {
                item._xlsxSheetCount = xlsxSheets;
                var sheetText = xlsxSheets.Value == 1 ? "1 sheet" : $"{xlsxSheets} sheets";
                item.ModeSummaryText = item.ExtensionBadgeText + " spreadsheet (" + sheetText + ") • " + item.FileSizeText;
            }

            return item;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
