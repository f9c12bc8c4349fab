/*
 * Draws the current annotation state onto a raw 32-bit BGRA frame buffer with GDI+ before the
 * frame is encoded. Both public entry points check the inputs and ask the model whether anything
 * is visible at the given tick, take a render snapshot, and then DrawSnapshotInPlace wraps the
 * byte array in a Bitmap, draws every stroke, then the laser trail on top. CompositeOntoBgra draws
 * on a reusable scratch copy and leaves the source untouched, while CompositeInPlace writes
 * straight into the caller's buffer. Pens, brushes and a path are cached per thread and keyed on
 * quantized values, so repeated frames reuse the same GDI+ objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.Capture
{
    /// <summary>
    /// Compõe o overlay de anotação sobre o BGRA da gravação.
    /// Cache de Pen/Brush evita criação a cada frame.
    /// </summary>
    public static class AnnotationFrameCompositor
    {
        /// <summary>
        /// One cache per thread, so GDI+ objects are never shared between threads and the cache
        /// dictionaries need no locks.
        /// </summary>
        [ThreadStatic]
        private static AnnotationDrawCache? t_cache;

        private static AnnotationDrawCache Cache => t_cache ??= new AnnotationDrawCache();

        /// <summary>
        /// Cópia de origem para scratch, sem modificar o buffer de origem.
        /// </summary>
        public static byte[]? CompositeOntoBgra(
            byte[]? srcBgra,
            ref byte[]? scratchBgra,
            int width,
            int height,
            int stride,
            ScreenAnnotationModel? model,
            long? nowTickMs = null)
        {
            // Environment.TickCount64 is milliseconds since system start; callers can pass their
            // own tick so the model and the laser fade use the same clock as the frame.
            long now = nowTickMs ?? Environment.TickCount64;
            return CompositeInternal(srcBgra, ref scratchBgra, width, height, stride, model, now);
        }

        /// <summary>
        /// Desenha o overlay directamente sobre o buffer indicado.
        /// Sem cópia extra nem alocações de scratch.
        /// </summary>
        /// <param name="targetBgra">Buffer BGRA de destino.</param>
        /// <param name="nowTickMs">Tick actual (null = calcular internamente).</param>
        /// <returns>True se o overlay foi aplicado.</returns>
        public static bool CompositeInPlace(
            byte[]? targetBgra,
            int width,
            int height,
            int stride,
            ScreenAnnotationModel? model,
            long? nowTickMs = null)
        {
            // Each pixel takes 4 bytes, so a stride below width * 4 cannot hold a row; in every
            // early return the buffer is left untouched and false is returned.
            if (targetBgra == null || model == null || width <= 0 || height <= 0 || stride < width * 4)
            return false;

            long now = nowTickMs ?? Environment.TickCount64;
            if (!model.HasActiveVisuals(now))
                return false;

            var snapshot = model.GetRenderSnapshot(now);
            // HasActiveVisuals can be true while the snapshot at that tick is still empty, so both
            // are checked before any drawing is set up.
            if (snapshot.Strokes.Count == 0 && snapshot.LaserPoints.Count == 0)
                return false;

            int size = stride * height;
            if (targetBgra.Length < size)
                return false;

            DrawSnapshotInPlace(targetBgra, width, height, stride, snapshot);
            return true;
        }

        private static byte[]? CompositeInternal(
            byte[]? srcBgra,
            ref byte[]? scratchBgra,
            int width,
            int height,
            int stride,
            ScreenAnnotationModel? model,
            long now)
        {
            // Every early return hands back the source array unchanged, so callers must always use
            // the returned array, which is either srcBgra or the scratch buffer.
            if (srcBgra == null || model == null || width <= 0 || height <= 0 || stride < width * 4)
                return srcBgra;

            if (!model.HasActiveVisuals(now))
                return srcBgra;

            var snapshot = model.GetRenderSnapshot(now);
            if (snapshot.Strokes.Count == 0 && snapshot.LaserPoints.Count == 0)
                return srcBgra;

            int size = stride * height;
            if (srcBgra.Length < size)
                return srcBgra;

            // Não modificar srcBgra.
            if (scratchBgra == null || scratchBgra.Length < size)
                scratchBgra = new byte[size];

            // The copy covers stride * height bytes, row padding included, so the scratch buffer
            // has the same layout as the source.
            Buffer.BlockCopy(srcBgra, 0, scratchBgra, 0, size);
            DrawSnapshotInPlace(scratchBgra, width, height, stride, snapshot);

            return scratchBgra;
        }

        /// <summary>
        /// Wraps the caller's array in a Bitmap without copying, so all drawing lands directly in
        /// those bytes; on little-endian systems Format32bppArgb stores each pixel as B, G, R, A,
        /// which matches the BGRA layout.
        /// </summary>
        private static unsafe void DrawSnapshotInPlace(
            byte[] targetBgra,
            int width,
            int height,
            int stride,
            AnnotationRenderSnapshot snapshot)
        {
            // fixed pins the array for the whole block, and the Graphics and Bitmap are disposed
            // before the pin is released, so GDI+ never holds the pointer after it can move.
            fixed (byte* pixels = targetBgra)
            using (var overlayBitmap = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, (IntPtr)pixels))
            using (var g = Graphics.FromImage(overlayBitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.CompositingQuality = CompositingQuality.HighSpeed;
                g.PixelOffsetMode = PixelOffsetMode.HighSpeed;

                // Sizes scale with frame width relative to 1280 pixels, clamped to 0.75..2.5: 1920
                // wide gives 1.5, 640 gives 0.5 raised to 0.75, and 3840 gives 3 capped at 2.5.
                double scaleFactor = Math.Max(0.75, Math.Min(2.5, width / 1280.0));
                var cache = Cache;

                for (int i = 0; i < snapshot.Strokes.Count; i++)
                    DrawStroke(g, cache, snapshot.Strokes[i], width, height, scaleFactor);

                // The laser is drawn after all strokes, so it always appears on top; it fades
                // against the snapshot's own tick.
                if (snapshot.LaserPoints.Count > 0)
                    DrawLaserTrail(g, cache, snapshot.LaserPoints, width, height, scaleFactor, snapshot.SnapshotTickMs);
            }
        }

        /// <summary>
        /// Per-thread store of reusable GDI+ objects; the path and the three-point array are
        /// overwritten on every use, so they are only valid until the next draw call on the same
        /// thread, and a pen or brush only until the next GetPen or GetBrush call of its kind.
        /// </summary>
        private sealed class AnnotationDrawCache
        {
            public readonly Dictionary<(int Argb, int Thickness, bool Round), Pen> Pens = new();
            public readonly Dictionary<int, SolidBrush> Brushes = new();
            public readonly GraphicsPath PolylinePath = new();
            public readonly PointF[] ArrowHeadPts = new PointF[3];

            public Pen GetPen(Color c, float thickness, bool roundedCaps)
            {
                // Thickness is rounded to quarter pixels for the key and for the pen width, so 3.1
                // becomes 12 quarters and a 3.0 px pen, and nearly equal widths share a pen.
                int quant = Math.Max(1, (int)MathF.Round(thickness * 4f));
                var key = (c.ToArgb(), quant, roundedCaps);
                if (Pens.TryGetValue(key, out Pen? existing))
                    return existing;

                // When 96 pens are held, all are disposed and the dictionary starts empty, which
                // bounds memory when alpha and width keep changing, such as during laser fades.
                if (Pens.Count >= 96)
                {
                    foreach (var p in Pens.Values)
                        p.Dispose();
                    Pens.Clear();
                }

                var pen = new Pen(c, quant * 0.25f) { LineJoin = LineJoin.Round };
                if (roundedCaps)
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                }

                Pens[key] = pen;
                return pen;
            }

            public SolidBrush GetBrush(Color c)
            {
                int key = c.ToArgb();
                if (Brushes.TryGetValue(key, out SolidBrush? existing))
                    return existing;

                // Same bound as the pens, at 64 brushes, keyed only on the packed ARGB value.
                if (Brushes.Count >= 64)
                {
                    foreach (var b in Brushes.Values)
                        b.Dispose();
                    Brushes.Clear();
                }

                var brush = new SolidBrush(c);
                Brushes[key] = brush;
                return brush;
            }
        }

        private static Color ColorFromArgb(uint argb)
        {
            // Shifts bind tighter than &, so each line takes one byte of the packed 0xAARRGGBB
            // value: alpha from the top byte down to blue in the lowest.
            byte a = (byte)(argb >> 24 & 255u);
            byte r = (byte)(argb >> 16 & 255u);
            byte gch = (byte)(argb >> 8 & 255u);
            byte b = (byte)(argb & 255u);
            return Color.FromArgb(a, r, gch, b);
        }

        private static PointF ToPixel(NormalizedPoint pt, int width, int height)
        {
            // Scales by width - 1 and height - 1 so 1.0 lands on the last pixel: with width 1920,
            // X = 1 maps to 1919. Values outside [0,1] are not clamped here.
            return new PointF((float)(pt.X * (width - 1)), (float)(pt.Y * (height - 1)));
        }

        private static void DrawStroke(
            Graphics g,
            AnnotationDrawCache cache,
            AnnotationStroke stroke,
            int width,
            int height,
            double scaleFactor)
        {
            if (stroke.Points == null || stroke.Points.Count == 0)
                return;

            Color c = ColorFromArgb(stroke.ArgbColor);
            // Width scales with the frame and never drops below 1.5 px.
            float thickness = (float)Math.Max(1.5, stroke.StrokeThicknessPx * scaleFactor);

            if (stroke.Tool == AnnotationTool.Highlighter)
            {
                // Highlighter strokes with alpha above 130 are drawn at alpha 115, so text beneath
                // stays visible; lower alphas are kept as given.
                if (c.A > 130)
                    c = Color.FromArgb(115, c.R, c.G, c.B);

                DrawPolyline(g, cache, stroke.Points, c, thickness, width, height);
            }
            else if (stroke.Tool == AnnotationTool.Rectangle && stroke.Points.Count >= 2)
            {
                // Only the first and last points define the rectangle, so it can be dragged in any
                // direction; with fewer than two points it falls through to the polyline branch
                // and draws a dot.
                var p1 = ToPixel(stroke.Points[0], width, height);
                var p2 = ToPixel(stroke.Points[stroke.Points.Count - 1], width, height);

                float x = Math.Min(p1.X, p2.X);
                float y = Math.Min(p1.Y, p2.Y);
                // Width and height are at least 2 px, so a click without dragging still draws a
                // small box.
                float w = Math.Max(2, Math.Abs(p2.X - p1.X));
                float h = Math.Max(2, Math.Abs(p2.Y - p1.Y));

                // Fill uses the stroke's colour at alpha 24 for a faint tint, with the border
                // drawn over it at full stroke alpha.
                var fillBrush = cache.GetBrush(Color.FromArgb(24, c.R, c.G, c.B));
                var border = cache.GetPen(c, thickness, false);
                g.FillRectangle(fillBrush, x, y, w, h);
                g.DrawRectangle(border, x, y, w, h);
            }
            else if (stroke.Tool == AnnotationTool.Arrow && stroke.Points.Count >= 2)
            {
                var start = ToPixel(stroke.Points[0], width, height);
                var end = ToPixel(stroke.Points[stroke.Points.Count - 1], width, height);

                float dx = end.X - start.X;
                float dy = end.Y - start.Y;
                float len = MathF.Sqrt(dx * dx + dy * dy);
                // Start and end closer than 2 px have no usable direction, so nothing is drawn.
                if (len < 2f)
                    return;

                // Head length is 28% of the arrow's length, clamped between 12 and 26 times
                // scaleFactor: with length 100 and scale 1, 28 is cut to 26, and the head width is
                // 26 * 0.48 = 12.48 on each side.
                float tl = Math.Clamp(len * 0.28f, (float)(12 * scaleFactor), (float)(26 * scaleFactor));
                float tw = tl * 0.48f;

                float dirX = dx / len;
                float dirY = dy / len;
                // The shaft stops 0.72 of the head length back from the tip, inside the head
                // triangle whose base is a full head length back, so the round cap is covered by
                // the fill and does not reach the tip.
                PointF shaftEnd = new PointF(end.X - dirX * (tl * 0.72f), end.Y - dirY * (tl * 0.72f));

                var shaftPen = cache.GetPen(c, thickness, true);
                g.DrawLine(shaftPen, start, shaftEnd);

                // Rotating the unit direction by 90 degrees gives the normal used to spread the
                // head's two back corners to either side of the shaft.
                float nx = -dirY;
                float ny = dirX;
                cache.ArrowHeadPts[0] = end;
                cache.ArrowHeadPts[1] = new PointF(end.X - dirX * tl + nx * tw, end.Y - dirY * tl + ny * tw);
                cache.ArrowHeadPts[2] = new PointF(end.X - dirX * tl - nx * tw, end.Y - dirY * tl - ny * tw);

                var fillBrush = cache.GetBrush(c);
                g.FillPolygon(fillBrush, cache.ArrowHeadPts);
            }
            else
            {
                // Pen strokes, and rectangles or arrows with fewer than two points, are drawn as
                // plain lines through their points.
                DrawPolyline(g, cache, stroke.Points, c, thickness, width, height);
            }
        }

        private static void DrawPolyline(
            Graphics g,
            AnnotationDrawCache cache,
            IReadOnlyList<NormalizedPoint> pts,
            Color c,
            float thickness,
            int width,
            int height)
        {
            // A single point gives a filled circle whose diameter equals the stroke thickness,
            // centred on the point.
            if (pts.Count == 1)
            {
                PointF p = ToPixel(pts[0], width, height);
                var brush = cache.GetBrush(c);
                g.FillEllipse(brush, p.X - thickness * 0.5f, p.Y - thickness * 0.5f, thickness, thickness);
                return;
            }

            var pen = cache.GetPen(c, thickness, true);

            if (pts.Count == 2)
            {
                PointF p1 = ToPixel(pts[0], width, height);
                PointF p2 = ToPixel(pts[1], width, height);
                g.DrawLine(pen, p1, p2);
                return;
            }

            // The cached path is reset and refilled on every call; drawing all segments as one
            // path gives rounded joins and keeps translucent strokes from doubling their alpha
            // where segments meet.
            var path = cache.PolylinePath;
            path.Reset();
            path.StartFigure();

            PointF prev = ToPixel(pts[0], width, height);
            for (int i = 1; i < pts.Count; i++)
            {
                PointF curr = ToPixel(pts[i], width, height);
                path.AddLine(prev, curr);
                prev = curr;
            }

            g.DrawPath(pen, path);
        }

        private static void DrawLaserTrail(
            Graphics g,
            AnnotationDrawCache cache,
            IReadOnlyList<LaserTrailPoint> trail,
            int width,
            int height,
            double scaleFactor,
            long nowMs)
        {
            // Each segment fades with the age of its newer point over 900 ms, and segments with p
            // at or below 0.02, about 882 ms old or more, are skipped.
            for (int i = 1; i < trail.Count; i++)
            {
                var prev = trail[i - 1];
                var curr = trail[i];
                long ageMs = Math.Max(0, nowMs - curr.TickMs);
                double p = Math.Clamp(1.0 - ageMs / 900.0, 0.0, 1.0);
                if (p <= 0.02)
                    continue;

                // Addition binds tighter than &, so alpha is round(215 * p) + 2 rounded down to a
                // multiple of 4, then clamped to 4..255. At age 450 ms, p = 0.5: round(107.5) =
                // 108, plus 2 = 110, giving 108. The multiples of 4 keep the number of distinct
                // cached pens small.
                byte alpha = (byte)(Math.Clamp((byte)Math.Round(215.0 * p) + 2 & ~3, 4, 255));
                // The glow takes about a third of the core alpha, again a multiple of 4 and at
                // least 4: 108 gives 36.
                byte glowAlpha = (byte)Math.Max(4, (alpha / 3) & ~3);
                // Segments also thin as they age, from 6.5 * scaleFactor when new down to a floor
                // of 2 px.
                float thickness = (float)Math.Max(2.0, 6.5 * p * scaleFactor);

                var glow = cache.GetPen(Color.FromArgb(glowAlpha, 239, 68, 68), thickness * 2.2f, true);

                PointF a = new PointF((float)(prev.X * (width - 1)), (float)(prev.Y * (height - 1)));
                PointF b = new PointF((float)(curr.X * (width - 1)), (float)(curr.Y * (height - 1)));

                // The wider, fainter glow is drawn first and the core over it, giving a soft edge
                // around a stronger centre line. The core pen is fetched only after the glow is
                // drawn, as the fetch that fills the cache disposes every pen it held.
                g.DrawLine(glow, a, b);
                var core = cache.GetPen(Color.FromArgb(alpha, 239, 68, 68), thickness, true);
                g.DrawLine(core, a, b);
            }

            if (trail.Count > 0)
            {
                var head = trail[trail.Count - 1];
                long ageMs = Math.Max(0, nowMs - head.TickMs);
                double p = Math.Clamp(1.0 - ageMs / 900.0, 0.0, 1.0);
                // The head marker is drawn only while p is above 0.05, an age under 855 ms, and
                // even when the trail has a single point and no segments.
                if (p > 0.05)
                {
                    float cx = (float)(head.X * (width - 1));
                    float cy = (float)(head.Y * (height - 1));
                    float outerR = (float)(13.0 * scaleFactor);
                    float innerR = (float)(5.5 * scaleFactor);
                    // The halo alpha is round(100 * p) rounded down to a multiple of 4, at least
                    // 4: p = 1 gives 100, p = 0.5 gives 48.
                    byte outerAlpha = (byte)Math.Max(4, (byte)Math.Round(100.0 * p) & ~3);
                    byte innerAlpha = (byte)(Math.Clamp((byte)Math.Round(245.0 * p) + 2 & ~3, 4, 255));

                    var halo = cache.GetBrush(Color.FromArgb(outerAlpha, 239, 68, 68));
                    var ring = cache.GetPen(Color.FromArgb(innerAlpha, 239, 68, 68), (float)(2.4 * scaleFactor), false);

                    // Drawn from the outside in: the red halo, then the white dot, then a red ring
                    // around the dot; the dot brush is fetched after the halo is filled, as above.
                    g.FillEllipse(halo, cx - outerR, cy - outerR, outerR * 2f, outerR * 2f);
                    var dot = cache.GetBrush(Color.FromArgb(innerAlpha, 255, 255, 255));
                    g.FillEllipse(dot, cx - innerR, cy - innerR, innerR * 2f, innerR * 2f);
                    g.DrawEllipse(ring, cx - innerR, cy - innerR, innerR * 2f, innerR * 2f);
                }
            }
        }
    }
}
