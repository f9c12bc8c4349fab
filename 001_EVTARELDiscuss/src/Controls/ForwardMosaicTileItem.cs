/*
 * One tile of the forward overlay's media mosaic: the forwarded message's preview bitmap (full
 * thumbnail or its blur placeholder), whether it is a video, the aspect ratio TelegramAlbumMosaicPanel
 * lays it out by, and the "+N" text the last tile shows when more messages are forwarded than fit.
 */
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Controls;

public sealed class ForwardMosaicTileItem
{
    public long MessageId { get; init; }
    public BitmapSource? PreviewBitmap { get; init; }
    public bool IsVideoMedia { get; init; }
    public double EffectiveMediaAspectRatio { get; init; } = 1.333;
    public string OverflowText { get; init; } = string.Empty;
}
