/*
 * Shows a logo image in one of two visual roots, switched by the IsCompact dependency property,
 * which defaults to false and so shows the detailed root. Both images are loaded once into static
 * fields, decoded at widths 240 and 96, and frozen so every instance can share them. If loading
 * fails, a 1x1 transparent bitmap is used instead. The constructor calls UpdateVariantVisibility
 * after InitializeComponent to apply the default value, and every later change to IsCompact calls
 * it again through OnIsCompactChanged.
 */
using System;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Shows the EVTAREL.Discuss logo in either a detailed hero or a compact variant.
/// </summary>
public partial class EvtarelLogoMark : UserControl
{
    internal const string LogoPackUri = "pack://application:,,,/EVTAREL.Discuss;component/Resources/logo.png";

    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(
        nameof(IsCompact),
        typeof(bool),
        typeof(EvtarelLogoMark),
        new PropertyMetadata(false, OnIsCompactChanged));

    /// <summary>
    /// Decoded once for the process — sidebar and welcome share the same mark,
    /// so decoding per instance (and again on every switch) is pure waste.
    /// Two renditions: welcome uses the detailed art, shell headers the compact
    /// art, each decoded small.
    /// </summary>
    public static readonly ImageSource SharedDetailedLogoSource = LoadLogo(240);
    public static readonly ImageSource SharedCompactLogoSource = LoadLogo(96);

    /// <summary>
    /// Any failure while loading is swallowed, so the static field initializers never throw; an
    /// exception there would make the whole type unusable.
    /// </summary>
    private static ImageSource LoadLogo(int decodeWidth)
    {
        try
        {
            if (!UriParser.IsKnownScheme("pack"))
                _ = PackUriHelper.UriSchemePack; // register pack scheme before constructing the absolute URI
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(LogoPackUri, UriKind.Absolute);
            // Only the width is set, so the decoder keeps the aspect ratio when it picks the
            // height.
            image.DecodePixelWidth = decodeWidth;
            // OnLoad reads all pixels during EndInit, so the bitmap is complete before it is
            // frozen and shared.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            if (image.CanFreeze) image.Freeze();
            return image;
        }
        catch
        {
            // Fallback of one fully transparent Bgra32 pixel with a stride of 4 bytes, so the
            // control still has a valid source to draw.
            var transparent = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 0 }, 4);
            transparent.Freeze();
            return transparent;
        }
    }

    public EvtarelLogoMark()
    {
        InitializeComponent();
        UpdateVariantVisibility();
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EvtarelLogoMark mark)
            mark.UpdateVariantVisibility();
    }

    private void UpdateVariantVisibility()
    {
        // The named roots are checked for null in case this runs before the XAML parts are
        // connected.
        if (DetailedHeroRoot != null)
            DetailedHeroRoot.Visibility = IsCompact ? Visibility.Collapsed : Visibility.Visible;
        if (CompactMarkRoot != null)
            CompactMarkRoot.Visibility = IsCompact ? Visibility.Visible : Visibility.Collapsed;
    }
}
