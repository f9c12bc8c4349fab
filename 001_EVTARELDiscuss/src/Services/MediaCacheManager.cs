namespace EVTAREL.Discuss.Services;

public sealed partial class MediaCacheManager
{
    /// <summary>The groups the download settings can clear one by one (the button tags name them).</summary>
    public enum MediaCacheCategory
    {
        Photos,
        Videos,
        Docs,
        Voice
    }

    /// <summary>Bytes held per category for the current account, plus the message database.</summary>
    public sealed record StorageBreakdownSnapshot(long PhotosBytes, long VideosBytes, long DocsBytes, long VoiceBytes, long OtherBytes, long DatabaseBytes)
    {
        public long MediaBytes => PhotosBytes + VideosBytes + DocsBytes + VoiceBytes + OtherBytes;
        public long TotalBytes => MediaBytes + DatabaseBytes;
    }
}
