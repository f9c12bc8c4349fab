/*
 * Keeps the session's per-thread message history in memory, stages attachment files for the
 * outbox, and filters a thread's messages for search. History lives in _historyCache with a
 * recency list _historyLru, both guarded by _historySync: the methods ending in Locked take no
 * lock themselves and must run while the caller holds it. Outbox WAL writes are serialized by
 * _walIoLock, and compaction snapshots _outboxQueue under _outboxSync while holding it. An
 * attachment is checked, copied into StagedUploadsDir with a SHA-256 computed during the copy, and
 * can later be re-verified against that hash. Filtering walks a message list from last to first
 * and applies thread, type, sender, time and text tests.
 */
namespace EVTAREL.Discuss.Data;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

public sealed partial class DiscussSession
{
    private static void ApplyMessageToDialogSummary(DiscussDialogItem dlg, DiscussMessageItem msg, bool forceOverwriteTime)
    {
        // The thumbnail is refreshed when the message type changes (case-insensitively), when the
        // deleted state flips, or when a non-blank new thumbnail URL differs from the current one;
        // && binds tighter than ||, so the URL test only counts when a candidate exists.
        var candidateThumbnailUrl = ResolveDialogThumbnailUrl(msg);
        var existingThumbnailUrl = dlg.EffectiveLastMessageThumbnailUrl;
        var shouldRefreshThumbnail =
            !string.Equals(dlg.LastMessageType, msg.MessageType, StringComparison.OrdinalIgnoreCase) ||
            dlg.LastMessageIsDeleted != msg.IsDeleted ||
            !string.IsNullOrWhiteSpace(candidateThumbnailUrl) &&
                !string.Equals(existingThumbnailUrl, candidateThumbnailUrl, StringComparison.OrdinalIgnoreCase);

        // Deleted messages pass empty media URL, file name and local path. The time argument reads
        // as (force || CreatedAt > 0) ? CreatedAt : null, so a zero CreatedAt is passed only when
        // forced. An in-memory thumbnail is passed only when it is at most 96×96 pixels: 64×64
        // passes, while 128×64 becomes null.
        dlg.ApplySummaryUpdate(
            msg.MessageType,
            msg.IsDeleted,
            msg.AudioDurationSeconds,
            msg.IsDeleted ? string.Empty : (msg.MediaUrl ?? string.Empty),
            candidateThumbnailUrl,
            msg.IsDeleted ? string.Empty : (msg.FileName ?? string.Empty),
            msg.IsDeleted ? string.Empty : (msg.LocalFilePath ?? string.Empty),
            DiscussDialogItem.BuildDialogPreviewText(msg),
            msg.Sender,
            msg.IsOwnMessage,
            forceOverwriteTime || msg.CreatedAt > 0 ? msg.CreatedAt : null,
            !msg.IsDeleted && msg.ThumbnailSource is { PixelWidth: <= 96, PixelHeight: <= 96 } ? msg.ThumbnailSource : null,
            shouldRefreshThumbnail);
    }

    private static void ClearDialogSummary(DiscussDialogItem dlg)
    {
        // Resets the summary to a non-deleted TEXT entry with every string empty, null sender
        // flag, time and thumbnail, and forces a thumbnail refresh so any old image is dropped.
        dlg.ApplySummaryUpdate("TEXT", false, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, null, null, true);
    }

    private void ClearHistoryCache()
    {
        // Background translation and link-preview jobs are cancelled before the cache is emptied.
        CancelAllAutoTranslateJobs();
        CancelLinkPreviewJobs();
        // The cache and the recency list are cleared under the same lock, so the LRU never lists
        // threads from before the clear.
        lock (_historySync)
        {
            _historyCache.Clear();
            _historyLru.Clear();
        }
    }

