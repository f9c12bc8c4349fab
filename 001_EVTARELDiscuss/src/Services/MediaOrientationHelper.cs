/*
 * Reads the box structure of an MP4 stream to find the first video track's transform rotation and
 * track size, then decides from measured dimensions whether that rotation still has to be applied.
 * It also reads the photo orientation tag from bitmap metadata and builds an upright bitmap from
 * it. Parsing runs from the path or stream entry point through the top-level scan into moov, then
 * trak, and from there into tkhd and mdia/hdlr. All these levels share one boxesVisited counter
 * passed by ref. Each reader moves the stream position itself, and any failure ends in an all-zero
 * result rather than an exception.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// All-zero values mean no video track was found; otherwise the rotation is 0, 90, 180 or 270
    /// and the sizes are tkhd values converted from 16.16 fixed point.
    /// </summary>
    public readonly record struct Mp4VideoOrientationInfo(
        int MatrixRotationDegrees,
        double TrackWidth,
        double TrackHeight);

    public static class MediaOrientationHelper
    {
        /// <summary>
        /// Total number of boxes read across every nesting level in one scan, so a file with many
        /// tiny boxes still ends the parse quickly.
        /// </summary>
        private const int MaxMp4Boxes = 4096;

        public static Mp4VideoOrientationInfo ReadMp4VideoTrackInfo(string? filePath)
        {
            // A missing path or file gives the same result as a file with no video track.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new Mp4VideoOrientationInfo(0, 0, 0);
            }

            // Any exception from opening the file ends in the all-zero result.
            try
            {
                // FileShare.ReadWrite lets the file open even while another handle still has it
                // open for writing.
                using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                return ReadMp4VideoTrackInfo(stream);
            }
            catch
            {
                return new Mp4VideoOrientationInfo(0, 0, 0);
            }
        }

        public static Mp4VideoOrientationInfo ReadMp4VideoTrackInfo(Stream? stream)
        {
            // Seeking is required because every level jumps straight to box offsets instead of
            // reading sequentially.
            if (stream == null || !stream.CanRead || !stream.CanSeek)
            {
                return new Mp4VideoOrientationInfo(0, 0, 0);
            }

            long length = stream.Length;
            // Fewer than 8 bytes cannot hold even one box header.
            if (length < 8)
            {
                return new Mp4VideoOrientationInfo(0, 0, 0);
            }

            // The scan always starts at offset 0, whatever the caller's position was, and leaves
            // the position wherever the last read stopped.
            stream.Position = 0;
            int boxesVisited = 0;
            var trackInfo = ScanBoxesForVideoTrack(stream, 0, length, 0, ref boxesVisited);
            return trackInfo ?? new Mp4VideoOrientationInfo(0, 0, 0);
        }

        /// <summary>
        /// Walks sibling boxes in [start, end), recurses into moov, hands each trak to ParseTrakBox
        /// and returns the first track that proves to be video; all other box types are skipped by
        /// their size.
        /// </summary>
        private static Mp4VideoOrientationInfo? ScanBoxesForVideoTrack(
            Stream stream,
            long start,
            long end,
            int depth,
            ref int boxesVisited)
        {
            if (depth > 8 || end - start < 8 || boxesVisited >= MaxMp4Boxes)
            {
                return null;
            }

            long position = start;
            Span<byte> header = stackalloc byte[8];
            Span<byte> extendedSize = stackalloc byte[8];

            // The pre-increment counts a box before it is read; because the counter is shared,
            // exceeding the cap here also stops the loops of the callers on their next check.
            while (position + 8 <= end && ++boxesVisited <= MaxMp4Boxes)
            {
                stream.Position = position;
                if (!ReadExact(stream, header))
                {
                    break;
                }

                // A box header is a big-endian 32-bit size followed by a four-character type, so
                // the bytes 00 00 00 18 followed by "trak" give a 24-byte trak box whose 16-byte
                // payload follows.
                uint size32 = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                string type = Encoding.ASCII.GetString(header.Slice(4, 4));
                long headerSize = 8;
                long boxSize = size32;

                // A size of 1 means a 64-bit size follows the type, which makes the header 16
                // bytes; the large size must cover that header and stay inside the range.
                if (size32 == 1)
                {
                    if (position + 16 > end || !ReadExact(stream, extendedSize))
                    {
                        break;
                    }

                    ulong largeSize = BinaryPrimitives.ReadUInt64BigEndian(extendedSize);
                    if (largeSize < 16 || largeSize > (ulong)(end - position))
                    {
                        break;
                    }

                    boxSize = (long)largeSize;
                    headerSize = 16;
                }
                else if (size32 == 0)
                {
                    // A size of 0 means the box runs to the end of the enclosing range.
                    boxSize = end - position;
                }

                // Sizes 2 to 7 and boxes that overrun their parent end the whole sibling walk
                // rather than skipping one box, because a later offset could no longer be trusted.
                if (boxSize < headerSize || boxSize > end - position)
                {
                    break;
                }

                long payloadStart = position + headerSize;
                long payloadEnd = position + boxSize;
                // Guarantees each pass moves the position forward, so the loop can never reread
                // the same offset.
                if (payloadEnd <= position)
                {
                    break;
                }

                if (type == "moov")
                {
                    // A video track found inside moov ends the scan at once; otherwise the walk
                    // carries on with the next sibling.
                    var nested = ScanBoxesForVideoTrack(stream, payloadStart, payloadEnd, depth + 1, ref boxesVisited);
                    if (nested.HasValue)
                    {
                        return nested;
                    }
                }
                else if (type == "trak")
                {
                    // A trak that is not video, or whose tkhd is unusable, returns null and the
                    // scan moves on to the next track.
                    var trackInfo = ParseTrakBox(stream, payloadStart, payloadEnd, ref boxesVisited);
                    if (trackInfo.HasValue)
                    {
                        return trackInfo;
                    }
                }

                position = payloadEnd;
            }

            return null;
        }

        /// <summary>
        /// tkhd and mdia may come in either order, so both results are gathered first and combined
        /// only after the loop; a later tkhd replaces an earlier one, and a video track without a
        /// valid tkhd still yields null.
        /// </summary>
        private static Mp4VideoOrientationInfo? ParseTrakBox(
            Stream stream,
            long start,
            long end,
            ref int boxesVisited)
        {
            Mp4VideoOrientationInfo? tkhd = null;
            bool isVideoTrack = false;
            long position = start;
            Span<byte> header = stackalloc byte[8];
            Span<byte> extendedSize = stackalloc byte[8];

            while (position + 8 <= end && ++boxesVisited <= MaxMp4Boxes)
            {
                stream.Position = position;
                if (!ReadExact(stream, header))
                {
                    break;
                }

                uint size32 = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                string type = Encoding.ASCII.GetString(header.Slice(4, 4));
                long headerSize = 8;
                long boxSize = size32;

                if (size32 == 1)
                {
                    if (position + 16 > end || !ReadExact(stream, extendedSize))
                    {
                        break;
                    }

                    ulong largeSize = BinaryPrimitives.ReadUInt64BigEndian(extendedSize);
                    if (largeSize < 16 || largeSize > (ulong)(end - position))
                    {
                        break;
                    }

                    boxSize = (long)largeSize;
                    headerSize = 16;
                }
                else if (size32 == 0)
                {
                    boxSize = end - position;
                }

                if (boxSize < headerSize || boxSize > end - position)
                {
                    break;
                }

                long payloadStart = position + headerSize;
                long payloadEnd = position + boxSize;
                if (payloadEnd <= position)
                {
                    break;
                }

                if (type == "tkhd")
                {
                    tkhd = ParseTkhdPayload(stream, payloadStart, payloadEnd);
                }
                else if (type == "mdia" && ScanMdiaForVideoHandler(stream, payloadStart, payloadEnd, ref boxesVisited))
                {
                    isVideoTrack = true;
                }

                position = payloadEnd;
            }

            return isVideoTrack ? tkhd : null;
        }

        /// <summary>
        /// Checks only the direct children of mdia and answers with the first hdlr box that can be
        /// read.
        /// </summary>
        private static bool ScanMdiaForVideoHandler(
            Stream stream,
            long start,
            long end,
            ref int boxesVisited)
        {
            long position = start;
            Span<byte> header = stackalloc byte[8];
            Span<byte> extendedSize = stackalloc byte[8];
            Span<byte> handler = stackalloc byte[12];

            while (position + 8 <= end && ++boxesVisited <= MaxMp4Boxes)
            {
                stream.Position = position;
                if (!ReadExact(stream, header))
                {
                    break;
                }

                uint size32 = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                string type = Encoding.ASCII.GetString(header.Slice(4, 4));
                long headerSize = 8;
                long boxSize = size32;

                if (size32 == 1)
                {
                    if (position + 16 > end || !ReadExact(stream, extendedSize))
                    {
                        break;
                    }

                    ulong largeSize = BinaryPrimitives.ReadUInt64BigEndian(extendedSize);
                    if (largeSize < 16 || largeSize > (ulong)(end - position))
                    {
                        break;
                    }

                    boxSize = (long)largeSize;
                    headerSize = 16;
                }
                else if (size32 == 0)
                {
                    boxSize = end - position;
                }

                if (boxSize < headerSize || boxSize > end - position)
                {
                    break;
                }

                long payloadStart = position + headerSize;
                long payloadEnd = position + boxSize;
                if (payloadEnd <= position)
                {
                    break;
                }

                // The hdlr payload holds one version byte, three flag bytes and four reserved
                // bytes, followed by the handler type at offset 8, so 12 bytes are enough to reach
                // it.
                if (type == "hdlr" && payloadEnd - payloadStart >= 12)
                {
                    stream.Position = payloadStart;
                    if (ReadExact(stream, handler))
                    {
                        // If this read fails, the walk carries on to later siblings instead of
                        // returning.
                        return Encoding.ASCII.GetString(handler.Slice(8, 4)) == "vide";
                    }
                }

                position = payloadEnd;
            }

            return false;
        }

        /// <summary>
        /// In version 0 the time fields before the matrix are 32-bit, which puts the matrix at
        /// offset 40; version 1 widens them to 64-bit, which moves it to 52. The 44 bytes read
        /// cover the nine 4-byte matrix entries plus width and height.
        /// </summary>
        private static Mp4VideoOrientationInfo? ParseTkhdPayload(Stream stream, long payloadStart, long payloadEnd)
        {
            long payloadLength = payloadEnd - payloadStart;
            // 84 is the smallest version 0 payload, 40 + 44; a version 1 payload needs 96, which
            // the check below enforces.
            if (payloadLength < 84)
            {
                return null;
            }

            stream.Position = payloadStart;
            int version = stream.ReadByte();
            if (version != 0 && version != 1)
            {
                return null;
            }

            int matrixOffset = version == 1 ? 52 : 40;
            if (payloadLength < matrixOffset + 44)
            {
                return null;
            }

            stream.Position = payloadStart + matrixOffset;
            Span<byte> matrixAndDimensions = stackalloc byte[44];
            if (!ReadExact(stream, matrixAndDimensions))
            {
                return null;
            }

            // Only the first two matrix entries, the cosine and sine terms in 16.16 fixed point,
            // are used; a 90° matrix has a = 0 and b = 0x00010000 = 1.0, so Atan2(1, 0) gives 90,
            // while b = -1.0 gives -90, which normalises to 270.
            double a = BinaryPrimitives.ReadInt32BigEndian(matrixAndDimensions[..4]) / 65536d;
            double b = BinaryPrimitives.ReadInt32BigEndian(matrixAndDimensions.Slice(4, 4)) / 65536d;
            // Width and height are 16.16 fixed point, so 0x07800000 / 65536 = 1920.
            double trackWidth = BinaryPrimitives.ReadUInt32BigEndian(matrixAndDimensions.Slice(36, 4)) / 65536d;
            double trackHeight = BinaryPrimitives.ReadUInt32BigEndian(matrixAndDimensions.Slice(40, 4)) / 65536d;
            double rawDegrees = Math.Atan2(b, a) * (180 / Math.PI);

            return new Mp4VideoOrientationInfo(
                NormalizeRightAngleDegrees(rawDegrees),
                trackWidth,
                trackHeight);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until the span is full;
        /// it returns false at end of stream and leaves the span partly filled.
        /// </summary>
        private static bool ReadExact(Stream stream, Span<byte> buffer)
        {
            int totalRead = 0;
            while (totalRead < buffer.Length)
            {
                int read = stream.Read(buffer[totalRead..]);
                if (read <= 0)
                {
                    return false;
                }

                totalRead += read;
            }

            return true;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 90 and wraps it into 0..359: -90 gives -1 × 90 % 360 =
        /// -90, then 270; 89.6 rounds to 90; 450 wraps to 90. Math.Round rounds halves to even, so
        /// 45 gives 0 and 135 gives 180.
        /// </summary>
        public static int NormalizeRightAngleDegrees(double rawDegrees)
        {
            if (double.IsNaN(rawDegrees) || double.IsInfinity(rawDegrees))
            {
                return 0;
            }

            int normalized = ((int)Math.Round(rawDegrees / 90.0) * 90) % 360;
            if (normalized < 0)
            {
                normalized += 360;
            }

            return normalized is 90 or 180 or 270 ? normalized : 0;
        }

        /// <summary>
        /// Returns the matrix rotation only while the frame dimensions still disagree in aspect
        /// with the oriented dimensions; if they already agree, the rotation is taken as applied
        /// and 0 is returned.
        /// </summary>
        public static int ResolveRequiredVideoRotationDegrees(
            Mp4VideoOrientationInfo trackInfo,
            int naturalWidth,
            int naturalHeight,
            int metadataWidth,
            int metadataHeight,
            int posterWidth,
            int posterHeight)
        {
            // Re-normalising accepts any integer stored in the struct by callers that built it
            // themselves.
            int matrixDegrees = NormalizeRightAngleDegrees(trackInfo.MatrixRotationDegrees);
            if (matrixDegrees == 0)
            {
                return 0;
            }

            if (matrixDegrees is 90 or 270)
            {
                // The metadata pair is used only when both of its values are positive; otherwise
                // both values come from the poster, so the two sources are never mixed.
                int orientedWidth = metadataWidth > 0 && metadataHeight > 0 ? metadataWidth : posterWidth;
                int orientedHeight = metadataWidth > 0 && metadataHeight > 0 ? metadataHeight : posterHeight;

                // Square or unknown natural dimensions cannot show an aspect, so they skip
                // straight to returning the matrix rotation.
                if (naturalWidth > 0 && naturalHeight > 0 && naturalWidth != naturalHeight)
                {
                    bool naturalIsLandscape = naturalWidth > naturalHeight;
                    if (orientedWidth > 0 && orientedHeight > 0 && orientedWidth != orientedHeight)
                    {
                        bool orientedIsLandscape = orientedWidth > orientedHeight;
                        // With a 90° matrix, natural 1080×1920 against oriented 1080×1920 both
                        // count as portrait, so the result is 0; natural 1920×1080 against
                        // oriented 1080×1920 gives 90.
                        return naturalIsLandscape == orientedIsLandscape ? 0 : matrixDegrees;
                    }

                    // Fallback to the tkhd size, where a difference of 1 or less counts as square;
                    // a track of 1920×1080 with natural 1080×1920 means the frames are already
                    // turned, so 0 is returned.
                    if (trackInfo.TrackWidth > 0 && trackInfo.TrackHeight > 0 &&
                        Math.Abs(trackInfo.TrackWidth - trackInfo.TrackHeight) > 1)
                    {
                        bool trackIsLandscape = trackInfo.TrackWidth > trackInfo.TrackHeight;
                        if (naturalIsLandscape != trackIsLandscape)
                        {
                            return 0;
                        }
                    }
                }

                return matrixDegrees;
            }

            // A 180° turn leaves the aspect unchanged, so dimensions cannot show whether it was
            // already applied.
            return matrixDegrees;
        }

        /// <summary>
        /// Swaps width and height for a quarter turn, so 1920×1080 at 90, or at -90, which
        /// normalises to 270, gives 1080×1920.
        /// </summary>
        public static (double Width, double Height) GetEffectiveDisplayDimensions(
            double width,
            double height,
            int appliedRotationDegrees)
        {
            int normalized = NormalizeRightAngleDegrees(appliedRotationDegrees);
            return normalized == 90 || normalized == 270
                ? (height, width)
                : (width, height);
        }

        /// <summary>
        /// Tries the Windows property name first, then tag 274 under the JPEG app1 path and under
        /// the TIFF-style ifd path. A null, missing or out-of-range value, or a failing query, all
        /// give 1.
        /// </summary>
        public static int ReadExifOrientation(BitmapMetadata? metadata)
        {
            if (metadata == null)
            {
                return 1;
            }

            try
            {
                object? value = metadata.GetQuery("System.Photo.Orientation")
                    ?? metadata.GetQuery("/app1/ifd/{ushort=274}")
                    ?? metadata.GetQuery("/ifd/{ushort=274}");

                if (value != null)
                {
                    // Convert.ToInt32 accepts the boxed ushort the queries return.
                    int orientation = Convert.ToInt32(value);
                    if (orientation >= 1 && orientation <= 8)
                    {
                        return orientation;
                    }
                }
            }
            catch (Exception swallowEx)
            {
                // Formats whose metadata cannot answer these queries throw; the exception is
                // logged and the default is kept.
                DiscussDiagnosticLogger.TraceSwallowed("media", "read_exif_orientation", swallowEx);
            }

            return 1;
        }

        /// <summary>
        /// Orientation 1 and unknown values return the same source instance; TransformedBitmap
        /// accepts only quarter-turn rotations and flips, which is all this table builds. In WPF's
        /// y-down space a positive angle turns clockwise on screen, so 6 turns 90° clockwise and 8
        /// turns 270°.
        /// </summary>
        public static BitmapSource ApplyExifOrientation(BitmapSource source, int exifOrientation)
        {
            Transform? transform = exifOrientation switch
            {
                2 => new ScaleTransform(-1, 1),
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1),
                5 => CreateTransformGroup(90, true),
                6 => new RotateTransform(90),
                7 => CreateTransformGroup(270, true),
                8 => new RotateTransform(270),
                _ => null,
            };

            if (transform == null)
            {
                return source;
            }

            var transformedBitmap = new TransformedBitmap();
            // Source and Transform have to be set between BeginInit and EndInit, because the
            // bitmap is fixed once EndInit runs.
            transformedBitmap.BeginInit();
            transformedBitmap.Source = source;
            transformedBitmap.Transform = transform;
            transformedBitmap.EndInit();
            return transformedBitmap;
        }

        /// <summary>
        /// Children apply in the order they are added, rotation first and then the horizontal
        /// mirror; for 90 this maps (x, y) to (-y, x) and then to (y, x), a mirror across the main
        /// diagonal.
        /// </summary>
        private static TransformGroup CreateTransformGroup(double rotate, bool flipX)
        {
            var group = new TransformGroup();
            group.Children.Add(new RotateTransform(rotate));
            if (flipX)
            {
                group.Children.Add(new ScaleTransform(-1, 1));
            }

            return group;
        }
    }
}
