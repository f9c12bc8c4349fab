/*
 * The per-account attachment and thumbnail cache of Discuss. Downloaded attachments are kept under
 * <cache>/Media/<account hash>/ encrypted at rest in the MediaVault format (MediaVaultCrypto) with the
 * account's key from MediaVaultKeyStore (DPAPI-wrapped under <cache>/Media/Keys). Opening a file
 * decrypts a readable copy into a per-user temp folder that is wiped on lock and exit; saving
 * decrypts to the user's chosen place. Decoded thumbnails are held in a small in-memory LRU. The
 * static rules say which files may be played, opened, saved, and mark files with the web zone.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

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

    private const int MaxMemoryThumbnails = 400;
    private const long MaxThumbnailSourceBytes = 40L * 1024 * 1024;
    private static readonly HashSet<string> PhotoExt = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".jfif", ".png", ".webp", ".gif", ".bmp", ".heic", ".heif", ".tif", ".tiff", ".avif" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi", ".3gp" };
    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".amr", ".caf", ".3ga", ".flac" };

    private readonly string _rootDir;
    private readonly string _keysDir;
    private readonly string _openDir;
    private readonly MediaVaultKeyStore _keyStore = new();
    private readonly object _sync = new();
    private readonly LinkedList<string> _lru = new();
    private readonly Dictionary<string, (BitmapSource Bitmap, LinkedListNode<string> Node)> _memory = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task<string?>> _inflight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _openCopies = new(StringComparer.OrdinalIgnoreCase);
    private string _accountKey = "anon";
    private string _accountDir;
    private string? _stagedDir;

    public MediaCacheManager(string rootDir)
    {
        _rootDir = Path.GetFullPath(rootDir);
        _keysDir = Path.Combine(_rootDir, "Keys");
        _openDir = Path.Combine(Path.GetTempPath(), "EVTAREL.Discuss", "Open");
        _accountDir = Path.Combine(_rootDir, ScopeFolder(_accountKey));
    }

    /// <summary>The current account's encrypted file folder.</summary>
    public string CurrentMediaDirectory => _accountDir;

    /// <summary>Switches to another account's folder and key (and its staged-uploads folder); memory thumbnails are dropped.</summary>
    public void SetAccountScope(string accountKey, string? stagedUploadsDir)
    {
        lock (_sync)
        {
            _accountKey = string.IsNullOrWhiteSpace(accountKey) ? "anon" : accountKey.Trim();
            _accountDir = Path.Combine(_rootDir, ScopeFolder(_accountKey));
            _stagedDir = string.IsNullOrWhiteSpace(stagedUploadsDir) ? null : Path.GetFullPath(stagedUploadsDir);
        }
        _inflight.Clear();
        ClearMemoryCache();
    }

    private static string ScopeFolder(string accountKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountKey.ToLowerInvariant())))[..24].ToLowerInvariant();

    private byte[] Key() => _keyStore.GetOrCreateKey(_keysDir, _accountKey);

    /// <summary>Where a URL's file is kept: a hash of the canonical URL plus the file's safe extension.</summary>
    private string CachePathFor(string mediaUrl, string? fileNameHint, DiscussApiClient api)
    {
        var canonical = api.ResolveAbsoluteUrl(mediaUrl);
        if (string.IsNullOrWhiteSpace(canonical)) canonical = mediaUrl.Trim();
        var q = canonical.IndexOfAny(new[] { '?', '#' });
        var stable = q > 0 ? canonical[..q] : canonical;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stable))).ToLowerInvariant();
        var ext = DiscussAttachmentPolicy.NormalizeExtension(ExtractOriginalFileName(fileNameHint, mediaUrl));
        if (string.IsNullOrEmpty(ext) || DiscussAttachmentPolicy.IsBlockedExecutableExtension(ext)) ext = ".bin";
        return Path.Combine(_accountDir, hash + ext);
    }

    public string? TryGetExistingCachedFilePath(string? mediaUrl, string? fileName, DiscussApiClient api)
    {
        if (string.IsNullOrWhiteSpace(mediaUrl)) return null;
        var path = CachePathFor(mediaUrl, fileName, api);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The encrypted cache file of the URL, downloaded (resumable, with progress) when missing; one
    /// download per file at a time. Null when the download failed.
    /// </summary>
    public Task<string?> EnsureCachedFileAsync(string mediaUrl, string? fileNameHint, DiscussApiClient api,
        CancellationToken ct = default, IProgress<(long BytesReceived, long? TotalBytes)>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(mediaUrl)) return Task.FromResult<string?>(null);
        var path = CachePathFor(mediaUrl, fileNameHint, api);
        if (File.Exists(path)) { Touch(path); return Task.FromResult<string?>(path); }
        return _inflight.GetOrAdd(path, p => DownloadToCacheAsync(api.ResolveAbsoluteUrl(mediaUrl) is { Length: > 0 } u ? u : mediaUrl, p, api, progress, ct));
    }

    private async Task<string?> DownloadToCacheAsync(string url, string path, DiscussApiClient api,
        IProgress<(long, long?)>? progress, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var plain = path + ".dl";
            var (ok, _) = await api.DownloadAuthenticatedToFileAsync(url, plain, DiscussApiClient.MaxMediaDownloadBytes, false, progress, ct).ConfigureAwait(false);
            if (!ok || !File.Exists(plain)) return null;
            EncryptInto(plain, path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "download_to_cache", ex);
            return null;
        }
        finally
        {
            _inflight.TryRemove(path, out _);
        }
    }

    private void EncryptInto(string plainPath, string vaultPath)
    {
        var tmp = vaultPath + ".enc";
        MediaVaultCrypto.EncryptFileToFile(plainPath, tmp, Key());
        File.Move(tmp, vaultPath, true);
        TryDelete(plainPath);
    }

    /// <summary>Puts a file the user just sent into the cache under the URL the server gave it, so it never downloads again.</summary>
    public void SeedCachedFileFromLocal(string mediaUrl, string? fileName, string localPath, DiscussApiClient api)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(mediaUrl) || !File.Exists(localPath)) return;
            var path = CachePathFor(mediaUrl, fileName, api);
            if (File.Exists(path)) return;
            Directory.CreateDirectory(_accountDir);
            var tmp = path + ".enc";
            MediaVaultCrypto.EncryptFileToFile(localPath, tmp, Key());
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "seed_cached_file", ex);
        }
    }

    /// <summary>The file's bytes, decrypted when it is a vault file.</summary>
    private byte[] ReadPlainBytes(string path, long max)
        => MediaVaultCrypto.IsEncryptedVaultFile(path) ? MediaVaultCrypto.DecryptFileToBytesBounded(path, Key(), max) : ReadBounded(path, max);

    private static byte[] ReadBounded(string path, long max)
    {
        var len = new FileInfo(path).Length;
        if (len > max) throw new InvalidDataException("File is larger than allowed.");
        return File.ReadAllBytes(path);
    }

    private static string ThumbKey(string? url, string? local, int width) => "t|" + (url ?? string.Empty) + "|" + (local ?? string.Empty) + "|" + width;
    private static string ExternalKey(string url) => "x|" + url;

    public BitmapSource? TryGetMemoryCachedThumbnail(string? mediaUrl, string? localPath, DiscussApiClient api, int maxPixelWidth = 320)
        => FromMemory(ThumbKey(mediaUrl, localPath, maxPixelWidth));

    public BitmapSource? TryGetMemoryCachedExternalPreviewThumbnail(string? imageUrl)
        => string.IsNullOrWhiteSpace(imageUrl) ? null : FromMemory(ExternalKey(imageUrl));

    /// <summary>
    /// A thumbnail at most maxPixelWidth wide: from memory, from the local file, from the cache,
    /// else downloaded (and then kept encrypted in the cache). Null when nothing decodes.
    /// </summary>
    public async Task<BitmapSource?> GetOrLoadThumbnailAsync(string? mediaUrl, string? localPath, DiscussApiClient api,
        CancellationToken ct = default, IProgress<(long downloadedBytes, long? totalBytes)>? progress = null, int maxPixelWidth = 320)
    {
        var key = ThumbKey(mediaUrl, localPath, maxPixelWidth);
        var hit = FromMemory(key);
        if (hit != null) return hit;
        var bmp = await Task.Run(async () =>
        {
            byte[]? bytes = null;
            if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                bytes = ReadPlainBytes(localPath, MaxThumbnailSourceBytes);
            else if (!string.IsNullOrWhiteSpace(mediaUrl))
            {
                var cached = TryGetExistingCachedFilePath(mediaUrl, null, api);
                if (cached != null)
                    bytes = ReadPlainBytes(cached, MaxThumbnailSourceBytes);
                else
                {
                    bytes = await api.FetchAuthenticatedBytesAsync(mediaUrl, ct, MaxThumbnailSourceBytes,
                        progress == null ? null : new Progress<(long Read, long? Total)>(p => progress.Report(p))).ConfigureAwait(false);
                    if (bytes != null) StoreBytes(CachePathFor(mediaUrl, null, api), bytes);
                }
            }
            return bytes == null ? null : DecodeBoundedBitmapFromBytes(bytes, maxPixelWidth);
        }, ct).ConfigureAwait(false);
        if (bmp != null) ToMemory(key, bmp);
        return bmp;
    }

    /// <summary>The whole image (bounded to 4096 px) of an attachment, from the local file or the cache (downloading when needed).</summary>
    public async Task<BitmapSource?> GetOrLoadFullImageAsync(string? mediaUrl, string? localPath, string? fileName, DiscussApiClient api, CancellationToken ct = default)
    {
        string? path = !string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath) ? localPath
            : string.IsNullOrWhiteSpace(mediaUrl) ? null
            : await EnsureCachedFileAsync(mediaUrl, fileName, api, ct).ConfigureAwait(false);
        if (path == null) return null;
        return await Task.Run(() => DecodeBoundedBitmapFromBytes(ReadPlainBytes(path, DiscussApiClient.MaxMediaDownloadBytes), 4096), ct).ConfigureAwait(false);
    }

    /// <summary>A link preview's image fetched through the server's proxy, held in memory only.</summary>
    public async Task<BitmapSource?> GetOrLoadExternalPreviewThumbnailAsync(string imageUrl, DiscussApiClient api, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(imageUrl)) return null;
        var hit = TryGetMemoryCachedExternalPreviewThumbnail(imageUrl);
        if (hit != null) return hit;
        var bytes = await api.FetchExternalPreviewImageBytesAsync(imageUrl, ct).ConfigureAwait(false);
        if (bytes == null) return null;
        var bmp = await Task.Run(() => DecodeBoundedBitmapFromBytes(bytes, 480), ct).ConfigureAwait(false);
        if (bmp != null) ToMemory(ExternalKey(imageUrl), bmp);
        return bmp;
    }

    /// <summary>Pixel size of a local image and a tiny JPEG of it (base64) as the blurred placeholder; zeros when unreadable.</summary>
    public (int Width, int Height, string BlurThumbB64) ExtractLocalImagePreviewMeta(string? localPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return (0, 0, string.Empty);
            var bytes = ReadPlainBytes(localPath, MaxThumbnailSourceBytes);
            using var ms = new MemoryStream(bytes);
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames[0];
            var tiny = DecodeBoundedBitmapFromBytes(bytes, 16);
            if (tiny == null) return (frame.PixelWidth, frame.PixelHeight, string.Empty);
            var enc = new JpegBitmapEncoder { QualityLevel = 40 };
            enc.Frames.Add(BitmapFrame.Create(tiny));
            using var outMs = new MemoryStream();
            enc.Save(outMs);
            return (frame.PixelWidth, frame.PixelHeight, Convert.ToBase64String(outMs.ToArray()));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or FileFormatException or CryptographicException or ArgumentException)
        {
            return (0, 0, string.Empty);
        }
    }

    /// <summary>
    /// A path another program may open: a trusted plain file as it is, a vault file decrypted once
    /// into the temp open folder under its original name (marked with the web zone). Null when the
    /// path is not one of Discuss's own or can't be read.
    /// </summary>
    public string? MaterializeReadableOpenCopy(string? path, string? fileName, string? mediaUrl)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsTrustedLocalMediaPath(path)) return null;
        var full = Path.GetFullPath(path);
        if (!MediaVaultCrypto.IsEncryptedVaultFile(full)) return full;
        if (_openCopies.TryGetValue(full, out var existing) && File.Exists(existing)) return existing;
        try
        {
            var dir = Path.Combine(_openDir, Guid.NewGuid().ToString("N")[..12]);
            Directory.CreateDirectory(dir);
            var name = SanitizeDownloadFileName(ExtractOriginalFileName(fileName, mediaUrl), Path.GetExtension(full), "attachment" + Path.GetExtension(full));
            var dest = Path.Combine(dir, name);
            MediaVaultCrypto.DecryptFileToFile(full, dest, Key());
            AttachZoneIdentifierMotw(dest, mediaUrl);
            _openCopies[full] = dest;
            return dest;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "materialize_open_copy", ex);
            return null;
        }
    }

    /// <summary>
    /// Writes the decrypted file to the user's chosen path (an executable type is saved with ".bin"
    /// added, downgradedToBin true). On a name collision, with createSiblingFolderOnCollision, a
    /// numbered name is used. The file gets the web zone. Empty string when it failed.
    /// </summary>
    public string SaveTrustedFileToUserPath(string sourcePath, string destPath, string? mediaUrl, bool createSiblingFolderOnCollision, out bool downgradedToBin)
    {
        downgradedToBin = false;
        try
        {
            if (!IsTrustedLocalMediaPath(sourcePath) || string.IsNullOrWhiteSpace(destPath)) return string.Empty;
            var dest = Path.GetFullPath(destPath);
            if (!IsAllowedSavedExtension(Path.GetExtension(dest)))
            {
                dest += ".bin";
                downgradedToBin = true;
            }
            if (createSiblingFolderOnCollision && File.Exists(dest))
            {
                var dir = Path.GetDirectoryName(dest)!;
                var stem = Path.GetFileNameWithoutExtension(dest);
                var ext = Path.GetExtension(dest);
                for (int i = 1; File.Exists(dest); i++) dest = Path.Combine(dir, $"{stem} ({i}){ext}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (MediaVaultCrypto.IsEncryptedVaultFile(sourcePath)) MediaVaultCrypto.DecryptFileToFile(sourcePath, dest, Key());
            else File.Copy(sourcePath, dest, true);
            AttachZoneIdentifierMotw(dest, mediaUrl);
            return dest;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "save_to_user_path", ex);
            return string.Empty;
        }
    }

    /// <summary>The daily brief PDF, written into the temp open folder with the web zone; empty when refused.</summary>
    public string SaveDailyBriefPdfForOpen(byte[] pdfBytes, string? suggestedFileName, string? sourceUrl)
    {
        if (pdfBytes == null || pdfBytes.Length < 5 || Encoding.ASCII.GetString(pdfBytes, 0, 5) != "%PDF-") return string.Empty;
        try
        {
            var dir = Path.Combine(_openDir, Guid.NewGuid().ToString("N")[..12]);
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, SanitizeDownloadFileName(suggestedFileName, ".pdf", "Daily_Site_Brief.pdf"));
            if (!dest.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) dest += ".pdf";
            File.WriteAllBytes(dest, pdfBytes);
            AttachZoneIdentifierMotw(dest, sourceUrl);
            return dest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "save_daily_brief", ex);
            return string.Empty;
        }
    }

    /// <summary>A real file (no link or junction) inside the account's cache, the staged uploads or the temp open folder.</summary>
    public bool IsTrustedLocalMediaPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try { full = Path.GetFullPath(path.Trim()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        string account;
        string? staged;
        lock (_sync) (account, staged) = (_accountDir, _stagedDir);
        bool inside = IsUnder(full, account) || IsUnder(full, _openDir) || (staged != null && IsUnder(full, staged));
        return inside && !DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(full);
    }

    private static bool IsUnder(string full, string dir)
    {
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Drops files not used for ttlDays, then the least recently used until the account is under maxBytes.</summary>
    public void EnforceCacheQuota(long maxBytes, int ttlDays)
    {
        try
        {
            var files = CacheFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, ttlDays));
            long total = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                if (f.LastWriteTimeUtc >= cutoff && total <= maxBytes) break;
                total -= f.Length;
                TryDelete(f.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "enforce_quota", ex);
        }
    }

    /// <summary>Deletes the account's cached files and its key, and drops the memory thumbnails.</summary>
    public void ClearCurrentAccountCache()
    {
        string dir, key;
        lock (_sync) (dir, key) = (_accountDir, _accountKey);
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DiscussDiagnosticLogger.TraceSwallowed("media", "clear_account_cache", ex); }
        try { _keyStore.DeleteAndZeroAccountKey(_keysDir, key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { DiscussDiagnosticLogger.TraceSwallowed("media", "clear_account_key", ex); }
        ClearMemoryCache();
        WipeOpenedTempFiles();
    }

    /// <summary>Deletes one category's files; returns the bytes freed.</summary>
    public long ClearCurrentAccountCacheCategory(MediaCacheCategory category)
    {
        long freed = 0;
        foreach (var f in CacheFiles().Where(f => CategoryOf(f.Name) == category))
        {
            if (TryDelete(f.FullName)) freed += f.Length;
        }
        ClearMemoryCache();
        return freed;
    }

    public StorageBreakdownSnapshot GetCurrentAccountStorageBreakdown(long databaseBytes)
    {
        long photos = 0, videos = 0, docs = 0, voice = 0, other = 0;
        foreach (var f in CacheFiles())
        {
            switch (CategoryOf(f.Name))
            {
                case MediaCacheCategory.Photos: photos += f.Length; break;
                case MediaCacheCategory.Videos: videos += f.Length; break;
                case MediaCacheCategory.Voice: voice += f.Length; break;
                case MediaCacheCategory.Docs: docs += f.Length; break;
                default: other += f.Length; break;
            }
        }
        return new StorageBreakdownSnapshot(photos, videos, docs, voice, other, Math.Max(0, databaseBytes));
    }

    /// <summary>Photos, videos and voice by extension; every other kept file counts as a document.</summary>
    internal static MediaCacheCategory CategoryOf(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return PhotoExt.Contains(ext) ? MediaCacheCategory.Photos
            : VideoExt.Contains(ext) ? MediaCacheCategory.Videos
            : AudioExt.Contains(ext) ? MediaCacheCategory.Voice
            : MediaCacheCategory.Docs;
    }

    private IEnumerable<FileInfo> CacheFiles()
    {
        string dir;
        lock (_sync) dir = _accountDir;
        var di = new DirectoryInfo(dir);
        return di.Exists
            ? di.EnumerateFiles().Where(f => !f.Name.EndsWith(".dl", StringComparison.Ordinal) && !f.Name.EndsWith(".part", StringComparison.Ordinal) && !f.Name.EndsWith(".enc", StringComparison.Ordinal)).ToList()
            : Enumerable.Empty<FileInfo>();
    }

    public void ClearMemoryCache()
    {
        lock (_memory)
        {
            _memory.Clear();
            _lru.Clear();
        }
    }

    /// <summary>Forgets the readable copies handed out, so the next open decrypts afresh.</summary>
    public void InvalidateOpenedTempCopies() => _openCopies.Clear();

    /// <summary>Deletes every readable copy in the temp open folder (lock, sign-out, exit).</summary>
    public void WipeOpenedTempFiles()
    {
        _openCopies.Clear();
        try { if (Directory.Exists(_openDir)) Directory.Delete(_openDir, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DiscussDiagnosticLogger.TraceSwallowed("media", "wipe_open_copies", ex); }
    }

    private void StoreBytes(string path, byte[] plain)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".enc";
            File.WriteAllBytes(tmp, MediaVaultCrypto.EncryptBytes(plain, Key()));
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("media", "store_thumbnail_source", ex);
        }
    }

    private BitmapSource? FromMemory(string key)
    {
        lock (_memory)
        {
            if (!_memory.TryGetValue(key, out var e)) return null;
            _lru.Remove(e.Node);
            _lru.AddFirst(e.Node);
            return e.Bitmap;
        }
    }

    private void ToMemory(string key, BitmapSource bmp)
    {
        lock (_memory)
        {
            if (_memory.TryGetValue(key, out var old)) _lru.Remove(old.Node);
            _memory[key] = (bmp, _lru.AddFirst(key));
            while (_memory.Count > MaxMemoryThumbnails && _lru.Last != null)
            {
                _memory.Remove(_lru.Last.Value);
                _lru.RemoveLast();
            }
        }
    }

    private static void Touch(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
