/*
 * Loads a photo at a capped decode size and hands its orientation tag to a helper so the pixels
 * come out upright, then offers rotation and cropping that each return a frozen writable copy.
 * Rendering runs in two stages. ApplyPixelateRedactions bakes block averages into a Pbgra32 buffer
 * for every Blur annotation, and CompositeAnnotationsOntoBase then draws the other marks through
 * DrawAnnotation into a RenderTargetBitmap of the same pixel size. RenderAnnotatedBitmap chains
 * the two stages. Crop annotations are drawn only when DrawAnnotation is called directly, never
 * while compositing. The shared brushes and typeface are created once and frozen, and
 * SaveAnnotatedPng writes the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Pure rendering helpers for the screenshot markup editor. No UI state.
///
/// Responsibilities:
/// - Load a working bitmap from disk (with EXIF orientation baked into the pixels).
/// - Rotate 90 degrees clockwise.
/// - Apply pixelate redactions from <see cref="PhotoMarkupAnnotation"/> records to a
///   copy of the working bitmap.
/// - Compose annotations (pen/arrow/rect/ellipse/text) onto the final bitmap via
///   DrawingVisual + RenderTargetBitmap, with HUD-style halos so the marks survive
///   photos that are predominantly the same hue.
/// - Save the final bitmap as PNG, preserving transparency.
/// </summary>
public static class PhotoMarkupRenderer
{
    /// <summary>
    /// Frozen brushes are read-only, so one static instance can be reused by every render call. The
    /// halo brush outlines strokes, arrowheads and stamps so colored ink stays visible on
    /// backgrounds of a similar hue.
    /// </summary>
    private static readonly SolidColorBrush HaloBrush = CreateFrozenBrush(165, 15, 23, 42);
    private static readonly SolidColorBrush RedactFillBrush = CreateFrozenBrush(185, 15, 23, 42);
    private static readonly SolidColorBrush RedactBlockFillBrush = CreateFrozenBrush(110, 148, 163, 184);
    private static readonly SolidColorBrush ScrimBrush = CreateFrozenBrush(145, 15, 23, 42);
    private static readonly SolidColorBrush SkyBrush = CreateFrozenBrush(255, 56, 189, 248);
    private static readonly SolidColorBrush WhiteBrush = CreateFrozenBrush(255, 255, 255, 255);
    /// <summary>
    /// This field must stay below RedactBlockFillBrush. Static initializers run in textual order,
    /// and the checker tiles read that brush while they are built, so moving this line above it
    /// would make them use null.
    /// </summary>
    private static readonly DrawingBrush RedactCheckerBrush = CreateRedactCheckerBrush();
    private static readonly Typeface BoldUiTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.Bold,
        FontStretches.Normal);

    private static SolidColorBrush CreateFrozenBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Two 8x8 squares sit on the diagonal of a 16x16 absolute viewport and are tiled, which gives
    /// a checkerboard whose other cells stay transparent. Absolute units keep each square 8 pixels
    /// wide whatever the size of the rectangle being filled.
    /// </summary>
    private static DrawingBrush CreateRedactCheckerBrush()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(RedactBlockFillBrush, null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
        group.Children.Add(new GeometryDrawing(RedactBlockFillBrush, null, new RectangleGeometry(new Rect(8, 8, 8, 8))));
        group.Freeze();
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Load an editable bitmap so the annotation surface can use a predictable
    /// top-left coordinate space after EXIF rotation has been baked into the pixels.
    /// </summary>
    public static BitmapSource LoadEditableBitmap(string filePath, int maxLongEdge = 2560)
    {
        // An empty or whitespace path also ends here and gets a FileNotFoundException, not an
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Photo file could not be loaded.", filePath);

        var bitmapPixelWidth = 0;
        var bitmapPixelHeight = 0;
        var exifOrientation = 1;

        // The first pass only reads the frame size and the orientation metadata: DelayCreation
        // with no caching avoids decoding pixels. FileShare.ReadWrite lets the read go ahead while
        // another process has the file open for writing. When there are no frames, the size stays
        // 0 and the orientation stays 1, so no decode cap is applied below.
        using (var metaStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var decoder = BitmapDecoder.Create(metaStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames.Count > 0)
            {
                bitmapPixelWidth = decoder.Frames[0].PixelWidth;
                bitmapPixelHeight = decoder.Frames[0].PixelHeight;
                exifOrientation = MediaOrientationHelper.ReadExifOrientation(decoder.Frames[0].Metadata as BitmapMetadata);
            }
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes everything during EndInit and releases the file, so the frozen bitmap
        // does not keep it locked. IgnoreColorProfile skips any embedded color profile.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Setting only one decode dimension lets the decoder keep the aspect ratio. For example, a
        // 4000x3000 source with the default cap decodes at 2560x1920, and a 3000x4000 one at
        // 1920x2560. Square images take the width branch. A cap of zero or less decodes at full
        // size. The size is measured before orientation is applied, which does not matter because
        // a quarter turn keeps the long edge.
        if (maxLongEdge > 0)
        {
            // Decode at a lower resolution than the source so the annotation surface is
            // responsive. Saved output retains the decoded pixel grid the user drew on.
            if (bitmapPixelWidth >= bitmapPixelHeight && bitmapPixelWidth > maxLongEdge)
                bitmap.DecodePixelWidth = maxLongEdge;
            else if (bitmapPixelHeight > bitmapPixelWidth && bitmapPixelHeight > maxLongEdge)
                bitmap.DecodePixelHeight = maxLongEdge;
        }
        // The path is made absolute because a relative file path would not form an absolute URI. A
        // relative path is resolved against the current directory.
        bitmap.UriSource = new Uri(Path.GetFullPath(filePath), UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        // The decoded pixels are still in stored orientation, and the helper gets the orientation
        // value read in the first pass. It may return a new bitmap that is not yet frozen, hence
        // the freeze check.
        var normalized = MediaOrientationHelper.ApplyExifOrientation(bitmap, exifOrientation);
        if (!normalized.IsFrozen && normalized.CanFreeze)
        {
            normalized.Freeze();
        }

        return normalized;
    }

    /// <summary>
    /// Rotates the bitmap 90 degrees clockwise and returns a frozen WriteableBitmap copy.
    /// </summary>
    public static BitmapSource RotateBitmap90Clockwise(BitmapSource source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // A positive 90-degree RotateTransform turns the image clockwise and swaps its dimensions:
        // 300x200 becomes 200x300. Copying into a WriteableBitmap produces a plain pixel bitmap
        // rather than a transform chain over the source.
        var rotation = new RotateTransform(90);
        rotation.Freeze();
        var transformed = new TransformedBitmap(source, rotation);
        if (transformed.CanFreeze && !transformed.IsFrozen)
        {
            transformed.Freeze();
        }

        var writable = new WriteableBitmap(transformed);
        if (writable.CanFreeze && !writable.IsFrozen)
        {
            writable.Freeze();
        }

        return writable;
    }

    /// <summary>
    /// Crops a bitmap in source pixel coordinates and returns a frozen writable copy.
    /// The rectangle is clamped inside the bitmap.
    /// </summary>
    public static BitmapSource CropBitmap(BitmapSource source, Int32Rect cropRect)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // The origin is clamped inside the image. The size is then clamped between min(16,
        // remaining) and the remaining span, so a crop is at least 16 pixels when there is room.
        // Example: a 1000-wide image with X = 990 and Width = 5 leaves 10 pixels, so the crop is
        // 10 wide. X = -20 becomes 0, and X = 1200 becomes 999 with a width of 1.
        var width = Math.Max(1, source.PixelWidth);
        var height = Math.Max(1, source.PixelHeight);
        var x = Math.Clamp(cropRect.X, 0, Math.Max(0, width - 1));
        var y = Math.Clamp(cropRect.Y, 0, Math.Max(0, height - 1));
        var cropWidth = Math.Clamp(cropRect.Width, Math.Min(16, width - x), width - x);
        var cropHeight = Math.Clamp(cropRect.Height, Math.Min(16, height - y), height - y);
        var cropped = new CroppedBitmap(source, new Int32Rect(x, y, Math.Max(1, cropWidth), Math.Max(1, cropHeight)));
        if (cropped.CanFreeze && !cropped.IsFrozen)
        {
            cropped.Freeze();
        }

        var writable = new WriteableBitmap(cropped);
        if (writable.CanFreeze && !writable.IsFrozen)
        {
            writable.Freeze();
        }

        return writable;
    }

    /// <summary>
    /// Apply all Pixelate (Blur) region annotations to a copy of <paramref name="source"/>
    /// and return the new frozen bitmap. Annotations whose tool isn't Pixelate are ignored.
    /// </summary>
    public static BitmapSource ApplyPixelateRedactions(BitmapSource source, IReadOnlyList<PhotoMarkupAnnotation> annotations)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // With no annotations, or no Blur ones, the same instance comes back rather than a copy,
        // and it may still be unfrozen.
        if (annotations == null || annotations.Count == 0) return source;

        var hasRedactions = false;
        foreach (var ann in annotations)
        {
            if (ann != null && ann.Tool == PhotoMarkupTool.Blur)
            {
                hasRedactions = true;
                break;
            }
        }
        if (!hasRedactions) return source;

        var width = Math.Max(1, source.PixelWidth);
        var height = Math.Max(1, source.PixelHeight);

        // Pin format to Pbgra32 so WritePixels stays in a known layout.
        BitmapSource workingSource = source;
        // In Pbgra32 each pixel is B, G, R, A with premultiplied alpha. Because each color channel
        // is at most alpha in every pixel, the averaged channels are also at most the averaged
        // alpha, so the blocks stay valid premultiplied values.
        if (source.Format != PixelFormats.Pbgra32)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            if (converted.CanFreeze && !converted.IsFrozen) converted.Freeze();
            workingSource = converted;
        }

        // Rows are tightly packed at 4 bytes per pixel, which matches the stride used again in
        // WritePixels below.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        workingSource.CopyPixels(pixels, stride, 0);

        // Block size scales with the long edge so small photos don't fragment into mush
        // and big screenshots still obscure properly. Clamped to a sane range.
        var blockSize = Math.Clamp(Math.Max(width, height) / 60, 10, 24);

        foreach (var ann in annotations)
        {
            if (ann == null || ann.Tool != PhotoMarkupTool.Blur) continue;

            // MakeRect accepts a drag in any direction. Floor and ceiling widen the region outward
            // to whole pixels, and clamping keeps only the part inside the bitmap. Regions
            // narrower than 2 pixels on either axis are skipped.
            var rect = MakeRect(ann.Start, ann.End);
            var x0 = Math.Clamp((int)Math.Floor(rect.X), 0, width);
            var y0 = Math.Clamp((int)Math.Floor(rect.Y), 0, height);
            var x1 = Math.Clamp((int)Math.Ceiling(rect.Right), 0, width);
            var y1 = Math.Clamp((int)Math.Ceiling(rect.Bottom), 0, height);
            if (x1 - x0 < 2 || y1 - y0 < 2) continue;

            // Blocks start at the region's own top-left corner, not on a grid shared by the whole
            // image, and the last row and column are trimmed to fit. A 50-pixel-wide region with
            // 24-pixel blocks gets columns of 24, 24 and 2.
            for (var by = y0; by < y1; by += blockSize)
            {
                var bh = Math.Min(blockSize, y1 - by);
                for (var bx = x0; bx < x1; bx += blockSize)
                {
                    var bw = Math.Min(blockSize, x1 - bx);

                    // The sums are 64-bit so a full block cannot overflow. The averages truncate
                    // through integer division.
                    long r = 0, g = 0, b = 0, a = 0;
                    var count = 0;
                    for (var yy = by; yy < by + bh; yy++)
                    {
                        var rowOffset = yy * stride;
                        for (var xx = bx; xx < bx + bw; xx++)
                        {
                            var idx = rowOffset + xx * 4;
                            b += pixels[idx];
                            g += pixels[idx + 1];
                            r += pixels[idx + 2];
                            a += pixels[idx + 3];
                            count++;
                        }
                    }
                    if (count == 0) continue;
                    var avgB = (byte)(b / count);
                    var avgG = (byte)(g / count);
                    var avgR = (byte)(r / count);
                    var avgA = (byte)(a / count);

                    // Writing back into the same buffer means overlapping Blur regions later in
                    // the list average pixels that are already pixelated.
                    for (var yy = by; yy < by + bh; yy++)
                    {
                        var rowOffset = yy * stride;
                        for (var xx = bx; xx < bx + bw; xx++)
                        {
                            var idx = rowOffset + xx * 4;
                            pixels[idx] = avgB;
                            pixels[idx + 1] = avgG;
                            pixels[idx + 2] = avgR;
                            pixels[idx + 3] = avgA;
                        }
                    }
                }
            }
        }

        // The source DPI is kept, with 96 used when it is not positive, so the redacted bitmap has
        // the same display size as its input.
        var replacement = new WriteableBitmap(width, height, source.DpiX > 0 ? source.DpiX : 96,
            source.DpiY > 0 ? source.DpiY : 96, PixelFormats.Pbgra32, null);
        replacement.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        if (replacement.CanFreeze && !replacement.IsFrozen) replacement.Freeze();
        return replacement;
    }

    /// <summary>
    /// Stroke width tuned for HUD-style markup: at least 3 device pixels on large
    /// photos and scales with the longest edge, then the workspace factor controls emphasis.
    /// </summary>
    public static double ComputePixelStrokeThickness(int pixelWidth, int pixelHeight, double strokeWidthFactor)
    {
        // Example: a 2560-pixel long edge gives a base of about 9.85, so a factor of 1 yields
        // 9.85. A 400-pixel long edge gives 1.54, which is raised to 2.5. With the factor limited
        // to 0.5 to 4, results range from 1.25 to 64.
        var longEdge = Math.Max(pixelWidth, pixelHeight);
        var baseFromImage = Math.Clamp(longEdge / 260.0, 2.5, 16.0);
        return baseFromImage * Math.Clamp(strokeWidthFactor, 0.5, 4.0);
    }

    /// <summary>
    /// Composites annotations on top of <paramref name="baseBitmap"/>, returning a new
    /// frozen bitmap suitable for attachment rendering. Annotations are drawn in
    /// pixel-space (the editor canvas should be sized to the bitmap's pixel dimensions).
    /// </summary>
    public static BitmapSource RenderAnnotatedBitmap(BitmapSource baseBitmap, IReadOnlyList<PhotoMarkupAnnotation> annotations)
    {
        if (baseBitmap == null) throw new ArgumentNullException(nameof(baseBitmap));
        // Pixelation is baked first so the marks are drawn over the redacted pixels rather than
        // being averaged into them.
        var withRedactions = ApplyPixelateRedactions(baseBitmap, annotations);
        return CompositeAnnotationsOntoBase(withRedactions, annotations);
    }

    /// <summary>
    /// Draws only non-pixelation annotation marks onto <paramref name="processedBase"/>
    /// (which may already include baked Pixelate pixels). Skips blur annotations.
    /// </summary>
    public static BitmapSource CompositeAnnotationsOntoBase(BitmapSource processedBase, IReadOnlyList<PhotoMarkupAnnotation> annotations)
    {
        if (processedBase == null) throw new ArgumentNullException(nameof(processedBase));
        var hasMarks = false;
        if (annotations != null)
        {
            foreach (var ann in annotations)
            {
                if (ann != null && ann.Tool != PhotoMarkupTool.Blur && ann.Tool != PhotoMarkupTool.Crop)
                {
                    hasMarks = true;
                    break;
                }
            }
        }
        // When only null, Blur or Crop entries exist, the input is returned without rendering.
        // Freezing here changes the state of the caller's own bitmap.
        if (!hasMarks)
        {
            if (processedBase.CanFreeze && !processedBase.IsFrozen) processedBase.Freeze();
            return processedBase;
        }

        var width = Math.Max(1, processedBase.PixelWidth);
        var height = Math.Max(1, processedBase.PixelHeight);

        // The visual is rendered at 96 DPI, where one device-independent unit equals one pixel, so
        // annotation coordinates are pixel coordinates. Sizing the base image in pixels makes it
        // fill the target whatever DPI it carries. The output always reports 96 DPI.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Draw blank/source pixels exactly as captured without upscaling or interpolation.
            dc.DrawImage(processedBase, new Rect(0, 0, width, height));

            if (annotations != null)
            {
                foreach (var ann in annotations)
                {
                    // Blur is skipped because its pixels were already baked into the base. Crop
                    // previews are never composited into the output.
                    if (ann == null || ann.Tool == PhotoMarkupTool.Blur || ann.Tool == PhotoMarkupTool.Crop) continue;
                    DrawAnnotation(dc, ann, width, height);
                }
            }
        }

        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        if (rtb.CanFreeze && !rtb.IsFrozen) rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Missing parent directories are created first. FileMode.Create replaces any existing file.
    /// The single PNG frame keeps the alpha channel.
    /// </summary>
    public static void SaveAnnotatedPng(BitmapSource bitmap, string destinationPath)
    {
        if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Destination path is required.", nameof(destinationPath));

        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        using var stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    /// <summary>
    /// Every size in every tool derives from one stroke thickness, so marks scale with the image.
    /// Unlike the compositing path, this method also draws Blur and Crop overlays. An unreadable
    /// color falls back to ParseColor's default.
    /// </summary>
    public static void DrawAnnotation(DrawingContext dc, PhotoMarkupAnnotation ann, int pixelWidth, int pixelHeight)
    {
        var stroke = ParseColor(ann.ColorHex);
        var fillBrush = new SolidColorBrush(stroke);
        fillBrush.Freeze();

        var thickness = ComputePixelStrokeThickness(pixelWidth, pixelHeight, ann.StrokeWidthFactor);
        // The halo pen is wider than the ink pen, and the halo is drawn first, so a rim shows on
        // both sides of the ink. With a thickness of 10 the halo is 14.5 wide, which leaves a
        // 2.25-pixel rim per side.
        var haloPen = new Pen(HaloBrush, thickness + Math.Max(2.0, thickness * 0.45))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        haloPen.Freeze();

        var inkPen = new Pen(fillBrush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        inkPen.Freeze();

        switch (ann.Tool)
        {
            case PhotoMarkupTool.Arrow:
                DrawArrow(dc, ann.Start, ann.End, thickness, fillBrush, HaloBrush, inkPen, haloPen);
                break;

            case PhotoMarkupTool.Rectangle:
            {
                var rect = MakeRect(ann.Start, ann.End);
                // The box is skipped only when both sides are under 1 pixel, so a purely
                // horizontal or vertical drag still draws a line-like box.
                if (rect.Width < 1 && rect.Height < 1) break;
                // Capping the radius at a quarter of the shorter side keeps small boxes from
                // turning into pills. Example: thickness 10 on a 20x200 box gives min(8, 5) = 5.
                var cornerRadius = Math.Min(thickness * 0.8, Math.Min(rect.Width, rect.Height) * 0.25);
                dc.DrawRoundedRectangle(null, haloPen, rect, cornerRadius, cornerRadius);
                dc.DrawRoundedRectangle(null, inkPen, rect, cornerRadius, cornerRadius);
                break;
            }

            case PhotoMarkupTool.Ellipse:
            {
                var rect = MakeRect(ann.Start, ann.End);
                if (rect.Width < 1 && rect.Height < 1) break;
                var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                var rx = rect.Width / 2;
                var ry = rect.Height / 2;
                dc.DrawEllipse(null, haloPen, center, rx, ry);
                dc.DrawEllipse(null, inkPen, center, rx, ry);
                break;
            }

            case PhotoMarkupTool.Pen:
            {
                // A single point becomes a dot, with a halo of radius 0.65t behind ink of radius
                // 0.5t. Two or more points form one open polyline with smooth joins, stroked halo
                // first and then ink.
                if (ann.Points.Count == 0) break;
                if (ann.Points.Count == 1)
                {
                    dc.DrawEllipse(HaloBrush, null, ann.Points[0], thickness * 0.65, thickness * 0.65);
                    dc.DrawEllipse(fillBrush, null, ann.Points[0], thickness * 0.5, thickness * 0.5);
                    break;
                }
                var geometry = new StreamGeometry();
                using (var gc = geometry.Open())
                {
                    gc.BeginFigure(ann.Points[0], isFilled: false, isClosed: false);
                    for (var i = 1; i < ann.Points.Count; i++)
                        gc.LineTo(ann.Points[i], isStroked: true, isSmoothJoin: true);
                }
                geometry.Freeze();
                dc.DrawGeometry(null, haloPen, geometry);
                dc.DrawGeometry(null, inkPen, geometry);
                break;
            }

            case PhotoMarkupTool.Text:
            {
                var text = (ann.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text)) break;

                var longEdge = Math.Max(pixelWidth, pixelHeight);
                // Example: a 1920 long edge gives 64, and a factor of 1 scales that by 0.96 to
                // about 61.4. A 300 long edge gives 10, which is raised to 18. The factor is
                // limited to 0.8 to 3, so the multiplier runs from 0.912 to 1.44.
                var fontSize = Math.Clamp(longEdge / 30.0, 18.0, 74.0) * (0.72 + 0.24 * Math.Clamp(ann.StrokeWidthFactor, 0.8, 3.0));
                // Text wraps before the right edge of the image with a 24-pixel margin, but the
                // wrap width is never narrower than 120.
                var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, BoldUiTypeface, fontSize, fillBrush, 1.0)
                {
                    MaxTextWidth = Math.Max(120, pixelWidth - Math.Max(0, ann.Start.X) - 24)
                };

                var padding = Math.Max(8.0, fontSize * 0.42);
                var verticalPadding = Math.Max(4.0, fontSize * 0.22);
                // The label is kept 4 pixels inside the image. The inner Math.Max stops the upper
                // bound from falling below 4 when the label is larger than the image, because
                // Math.Clamp throws when min exceeds max.
                var left = Math.Clamp(ann.Start.X, 4, Math.Max(4, pixelWidth - formatted.Width - padding * 2 - 4));
                var top = Math.Clamp(ann.Start.Y, 4, Math.Max(4, pixelHeight - formatted.Height - verticalPadding * 2 - 4));
                var labelRect = new Rect(left, top, formatted.Width + padding * 2, formatted.Height + verticalPadding * 2);

                // Light scrim behind dark text, dark scrim behind light text, so the
                // label stays legible on any photo.
                var luminance = 0.299 * stroke.R + 0.587 * stroke.G + 0.114 * stroke.B;
                var scrimColor = luminance < 110
                    ? Color.FromArgb(0xE4, 0xFF, 0xFF, 0xFF)
                    : Color.FromArgb(0xD8, 0x0F, 0x17, 0x2A);
                var scrimBrush = new SolidColorBrush(scrimColor);
                scrimBrush.Freeze();
                var borderPen = new Pen(fillBrush, Math.Max(1.5, thickness * 0.35));
                borderPen.Freeze();
                var radius = Math.Max(6.0, fontSize * 0.32);
                dc.DrawRoundedRectangle(scrimBrush, borderPen, labelRect, radius, radius);
                dc.DrawText(formatted, new Point(left + padding, top + verticalPadding));
                break;
            }

            case PhotoMarkupTool.Blur:
            {
                // Unlike Rectangle, both sides must reach 2 pixels, the same minimum the
                // pixelation pass uses. The marker is a dashed outline over a translucent fill.
                var rect = MakeRect(ann.Start, ann.End);
                if (rect.Width < 2 || rect.Height < 2) break;
                var dashedPen = new Pen(HaloBrush, Math.Max(1.5, thickness * 0.35))
                {
                    DashStyle = DashStyles.Dash
                };
                dashedPen.Freeze();
                dc.DrawRoundedRectangle(RedactFillBrush, dashedPen, rect, 4, 4);

                // Inner "REDACTED" style block so the marker reads even when the
                // underlying pixelation block hasn't been baked yet.
                if (rect.Width > 6 && rect.Height > 6)
                {
                    // The 2-pixel inset keeps the checker tiles inside the dashed border.
                    var innerRect = new Rect(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4);
                    dc.DrawRoundedRectangle(RedactCheckerBrush, null, innerRect, 3, 3);
                }

                if (rect.Width >= 60 && rect.Height >= 28)
                {
                    // The label size is 24% of the shorter side, limited to 11 to 22. A 100x40
                    // region gives 9.6, raised to 11. The text is centered using its measured
                    // size.
                    var labelFont = Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.24, 11, 22);
                    var label = new FormattedText("REDACTED", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, BoldUiTypeface, labelFont, WhiteBrush, 1.0);
                    dc.DrawText(label, new Point(rect.X + (rect.Width - label.Width) / 2, rect.Y + (rect.Height - label.Height) / 2));
                }
                break;
            }

            case PhotoMarkupTool.Stamp:
            {
                // Numbers below 1 are shown as 1. Radius example: thickness 9.85 with factor 1
                // gives 9.85 × 2.95, about 29, inside the 14 to 44 range. The wider halo ring is
                // drawn first, then the filled disc with its white border on top.
                var number = Math.Max(1, ann.StampNumber);
                var radius = Math.Clamp(thickness * (2.5 + Math.Clamp(ann.StrokeWidthFactor, 0.8, 2.5) * 0.45), 14.0, 44.0);
                var center = ann.Start;

                var whiteBorderPen = new Pen(WhiteBrush, Math.Max(2.2, radius * 0.16));
                whiteBorderPen.Freeze();

                var haloOuterPen = new Pen(HaloBrush, Math.Max(3.5, radius * 0.24));
                haloOuterPen.Freeze();

                dc.DrawEllipse(null, haloOuterPen, center, radius, radius);
                dc.DrawEllipse(fillBrush, whiteBorderPen, center, radius, radius);

                var luminance = 0.299 * stroke.R + 0.587 * stroke.G + 0.114 * stroke.B;
                // Bright fills scoring above 175 get dark digits and all others get white.
                // Example: (255, 255, 0) scores about 226, so its digits are dark.
                var textBrush = new SolidColorBrush(luminance > 175 ? Color.FromRgb(15, 23, 42) : Colors.White);
                textBrush.Freeze();

                // The font is 1.12 times the radius, limited to 12 to 40. The number is centered
                // on its measured width and height.
                var fontSize = Math.Clamp(radius * 1.12, 12.0, 40.0);
                var numText = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, BoldUiTypeface, fontSize, textBrush, 1.0);
                dc.DrawText(numText, new Point(center.X - numText.Width / 2, center.Y - numText.Height / 2));
                break;
            }

            case PhotoMarkupTool.Crop:
            {
                var rect = MakeRect(ann.Start, ann.End);
                if (rect.Width < 4 || rect.Height < 4) break;
                // The rectangle is clamped into the image, and right and bottom are never less
                // than left and top. The top and bottom bands span the full width, while the side
                // bands cover only the rows between them, so no area is darkened twice. The
                // outline and corners still use the unclamped rectangle.
                var hoverLeft = Math.Clamp(rect.Left, 0, pixelWidth);
                var hoverTop = Math.Clamp(rect.Top, 0, pixelHeight);
                var hoverRight = Math.Clamp(rect.Right, hoverLeft, pixelWidth);
                var hoverBottom = Math.Clamp(rect.Bottom, hoverTop, pixelHeight);

                if (hoverTop > 0)
                {
                    dc.DrawRectangle(ScrimBrush, null, new Rect(0, 0, pixelWidth, hoverTop));
                }

                if (pixelHeight - hoverBottom > 0)
                {
                    dc.DrawRectangle(ScrimBrush, null, new Rect(0, hoverBottom, pixelWidth, pixelHeight - hoverBottom));
                }

                if (hoverLeft > 0 && hoverBottom > hoverTop)
                {
                    dc.DrawRectangle(ScrimBrush, null, new Rect(0, hoverTop, hoverLeft, hoverBottom - hoverTop));
                }

                if (pixelWidth - hoverRight > 0 && hoverBottom > hoverTop)
                {
                    dc.DrawRectangle(ScrimBrush, null, new Rect(hoverRight, hoverTop, pixelWidth - hoverRight, hoverBottom - hoverTop));
                }

                var cropPen = new Pen(SkyBrush, Math.Max(2.0, thickness * 0.45));
                cropPen.Freeze();
                dc.DrawRectangle(null, cropPen, rect);

                // The L-shaped corner marks are 18% of the shorter side, limited to 10 to 28
                // pixels.
                var cornerSize = Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.18, 10, 28);
                var cornerPen = new Pen(WhiteBrush, Math.Max(3, thickness * 0.65));
                cornerPen.Freeze();
                dc.DrawLine(cornerPen, rect.TopLeft, new Point(rect.Left + cornerSize, rect.Top));
                dc.DrawLine(cornerPen, rect.TopLeft, new Point(rect.Left, rect.Top + cornerSize));
                dc.DrawLine(cornerPen, rect.TopRight, new Point(rect.Right - cornerSize, rect.Top));
                dc.DrawLine(cornerPen, rect.TopRight, new Point(rect.Right, rect.Top + cornerSize));
                dc.DrawLine(cornerPen, rect.BottomLeft, new Point(rect.Left + cornerSize, rect.Bottom));
                dc.DrawLine(cornerPen, rect.BottomLeft, new Point(rect.Left, rect.Bottom - cornerSize));
                dc.DrawLine(cornerPen, rect.BottomRight, new Point(rect.Right - cornerSize, rect.Bottom));
                dc.DrawLine(cornerPen, rect.BottomRight, new Point(rect.Right, rect.Bottom - cornerSize));
                break;
            }
        }
    }

    /// <summary>
    /// HUD-style directional indicator: solid shaft plus a filled arrowhead outlined
    /// with a tinted halo pen so the chevron pops on dark imagery. Drawn in pixel-space.
    /// </summary>
    private static void DrawArrow(DrawingContext dc, Point start, Point end, double thickness,
        Brush fillBrush, Brush haloBrush, Pen inkPen, Pen haloPen)
    {
        var deltaVector = end - start;
        var length = deltaVector.Length;
        // Arrows shorter than 2 pixels are not drawn, which also avoids dividing by a near-zero
        // length.
        if (length < 2) return;

        var unit = deltaVector / length;
        var perp = new Vector(-unit.Y, unit.X);

        // Head occupies a chunk of the line length so a short arrow doesn't turn into a blob.
        var headLength = Math.Min(length * 0.55, Math.Max(14, thickness * 4.0));
        var headHalfWidth = headLength * 0.54;

        // The wings sit a full head length back from the tip, but the shaft ends only 72% of the
        // way back. Its round-capped end therefore lands inside the filled triangle.
        var headBase = end - unit * (headLength * 0.72);
        var wing1 = end - unit * headLength + perp * headHalfWidth;
        var wing2 = end - unit * headLength - perp * headHalfWidth;

        // Shaft stops at headBase so the solid head doesn't bury it.
        dc.DrawLine(haloPen, start, headBase);
        dc.DrawLine(inkPen, start, headBase);

        var headGeom = new StreamGeometry();
        using (var gc = headGeom.Open())
        {
            gc.BeginFigure(end, isFilled: true, isClosed: true);
            gc.LineTo(wing1, isStroked: true, isSmoothJoin: true);
            gc.LineTo(wing2, isStroked: true, isSmoothJoin: true);
        }
        headGeom.Freeze();

        var headHalo = new Pen(haloBrush, Math.Max(2.0, thickness * 0.45))
        {
            LineJoin = PenLineJoin.Round
        };
        headHalo.Freeze();

        // The triangle is first filled and outlined with the halo, then filled with ink, so the
        // halo shows only as a rim around the ink head.
        dc.DrawGeometry(haloBrush, headHalo, headGeom);
        dc.DrawGeometry(fillBrush, null, headGeom);
    }

    /// <summary>
    /// This builds a normalized rectangle from two corners in any order. Equal points give a
    /// zero-size rectangle, which each caller checks against its own minimum.
    /// </summary>
    private static Rect MakeRect(Point a, Point b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var width = Math.Abs(b.X - a.X);
        var height = Math.Abs(b.Y - a.Y);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Any string that ColorConverter accepts is used. Parse failures are logged and swallowed. A
    /// null, blank or unparseable value, or a result that is not a Color, falls back to the fixed
    /// default color below.
    /// </summary>
    private static Color ParseColor(string? hex)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                var converted = ColorConverter.ConvertFromString(hex.Trim());
                if (converted is Color c) return c;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("media", "parse_color", ex);
            }
        }

        return Color.FromRgb(0xEF, 0x44, 0x44);
    }
}
