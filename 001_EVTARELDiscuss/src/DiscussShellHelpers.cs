/*
 * Small Windows shell helpers the main window calls: the DWM frame attributes of a window and the
 * result last applied to it, revealing a file in Explorer, trimming the working set while the app
 * idles in the tray, and decoding image bytes into a bitmap off the UI thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Services;

public static class DwmBackdropHelper
{
    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x00080000;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;

    private static readonly ConditionalWeakTable<Window, StrongBox<DwmShellApplyResult>> LastResults = new();

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// The window draws its own caption buttons (WindowChrome), so the system menu style that makes
    /// DWM paint native ones is removed. Does nothing before the window has a handle.
    /// </summary>
    public static void SuppressNativeCaptionButtons(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0) return;
        var style = GetWindowLongPtr(hwnd, GWL_STYLE);
        if ((style & WS_SYSMENU) != 0)
            SetWindowLongPtr(hwnd, GWL_STYLE, style & ~(nint)WS_SYSMENU);
    }

    /// <summary>
    /// Asks DWM for a dark or light frame and rounded corners and records what it accepted, so
    /// GetLastResult can tell the window whether it still needs its own 1-pixel frame.
    /// </summary>
    public static DwmShellApplyResult Apply(Window window, bool isDark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        var result = new DwmShellApplyResult(false, false, false);
        if (hwnd != 0)
        {
            try
            {
                int dark = isDark ? 1 : 0;
                int corner = DWMWCP_ROUND;
                bool darkOk = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) == 0;
                bool roundOk = DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int)) == 0;
                result = new DwmShellApplyResult(darkOk, roundOk, false);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                DiscussDiagnosticLogger.TraceSwallowed("dwm", "apply", ex);
            }
        }

        LastResults.AddOrUpdate(window, new StrongBox<DwmShellApplyResult>(result));
        return result;
    }

    /// <summary>The result of the last Apply for this window; all false if none ran.</summary>
    public static DwmShellApplyResult GetLastResult(Window window)
        => LastResults.TryGetValue(window, out var box) ? box.Value : new DwmShellApplyResult(false, false, false);
}

public static class ExplorerShellHelper
{
    /// <summary>Opens Explorer with the file selected; false when the file is gone or Explorer cannot start.</summary>
    public static bool TryRevealFileInExplorer(string? fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return false;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + fullPath + "\"") { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("shell", "reveal_in_explorer", ex);
            return false;
        }
    }
}

public static class ProcessMemoryTrimmer
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(nint hProcess, nint dwMinimumWorkingSetSize, nint dwMaximumWorkingSetSize);

    /// <summary>
    /// Collects the managed heap (compacting the large-object heap when aggressive) and lets
    /// Windows page out the working set. Without explicit limits the working set is emptied
    /// (-1, -1). Returns false when the trim call fails; the reason goes to log when given.
    /// </summary>
    public static bool TryTrimBackgroundWorkingSet(bool aggressive, long? minWorkingSetBytes, long? maxWorkingSetBytes, Action<string>? log)
    {
        try
        {
            if (aggressive)
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: aggressive, compacting: aggressive);
            using var process = Process.GetCurrentProcess();
            bool ok = SetProcessWorkingSetSize(process.Handle,
                minWorkingSetBytes.HasValue ? (nint)minWorkingSetBytes.Value : -1,
                maxWorkingSetBytes.HasValue ? (nint)maxWorkingSetBytes.Value : -1);
            if (!ok) log?.Invoke("SetProcessWorkingSetSize failed: " + Marshal.GetLastWin32Error());
            return ok;
        }
        catch (Exception ex)
        {
            log?.Invoke(ex.Message);
            return false;
        }
    }
}

public static class DiscussMediaHelper
{
    /// <summary>Decodes the bytes fully (the stream is not kept) into a frozen bitmap usable on any thread.</summary>
    public static BitmapSource CreateBitmapSourceFromBytes(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
