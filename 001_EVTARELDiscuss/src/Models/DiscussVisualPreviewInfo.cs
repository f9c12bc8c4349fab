/*
 * Bundles the image sources of one visual preview: an optional cached bitmap, a remote URL and a
 * local path. HasAnySource is true when any one of the three is usable.
 */
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Models
{
    public readonly record struct DiscussVisualPreviewInfo(
        BitmapSource? CachedBitmap,
        bool IsVideo,
        string Url,
        string LocalPath,
        bool IsExternalPreview)
    {
        public bool HasAnySource =>
            CachedBitmap != null ||
            !string.IsNullOrWhiteSpace(Url) ||
            !string.IsNullOrWhiteSpace(LocalPath);
    }
}
