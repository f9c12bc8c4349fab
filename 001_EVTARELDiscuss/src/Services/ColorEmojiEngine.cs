/*
 * Turns an emoji text cluster into a frozen vector image by reading colour layer, palette and
 * ligature data straight from the system colour emoji font file. Loading parses the OpenType table
 * directory and the CPAL, COLR and GSUB tables once into a FontData held by a thread-safe Lazy.
 * Either a background warmup task or the first image request triggers that load. A request first
 * screens the cluster with LooksLikeEmojiCluster, then checks a shared cache that also remembers
 * failures. Otherwise it maps code points to glyphs and folds them with ligature rules until one
 * coloured glyph remains, or one per joined piece. It then draws each glyph's layers with palette
 * brushes into a fixed 100-unit-high cell.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Its state is shared across threads: loading goes through a thread-safe Lazy, the cache is a
    /// concurrent dictionary, and every brush and image it hands out is frozen.
    /// </summary>
    public sealed class ColorEmojiEngine
    {
        public static ColorEmojiEngine Instance { get; } = new();

        /// <summary>
        /// Drawing units for one emoji cell. Glyph outlines are requested at this size and each
        /// cell is this tall, so a single-glyph image is 100 by 100.
        /// </summary>
        private const double EmSize = 100.0;
        private const int Zwj = 0x200D;
        private const int Vs16 = 0xFE0F;
        private const int Vs15 = 0xFE0E;
        private const int KeycapCombining = 0x20E3;

        /// <summary>
        /// Created at most once by LoadFontDataSafe. It holds null when the font or its colour
        /// tables could not be read. Because the loader catches every exception, the Lazy never
        /// stores a thrown exception.
        /// </summary>
        private readonly Lazy<FontData?> _fontData;
        /// <summary>
        /// Keyed by the exact cluster string. A null value records that a cluster could not be
        /// drawn, so it is not rebuilt on every request.
        /// </summary>
        private readonly ConcurrentDictionary<string, DrawingImage?> _imageCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds 1 while a warmup task is pending and 0 otherwise. It is changed only through
        /// Interlocked and Volatile, so at most one warmup task runs at a time.
        /// </summary>
        private int _warmingUp;

        internal ColorEmojiEngine()
        {
            _fontData = new Lazy<FontData?>(LoadFontDataSafe, isThreadSafe: true);
        }

        /// <summary>
        /// Reading this forces the font to load synchronously on the calling thread if it has not
        /// been loaded yet.
        /// </summary>
        public bool IsAvailable => _fontData.Value != null;
        /// <summary>
        /// Unlike IsAvailable, this never triggers loading. It turns true once loading has
        /// finished, even when the result was null.
        /// </summary>
        public bool IsLoaded => _fontData.IsValueCreated;
        public bool IsWarmingUp => Volatile.Read(ref _warmingUp) == 1 && !_fontData.IsValueCreated;

        /// <summary>
        /// Raised on a thread-pool thread after a warmup run ends, whether the font loaded or came
        /// back null, so handlers that touch UI objects need to go through the dispatcher. It is
        /// not raised when loading happened through an image request.
        /// </summary>
        public event EventHandler? FontLoaded;

        public void BeginBackgroundWarmup()
        {
            // There is nothing to do once the Lazy holds a value, so a later call never raises
            // FontLoaded.
            if (_fontData.IsValueCreated)
            {
                return;
            }
            // Only the caller that flips the flag from 0 to 1 starts a task; concurrent callers
            // return here.
            if (Interlocked.CompareExchange(ref _warmingUp, 1, 0) != 0)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                // Reading Value runs the loader on the pool thread. If an image request is already
                // loading, this waits on that same load because the Lazy is thread-safe.
                try { _ = _fontData.Value; }
                finally
                {
                    // The flag is cleared before the event fires, so a handler sees IsWarmingUp as
                    // false. Handler exceptions are logged and swallowed so they cannot escape the
                    // task.
                    Volatile.Write(ref _warmingUp, 0);
                    try { FontLoaded?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("media", "begin_background_warmup_dispatch", ex); }
                }
            });
        }

        /// <summary>
        /// A cheap screen that runs before any font work. A VS15 anywhere rejects the cluster at
        /// once, since it asks for text presentation. A code point at or above 0x1F000, or in the
        /// two listed ranges, accepts it. Otherwise a VS16 or keycap combining mark, together with
        /// a qualifying code point, accepts it.
        /// </summary>
        public static bool LooksLikeEmojiCluster(string cluster)
        {
            if (string.IsNullOrEmpty(cluster))
            {
                return false;
            }
            bool sawFixedPresentation = false;
            bool sawVs16 = false;
            foreach (Rune rune in cluster.EnumerateRunes())
            {
                int v = rune.Value;
                if (v == Vs16 || v == KeycapCombining) { sawVs16 = true; continue; }
                if (v == Vs15) { return false; }
                if (v >= 0x1F000 || (v >= 0x2600 && v <= 0x27BF) || (v >= 0x2B00 && v <= 0x2BFF))
                {
                    sawFixedPresentation = true;
                }
            }
            if (sawFixedPresentation)
            {
                return true;
            }
            // For a keycap such as '1', U+FE0F, U+20E3, no rune falls in the ranges above. The
            // marks set sawVs16 and the digit matches here, so the cluster is accepted. A bare '1'
            // is rejected.
            if (sawVs16)
            {
                foreach (Rune rune in cluster.EnumerateRunes())
                {
                    int v = rune.Value;
                    if (v >= 0x203C || v == '#' || v == '*' || (v >= '0' && v <= '9'))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null both for clusters that fail the screen and for ones the font cannot draw.
        /// It may load the font synchronously on first use.
        /// </summary>
        public DrawingImage? GetDrawingImage(string emojiCluster)
        {
            return TryGetDrawingImage(emojiCluster, out DrawingImage? image) ? image : null;
        }

        public bool TryGetDrawingImage(string emojiCluster, out DrawingImage? image)
        {
            image = null;
            if (string.IsNullOrEmpty(emojiCluster) || !LooksLikeEmojiCluster(emojiCluster))
            {
                return false;
            }
            // A cached null means an earlier build failed, so this reports false without trying
            // again until the cache is cleared.
            if (_imageCache.TryGetValue(emojiCluster, out DrawingImage? cached))
            {
                image = cached;
                return cached != null;
            }
            // Building happens outside any lock, so two threads asking for the same new cluster
            // may both build it. TryAdd keeps the first result, and each caller still gets its own
            // frozen image.
            DrawingImage? built = BuildDrawingImage(emojiCluster);
            // Crude size bound: at 1024 entries the whole cache is dropped rather than evicting
            // single entries, so the following requests rebuild from scratch.
            if (_imageCache.Count >= 1024) { _imageCache.Clear(); }
            _imageCache.TryAdd(emojiCluster, built);
            image = built;
            return built != null;
        }

        /// <summary>
        /// Draws one cell per base glyph from ResolveColorGlyphSequence, left to right. Any glyph
        /// without COLR layers fails the whole image. A glyph whose layers yield no visible outline
        /// is skipped without advancing the cursor.
        /// </summary>
        private DrawingImage? BuildDrawingImage(string emojiCluster)
        {
            FontData? data = _fontData.Value;
            if (data == null)
            {
                return null;
            }

            List<ushort>? glyphSequence = ResolveColorGlyphSequence(emojiCluster, data);
            if (glyphSequence == null || glyphSequence.Count == 0)
            {
                return null;
            }

            DrawingGroup composite = new();
            double cursor = 0.0;
            foreach (ushort baseGlyph in glyphSequence)
            {
                if (!data.ColrLayers.TryGetValue(baseGlyph, out List<(ushort GlyphId, ushort PaletteIndex)>? layers) || layers.Count == 0)
                {
                    return null;
                }

                DrawingGroup glyphGroup = new();
                foreach ((ushort layerGid, ushort paletteIdx) in layers)
                {
                    // Layers are drawn in COLR order, so later layers paint over earlier ones.
                    // Outlines come at the 100-unit em size with a hinting size of 1.
                    Geometry? outline = data.Typeface.GetGlyphOutline(layerGid, EmSize, 1.0);
                    if (outline == null || outline.IsEmpty())
                    {
                        continue;
                    }
                    // COLR uses 0xFFFF for the current text colour, and it is drawn black here. An
                    // index past the palette also falls back to black rather than throwing.
                    SolidColorBrush brush = paletteIdx == 0xFFFF || paletteIdx >= data.PaletteBrushes.Length
                        ? Brushes.Black
                        : data.PaletteBrushes[paletteIdx];
                    glyphGroup.Children.Add(new GeometryDrawing(brush, null, outline));
                }
                Rect bounds = glyphGroup.Bounds;
                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                {
                    continue;
                }
                // Scales the glyph's drawn bounds to fit an 88-unit square while keeping the
                // aspect ratio, then centres it in a 100-unit cell offset by cursor. Example:
                // bounds at (10, -80) sized 44 by 22 give fit 2, w 88 and h 44. That yields tx =
                // cursor + 6 - 20 and ty = 28 + 160 = 188.
                double fit = Math.Min(88.0 / bounds.Width, 88.0 / bounds.Height);
                double w = bounds.Width * fit;
                double h = bounds.Height * fit;
                double tx = cursor + ((EmSize - w) / 2.0) - (bounds.Left * fit);
                double ty = ((EmSize - h) / 2.0) - (bounds.Top * fit);
                glyphGroup.Transform = new MatrixTransform(fit, 0, 0, fit, tx, ty);
                composite.Children.Add(glyphGroup);
                // Cells advance by 92, less than the 100-unit cell width, so neighbouring glyphs
                // in a sequence sit closer than a full cell apart.
                cursor += 92.0;
            }

            if (composite.Children.Count == 0)
            {
                return null;
            }

            // A single glyph gets a square 100 cell. For several glyphs, the width is the last
            // cursor plus 8: two drawn glyphs leave cursor at 184, giving 192. If some glyphs were
            // skipped, the width is smaller but never below 100.
            double logicalWidth = glyphSequence.Count == 1 ? EmSize : Math.Max(EmSize, cursor + 8.0);
            DrawingGroup root = new();
            // The transparent rectangle pins the drawing's bounds to the full cell. The image then
            // reports the logical size and keeps the glyph's centred position instead of shrinking
            // to the ink.
            root.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, logicalWidth, EmSize))));
            root.Children.Add(composite);
            // Freezing both the drawing and the image lets one cached instance be handed to any
            // thread and shown by many elements.
            root.Freeze();
            DrawingImage image = new(root);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Tries three readings in order: the cluster as given, the cluster with variation
        /// selectors removed, and finally each Zwj-separated piece on its own. Only the last
        /// reading can return more than one glyph, and BuildDrawingImage then lays those glyphs out
        /// side by side.
        /// </summary>
        private static List<ushort>? ResolveColorGlyphSequence(string cluster, FontData data)
        {
            List<ushort>? reduced = TryReduceAllToColr(cluster, stripVs: false, data);
            if (reduced != null)
            {
                return reduced;
            }
            reduced = TryReduceAllToColr(cluster, stripVs: true, data);
            if (reduced != null)
            {
                return reduced;
            }

            // A joined sequence the font has no ligature for falls back to drawing its parts.
            // Every piece must reduce to one coloured glyph or the whole cluster fails. Zwj is a
            // single UTF-16 unit, so splitting on a char is enough.
            if (cluster.Contains((char)Zwj))
            {
                string[] pieces = cluster.Split((char)Zwj, StringSplitOptions.RemoveEmptyEntries);
                if (pieces.Length > 1)
                {
                    List<ushort> sequence = new(pieces.Length);
                    foreach (string piece in pieces)
                    {
                        List<ushort>? r = TryReduceAllToColr(piece, false, data) ?? TryReduceAllToColr(piece, true, data);
                        if (r == null || r.Count != 1)
                        {
                            return null;
                        }
                        sequence.Add(r[0]);
                    }
                    return sequence;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps each code point through the font's character map, then applies ligature rules until
        /// nothing changes. It succeeds only when exactly one glyph with COLR layers remains, and
        /// returns that glyph as a one-element list.
        /// </summary>
        private static List<ushort>? TryReduceAllToColr(string segment, bool stripVs, FontData data)
        {
            List<ushort> glyphs = new();
            foreach (Rune rune in segment.EnumerateRunes())
            {
                if (stripVs && (rune.Value == Vs16 || rune.Value == Vs15))
                {
                    continue;
                }
                // An unmapped variation selector is dropped even when stripVs is false. Any other
                // unmapped code point means the font cannot shape this segment.
                if (!data.Typeface.CharacterToGlyphMap.TryGetValue(rune.Value, out ushort gid))
                {
                    if (rune.Value == Vs16 || rune.Value == Vs15)
                    {
                        continue;
                    }
                    return null;
                }
                glyphs.Add(gid);
            }
            if (glyphs.Count == 0)
            {
                return null;
            }

            // Each pass scans left to right, applies the first matching rule at the first position
            // that has one, then starts over from the left. Rules are sorted longest first, so for
            // glyphs A B C with rules A+B and A+B+C, the three-glyph rule wins.
            bool changed;
            do
            {
                changed = false;
                for (int i = 0; i < glyphs.Count; i++)
                {
                    if (!data.GsubLigatures.TryGetValue(glyphs[i], out List<(ushort[] Trailing, ushort Out)>? rules))
                    {
                        continue;
                    }
                    foreach ((ushort[] trailing, ushort outGid) in rules)
                    {
                        int start = i + 1;
                        if (start + trailing.Length > glyphs.Count)
                        {
                            continue;
                        }
                        bool match = true;
                        for (int k = 0; k < trailing.Length; k++)
                        {
                            if (glyphs[start + k] != trailing[k])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (!match)
                        {
                            continue;
                        }
                        // The trailing components are removed and the first glyph is replaced by
                        // the ligature output. A later pass can then combine that output with the
                        // glyphs that follow.
                        glyphs.RemoveRange(start, trailing.Length);
                        glyphs[i] = outGid;
                        changed = true;
                        break;
                    }
                    if (changed)
                    {
                        break;
                    }
                }
            }
            while (changed);

            // A segment that still has several glyphs, or one glyph without colour layers, counts
            // as a failure rather than a partial result.
            if (glyphs.Count == 1 && data.ColrLayers.ContainsKey(glyphs[0]))
            {
                return new List<ushort> { glyphs[0] };
            }
            return null;
        }

        /// <summary>
        /// Locates the font file through WPF's glyph typeface, falling back to the file name in the
        /// system Fonts folder. It reads only the table directory and the CPAL, COLR and optional
        /// GSUB tables. Any exception or malformed structure yields null, which the Lazy then keeps
        /// for the life of this instance.
        /// </summary>
        private static FontData? LoadFontDataSafe()
        {
            try
            {
                Typeface typeface = new("Segoe UI Emoji");
                if (!typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface) || glyphTypeface == null)
                {
                    return null;
                }
                // The character map and glyph outlines still come from the GlyphTypeface; the file
                // is opened only to read the raw colour and ligature tables.
                string? filePath = glyphTypeface.FontUri.IsFile ? glyphTypeface.FontUri.LocalPath : null;
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "seguiemj.ttf");
                    if (!File.Exists(fallback))
                    {
                        return null;
                    }
                    filePath = fallback;
                }

                using FileStream fs = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The OpenType header is 12 bytes with the table count at offset 4, and each table
                // record after it is 16 bytes. The header is therefore read first to learn how
                // much directory to read.
                const int headerSize = 12;
                byte[] header = ReadBytesExact(fs, 0, headerSize);
                if (header.Length < headerSize)
                {
                    return null;
                }
                int numTables = U16(header, 4);
                // A count outside 1 to 512 is treated as an unusable font, which also bounds the
                // size of the directory read.
                if (numTables <= 0 || numTables > 512)
                {
                    return null;
                }
                int dirLen = numTables * 16;
                byte[] headerAndDir = ReadBytesExact(fs, 0, headerSize + dirLen);
                if (headerAndDir.Length < headerSize + dirLen)
                {
                    return null;
                }
                Dictionary<string, (int Offset, int Length)> tables = ReadTables(headerAndDir, fs.Length);
                if (!tables.TryGetValue("CPAL", out (int Offset, int Length) cpalRef) ||
                    !tables.TryGetValue("COLR", out (int Offset, int Length) colrRef))
                {
                    return null;
                }
                byte[] cpal = ReadBytesExact(fs, cpalRef.Offset, cpalRef.Length);
                byte[] colr = ReadBytesExact(fs, colrRef.Offset, colrRef.Length);
                // ReadBytesExact returns an empty array on any short or out-of-range read, so a
                // length mismatch means the table could not be read.
                if (cpal.Length < cpalRef.Length || colr.Length < colrRef.Length)
                {
                    return null;
                }
                Color[] palette = ReadCpal(cpal, 0);
                SolidColorBrush[] brushes = new SolidColorBrush[palette.Length];
                for (int i = 0; i < palette.Length; i++)
                {
                    SolidColorBrush brush = new(palette[i]);
                    brush.Freeze();
                    brushes[i] = brush;
                }
                // Only the version 0 layout is parsed. A COLR table with no usable base glyph
                // records means nothing can be drawn.
                Dictionary<ushort, List<(ushort GlyphId, ushort PaletteIndex)>> colrLayers = ReadColrV0(colr, 0);
                if (colrLayers.Count == 0)
                {
                    return null;
                }
                Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>> gsub;
                if (tables.TryGetValue("GSUB", out (int Offset, int Length) gsubRef))
                {
                    byte[] gsub0 = ReadBytesExact(fs, gsubRef.Offset, gsubRef.Length);
                    // GSUB is optional. Without it, or when it is truncated, only clusters that
                    // map straight to one colour glyph can be drawn.
                    gsub = gsub0.Length == gsubRef.Length ? ReadGsubLigatures(gsub0, 0) : new Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>>();
                }
                else
                {
                    gsub = new Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>>();
                }
                return new FontData
                {
                    Typeface = glyphTypeface,
                    Palette = palette,
                    PaletteBrushes = brushes,
                    ColrLayers = colrLayers,
                    GsubLigatures = gsub
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the whole range or an empty array, never a partial buffer. The loop handles
        /// reads that return fewer bytes than asked.
        /// </summary>
        private static byte[] ReadBytesExact(FileStream fs, long offset, int length)
        {
            if (offset < 0 || length <= 0 || offset + length > fs.Length)
            {
                return Array.Empty<byte>();
            }
            fs.Position = offset;
            byte[] buf = new byte[length];
            int read = 0;
            while (read < length)
            {
                int k = fs.Read(buf, read, length - read);
                if (k <= 0)
                {
                    return Array.Empty<byte>();
                }
                read += k;
            }
            return buf;
        }

        /// <summary>
        /// Big-endian reads, matching OpenType byte order; callers check bounds before calling.
        /// </summary>
        private static ushort U16(byte[] b, int o) => (ushort)((b[o] << 8) | b[o + 1]);
        private static uint U32(byte[] b, int o) => (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);

        /// <summary>
        /// Reads tag, offset and length from each 16-byte record at 12 + 16 * i, skipping the
        /// checksum at +4. Records that are empty, over 16 MB or run past the end of the file are
        /// skipped. A repeated tag overwrites the earlier record.
        /// </summary>
        private static Dictionary<string, (int Offset, int Length)> ReadTables(byte[] headerAndDir, long fileLength)
        {
            Dictionary<string, (int Offset, int Length)> tables = new(StringComparer.Ordinal);
            if (headerAndDir.Length < 12)
            {
                return tables;
            }
            int numTables = U16(headerAndDir, 4);
            for (int i = 0; i < numTables; i++)
            {
                int rec = 12 + (i * 16);
                if (rec + 16 > headerAndDir.Length)
                {
                    break;
                }
                string tag = Encoding.ASCII.GetString(headerAndDir, rec, 4);
                long off = U32(headerAndDir, rec + 8);
                long len = U32(headerAndDir, rec + 12);
                if (off < 0 || len <= 0 || len > (16 * 1024 * 1024) || off + len > fileLength)
                {
                    continue;
                }
                tables[tag] = ((int)off, (int)len);
            }
            return tables;
        }

        /// <summary>
        /// Reads the colour record count at offset 6 and the records array offset at offset 8 of
        /// the CPAL header. Each record is four bytes stored blue, green, red, alpha, hence the
        /// reversed order passed to FromArgb.
        /// </summary>
        private static Color[] ReadCpal(byte[] b, int offset)
        {
            if (offset + 12 > b.Length)
            {
                return Array.Empty<Color>();
            }
            int numEntries = U16(b, offset + 6);
            int colorRecordsArrayOffset = offset + (int)U32(b, offset + 8);
            if (colorRecordsArrayOffset < 0 || colorRecordsArrayOffset + (numEntries * 4) > b.Length)
            {
                return Array.Empty<Color>();
            }
            Color[] colors = new Color[numEntries];
            for (int i = 0; i < numEntries; i++)
            {
                int p = colorRecordsArrayOffset + (i * 4);
                colors[i] = Color.FromArgb(b[p + 3], b[p + 2], b[p + 1], b[p]);
            }
            return colors;
        }

        /// <summary>
        /// The COLR version 0 header is 14 bytes: base record count at 2, base records offset at 4
        /// and layer records offset at 8. Each 6-byte base record gives a glyph, a first layer
        /// index and a layer count. Each 4-byte layer record gives a glyph and a palette index. For
        /// a first index of 10 and a count of 3, layers 10 to 12 are read starting at layerOff +
        /// 40.
        /// </summary>
        private static Dictionary<ushort, List<(ushort GlyphId, ushort PaletteIndex)>> ReadColrV0(byte[] b, int offset)
        {
            Dictionary<ushort, List<(ushort GlyphId, ushort PaletteIndex)>> outLayers = new();
            if (offset + 14 > b.Length)
            {
                return outLayers;
            }
            int numBase = U16(b, offset + 2);
            int baseOff = offset + (int)U32(b, offset + 4);
            int layerOff = offset + (int)U32(b, offset + 8);
            if (baseOff < 0 || layerOff < 0 || baseOff + (numBase * 6) > b.Length)
            {
                return outLayers;
            }
            for (int i = 0; i < numBase; i++)
            {
                int rec = baseOff + (i * 6);
                ushort baseGlyph = U16(b, rec);
                ushort first = U16(b, rec + 2);
                ushort numLayers = U16(b, rec + 4);
                // A base record whose layer range runs past the table is skipped on its own rather
                // than ending the parse.
                if (layerOff + ((first + numLayers) * 4) > b.Length)
                {
                    continue;
                }
                List<(ushort GlyphId, ushort PaletteIndex)> layers = new(numLayers);
                for (int j = 0; j < numLayers; j++)
                {
                    int p = layerOff + ((first + j) * 4);
                    layers.Add((U16(b, p), U16(b, p + 2)));
                }
                outLayers[baseGlyph] = layers;
            }
            return outLayers;
        }

        /// <summary>
        /// Walks every lookup in the GSUB lookup list, whose offset sits at byte 8 of the header,
        /// and keeps only ligature substitutions. The result maps a first glyph to its possible
        /// trailing components and output glyph.
        /// </summary>
        private static Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>> ReadGsubLigatures(byte[] b, int gsubOff)
        {
            Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>> map = new();
            if (gsubOff + 10 > b.Length)
            {
                return map;
            }
            int lookupList = gsubOff + U16(b, gsubOff + 8);
            if (lookupList + 2 > b.Length)
            {
                return map;
            }
            int lookupCount = U16(b, lookupList);
            for (int li = 0; li < lookupCount; li++)
            {
                int offPos = lookupList + 2 + (li * 2);
                if (offPos + 2 > b.Length)
                {
                    break;
                }
                int lookupOff = lookupList + U16(b, offPos);
                if (lookupOff + 6 > b.Length)
                {
                    continue;
                }
                ushort lookupType = U16(b, lookupOff);
                ushort subCount = U16(b, lookupOff + 4);
                for (int si = 0; si < subCount; si++)
                {
                    int subPos = lookupOff + 6 + (si * 2);
                    if (subPos + 2 > b.Length)
                    {
                        break;
                    }
                    int subOff = lookupOff + U16(b, subPos);
                    if (subOff + 8 > b.Length)
                    {
                        continue;
                    }
                    ushort effective = lookupType;
                    int sub = subOff;
                    // An extension lookup of type 7 wraps the real subtable. Its type is read at
                    // +2, and a 32-bit offset at +4 points to the wrapped subtable.
                    if (lookupType == 7)
                    {
                        effective = U16(b, subOff + 2);
                        sub = subOff + (int)U32(b, subOff + 4);
                    }
                    if (effective != 4 || sub + 6 > b.Length)
                    {
                        continue;
                    }
                    // The ligature subtable holds the coverage offset at +2, the ligature set
                    // count at +4, then one set offset per covered glyph. The k-th set therefore
                    // belongs to the k-th coverage glyph.
                    int covOff = sub + U16(b, sub + 2);
                    ushort[] covered = ReadCoverage(b, covOff);
                    int ligCount = U16(b, sub + 4);
                    for (int k = 0; k < Math.Min(covered.Length, ligCount); k++)
                    {
                        int ligPos = sub + 6 + (k * 2);
                        if (ligPos + 2 > b.Length)
                        {
                            break;
                        }
                        int ligSet = sub + U16(b, ligPos);
                        if (ligSet + 2 > b.Length)
                        {
                            continue;
                        }
                        int ligCnt = U16(b, ligSet);
                        if (!map.TryGetValue(covered[k], out List<(ushort[] Trailing, ushort Out)>? list))
                        {
                            map[covered[k]] = list = new List<(ushort[] Trailing, ushort Out)>();
                        }
                        for (int m = 0; m < ligCnt; m++)
                        {
                            int ligp = ligSet + 2 + (m * 2);
                            if (ligp + 2 > b.Length)
                            {
                                break;
                            }
                            int lig = ligSet + U16(b, ligp);
                            if (lig + 4 > b.Length)
                            {
                                continue;
                            }
                            ushort outGid = U16(b, lig);
                            int compCount = U16(b, lig + 2);
                            // A component count of n means n - 1 trailing glyphs follow the
                            // covered glyph, which is itself the first component. A count of 3
                            // yields a two-element trailing array.
                            int trailing = Math.Max(0, compCount - 1);
                            if (lig + 4 + (trailing * 2) > b.Length)
                            {
                                continue;
                            }
                            ushort[] tr = new ushort[trailing];
                            for (int tcIx = 0; tcIx < trailing; tcIx++)
                            {
                                tr[tcIx] = U16(b, lig + 4 + (tcIx * 2));
                            }
                            list.Add((tr, outGid));
                        }
                    }
                }
            }
            foreach (List<(ushort[] Trailing, ushort Out)> list in map.Values)
            {
                // Longer rules come first, so TryReduceAllToColr prefers the longest match at a
                // position.
                list.Sort((x, y) => y.Trailing.Length.CompareTo(x.Trailing.Length));
            }
            return map;
        }

        /// <summary>
        /// Returns the covered glyphs in coverage-index order. Format 1 lists them directly, and
        /// format 2 expands each 6-byte start..end range record, so a range 10 to 12 adds 10, 11
        /// and 12. Any other format yields no glyphs.
        /// </summary>
        private static ushort[] ReadCoverage(byte[] b, int off)
        {
            if (off + 4 > b.Length)
            {
                return Array.Empty<ushort>();
            }
            ushort format = U16(b, off);
            if (format == 1)
            {
                int n = U16(b, off + 2);
                if (off + 4 + (n * 2) > b.Length)
                {
                    return Array.Empty<ushort>();
                }
                ushort[] a = new ushort[n];
                for (int k = 0; k < n; k++)
                {
                    a[k] = U16(b, off + 4 + (k * 2));
                }
                return a;
            }
            if (format == 2)
            {
                int n = U16(b, off + 2);
                List<ushort> outList = new();
                for (int k = 0; k < n; k++)
                {
                    int p = off + 4 + (k * 6);
                    if (p + 6 > b.Length)
                    {
                        break;
                    }
                    ushort start = U16(b, p);
                    ushort end = U16(b, p + 2);
                    for (ushort g = start; g <= end; g++)
                    {
                        outList.Add(g);
                        // Stops at the largest ushort, where g++ would wrap to 0 and the loop
                        // would never end.
                        if (g == ushort.MaxValue)
                        {
                            break;
                        }
                    }
                }
                return outList.ToArray();
            }
            return Array.Empty<ushort>();
        }

        /// <summary>
        /// Parsed font state shared by every request once loading finishes; nothing changes it
        /// after construction.
        /// </summary>
        private sealed class FontData
        {
            public required GlyphTypeface Typeface { get; init; }
            public required Color[] Palette { get; init; }
            public required SolidColorBrush[] PaletteBrushes { get; init; }
            /// <summary>
            /// Keyed by base glyph id. Each list holds that glyph's layers bottom to top, each with
            /// its palette index.
            /// </summary>
            public required Dictionary<ushort, List<(ushort GlyphId, ushort PaletteIndex)>> ColrLayers { get; init; }
            /// <summary>
            /// Keyed by the first glyph of a ligature. Each list is ordered by descending trailing
            /// length.
            /// </summary>
            public required Dictionary<ushort, List<(ushort[] Trailing, ushort Out)>> GsubLigatures { get; init; }
        }
    }
}
