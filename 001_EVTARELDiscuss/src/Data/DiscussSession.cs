/*
 * Finds where a chat attachment lives on disk, downloads it into the local cache with one shared
 * job per attachment key, and records files the user saved elsewhere. Open and show-in-folder both
 * try a saved external copy first and fall back to the cache only after that. Download results,
 * cancellations and cache clears are pushed through PostUi to every loaded message with the same
 * storage key. Static helpers merge local and server messages and sort them into the media, file,
 * drawing, voice and link lists of the conversation info panel. The last three methods reset,
 * resume or end the session; each bumps generation counters that in-flight work can compare
 * against, and each stops workers before clearing caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// External saved-attachment path only (never Telegram cache), after <see cref="MediaCacheManager.VerifyExternalSavedFileForOpen"/>.
        /// </summary>
        public string? TryGetValidatedExternalSavedPath(DiscussMessageItem? msg)
        {
            if (msg is null)
            {
                return null;
            }

            // Two candidates are tried: the path stored on the message, then the per-key lookup. A
            // copy saved from one message is therefore found for any other message with the same
            // attachment key.
            var mediaKey = ComputeAttachmentStorageKey(msg.MediaUrl);
            var savedPathFromDbOrDiscFlags = IsValidExternalSavedFile(msg.SavedAttachmentPath)
                ? msg.SavedAttachmentPath
                : TryGetValidSavedAttachmentPath(mediaKey);

            // The chosen candidate must still pass VerifyExternalSavedFileForOpen. If a stored
            // path is valid but fails this check, the key lookup is not tried. The result is
            // trimmed and made absolute.
            return !string.IsNullOrWhiteSpace(savedPathFromDbOrDiscFlags) &&
                   MediaCacheManager.VerifyExternalSavedFileForOpen(savedPathFromDbOrDiscFlags)
                ? Path.GetFullPath(savedPathFromDbOrDiscFlags.Trim())
                : null;
        }

        /// <summary>
        /// Double-click open path policy:
        /// 1) valid external saved copy,
        /// 2) otherwise Telegram cache materialized as a readable open copy.
        /// </summary>
        public string? ResolveReadableLocalPathForOpen(DiscussMessageItem? msg, out bool openedFromSavedFolder)
        {
            // This is cleared first, so every return path, including null, reports false unless
            // the saved copy wins.
            openedFromSavedFolder = false;
            if (msg is null)
            {
                return null;
            }

            var externalSaved = TryGetValidatedExternalSavedPath(msg);
            if (!string.IsNullOrWhiteSpace(externalSaved))
            {
                openedFromSavedFolder = true;
                return externalSaved;
            }

            // Passes requireCachedFile: false to GetBestLocalAttachmentPath. The path it returns
            // is not opened directly. It goes to MaterializeReadableOpenCopy with the file name
            // and URL, and the caller receives that method's result.
            var resolvedCache = GetBestLocalAttachmentPath(msg);
            return string.IsNullOrWhiteSpace(resolvedCache)
                ? null
                : _media.MaterializeReadableOpenCopy(resolvedCache, msg.FileName, msg.MediaUrl);
        }

        /// <summary>
        /// Right-click show-in-folder policy:
        /// 1) valid external saved file,
        /// 2) otherwise the readable local path used for opening.
        /// </summary>
        public string? ResolveLocalPathForShowInFolder(DiscussMessageItem? msg)
        {
            if (msg is null)
            {
                return null;
            }

            // Chooses the candidate the same way as TryGetValidatedExternalSavedPath but skips
            // VerifyExternalSavedFileForOpen. A saved file can therefore be shown in its folder
            // even when it would not be returned for opening.
            var mediaKey = ComputeAttachmentStorageKey(msg.MediaUrl);
            var savedPath = IsValidExternalSavedFile(msg.SavedAttachmentPath)
                ? msg.SavedAttachmentPath
                : TryGetValidSavedAttachmentPath(mediaKey);
            if (!string.IsNullOrWhiteSpace(savedPath))
            {
                return Path.GetFullPath(savedPath.Trim());
            }

            // Fall back to the selectable local path used by preview/open.
            return ResolveReadableLocalPathForOpen(msg, out _);
        }
        /// <summary>
        /// Empties the current account's disk cache, then clears the cache path and visual
        /// thumbnails of every message in the history cache. Only CachedAttachmentPath is reset;
        /// SavedAttachmentPath is left as it is.
        /// </summary>
        public void ClearMediaCacheAndRefreshStates()
        {
            _media.ClearCurrentAccountCache();
            var allMsgs = new List<DiscussMessageItem>();
            // The history lists are copied under _historySync, so the UI pass below works on a
            // snapshot and does not hold the lock while it updates bindings.
            lock (_historySync)
            {
                foreach (var list in _historyCache.Values)
                {
                    allMsgs.AddRange(list);
                }
            }

            PostUi(() =>
            {
                foreach (var m in allMsgs)
                {
                    m.CachedAttachmentPath = string.Empty;
                    if (m.IsVisualMedia) m.ThumbnailSource = null;
                }
                // includeCachedLookup is false because the cache was just emptied. Thumbnails for
                // ActiveMessages are then rebuilt with the argument 36 as it stands.
                RefreshAttachmentDownloadStates(allMsgs);
                HydrateSharedMediaThumbnails(ActiveMessages, 36);
            });
        }
        /// <summary>
        /// Returns a local path for the attachment, starting or joining at most one download per
        /// storage key. It returns null when the session is disposed or auth-rejected, when the URL
        /// yields no key, or when the download ends without a file or is cancelled.
        /// </summary>
        public async Task<string?> DownloadAttachmentAsync(
            DiscussMessageItem msg,
            bool forceRestart = false,
            CancellationToken ct = default)
        {
            if (msg is null || _disposed || _authRejected)
            {
                return null;
            }

            // Gate 1: message already has a trusted local file — use it immediately.
            if (!string.IsNullOrWhiteSpace(msg.LocalFilePath) &&
                _media.IsTrustedLocalMediaPath(msg.LocalFilePath) &&
                File.Exists(msg.LocalFilePath))
            {
                // The message's own path wins without touching the cache, and only this message is
                // updated, not others with the same key.
                msg.CachedAttachmentPath = msg.LocalFilePath;
                msg.AttachmentDownloadState = Models.AttachmentDownloadState.Downloaded;

                return msg.LocalFilePath;
            }

            // All deduplication and UI fan-out below use this key. Two messages whose URLs map to
            // the same key share one job and one state.
            var canonicalKey = ComputeAttachmentStorageKey(msg.MediaUrl);
            if (string.IsNullOrWhiteSpace(canonicalKey))
            {
                return null;
            }

            // Gate 2: already cached — do not re-trigger download.
            if (!forceRestart)
            {
                // forceRestart only skips this existing-cache check. It does not cancel or replace
                // a job that is still running for the key; the caller joins that job instead.
                var cachedPath = _media.TryGetExistingCachedFilePath(msg.MediaUrl, msg.FileName, _api);
                if (!string.IsNullOrWhiteSpace(cachedPath))
                {
                    // A cache hit is pushed to every loaded message with the same key, not just
                    // msg.
                    var matches = FindMessagesForAttachmentKey(canonicalKey, msg);

                    PostUi(() =>
                    {
                        foreach (var target in matches)
                        {
                            target.CachedAttachmentPath = cachedPath;
                            target.AttachmentDownloadState = Models.AttachmentDownloadState.Downloaded;
                        }
                    });

                    return cachedPath;
                }
            }

            AttachmentDownloadJob job;
            lock (_attachmentDownloadLock)
            {
                // A job is reused only while it is unfinished and its task is incomplete. A
                // finished job still sitting in the map is replaced by a fresh one.
                if (_activeAttachmentDownloads.TryGetValue(canonicalKey, out var existing) &&
                    !existing.IsFinished &&
                    !existing.Task.IsCompleted)
                {
                    job = existing;
                }
                else
                {
                    // The job has its own token source, separate from the caller's ct, so one
                    // caller giving up never cancels the download for the others.
                    var jobCts = new CancellationTokenSource();
                    var token = jobCts.Token;

                    var newJob = new AttachmentDownloadJob
                    {
                        CanonicalKey = canonicalKey,
                        Cts = jobCts
                    };

                    // The job is registered before Task.Run starts, so a concurrent caller that
                    // takes the lock afterwards joins it.
                    _activeAttachmentDownloads[canonicalKey] = newJob;

                    newJob.Task = Task.Run(async () =>
                    {
                        // Progress targets are captured once here. Messages loaded after this
                        // point receive only the final state, through doneTargets.
                        var initialMatches = FindMessagesForAttachmentKey(canonicalKey, msg);

                        PostUi(() =>
                        {
                            // Every UI post re-checks IsFinished and the token. Otherwise a post
                            // queued before completion could overwrite the final state with a
                            // stale progress value.
                            if (newJob.IsFinished || token.IsCancellationRequested)
                            {
                                return;
                            }

                            foreach (var target in initialMatches)
                            {
                                target.UpdateAttachmentDownloadProgress(
                                    bytesReceived: 0,
                                    totalBytes: target.FileSizeBytes > 0 ? target.FileSizeBytes : null);
                            }
                        });

                        // The Progress instance is created on a pool thread with no
                        // synchronization context, so its callbacks can run on several pool
                        // threads. This tick is therefore read and written with Interlocked.
                        long lastProgressUiTickMs = 0;
                        var cachedTargets = initialMatches;

                        var progress = new Progress<(long BytesReceived, long? TotalBytes)>(p =>
                        {
                            if (newJob.IsFinished || token.IsCancellationRequested)
                            {
                                return;
                            }

                            // The job stores the numbers even when the UI post is skipped, so it
                            // always holds the latest values. A missing or zero total keeps the
                            // previous total.
                            Interlocked.Exchange(ref newJob.BytesReceived, p.BytesReceived);
                            if (p.TotalBytes.HasValue && p.TotalBytes.Value > 0)
                            {
                                Interlocked.Exchange(ref newJob.TotalBytes, p.TotalBytes.Value);
                            }

                            // Throttle UI dispatch; the final snapshot always goes through.
                            var nowTicks = Environment.TickCount64;
                            // At most one UI update is posted per 55 ms unless a report reaches
                            // the known total. For example, of reports arriving 30 and 70 ms after
                            // a post, the 30 ms one is dropped and the 70 ms one posts. A report
                            // whose bytes reach a positive total always posts.
                            var final = p.TotalBytes.HasValue &&
                                        p.TotalBytes.Value > 0 &&
                                        p.BytesReceived >= p.TotalBytes.Value;
                            if (!final && nowTicks - Interlocked.Read(ref lastProgressUiTickMs) < 55)
                            {
                                return;
                            }

                            Interlocked.Exchange(ref lastProgressUiTickMs, nowTicks);

                            PostUi(() =>
                            {
                                if (newJob.IsFinished || token.IsCancellationRequested)
                                {
                                    return;
                                }

                                foreach (var target in cachedTargets)
                                {
                                    target.UpdateAttachmentDownloadProgress(p.BytesReceived, p.TotalBytes);
                                }
                            });
                        });

                        try
                        {
                            // The job's own token is passed, so only cancelling the job's Cts
                            // stops the transfer; the caller's ct never does.
                            var cachedPath = await _media.EnsureCachedFileAsync(
                                mediaUrl: msg.MediaUrl,
                                fileNameHint: msg.FileName,
                                api: _api,
                                ct: token,
                                progress: progress).ConfigureAwait(false);

                            // The job is marked finished before the UI posts below. Any progress
                            // post still queued then bails out instead of overwriting Downloaded
                            // or Failed.
                            newJob.IsFinished = true;

                            // Targets are looked up again at completion, so messages loaded during
                            // the download also get the result.
                            var doneTargets = FindMessagesForAttachmentKey(canonicalKey, msg);

                            // The returned path counts only if the file still exists at this
                            // moment; quota enforcement is scheduled only on this success path.
                            if (!string.IsNullOrWhiteSpace(cachedPath) && File.Exists(cachedPath))
                            {
                                PostUi(() =>
                                {
                                    foreach (var target in doneTargets)
                                    {
                                        target.CachedAttachmentPath = cachedPath;
                                        target.AttachmentDownloadState = Models.AttachmentDownloadState.Downloaded;
                                    }
                                });

                                SchedulePeriodicCacheQuotaEnforcement();

                                return cachedPath;
                            }

                            // Without a cache file, a message still counts as Downloaded when a
                            // valid saved copy exists for the key; otherwise it is marked Failed.
                            PostUi(() =>
                            {
                                foreach (var target in doneTargets)
                                {
                                    var savedPath = TryGetValidSavedAttachmentPath(canonicalKey);
                                    target.AttachmentDownloadState = !string.IsNullOrWhiteSpace(savedPath)
                                        ? Models.AttachmentDownloadState.Downloaded
                                        : Models.AttachmentDownloadState.Failed;
                                }
                            });

                            return null;
                        }
                        catch (OperationCanceledException)
                        {
                            // On cancellation each message is re-read from disk. A cache file or
                            // saved copy found now means Downloaded; otherwise the state is
                            // NotDownloaded rather than Failed. Both paths are overwritten, with
                            // an empty string when absent.
                            newJob.IsFinished = true;
                            var cancelled = FindMessagesForAttachmentKey(canonicalKey, msg);

                            PostUi(() =>
                            {
                                foreach (var target in cancelled)
                                {
                                    var savedPath = TryGetValidSavedAttachmentPath(canonicalKey);
                                    var cachedPath = _media.TryGetExistingCachedFilePath(target.MediaUrl, target.FileName, _api);
                                    target.CachedAttachmentPath = cachedPath ?? string.Empty;
                                    target.SavedAttachmentPath = savedPath ?? string.Empty;
                                    target.AttachmentDownloadState = !string.IsNullOrWhiteSpace(cachedPath) || !string.IsNullOrWhiteSpace(savedPath)
                                        ? Models.AttachmentDownloadState.Downloaded
                                        : Models.AttachmentDownloadState.NotDownloaded;
                                }
                            });

                            return null;
                        }
                        catch (Exception)
                        {
                            // Other errors still post a final state before propagating, so no
                            // message is left showing an in-progress download.
                            newJob.IsFinished = true;
                            var failedTargets = FindMessagesForAttachmentKey(canonicalKey, msg);

                            PostUi(() =>
                            {
                                foreach (var target in failedTargets)
                                {
                                    var savedPath = TryGetValidSavedAttachmentPath(canonicalKey);
                                    target.AttachmentDownloadState = !string.IsNullOrWhiteSpace(savedPath)
                                        ? Models.AttachmentDownloadState.Downloaded
                                        : Models.AttachmentDownloadState.Failed;
                                }
                            });

                            throw;
                        }
                        finally
                        {
                            // Set again here so that exceptions other than cancellation, which
                            // propagate out of the task, still leave the job finished.
                            newJob.IsFinished = true;

                            lock (_attachmentDownloadLock)
                            {
                                // The entry is removed only if the map still holds this job. Once
                                // IsFinished is set, a new caller may already have registered a
                                // newer job for the same key, and that job must stay.
                                if (_activeAttachmentDownloads.TryGetValue(canonicalKey, out var current) &&
                                    ReferenceEquals(current, newJob))
                                {
                                    _activeAttachmentDownloads.Remove(canonicalKey);
                                }
                            }

                            try
                            {
                                // Disposed last, after the job has left the map. Any error is
                                // logged and swallowed so the task's result is unaffected.
                                newJob.Cts.Dispose();
                            }
                            catch (Exception ex)
                            {
                                DiscussDiagnosticLogger.TraceSwallowed("session", "download_attachment_async_dispose", ex);
                            }
                        }
                    });

                    job = newJob;
                }
            }

            // Wait for an existing or newly-created job WITHOUT cancelling the shared Task.
            return ct.CanBeCanceled
                ? await job.Task.WaitAsync(ct)
                : await job.Task;
        }
        /// <summary>
        /// Records a user-saved copy for the attachment's key in three steps: the memory map, then
        /// every matching loaded message on the UI thread, then persistent storage. Invalid paths
        /// and empty URLs or keys are ignored silently. A storage failure reaches the awaiting
        /// caller after the in-memory state has already changed.
        /// </summary>
        public async Task RecordSavedAttachmentPathAsync(DiscussMessageItem msg, string savedPath)
        {
            if (msg is null || string.IsNullOrWhiteSpace(msg.MediaUrl) || !IsValidExternalSavedFile(savedPath))
            {
                return;
            }

            var mediaKey = ComputeAttachmentStorageKey(msg.MediaUrl);
            if (string.IsNullOrWhiteSpace(mediaKey))
            {
                return;
            }

            // Stored trimmed and absolute, the same form TryGetValidatedExternalSavedPath returns.
            var fullPath = Path.GetFullPath(savedPath.Trim());
            _downloadedFiles[mediaKey] = fullPath;

            var matches = FindMessagesForAttachmentKey(mediaKey, msg);

            PostUi(() =>
            {
                foreach (var target in matches)
                {
                    target.SavedAttachmentPath = fullPath;
                    target.AttachmentDownloadState = Models.AttachmentDownloadState.Downloaded;
                }
            });

            await _storage.SetDownloadedFilePathAsync(mediaKey, fullPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Walks the messages from last to first, so with an oldest-first list the newest links
        /// come first. It yields one item per distinct http or https link in each message.
        /// </summary>
        internal static List<SharedLinkItem> ExtractSharedLinks(IReadOnlyList<DiscussMessageItem>? messages)
        {
            List<SharedLinkItem> links = [];
            if (messages is null || messages.Count == 0)
            {
                return links;
            }

            for (var i = messages.Count - 1; i >= 0; i--)
            {
                var msg = messages[i];
                if (msg is null || msg.IsDeleted || msg.IsCallMessage || string.IsNullOrWhiteSpace(msg.Content))
                {
                    continue;
                }

                var parsed = TelegramMessageFormatter.Parse(msg.Content);
                if (parsed.Entities.Count == 0)
                {
                    continue;
                }

                HashSet<string> seenInMessage = new(StringComparer.OrdinalIgnoreCase);
                foreach (var entity in parsed.Entities)
                {
                    // Only bare URL entities and text-link entities count; all other entity types
                    // are skipped.
                    if (entity.Type != TelegramTextEntityType.TextUrl && entity.Type != TelegramTextEntityType.Url)
                    {
                        continue;
                    }

                    // Because && binds tighter than ||, the last two lines together reject any
                    // scheme other than http and https. That check applies only after safe-URL
                    // validation and absolute-URI parsing have passed.
                    if (string.IsNullOrWhiteSpace(entity.Url) ||
                        !TelegramMessageFormatter.TryValidateSafeExternalUrl(entity.Url, out var normalizedUrl, allowImplicitHttps: false) ||
                        !Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri) ||
                        !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Deduplication is per message and ignores case, so the same link posted in
                    // two messages yields two items.
                    if (!seenInMessage.Add(normalizedUrl))
                    {
                        continue;
                    }

                    // The entity's text span is used when its offset and length fit inside
                    // PlainText; otherwise the normalized URL is used. Every occurrence of that
                    // text is then removed to form the caption. For example, plain text 'Specs
                    // LINK now' with span 'LINK' gives 'Specs  now', keeping the inner double
                    // space because Trim only touches the ends.
                    var surroundingText = entity.Offset >= 0 && entity.Length > 0 && entity.Offset + entity.Length <= parsed.PlainText.Length
                        ? parsed.PlainText.Substring(entity.Offset, entity.Length)
                        : normalizedUrl;
                    var caption = !string.IsNullOrEmpty(surroundingText)
                        ? parsed.PlainText.Replace(surroundingText, string.Empty, StringComparison.Ordinal).Trim()
                        : parsed.PlainText.Trim();
                    // The title is the host name, or the full URL when the host is empty.
                    var title = string.IsNullOrWhiteSpace(uri.Host) ? normalizedUrl : uri.Host;
                    links.Add(new SharedLinkItem(msg, normalizedUrl, title, caption));
                }
            }

            return links;
        }

        private static bool ContainsAnyQuery(string query, params string?[] fields)
        {
            // An empty or blank query matches everything. Otherwise the result is true if any
            // non-blank field contains the query, ignoring case.
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            foreach (var field in fields)
            {
                if (!string.IsNullOrWhiteSpace(field) &&
                    field.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsCadDrawingFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // Path.GetExtension keeps the leading dot, so CadDrawingExtensions is checked with the
            // dot included. A name without an extension is never a drawing.
            var ext = Path.GetExtension(fileName.Trim());
            return !string.IsNullOrWhiteSpace(ext) && CadDrawingExtensions.Contains(ext);
        }

        internal static string MapChatInfoTabToServerCategory(ChatInfoSharedTab tab)
        {
            // Tab values outside the five listed map to an empty string.
            return tab switch
            {
                ChatInfoSharedTab.Media => "media",
                ChatInfoSharedTab.Files => "files",
                ChatInfoSharedTab.Drawings => "drawings",
                ChatInfoSharedTab.Voice => "voice",
                ChatInfoSharedTab.Links => "links",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Every local message is kept, including deleted ones and those without a positive Id. A
        /// non-deleted server message without a positive Id is always added. A server message with
        /// a positive Id is added only if no local message has that Id. For example, local ids 4
        /// and 7 (7 deleted) with server ids 7, 8 and 0 give 4, the local 7, 8 and the Id 0
        /// message.
        /// </summary>
        internal static List<DiscussMessageItem> MergeChatInfoMessages(
            IReadOnlyList<DiscussMessageItem>? localMessages,
            IReadOnlyList<DiscussMessageItem>? serverMessages)
        {
            var merged = new List<DiscussMessageItem>();
            var seenIds = new HashSet<long>();
            var localDeletedIds = new HashSet<long>();

            if (localMessages is not null)
            {
                foreach (var msg in localMessages)
                {
                    if (msg is null)
                    {
                        continue;
                    }

                    merged.Add(msg);
                    if (msg.Id > 0)
                    {
                        seenIds.Add(msg.Id);
                        if (msg.IsDeleted)
                        {
                            localDeletedIds.Add(msg.Id);
                        }
                    }
                }
            }

            if (serverMessages is not null)
            {
                foreach (var msg in serverMessages)
                {
                    if (msg is null || msg.IsDeleted)
                    {
                        continue;
                    }

                    if (msg.Id <= 0)
                    {
                        merged.Add(msg);
                        continue;
                    }

                    if (localDeletedIds.Contains(msg.Id))
                    {
                        continue;
                    }

                    if (!seenIds.Add(msg.Id))
                    {
                        continue;
                    }

                    merged.Add(msg);
                }
            }

            // Sorted ascending by CreatedAt with ties broken by Id, so the result is oldest first.
            merged.Sort((a, b) =>
            {
                var cmp = a.CreatedAt.CompareTo(b.CreatedAt);
                return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
            });

            return merged;
        }

        internal static ChatInfoSharedSnapshot BuildChatInfoSnapshot(IReadOnlyList<DiscussMessageItem>? messages, string? searchFilter = null)
        {
            var mediaGroups = new List<SharedMediaMonthGroup>();
            var mediaGroupMap = new Dictionary<string, SharedMediaMonthGroup>(StringComparer.Ordinal);
            var mediaCount = 0;
            var files = new List<SharedFileItem>();
            var drawings = new List<SharedDrawingItem>();
            var voices = new List<SharedVoiceItem>();
            var cleanFilter = (searchFilter ?? string.Empty).Trim();

            if (messages is not null && messages.Count > 0)
            {
                // Walking from the end of an oldest-first list puts the newest messages first in
                // every list. It also creates month groups in newest-first order.
                for (var i = messages.Count - 1; i >= 0; i--)
                {
                    var msg = messages[i];
                    if (msg is null || msg.IsDeleted || msg.IsCallMessage)
                    {
                        continue;
                    }

                    // This drawing check is independent of the branches below. A CAD file also
                    // appears under Files, and a visual message with a linked drawing also appears
                    // under Media.
                    if (msg.HasLinkedDrawing || (msg.IsFileMedia && IsCadDrawingFileName(msg.FileName)))
                    {
                        var drawing = new SharedDrawingItem(msg);
                        if (ContainsAnyQuery(cleanFilter, drawing.Code, drawing.Title, drawing.Revision, drawing.Discipline, drawing.FileName, drawing.MetaLine, msg.Content))
                        {
                            drawings.Add(drawing);
                        }
                    }

                    if (msg.IsVisualMedia)
                    {
                        if (!ContainsAnyQuery(cleanFilter, msg.FileName, msg.Content, msg.Sender))
                        {
                            continue;
                        }

                        // MediaCount counts only visual items that pass the filter, so it matches
                        // the grid contents rather than the conversation total.
                        mediaCount++;
                        // CreatedAt is read as Unix milliseconds and grouped by local month, using
                        // an invariant English month name and a four-digit year. Zero or negative
                        // timestamps go into a group named Recent.
                        var monthKey = msg.CreatedAt > 0
                            ? DateTimeOffset.FromUnixTimeMilliseconds(msg.CreatedAt).ToLocalTime().ToString("MMMM yyyy", CultureInfo.InvariantCulture)
                            : "Recent";
                        if (!mediaGroupMap.TryGetValue(monthKey, out var group))
                        {
                            group = new SharedMediaMonthGroup(monthKey);
                            mediaGroupMap[monthKey] = group;
                            mediaGroups.Add(group);
                        }

                        group.Items.Add(new SharedMediaGridItem(msg));
                    }
                    else if (msg.IsFileMedia)
                    {
                        var file = new SharedFileItem(msg);
                        if (ContainsAnyQuery(cleanFilter, file.FileName, file.ExtensionTag, file.MetaLine, msg.Content))
                        {
                            files.Add(file);
                        }
                    }
                    else if (msg.IsAudioMedia)
                    {
                        var voice = new SharedVoiceItem(msg);
                        if (ContainsAnyQuery(cleanFilter, voice.Sender, voice.DurationText, voice.TimeText, voice.PreviewText))
                        {
                            voices.Add(voice);
                        }
                    }
                }
            }

            // Links are extracted from the full message list and filtered afterwards, because
            // ExtractSharedLinks applies no query.
            var links = ExtractSharedLinks(messages);
            if (cleanFilter.Length > 0 && links.Count > 0)
            {
                links = links.Where(l => ContainsAnyQuery(cleanFilter, l.Url, l.Host, l.Title, l.SiteName, l.Description, l.Snippet, l.MetaLine)).ToList();
            }

            return new ChatInfoSharedSnapshot
            {
                MediaGroups = mediaGroups,
                MediaCount = mediaCount,
                Files = files,
                Drawings = drawings,
                Voices = voices,
                Links = links
            };
        }
        /// <summary>
        /// Full reset for a new sign-in: clears the auth-pause flags and stops the outbox, presence
        /// clock, calls and realtime. It then clears in-memory workspace state, resets bound
        /// collections and awaits InitializeAsync.
        /// </summary>
        public async Task ResetAfterSignInAsync()
        {
            // Bumping these counters lets work that captured an earlier value see that it is
            // stale, as ResumeAfterReauthAsync does with _sessionGeneration.
            Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _outboxGeneration);
            Interlocked.Increment(ref _scopeSequence);
            Interlocked.Increment(ref _filterRebuildSequence);
            _authRejected = false;
            IsReauthPaused = false;
            ReauthPausedReason = string.Empty;
            ReauthPausedUsername = string.Empty;
            _foregroundUiHydrated = false;
            Interlocked.Exchange(ref _authRejectionHandled, 0);
            StopOutboxWorker();
            StopPresenceClockLoop();
            _calls.TerminateForTeardown();

            _realtime.StopAll();
            ClearWorkspaceRamState();
            // Failures to dismiss toasts are logged and swallowed so the reset continues.
            try
            {
                DiscussNotificationService.DismissAllToasts();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "reset_after_sign_in_async", ex);
            }

            // Clear staged uploads and the account's media cache only when the account changes.
            var targetAccountKey = TdStorageEngine.ComputeAccountKey(_auth.ServerUrl, _auth.Username, _auth.GetActiveCompanyHeaderValue());
            // The target key is computed from the server URL, username and active company header,
            // then compared case-insensitively with the storage's current key.
            var accountChanged = !string.Equals(_storage.AccountKey, targetAccountKey, StringComparison.OrdinalIgnoreCase);
            if (accountChanged)
            {
                ClearStagedUploadsDirectory();
                _media.ClearCurrentAccountCache();
            }

            // The in-memory media cache is dropped even when the same account signs in again.
            _media.ClearMemoryCache();

            _userDismissedActiveDialog = false;
            _selectedThreadId = string.Empty;
            SelectedDialog = null;
            SelectedProject = null;
            ActiveGroupCall = null;
            _activeProjectKey = string.Empty;

            // On the UI thread, the bound collections are cleared and listeners are told that the
            // dialog, group call and pinned message are gone. InitializeAsync is awaited next
            // without waiting for this post to run.
            PostUi(() =>
            {
                SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, _auth.Username));
                Projects.Clear();
                FilteredDialogs.Clear();
                SidebarItems.Clear();
                TotalUnifiedUnreadCount = 0;
                ActiveMessages.Clear();
                ProjectMembers.Clear();
                ActiveGroupCallChanged?.Invoke(this, null);
                ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                PinnedMessageChanged?.Invoke(this, null);
            });

            await InitializeAsync();
        }

        /// <summary>
        /// A different account leads to a full reset after the session cache is wiped. The same
        /// account keeps its data and only restarts realtime, the outbox, presence and sync.
        /// </summary>
        public async Task ResumeAfterReauthAsync()
        {
            if (_disposed)
            {
                return;
            }

            var targetAccountKey = TdStorageEngine.ComputeAccountKey(_auth.ServerUrl, _auth.Username, _auth.GetActiveCompanyHeaderValue());
            // An empty stored key counts as the same account, so nothing is wiped when storage has
            // no account yet.
            var accountChanged = !string.IsNullOrWhiteSpace(_storage.AccountKey) &&
                                 !string.Equals(_storage.AccountKey, targetAccountKey, StringComparison.OrdinalIgnoreCase);
            if (accountChanged)
            {
                try
                {
                    // Wipe failures are logged and swallowed so the cleanup and the reset still
                    // run.
                    await _storage.WipeSensitiveSessionCacheAsync();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "resume_after_reauth_async", ex);
                }

                ClearStagedUploadsDirectory();
                _media.ClearCurrentAccountCache();

                IsReauthPaused = false;
                ReauthPausedReason = string.Empty;
                ReauthPausedUsername = string.Empty;
                PostUi(() => SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, _auth.Username)));
                await ResetAfterSignInAsync();
                return;
            }

            IsReauthPaused = false;
            ReauthPausedReason = string.Empty;
            ReauthPausedUsername = string.Empty;
            _authRejected = false;
            Interlocked.Exchange(ref _authRejectionHandled, 0);
            // The incremented value is kept. If a reset or logout bumps the counter again before
            // the check below, this resume stops there without starting anything.
            var sessionGeneration = Interlocked.Increment(ref _sessionGeneration);
            CancelTransientBackgroundJobsForSessionPause();
            InvalidateThreadCalendarCache();
            PostUi(() =>
            {
                SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, _auth.Username));
                StatusChanged?.Invoke(this, "Reconnecting...");
            });

            if (_disposed || _authRejected || !_auth.HasAnyToken || sessionGeneration != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            _realtime.Start();

            var projectKey = ResolveRealtimeProjectKey();
            if (!string.IsNullOrWhiteSpace(projectKey))
            {
                _realtime.SetActiveProject(projectKey);
            }

            StartOutboxWorker();
            var pendingOutboxCount = 0;
            lock (_outboxSync)
            {
                pendingOutboxCount = _outboxQueue.Count;
            }

            // Releases the outbox signal once for each item already queued, read under
            // _outboxSync, so the restarted worker wakes for every pending message.
            for (var i = 0; i < pendingOutboxCount; i++)
            {
                _outboxSignal.Release();
            }

            StartPresenceClockLoop();
            var currentDialog = SelectedDialog;
            if (currentDialog is not null)
            {
                // These background syncs are started without being awaited. Only SyncAllAsync is
                // awaited, so this method completes when the full sync does.
                _ = SyncActiveThreadDeltaAsync(currentDialog, force: false);
            }

            _ = SyncCloudMutesInBackgroundAsync(sessionGeneration);
            _ = RetryTransientFailedOutboxOnReconnectAsync();
            _ = DrainFieldProgressOutboxAsync();
            await SyncAllAsync();
        }

        public async Task LogoutAndRevokeAsync(
            bool clearSharedSchedulerLicense = true,
            bool notifyPeer = true,
            bool writeAuthState = true,
            int revokeTimeoutMs = 3000)
        {
            // Every counter is bumped and all workers, download jobs, calls and realtime are
            // stopped before the server revoke, so nothing keeps running on the old session.
            Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _outboxGeneration);
            Interlocked.Increment(ref _scopeSequence);
            Interlocked.Increment(ref _filterRebuildSequence);
            // Set to 1 here, whereas sign-in and resume set it back to 0.
            Interlocked.Exchange(ref _authRejectionHandled, 1);
            _authRejected = false;
            IsReauthPaused = false;
            ReauthPausedReason = string.Empty;
            ReauthPausedUsername = string.Empty;
            PostUi(() => SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, string.Empty)));
            StopOutboxWorker();
            StopPresenceClockLoop();
            CancelTransientBackgroundJobsForSessionPause();
            CancelAllAttachmentDownloads();
            _calls.TerminateForTeardown();
            _realtime.StopAll();

            try
            {
                // revokeTimeoutMs, 3000 by default, is the revoke call's timeout. Revoke errors
                // are logged and swallowed, so Logout always runs.
                await _auth.RevokeSessionAndDeactivateLicenseBestEffortAsync(timeoutMs: revokeTimeoutMs);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "logout_and_revoke_async", ex);
            }

            // The three flags are passed through to Logout unchanged.
            Logout(
                clearSharedSchedulerLicense: clearSharedSchedulerLicense,
                notifyPeer: notifyPeer,
                writeAuthState: writeAuthState);
        }
    }
}
