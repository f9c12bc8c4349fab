/*
 * Captures a window, a display area or (with neither) the primary screen at a target frame rate
 * on its own thread, copying the screen pixels under the area with GDI and raising
 * OnRawFrameCaptured with tight BGRA (stride = width × 4). A window's area is re-read every frame,
 * so moving it is followed; a minimized window yields no frames. Width and height are cut down to
 * even numbers for the I420 conversion. The buffer is reused for the next frame, so handlers copy
 * what they keep.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using EVTAREL.Screencast.Logging;
using EVTAREL.Screencast.UI;

namespace EVTAREL.Screencast.Capture;

public sealed class WindowCapturer : IDisposable
{
    private readonly IntPtr _hwnd;
    private readonly Rectangle? _bounds;
    private readonly object _sync = new();
    private Thread? _thread;
    private volatile bool _running;
    private volatile int _targetFps = 30;
    private byte[]? _buffer;

    /// <summary>(BGRA, width, height, stride).</summary>
    public event Action<byte[], int, int, int>? OnRawFrameCaptured;

    /// <param name="enableRemoteInteraction">Whether the remote side may drive this window; nothing in the
    /// call sends remote input, so it is only kept.</param>
    public WindowCapturer(IntPtr hwnd, Rectangle? bounds, bool enableRemoteInteraction)
    {
        _hwnd = hwnd;
        _bounds = bounds;
        EnableRemoteInteraction = enableRemoteInteraction;
    }

    public bool EnableRemoteInteraction { get; }

    /// <summary>Frames per second, clamped to 1–60; takes effect from the next frame.</summary>
    public int TargetFps
    {
        set => _targetFps = Math.Clamp(value, 1, 60);
    }

    public void Start(int fps)
    {
        lock (_sync)
        {
            TargetFps = fps;
            if (_running) return;
            _running = true;
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "EVTAREL.WindowCapturer" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_sync)
        {
            _running = false;
            thread = _thread;
            _thread = null;
        }
        if (thread != null && thread != Thread.CurrentThread) thread.Join(2000);
    }

    public void Dispose()
    {
        Stop();
        OnRawFrameCaptured = null;
    }

    private void CaptureLoop()
    {
        long nextTick = Environment.TickCount64;
        while (_running)
        {
            try
            {
                Rectangle area = ResolveArea();
                if (area.Width >= 2 && area.Height >= 2) CaptureArea(area);
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn("[WindowCapturer] Frame capture failed: " + ex.Message);
            }

            nextTick += 1000 / _targetFps;
            long wait = nextTick - Environment.TickCount64;
            if (wait > 0) Thread.Sleep((int)wait);
            else nextTick = Environment.TickCount64;
        }
    }

    /// <summary>Explicit bounds win; then the window's frame; with neither, the primary screen.</summary>
    private Rectangle ResolveArea()
    {
        if (_bounds is { Width: > 0, Height: > 0 } bounds) return bounds;
        if (_hwnd != IntPtr.Zero)
        {
            if (!Win32Interop.IsWindow(_hwnd) || Win32Interop.IsIconic(_hwnd)) return Rectangle.Empty;
            return Win32Interop.GetAccurateWindowBounds(_hwnd);
        }
        return System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
    }

    private void CaptureArea(Rectangle area)
    {
        int width = area.Width & ~1;
        int height = area.Height & ~1;
        int stride = width * 4;
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(area.Left, area.Top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
        }
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            if (_buffer == null || _buffer.Length != stride * height) _buffer = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, _buffer, y * stride, stride);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        OnRawFrameCaptured?.Invoke(_buffer, width, height, stride);
    }
}
