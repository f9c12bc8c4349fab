/*
 * Paints one colour emoji drawing, scaled uniformly and centred in the element's box, and keeps it
 * current when its text changes. Setting Emoji resolves SourceImage through the shared engine.
 * While the engine is warming up, an emoji cluster stays blank, and a one-shot FontLoaded handler
 * stored in _pendingFontLoadedHandler resolves it later on the glyph's dispatcher. A new Emoji
 * value or Unloaded removes that handler, so each glyph has at most one. OnRender caches the
 * fitting transform per drawing and size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Draws a <see cref="DrawingImage"/> from <see cref="ColorEmojiEngine"/> via a custom <see cref="OnRender"/> override,
/// scaled to fit and centered inside the element.
/// </summary>
public sealed class ColorEmojiVectorGlyph : FrameworkElement
{
    public static readonly DependencyProperty SourceImageProperty =
        DependencyProperty.Register(
            nameof(SourceImage),
            typeof(DrawingImage),
            typeof(ColorEmojiVectorGlyph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EmojiProperty =
        DependencyProperty.Register(
            nameof(Emoji),
            typeof(string),
            typeof(ColorEmojiVectorGlyph),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, OnEmojiChanged));

    /// <summary>
    /// Holds at most one pending handler; it is cleared when the handler fires, when Emoji changes,
    /// or on Unloaded.
    /// </summary>
    private EventHandler? _pendingFontLoadedHandler;
    /// <summary>Transform cached for the last drawing and size; rebuilt when either changes.</summary>
    private Drawing? _cachedTransformDrawing;
    private double _cachedTransformW;
    private double _cachedTransformH;
    private MatrixTransform? _cachedMatrixTransform;

    public ColorEmojiVectorGlyph()
    {
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // The glyph is decoration only, so the mouse reaches whatever lies beneath it.
        IsHitTestVisible = false;
        Unloaded += OnGlyphUnloaded;
        Loaded += OnGlyphLoaded;
    }

    private void OnGlyphUnloaded(object sender, RoutedEventArgs e) => DetachPendingFontLoaded();

    private void OnGlyphLoaded(object sender, RoutedEventArgs e)
    {
        string emoji = Emoji;
        if (_pendingFontLoadedHandler == null && SourceImage == null && !string.IsNullOrEmpty(emoji))
            OnEmojiChanged(this, new DependencyPropertyChangedEventArgs(EmojiProperty, emoji, emoji));
    }

    private void DetachPendingFontLoaded()
    {
        EventHandler? h = _pendingFontLoadedHandler;
        if (h != null)
        {
            _pendingFontLoadedHandler = null;
            ColorEmojiEngine.Instance.FontLoaded -= h;
        }
    }

    public DrawingImage? SourceImage
    {
        get => (DrawingImage?)GetValue(SourceImageProperty);
        set => SetValue(SourceImageProperty, value);
    }

    public string Emoji
    {
        get => (string)(GetValue(EmojiProperty));
        set => SetValue(EmojiProperty, value);
    }

    private static void OnEmojiChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ColorEmojiVectorGlyph glyph) return;
        // Any earlier wait is dropped first, so only the current value keeps a handler.
        glyph.DetachPendingFontLoaded();
        if (e.NewValue is not string emoji || string.IsNullOrEmpty(emoji))
        {
            glyph.SourceImage = null;
            return;
        }

        ColorEmojiEngine engine = ColorEmojiEngine.Instance;

        // While the engine is still warming up, emoji clusters stay blank and repaint on FontLoaded;
        // other text is resolved right away.
        if (engine.IsWarmingUp && ColorEmojiEngine.LooksLikeEmojiCluster(emoji))
        {
            glyph.SourceImage = null;
            EventHandler? h = null;
            // The handler unsubscribes itself and re-reads glyph.Emoji on the glyph's dispatcher,
            // so it paints whatever value is current when the font arrives.
            h = (_, _) =>
            {
                engine.FontLoaded -= h;
                _ = glyph.Dispatcher.BeginInvoke(() =>
                {
                    // The field is cleared only if it still holds this handler, so a newer handler
                    // set in the meantime is left alone.
                    if (glyph._pendingFontLoadedHandler == h) glyph._pendingFontLoadedHandler = null;
                    if (engine.TryGetDrawingImage(glyph.Emoji, out DrawingImage? loaded))
                    {
                        glyph.SourceImage = loaded;
                        glyph.InvalidateVisual();
                    }
                });
            };
            glyph._pendingFontLoadedHandler = h;
            engine.FontLoaded += h;
            if (!engine.IsWarmingUp)
            {
                // Font became ready before the handler was attached — drop the hook and paint.
                glyph.DetachPendingFontLoaded();
                glyph.SourceImage = engine.TryGetDrawingImage(emoji, out DrawingImage? ready) ? ready : null;
            }
            return;
        }

        glyph.SourceImage = engine.TryGetDrawingImage(emoji, out DrawingImage? img) ? img : null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        Drawing? drawing = SourceImage?.Drawing;
        if (drawing is null) return;

        // Before layout, ActualWidth is 0, so the explicit Width and Height are used; NaN (unset)
        // or non-positive sizes paint nothing.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;

        // Reuse the transform while the drawing and size stay the same.
        MatrixTransform? tr = _cachedMatrixTransform;
        // The transform is rebuilt when the drawing instance differs, or when either side changed
        // by more than 0.01 px.
        if (tr is null || !ReferenceEquals(_cachedTransformDrawing, drawing) || Math.Abs(_cachedTransformW - w) > 0.01 || Math.Abs(_cachedTransformH - h) > 0.01)
        {
            Rect bounds = drawing.Bounds;
            // Empty or degenerate bounds paint nothing and leave the old cache as it was.
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;

            // Uniform fit, centred and offset by the drawing's own origin: a 24×24 box with bounds
            // (0,0,72,36) gives scale 1/3, drawn size 24×12, tx 0 and ty 6.
            double scale = Math.Min(w / bounds.Width, h / bounds.Height);
            double dw = bounds.Width * scale;
            double dh = bounds.Height * scale;
            double tx = (w - dw) / 2 - bounds.Left * scale;
            double ty = (h - dh) / 2 - bounds.Top * scale;
            tr = new MatrixTransform(scale, 0, 0, scale, tx, ty);
            tr.Freeze();
            _cachedTransformDrawing = drawing;
            _cachedTransformW = w;
            _cachedTransformH = h;
            _cachedMatrixTransform = tr;
        }

        // Push and Pop bracket the draw so the transform applies only to this drawing.
        dc.PushTransform(tr);
        dc.DrawDrawing(drawing);
        dc.Pop();
    }
}
