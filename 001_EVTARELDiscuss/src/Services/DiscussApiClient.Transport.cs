/*
 * Downloads a URL through the client's media GET helper into a ".part" file beside the
 * destination, then renames it into place once the body is complete. A partial file left by an
 * earlier failed call is resumed with a range request unless a restart is forced. If the server
 * rejects that range, the partial file is dropped and the download runs once more from zero. A
 * size cap is checked against the headers and again while streaming. Progress is reported at most
 * every 50 ms, and the result carries up to the first 4096 bytes of the saved file.
 */
using System.IO;
using System.Net;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient
{
    /// <summary>
    /// Returns Success false with an empty array on every failure. Only cancellation of ct escapes
    /// as an exception.
    /// </summary>
    public async Task<(bool Success, byte[] Bytes)> DownloadAuthenticatedToFileAsync(
        string url,
        string destinationPath,
        long maxBytes,
        bool forceRestart,
        IProgress<(long DownloadedBytes, long? TotalBytes)>? progress,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return (false, Array.Empty<byte>());
        }

        // Keeps the cap in 1..MaxMediaDownloadBytes, so a zero or negative maxBytes becomes 1
        // rather than disabling the check.
        var safeMaxBytes = Math.Clamp(maxBytes, 1, MaxMediaDownloadBytes);
        var tempPath = destinationPath + ".part";
        // A failed delete is only logged. Resume is still skipped because forceRestart disables
        // it, and the write below then truncates the file with FileMode.Create.
        if (forceRestart)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("api", "download_authenticated_to_file_async_delete_file", ex); }
        }

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The second pass only happens after a 416 on a resumed first pass. Because resume is
        // limited to attempt 0, that pass always starts from byte zero.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var resumeFrom = 0L;
            try
            {
                if (!forceRestart && attempt == 0 && File.Exists(tempPath))
                {
                    var existingLength = new FileInfo(tempPath).Length;
                    // A leftover at or above the cap cannot grow into a valid file, so it is
                    // deleted instead of resumed.
                    if (existingLength > 0 && existingLength < safeMaxBytes)
                    {
                        resumeFrom = existingLength;
                    }
                    else if (existingLength >= safeMaxBytes)
                    {
                        // An oversized leftover never became a usable cache entry — start over.
                        File.Delete(tempPath);
                    }
                }
            }
            catch
            {
                // If the partial file cannot be inspected, the download falls back to a full
                // request.
                resumeFrom = 0;
            }

            var (response, statusCode) = await SendMediaGetWithRedirectsAsync(
                    url,
                    safeMaxBytes,
                    ct,
                    resumeFrom > 0 ? resumeFrom : null)
                .ConfigureAwait(false);
            if (response is null)
            {
                // A 416 means the stored offset no longer fits the remote file. The stale partial
                // is removed and the loop retries once from zero.
                if (statusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resumeFrom > 0 && attempt == 0)
                {
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("api", "download_authenticated_to_file_async_delete_file_2", ex); }

                    continue;
                }

                return (false, Array.Empty<byte>());
            }

            using (response)
            {
                try
                {
                    // A server may ignore the range and send 200 with the whole body. In that case
                    // startOffset stays 0 and the file is rewritten from the beginning rather than
                    // appended to.
                    var resumed = response.StatusCode == HttpStatusCode.PartialContent && resumeFrom > 0;
                    var startOffset = resumed ? resumeFrom : 0L;
                    if (!resumed && resumeFrom > 0 && response.StatusCode == HttpStatusCode.OK)
                    {
                        startOffset = 0;
                    }

                    var contentLength = response.Content.Headers.ContentLength;
                    var contentRangeLength = response.Content.Headers.ContentRange?.Length;
                    // Prefers the total from Content-Range. Otherwise it adds the offset to
                    // Content-Length, so a resume at 1000 with a 500-byte body gives 1500.
                    var totalBytes = contentRangeLength
                        ?? (contentLength.HasValue ? startOffset + contentLength.Value : (long?)null);
                    if (totalBytes.HasValue && totalBytes.Value > safeMaxBytes)
                    {
                        return (false, Array.Empty<byte>());
                    }

                    // Reports the resumed amount before the first chunk arrives.
                    progress?.Report((startOffset, totalBytes));

                    await using var stream = await response.Content
                        .ReadAsStreamAsync(ct)
                        .ConfigureAwait(false);

                    var totalRead = startOffset;
                    var fileMode = startOffset > 0 ? FileMode.Append : FileMode.Create;
                    await using (var fileStream = new FileStream(
                        tempPath,
                        fileMode,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 81920,
                        FileOptions.SequentialScan | FileOptions.Asynchronous))
                    {
                        var buffer = new byte[81920];
                        var lastProgressTicks = Environment.TickCount64;
                        while (true)
                        {
                            var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                            if (bytesRead <= 0)
                            {
                                break;
                            }

                            totalRead += bytesRead;
                            // Headers can be missing or understate the size, so the cap is
                            // enforced again on the bytes actually received.
                            if (totalRead > safeMaxBytes)
                            {
                                try { await fileStream.DisposeAsync().ConfigureAwait(false); File.Delete(tempPath); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("api", "download_authenticated_to_file_async_delete_file_3", ex); }
                                return (false, Array.Empty<byte>());
                            }

                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct).ConfigureAwait(false);
                            if (progress is not null)
                            {
                                var nowTicks = Environment.TickCount64;
                                // The second test is true only for the first chunk, since
                                // totalRead then equals the offset plus that chunk. That chunk is
                                // always reported; later chunks wait 50 ms.
                                if (nowTicks - lastProgressTicks >= 50 || totalRead == startOffset + bytesRead)
                                {
                                    lastProgressTicks = nowTicks;
                                    progress.Report((totalRead, totalBytes));
                                }
                            }
                        }

                        // An empty body with nothing resumed counts as failure.
                        if (totalRead <= 0)
                        {
                            return (false, Array.Empty<byte>());
                        }

                        await fileStream.FlushAsync(ct).ConfigureAwait(false);
                        buffer = null!;
                    }

                    byte[] bytes;
                    await using (var finalFile = new FileStream(
                        tempPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite,
                        bufferSize: 4096))
                    {
                        // totalRead is positive here, so the buffer holds 1 to 4096 bytes. A
                        // 1500-byte file gives a 1500-byte buffer.
                        var buffer = new byte[Math.Min(4096, totalRead)];
                        var readBytes = await finalFile.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                        // A short single read is trimmed so the caller never sees trailing zeros.
                        bytes = readBytes == buffer.Length ? buffer : buffer[..Math.Max(0, readBytes)];
                        buffer = null!;
                    }

                    // The destination appears only after the complete file has been written and
                    // read back, and it replaces any existing file.
                    File.Move(tempPath, destinationPath, overwrite: true);
                    // Falls back to totalRead so a listener without a known total still sees
                    // completion.
                    progress?.Report((totalRead, totalBytes ?? totalRead));
                    return (true, bytes);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    return (false, Array.Empty<byte>());
                }
            }
        }

        return (false, Array.Empty<byte>());
    }
}