    private bool TryGetHistorySnapshot(string threadId, out List<DiscussMessageItem>? snapshot)
    {
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(threadId, out var cached))
            {
                // Returns a copy of the list made under the lock, so the caller can enumerate it
                // after the lock is released; the message objects themselves are shared with the
                // cache.
                snapshot = cached.ToList();
                return true;
            }
        }

        snapshot = null;
        return false;
    }

    /// <summary>
    /// Takes no lock itself but writes _historyCache and _historyLru, so the caller must hold
    /// _historySync. The stored list is a copy of items, but the messages are changed in place: a
    /// blank ThreadId is filled in and bookmark and pin state are reapplied. Null entries are
    /// skipped here but remain in the stored list.
    /// </summary>
    private void SetHistoryLocked(string threadId, List<DiscussMessageItem> items, bool trimFromNewest = false)
    {
        var snapshot = items.ToList();
        foreach (var message in snapshot)
        {
            if (message is null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(message.ThreadId))
            {
                message.ThreadId = threadId;
            }

            ApplyBookmarkStateToMessage(message);
            ApplyPinStateToMessage(message);
        }

        // The copy is trimmed before it is stored and marked as most recently used, and that
        // marking can evict other threads.
        TrimThreadMessagesLocked(snapshot, trimFromNewest);
        _historyCache[threadId] = snapshot;
        TouchHistoryLruLocked(threadId);
    }

    /// <summary>
    /// With trimFromNewest false the surplus is cut from the front of the list, otherwise from the
    /// end. For example, with a cap of 500 and 520 items, remove is 20, and either indices 0–19 or
    /// 500–519 are dropped.
    /// </summary>
    private static void TrimThreadMessagesLocked(List<DiscussMessageItem> list, bool trimFromNewest = false)
    {
        if (list.Count <= MaxMessagesPerThreadInMemory)
        {
            return;
        }

        var remove = list.Count - MaxMessagesPerThreadInMemory;
        if (trimFromNewest)
        {
            list.RemoveRange(list.Count - remove, remove);
        }
        else
        {
            list.RemoveRange(0, remove);
        }
    }

    /// <summary>
    /// Must run under _historySync. A blank thread id returns before any eviction runs.
    /// </summary>
    private void TouchHistoryLruLocked(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return;
        }

        // Every entry equal to threadId, compared case-insensitively, is unlinked so the id
        // appears once. It is then re-added at the end, which marks it as most recently used.
        var node = _historyLru.First;
        while (node != null)
        {
            var next = node.Next;
            if (string.Equals(node.Value, threadId, StringComparison.OrdinalIgnoreCase))
            {
                _historyLru.Remove(node);
            }
            node = next;
        }

        _historyLru.AddLast(threadId);

        // Evicts from the front, the least recently used end, until the cache is within
        // MaxCachedThreads.
        while (_historyCache.Count > MaxCachedThreads && _historyLru.Count > 0)
        {
            var candidate = _historyLru.First;
            // The selected thread is skipped while other entries remain; once it is the only entry
            // it can be evicted too.
            while (candidate != null && _historyLru.Count > 1 && string.Equals(candidate.Value, _selectedThreadId, StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate.Next;
            }

            if (candidate is null)
            {
                break;
            }

            // The LRU node is dropped even when its id has no cache entry, so the loop still moves
            // forward.
            _historyLru.Remove(candidate);
            _historyCache.Remove(candidate.Value);
        }
    }

    private async Task AppendWalSafeAsync(OutboxWalRecord record)
    {
        // No cancellation token is used here, so an append always waits for its turn. All three
        // WAL helpers share _walIoLock, so appends, compaction and deletes never overlap.
        await _walIoLock.WaitAsync();
        try
        {
            await _storage.AppendWalRecordAsync(record);
        }
        finally
        {
            _walIoLock.Release();
        }
    }

    private async Task CompactWalSafeAsync(CancellationToken ct)
    {
        // If cancellation happens while waiting, WaitAsync throws before the try, so Release is
        // never called for a slot that was not taken.
        await _walIoLock.WaitAsync(ct);
        try
        {
            List<OutboxWalRecord> records;
            // The WAL is rewritten from a copy of the current outbox queue taken under
            // _outboxSync. _walIoLock is always taken before _outboxSync here.
            lock (_outboxSync)
            {
                records = _outboxQueue.ToList();
            }
            await _storage.CompactWalAsync(records);
        }
        finally
        {
            _walIoLock.Release();
        }
    }

    private async Task DeleteOutboxRecordSafeAsync(string localTempId, CancellationToken ct)
    {
        // A blank id returns without taking the lock or touching storage.
        if (string.IsNullOrWhiteSpace(localTempId))
        {
            return;
        }
        await _walIoLock.WaitAsync(ct);
        try
        {
            await _storage.DeleteOutboxRecordAsync(localTempId);
        }
        finally
        {
            _walIoLock.Release();
        }
    }

    /// <summary>
    /// Returns true, which means reject, for blank input, for raw paths starting with \\ or //, for
    /// paths that only become UNC after resolving, and for any path Path.GetFullPath throws on.
    /// </summary>
    internal static bool IsUncOrNetworkPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        var trimmed = raw.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            var full = Path.GetFullPath(trimmed);
            return full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    private (string LocalPath, string ContentHash, long FileSize)? StageLocalFileForOutbox(string sourcePath, long maxBytes)
        => StageLocalFileForOutbox(sourcePath, maxBytes, out _);

    /// <summary>
    /// Checks run in order: network path, existence, empty file, size cap, link or junction, then
    /// extension. The first failure sets errorReason and returns null. On success the result holds
    /// the staged path, the lowercase hex SHA-256 and the byte count.
    /// </summary>
    private (string LocalPath, string ContentHash, long FileSize)? StageLocalFileForOutbox(string sourcePath, long maxBytes, out string? errorReason)
    {
        errorReason = null;
        try
        {
            if (IsUncOrNetworkPath(sourcePath))
            {
                errorReason = "Network share (UNC) paths are not supported directly — copy the file locally first.";
                return null;
            }

            var trimmed = sourcePath.Trim();
            var fullSrc = Path.GetFullPath(trimmed);
            var srcInfo = new FileInfo(fullSrc);
            if (!srcInfo.Exists)
            {
                errorReason = "Selected file no longer exists on disk.";
                return null;
            }

            if (srcInfo.Length <= 0)
            {
                errorReason = $"File '{srcInfo.Name}' is empty (0 bytes).";
                return null;
            }

            if (srcInfo.Length > maxBytes)
            {
                // The limit is shown in whole MiB by integer division: 26,214,400 prints 25 MB,
                // while 1,500,000 prints 1 MB.
                errorReason = $"File '{srcInfo.Name}' exceeds the {maxBytes / (1024 * 1024)} MB upload limit.";
                return null;
            }

            if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fullSrc))
            {
                errorReason = "Symbolic links and folder junctions cannot be attached.";
                return null;
            }

            if (!DiscussAttachmentPolicy.IsAllowedUploadExtension(srcInfo.Extension))
            {
                errorReason = $"File type '{srcInfo.Extension}' is blocked by attachment policy.";
                return null;
            }

            var stagedDir = Path.GetFullPath(StagedUploadsDir);
            Directory.CreateDirectory(stagedDir);

            // The trailing separator keeps a sibling folder that shares the name prefix from
            // counting as inside the staged directory.
            var stagedPrefix = stagedDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A file already inside the staged directory is hashed in place and not copied again.
            // A read failure in ComputeFileSha256Hex throws into the catch blocks below rather
            // than returning empty.
            if (fullSrc.StartsWith(stagedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var preHash = ComputeFileSha256Hex(fullSrc);
                if (string.IsNullOrEmpty(preHash))
                {
                    errorReason = $"Could not read '{srcInfo.Name}' for upload.";
                    return null;
                }
                return (fullSrc, preHash, srcInfo.Length);
            }

            var ext = Path.GetExtension(fullSrc);
            var safeName = MediaCacheManager.SanitizeDownloadFileName(Path.GetFileName(fullSrc), string.IsNullOrWhiteSpace(ext) ? ".bin" : ext, "staged_upload.bin", 80);
            // The 32-character GUID prefix keeps names unique, and CreateNew in the copy fails
            // rather than overwrite.
            var stagedPath = Path.Combine(stagedDir, $"{Guid.NewGuid():N}_{safeName}");
            // Path.Combine discards stagedDir if safeName is rooted, and this prefix check catches
            // that. Here null is returned with errorReason left null.
            if (!stagedPath.StartsWith(stagedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var (hashHex, mediaLen) = CopyFileWithSha256(fullSrc, stagedPath, maxBytes);
            var stagedInfo = new FileInfo(stagedPath);
            // The copy is checked again after it is written: the length must match the counted
            // bytes, stay within the cap, and the target must not be a link or junction. On any
            // mismatch the staged file is removed.
            if (!stagedInfo.Exists ||
                mediaLen <= 0 ||
                mediaLen > maxBytes ||
                stagedInfo.Length != mediaLen ||
                DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(stagedPath) ||
                string.IsNullOrEmpty(hashHex))
            {
                TryDeleteIfStagedUploadFile(stagedPath);
                errorReason = $"Failed staging '{srcInfo.Name}'.";
                return null;
            }

            return (stagedPath, hashHex, mediaLen);
        }
        catch (InvalidDataException)
        {
            errorReason = $"'{Path.GetFileName(sourcePath)}' exceeds the {maxBytes / (1024 * 1024)} MB upload limit.";
            return null;
        }
        catch (IOException)
        {
            errorReason = $"'{Path.GetFileName(sourcePath)}' is locked exclusively by another app — save and close it, then retry.";
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            errorReason = $"Permission denied reading '{Path.GetFileName(sourcePath)}'.";
            return null;
        }
        catch (Exception ex)
        {
            errorReason = $"Could not attach file: {ex.Message}";
            return null;
        }
    }

    internal static (string hashHex, long mediaLen) CopyFileWithSha256(string fullSrc, string stagedPath, long maxBytes)
    {
        // ArrayPool can hand back a larger array than 81920 bytes, and reads use its full length.
        // The array goes back to the pool in finally on every path.
        var copyBuf = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long mediaLen = 0;
            // The source is opened with Write and Delete sharing, so a file another process has
            // open for writing can still be read.
            using (var src = new FileStream(fullSrc, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.SequentialScan))
            using (var dst = new FileStream(stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920))
            {
                int bytesRead;
                while ((bytesRead = src.Read(copyBuf, 0, copyBuf.Length)) > 0)
                {
                    mediaLen += bytesRead;
                    // The running total is checked before the chunk is written. With maxBytes
                    // 100,000, a 163,840-byte file throws on the second chunk after 81,920 bytes
                    // are written, while a file of exactly 100,000 bytes passes.
                    if (mediaLen > maxBytes)
                    {
                        throw new InvalidDataException($"File exceeded maximum allowed staged size ({maxBytes} bytes).");
                    }
                    dst.Write(copyBuf, 0, bytesRead);
                    hash.AppendData(copyBuf, 0, bytesRead);
                }
                dst.Flush();
            }
            // The result is 64 lowercase hex characters, the same form as ComputeFileSha256Hex
            // returns.
            var hashHex = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            return (hashHex, mediaLen);
        }
        catch (Exception ex)
        {
            // The using blocks have already closed both streams here, so a partial target can be
            // deleted. The original exception is logged and rethrown.
            try
            {
                if (File.Exists(stagedPath))
                {
                    File.Delete(stagedPath);
                }
            }
            catch (Exception cleanupEx)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "copy_with_sha_cleanup_delete", cleanupEx);
            }
            DiscussDiagnosticLogger.TraceSwallowed("session", "copy_with_sha256", ex);
            throw;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(copyBuf);
        }
    }

    /// <summary>
    /// Applies the same path, non-empty and link checks as VerifyTrustedOutboxFile, and returns
    /// false on any exception.
    /// </summary>
    internal static bool VerifyTrustedOutboxFileMetadataOnly(string path, string expectedSha256)
    {
        if (IsUncOrNetworkPath(path) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }
        try
        {
            var full = Path.GetFullPath(path.Trim());
            var fi = new FileInfo(full);
            if (!fi.Exists || fi.Length <= 0)
            {
                return false;
            }
            if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(full))
            {
                return false;
            }
            // No SHA check here.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the file is local, non-empty, not a link or junction, and its hash
    /// matches the trimmed expected value ignoring case. Any exception, including a read failure
    /// while hashing, yields false.
    /// </summary>
    internal static bool VerifyTrustedOutboxFile(string path, string expectedSha256)
    {
        if (IsUncOrNetworkPath(path) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        var trimmed = path.Trim();
        try
        {
            var full = Path.GetFullPath(trimmed);
            var fi = new FileInfo(full);
            if (!fi.Exists || fi.Length <= 0)
            {
                return false;
            }

            if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(full))
            {
                return false;
            }

            var actual = ComputeFileSha256Hex(full);
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static string ComputeFileSha256Hex(string filePath)
    {
        // FileShare.Read means opening fails, and throws, while another process holds the file
        // open for writing. Callers must handle that exception.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, FileOptions.SequentialScan);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private void ClearStagedUploadsDirectory()
    {
        try
        {
            var dir = StagedUploadsDir;
            if (Directory.Exists(dir))
            {
                // Only top-level files are deleted; subfolders are left alone. A file that cannot
                // be deleted is logged and the loop continues.
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "clear_staged_uploads_directory_delete_file", ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "clear_staged_uploads_directory_delete_file_2", ex);
        }
    }

    private void TryDeleteIfStagedUploadFile(string? localFilePath)
    {
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            return;
        }

        try
        {
            var full = Path.GetFullPath(localFilePath);
            var stagedDirFull = Path.GetFullPath(StagedUploadsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Deletes only when the resolved path lies under StagedUploadsDir, so a user's
            // original file passed here is never removed.
            if (full.StartsWith(stagedDirFull, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
            {
                File.Delete(full);
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "try_delete_if_staged_upload_file_delete_file", ex);
        }
    }

    /// <summary>
    /// The result is first cleaned like display text, then rejected as empty if it contains "..",
    /// "/" or "\\". For example "a/b" and "..x" both become empty.
    /// </summary>
    private static string SanitizeTaskIdentifier(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = SanitizeDisplayText(value, maxLen);
        if (sanitized.Contains("..", StringComparison.Ordinal) ||
            sanitized.Contains('/') ||
            sanitized.Contains('\\'))
        {
            return string.Empty;
        }

        return sanitized;
    }

    /// <summary>
    /// Control characters and '|' are dropped, copying stops once maxLen characters are kept, and
    /// the result is trimmed again. For example "  ab|c\n d  " with maxLen 3 gives "abc".
    /// </summary>
    private static string SanitizeDisplayText(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = new StringBuilder(Math.Min(value.Length, maxLen));
        var trimmed = value.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (char.IsControl(ch) || ch == '|')
            {
                continue;
            }

            sanitized.Append(ch);
            if (sanitized.Length >= maxLen)
            {
                break;
            }
        }

        return sanitized.ToString().Trim();
    }

    /// <summary>
    /// Any kind without its own case, such as All, maps to "all".
    /// </summary>
    internal static string MapFilterKindToApiCategory(ThreadMessageFilterKind kind) => kind switch
    {
        ThreadMessageFilterKind.Text => "text",
        ThreadMessageFilterKind.Files => "files",
        ThreadMessageFilterKind.Drawings => "drawings",
        ThreadMessageFilterKind.Voice => "voice",
        ThreadMessageFilterKind.Media => "media",
        ThreadMessageFilterKind.Links => "links",
        _ => "all",
    };

    /// <summary>
    /// Any tab without its own case maps to "chats".
    /// </summary>
    internal static string MapGlobalTabToApiCategory(GlobalSearchTabKind tab) => tab switch
    {
        GlobalSearchTabKind.Messages => "messages",
        GlobalSearchTabKind.Media => "media",
        GlobalSearchTabKind.Links => "links",
        GlobalSearchTabKind.Files => "files",
        GlobalSearchTabKind.Drawings => "drawings",
        GlobalSearchTabKind.Voice => "voice",
        _ => "chats",
    };

    /// <summary>
    /// Messages has no case here, so it falls through to All, as do any unlisted tabs.
    /// </summary>
    internal static ThreadMessageFilterKind MapGlobalTabToFilterKind(GlobalSearchTabKind tab) => tab switch
    {
        GlobalSearchTabKind.Media => ThreadMessageFilterKind.Media,
        GlobalSearchTabKind.Links => ThreadMessageFilterKind.Links,
        GlobalSearchTabKind.Files => ThreadMessageFilterKind.Files,
        GlobalSearchTabKind.Drawings => ThreadMessageFilterKind.Drawings,
        GlobalSearchTabKind.Voice => ThreadMessageFilterKind.Voice,
        _ => ThreadMessageFilterKind.All,
    };

    /// <summary>
    /// A blank filter accepts every message, including null. Otherwise the match is a
    /// case-insensitive substring test on the sender, so "ann" matches "Joanna".
    /// </summary>
    internal static bool MatchesSenderFilter(DiscussMessageItem? msg, string? senderFilter)
    {
        if (string.IsNullOrWhiteSpace(senderFilter))
        {
            return true;
        }

        if (msg is null || string.IsNullOrWhiteSpace(msg.Sender))
        {
            return false;
        }

        var filter = senderFilter.Trim();
        return string.Equals(msg.Sender.Trim(), filter, StringComparison.OrdinalIgnoreCase)
               || msg.Sender.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the input from last to first, so matches come back in reverse input order. Null,
    /// deleted and call messages are always skipped. A whitespace-only query means no text test.
    /// </summary>
    internal static List<ThreadSearchMatch> FilterThreadMessages(
        IReadOnlyList<DiscussMessageItem> messages,
        string? query,
        ThreadMessageFilterKind kind,
        long? beforeMs = null,
        string? senderFilter = null)
    {
        var matches = new List<ThreadSearchMatch>();
        if (messages is null || messages.Count == 0)
        {
            return matches;
        }

        var needle = (query ?? string.Empty).Trim();
        var hasQuery = !string.IsNullOrWhiteSpace(needle);
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var msg = messages[i];
            if (msg is null || msg.IsDeleted || msg.IsCallMessage)
            {
                continue;
            }

            // The cutoff applies only when beforeMs is positive and the message has a positive
            // CreatedAt; messages without a timestamp are kept.
            if (beforeMs is > 0 && msg.CreatedAt > 0 && msg.CreatedAt > beforeMs.Value)
            {
                continue;
            }

            if (!MatchesSenderFilter(msg, senderFilter))
            {
                continue;
            }

            // Text means no image, video, audio or file media. Drawings also accepts .dwg and .dxf
            // file names. Links looks for a URL in the content or in the quoted reply.
            var kindMatched = kind switch
            {
                ThreadMessageFilterKind.Text =>
                    !msg.IsImageMedia && !msg.IsVideoMedia && !msg.IsAudioMedia && !msg.IsFileMedia,
                ThreadMessageFilterKind.Files => msg.IsFileMedia,
                ThreadMessageFilterKind.Drawings =>
                    msg.HasLinkedDrawing
                    || (!string.IsNullOrWhiteSpace(msg.FileName)
                        && (msg.FileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                            || msg.FileName.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))),
                ThreadMessageFilterKind.Voice => msg.IsAudioMedia,
                ThreadMessageFilterKind.Media => msg.IsVisualMedia,
                ThreadMessageFilterKind.Links =>
                    DiscussSearchSnippetBuilder.ContainsUrl(msg.Content)
                    || DiscussSearchSnippetBuilder.ContainsUrl(msg.ReplyToContent),
                _ => true,
            };

            if (!kindMatched)
            {
                continue;
            }

            // Raw fields are tested first, with a case-insensitive substring test. Only if none
            // match are the content and reply converted to plain text and the message's descriptor
            // labels checked, which costs more.
            if (hasQuery)
            {
                var queryMatched =
                    (!string.IsNullOrWhiteSpace(msg.Content)
                     && msg.Content.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.FileName)
                        && msg.FileName.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.Sender)
                        && msg.Sender.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.ReplyToContent)
                        && msg.ReplyToContent.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.ReplyToSender)
                        && msg.ReplyToSender.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.TranslatedText)
                        && msg.TranslatedText.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(msg.Transcription)
                        && msg.Transcription.Contains(needle, StringComparison.OrdinalIgnoreCase));
                if (!queryMatched)
                {
                    var plainContent = TelegramMessageFormatter.ToPlainText(msg.Content);
                    var plainReply = TelegramMessageFormatter.ToPlainText(msg.ReplyToContent);
                    var (descriptorLabel, _, mediaLabelResolved) = DiscussSearchSnippetBuilder.ResolveMessageDescriptor(
                        msg,
                        kind == ThreadMessageFilterKind.Links);
                    var mediaMatched = descriptorLabel.Contains(needle, StringComparison.OrdinalIgnoreCase)
                        || mediaLabelResolved.Contains(needle, StringComparison.OrdinalIgnoreCase);
                    var plainMatched =
                        (!string.IsNullOrWhiteSpace(plainContent)
                         && plainContent.Contains(needle, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(plainReply)
                            && plainReply.Contains(needle, StringComparison.OrdinalIgnoreCase));
                    if (!plainMatched && !mediaMatched)
                    {
                        continue;
                    }
                }
            }

            // The match records the trimmed query and whether the Links filter was active.
            matches.Add(new ThreadSearchMatch(msg, needle, kind == ThreadMessageFilterKind.Links));
        }

        return matches;
    }

    /// <summary>
    /// A blank target id always gives false, and a message with a blank ThreadId gives
    /// allowBlankThreadId. Otherwise both ids are trimmed and compared ignoring case.
    /// </summary>
    internal static bool DoesMessageBelongToThread(
        DiscussMessageItem? msg,
        string? targetThreadId,
        bool allowBlankThreadId = false)
    {
        if (msg is null || string.IsNullOrWhiteSpace(targetThreadId))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(msg.ThreadId))
        {
            return allowBlankThreadId;
        }

        return string.Equals(msg.ThreadId.Trim(), targetThreadId.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
