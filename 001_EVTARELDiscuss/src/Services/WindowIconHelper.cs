/*
 * Gives each WPF window a managed icon plus native small and big icons sized for its DPI. The ICO
 * resource is decoded once, lazily, into frozen 32-bit frames that every window shares. Attach
 * picks frames through SelectBestFrame, turns them into icon handles with CreateIconHandle, and
 * sends them to the window handle once it exists and again whenever the DPI changes. Each attached
 * window keeps its current handles in closure variables and destroys them when they are replaced
 * or when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// DPI-aware native window icons: decode the full ICO multi-frame set and push HICONs at
/// the WM_SETICON slots (ICON_SMALL/ICON_BIG) sized for the window's effective DPI,
/// built through System.Drawing.Bitmap.GetHicon.
/// </summary>
public static class WindowIconHelper
{
    private const int WmSetIcon = 0x80;
    private static readonly IntPtr IconSmall = IntPtr.Zero;
    private static readonly IntPtr IconBig = new(1);

    private static readonly Uri LogoIcoUri = new(
        "pack://application:,,,/EVTAREL.Discuss;component/Resources/logo.ico",
        UriKind.Absolute);

    /// <summary>
    /// Decoded on first use and shared by all windows; a failed load leaves an empty list for the
    /// life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BitmapSource>> CachedFrames =
        new(LoadFramesSafe);

    /// <summary>
    /// System metric indices queried per DPI for the big and small icon widths.
    /// </summary>
    private const int SmCxIcon = 11;
    private const int SmCxSmIcon = 49;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int nIndex, uint dpi);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static void Attach(Window? window)
    {
        if (window is null) return;

        // The managed Icon is set before the early return below, so every window gets at least
        // that icon.
        var frames = CachedFrames.Value;
        var fallback = SelectBestFrame(frames, 32) ?? SelectBestFrame(frames, 48);
        if (fallback is not null)
            window.Icon = fallback;

        // A window hidden from the taskbar and drawn without chrome has nowhere to show a native
        // icon.
        if (!window.ShowInTaskbar && window.WindowStyle == WindowStyle.None)
            return;

        // The handles this window currently owns. They are captured by the local functions, so
        // each Attach call tracks its own pair.
        IntPtr ownedSmall = IntPtr.Zero, ownedBig = IntPtr.Zero;

        void SetNativeIcons(uint? explicitDpi = null)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero || frames.Count == 0)
                return;

            // Without an explicit value the DPI is read from the window; the metrics fall back to
            // 16 and 32 pixels when the system returns nothing usable.
            var dpi = explicitDpi ?? TryGetWindowDpi(hwnd);
            var cxSmall = GetIconMetric(SmCxSmIcon, dpi, 16);
            var cxBig = GetIconMetric(SmCxIcon, dpi, 32);

            var smallHandle = CreateIconHandle(SelectBestFrame(frames, cxSmall));
            var bigHandle = CreateIconHandle(SelectBestFrame(frames, cxBig));

            // The new handle is sent before the old one is destroyed, so the window never refers
            // to a freed icon. A zero handle leaves the current icon in place.
            if (smallHandle != IntPtr.Zero)
            {
                SendMessage(hwnd, WmSetIcon, IconSmall, smallHandle);
                if (ownedSmall != IntPtr.Zero && ownedSmall != smallHandle)
                    DestroyIcon(ownedSmall);
                ownedSmall = smallHandle;
            }
            if (bigHandle != IntPtr.Zero)
            {
                SendMessage(hwnd, WmSetIcon, IconBig, bigHandle);
                if (ownedBig != IntPtr.Zero && ownedBig != bigHandle)
                    DestroyIcon(ownedBig);
                ownedBig = bigHandle;
            }
        }

        void OnSourceInitialized(object? s, EventArgs? e) => SetNativeIcons();

        void OnDpiChanged(object? s, DpiChangedEventArgs args)
        {
            // A DpiScaleX of 1.5 gives 144; anything below 96 is raised to 96.
            var newWindowDpi = (uint)Math.Max(96, Math.Round(args.NewDpi.DpiScaleX * 96.0));
            SetNativeIcons(newWindowDpi);
        }

        void OnClosed(object? s, EventArgs? e)
        {
            if (ownedSmall != IntPtr.Zero) { DestroyIcon(ownedSmall); ownedSmall = IntPtr.Zero; }
            if (ownedBig != IntPtr.Zero) { DestroyIcon(ownedBig); ownedBig = IntPtr.Zero; }
        }

        // If the window handle already exists, the icons are set now; otherwise they wait for
        // SourceInitialized.
        if (PresentationSource.FromVisual(window) is not null)
            SetNativeIcons();
        else
            window.SourceInitialized += OnSourceInitialized;
        window.DpiChanged += OnDpiChanged;
        window.Closed += OnClosed;
    }

    /// <summary>
    /// Picks the decoded ICO frame closest to <paramref name="targetPx"/> (prefers an exact
    /// match, then the smallest frame that is still >= target, then the largest available).
    /// </summary>
    public static BitmapSource? SelectBestFrame(IEnumerable<BitmapSource>? frames, int targetPx)
    {
        if (frames is null) return null;
        var list = frames.Where(f => f is not null && f.PixelWidth > 0 && f.PixelHeight > 0).ToList();
        if (list.Count == 0) return null;

        var exact = list.FirstOrDefault(f => f.PixelWidth == targetPx && f.PixelHeight == targetPx);
        if (exact is not null) return exact;

        // Example: with frames of 16, 32, 48 and 256 pixels, a target of 24 gives 32, and a target
        // of 300 falls through to 256. This step compares width only, unlike the exact match.
        var bigEnough = list
            .Where(f => f.PixelWidth >= targetPx)
            .OrderBy(f => f.PixelWidth)
            .FirstOrDefault();
        if (bigEnough is not null) return bigEnough;

        return list.OrderByDescending(f => f.PixelWidth).FirstOrDefault();
    }

    private static IReadOnlyList<BitmapSource> LoadFramesSafe()
    {
        try
        {
            // Reading PackUriHelper.UriSchemePack makes the pack scheme known when nothing has
            // registered it yet.
            if (!UriParser.IsKnownScheme("pack")) _ = PackUriHelper.UriSchemePack;
            var decoder = new IconBitmapDecoder(LogoIcoUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frames = new List<BitmapSource>(decoder.Frames.Count);
            foreach (var frame in decoder.Frames)
            {
                if (frame is null || frame.PixelWidth <= 0 || frame.PixelHeight <= 0) continue;
                // Every frame is converted to Bgra32 and copied into a new 96-DPI bitmap, which
                // detaches it from the decoder; freezing it lets any thread read it.
                var source = frame.Format == PixelFormats.Bgra32
                    ? (BitmapSource)frame
                    : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                var w = source.PixelWidth;
                var h = source.PixelHeight;
                // Four bytes per pixel: a 32-pixel frame has a 128-byte stride and a 4096-byte
                // buffer.
                var stride = w * 4;
                var pixels = new byte[h * stride];
                source.CopyPixels(pixels, stride, 0);
                var rgba = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
                rgba.Freeze();
                frames.Add(rgba);
            }
            return frames;
        }
        catch
        {
            // Any decoding failure yields no frames, which Attach treats as nothing to set.
            return Array.Empty<BitmapSource>();
        }
    }

    private static uint TryGetWindowDpi(IntPtr hwnd)
    {
        try
        {
            var dpi = GetDpiForWindow(hwnd);
            // Zero, or any value below 96, falls back to 96.
            if (dpi >= 96) return dpi;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("ui", "try_get_window_dpi", ex);
        }
        return 96;
    }

    /// <summary>
    /// Tries the per-DPI metric, then the system-wide one, then the given fallback; a zero or
    /// negative result counts as a failure.
    /// </summary>
    private static int GetIconMetric(int smIndex, uint dpi, int fallback)
    {
        try
        {
            var value = GetSystemMetricsForDpi(smIndex, dpi);
            if (value > 0) return value;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("ui", "get_icon_metric", ex);
        }
        try
        {
            var value = GetSystemMetrics(smIndex);
            if (value > 0) return value;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("ui", "get_icon_metric_2", ex);
        }
        return fallback;
    }

    /// <summary>
    /// Returns a new icon handle that the caller must destroy, or zero for a null frame or any
    /// failure.
    /// </summary>
    private static IntPtr CreateIconHandle(BitmapSource? frame)
    {
        if (frame is null) return IntPtr.Zero;
        try
        {
            var src = frame.Format == PixelFormats.Bgra32
                ? frame
                : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var w = src.PixelWidth;
            var h = src.PixelHeight;
            var stride = w * 4;
            var pixels = new byte[h * stride];
            src.CopyPixels(pixels, stride, 0);

            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < h; y++)
                {
                    // Rows are copied one at a time because the bitmap's stride may differ from
                    // the packed source stride.
                    Marshal.Copy(pixels, y * stride, data.Scan0 + y * data.Stride, stride);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            // The icon handle does not depend on the bitmap, so disposing the bitmap afterwards
            // leaves it valid.
            return bmp.GetHicon();
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
}
