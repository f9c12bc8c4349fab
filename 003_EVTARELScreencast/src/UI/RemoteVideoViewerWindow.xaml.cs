/*
 * Shows the call's video: one tile per remote peer (BGR24 frames decoded by the engine) and, while
 * the local webcam runs, a "You" tile with the camera preview (BGRA). Frame updates arrive on the
 * RTP or camera threads, so each one copies its pixels and is drawn on the UI thread; a tile whose
 * previous frame is still waiting to be drawn takes only the newest one. The header shows the peer
 * name, the Good/Fair/Poor badge and, with two or more cameras running, a switch-camera button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Screencast.WebRtc;

namespace EVTAREL.Screencast.UI;

public partial class RemoteVideoViewerWindow : Window
{
    /// <summary>Largest accepted frame side; VP8 allows 16383, a call never sends more than 4K.</summary>
    private const int MaxFrameSide = 4096;
    private const string LocalTileKey = "\u0000local";

    private static readonly SolidColorBrush GoodBgBrush = CreateFrozenBrush(236, 253, 245);
    private static readonly SolidColorBrush GoodDotBrush = CreateFrozenBrush(16, 185, 129);
    private static readonly SolidColorBrush GoodTextBrush = CreateFrozenBrush(5, 150, 105);
    private static readonly SolidColorBrush FairBgBrush = CreateFrozenBrush(254, 243, 199);
    private static readonly SolidColorBrush FairDotBrush = CreateFrozenBrush(245, 158, 11);
    private static readonly SolidColorBrush FairTextBrush = CreateFrozenBrush(180, 83, 9);
    private static readonly SolidColorBrush PoorBgBrush = CreateFrozenBrush(254, 226, 226);
    private static readonly SolidColorBrush PoorDotBrush = CreateFrozenBrush(239, 68, 68);
    private static readonly SolidColorBrush PoorTextBrush = CreateFrozenBrush(185, 28, 28);

    /// <summary>Tiles by peer key (case-insensitive); touched only on the UI thread.</summary>
    private readonly Dictionary<string, VideoTile> _tiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Newest frame per tile not yet drawn; guarded by itself.</summary>
    private readonly Dictionary<string, PendingFrame> _pending = new(StringComparer.OrdinalIgnoreCase);
    private string? _defaultPeerName;

    public event Action? SwitchCameraRequested;

    public RemoteVideoViewerWindow(string? peerName)
    {
        InitializeComponent();
        _defaultPeerName = string.IsNullOrWhiteSpace(peerName) ? null : peerName.Trim();
        SetRemotePeerName(_defaultPeerName ?? "Remote");
    }

    /// <summary>
    /// Both sides must be 1..4096; expectedLength is the tight BGR24 size w×h×3 (1920×1080 gives
    /// 6,220,800).
    /// </summary>
    public static bool TryValidateBgr24Dimensions(int w, int h, out int expectedLength)
    {
        expectedLength = 0;
        if (w <= 0 || h <= 0 || w > MaxFrameSide || h > MaxFrameSide) return false;
        expectedLength = w * h * 3;
        return true;
    }

    /// <summary>One decoded remote frame (tight BGR24). Safe from any thread.</summary>
    public void UpdateFrame(byte[] bgr24, int w, int h, string? peer)
    {
        if (bgr24 == null || !TryValidateBgr24Dimensions(w, h, out int length) || bgr24.Length < length) return;
        string key = string.IsNullOrWhiteSpace(peer) ? (_defaultPeerName ?? "Remote") : peer.Trim();
        QueueFrame(key, bgr24, w, h, w * 3, PixelFormats.Bgr24, key);
    }

    /// <summary>The local camera preview, BGRA with the given stride. Safe from any thread.</summary>
    public void UpdateLocalPreviewFrame(byte[] bgra, int w, int h, int stride)
    {
        if (bgra == null || w <= 0 || h <= 0 || w > MaxFrameSide || h > MaxFrameSide || stride < w * 4) return;
        if (bgra.Length < (long)stride * h) return;
        QueueFrame(LocalTileKey, bgra, w, h, stride, PixelFormats.Bgr32, "You");
    }

    public void UpdateNetworkQuality(CallNetworkQualitySnapshot? snap)
    {
        if (snap is null) return;
        RunOnUi(() =>
        {
            var (bgBrush, dotBrush, textBrush) = snap.Quality switch
            {
                CallSignalQuality.Fair => (FairBgBrush, FairDotBrush, FairTextBrush),
                CallSignalQuality.Poor => (PoorBgBrush, PoorDotBrush, PoorTextBrush),
                _ => (GoodBgBrush, GoodDotBrush, GoodTextBrush)
            };
            BadgeSignalQuality.Background = bgBrush;
            SignalDot.Fill = dotBrush;
            TxtSignalQuality.Foreground = textBrush;
            TxtSignalQuality.Text = snap.QualityLabel;
            BadgeSignalQuality.ToolTip = snap.TooltipText;
        });
    }

    /// <summary>Shows or drops the "You" tile and the switch-camera button.</summary>
    public void SetLocalWebcamState(bool active, int camCount)
    {
        RunOnUi(() =>
        {
            BtnSwitchCamera.Visibility = App.ShouldShowCameraSwitchButton(active, camCount) ? Visibility.Visible : Visibility.Collapsed;
            if (!active) RemoveTile(LocalTileKey);
        });
    }

    /// <summary>Drops every remote tile; the local preview stays while the webcam runs.</summary>
    public void ClearFrame()
    {
        RunOnUi(() =>
        {
            foreach (string key in new List<string>(_tiles.Keys))
            {
                if (key != LocalTileKey) RemoveTile(key);
            }
        });
    }

    public void RemovePeerFrame(string peer)
    {
        if (string.IsNullOrWhiteSpace(peer)) return;
        RunOnUi(() => RemoveTile(peer.Trim()));
    }

    public void SetRemotePeerName(string peerName)
    {
        if (string.IsNullOrWhiteSpace(peerName)) return;
        RunOnUi(() =>
        {
            _defaultPeerName ??= peerName.Trim();
            TxtPeerName.Text = peerName.Trim();
            Title = "EVTAREL Call — " + peerName.Trim();
        });
    }

    /// <summary>Closes the window from the host; callable from any thread.</summary>
    public void AllowCloseAndClose()
    {
        RunOnUi(() =>
        {
            try { Close(); } catch (InvalidOperationException) { /* already closing */ }
        });
    }

    private void BtnSwitchCamera_Click(object sender, RoutedEventArgs e)
    {
        SwitchCameraRequested?.Invoke();
    }

    private void QueueFrame(string key, byte[] pixels, int w, int h, int stride, PixelFormat format, string label)
    {
        // The caller may reuse its buffer as soon as this returns, so the pixels are copied here.
        byte[] copy = new byte[stride * h];
        Buffer.BlockCopy(pixels, 0, copy, 0, copy.Length);
        bool drawQueued;
        lock (_pending)
        {
            drawQueued = _pending.ContainsKey(key);
            _pending[key] = new PendingFrame(copy, w, h, stride, format, label);
        }
        if (drawQueued) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(new Action(() => DrawPending(key)));
    }

    private void DrawPending(string key)
    {
        PendingFrame? frame;
        lock (_pending)
        {
            if (!_pending.Remove(key, out frame)) return;
        }
        if (!_tiles.TryGetValue(key, out VideoTile? tile))
        {
            tile = new VideoTile(frame.Label);
            _tiles[key] = tile;
            TileGrid.Children.Add(tile.Root);
            LayoutTiles();
        }
        tile.Draw(frame);
    }

    private void RemoveTile(string key)
    {
        lock (_pending) _pending.Remove(key);
        if (!_tiles.Remove(key, out VideoTile? tile)) return;
        TileGrid.Children.Remove(tile.Root);
        LayoutTiles();
    }

    private void LayoutTiles()
    {
        int count = TileGrid.Children.Count;
        TileGrid.Columns = count <= 1 ? 1 : count <= 4 ? 2 : 3;
        TxtWaiting.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RunOnUi(Action action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        if (Dispatcher.CheckAccess()) { action(); return; }
        Dispatcher.BeginInvoke(action);
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private sealed record PendingFrame(byte[] Pixels, int Width, int Height, int Stride, PixelFormat Format, string Label);

    /// <summary>One peer's picture with its name underneath; the bitmap is rebuilt when the size changes.</summary>
    private sealed class VideoTile
    {
        private readonly Image _image = new() { Stretch = Stretch.Uniform };
        private WriteableBitmap? _bitmap;

        internal VideoTile(string label)
        {
            var name = new TextBlock
            {
                Text = label,
                Foreground = Brushes.White,
                Margin = new Thickness(8, 4, 8, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var panel = new DockPanel();
            DockPanel.SetDock(name, Dock.Bottom);
            panel.Children.Add(name);
            panel.Children.Add(_image);
            Root = new Border
            {
                Background = Brushes.Black,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4),
                Child = panel,
            };
        }

        internal Border Root { get; }

        internal void Draw(PendingFrame frame)
        {
            if (_bitmap == null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height || _bitmap.Format != frame.Format)
            {
                _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, frame.Format, null);
                _image.Source = _bitmap;
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
        }
    }
}
