/*
 * Keeps a session's to-do list, schedule tasks and message thumbnails in step with local storage,
 * the server and the UI. Each background result is checked against _sessionGeneration and
 * _disposed before it changes state, and UI updates are queued through PostUi. Schedule tasks come
 * from the in-memory cache, then SQLite, then the server, and concurrent fetches for one file key
 * share a single task in _scheduleTasksInFlightFetches. Image previews are tracked per job key in
 * _activePhotoPreviewDownloads, so a click can cancel a running load and a later pass can restart
 * a failed one; remote downloads are limited by _photoPreviewDownloadGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    public event EventHandler? TodosChanged;

    /// <summary>
    /// The generation is captured now and checked again when the posted callback runs. A to-do
    /// change from a session that was replaced or disposed in between is therefore dropped instead
    /// of reaching the new session's listeners.
    /// </summary>
    private void RaiseTodosChangedOnUi()
    {
        var gen = Volatile.Read(ref _sessionGeneration);
        PostUi(() =>
        {
            if (_disposed || !IsSessionGenerationValid(gen))
                return;
            TodosChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>待办 @ 第二级项目：当前账号「无项目侧栏」下可访问的项目（排除虚拟「所有待办」）。</summary>
    public List<DiscussTodoProjectOption> GetAccessibleTodoProjectOptions()
    {
        // Only real projects with a positive Id are kept. The trimmed DisplayTitle is used, or the
        // trimmed Name when DisplayTitle is blank; projects whose chosen name is blank are
        // skipped. When an Id repeats, the first cached entry wins.
        var list = new List<DiscussTodoProjectOption>();
        lock (_collectionsSync)
        {
            foreach (var p in _cachedProjects)
            {
                if (p is not { IsNonProjectScope: false, Id: > 0 })
                    continue;
                var name = !string.IsNullOrWhiteSpace(p.DisplayTitle) ? p.DisplayTitle.Trim() : p.Name.Trim();
                if (string.IsNullOrWhiteSpace(name) || list.Any(x => x.ProjectId == p.Id))
                    continue;
                list.Add(new DiscussTodoProjectOption(p.Id, name));
            }
        }

        // The sort is case-insensitive and ordinal on the display name, so "alpha" and "Beta" come
        // out in that order whatever their case.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Fills in missing project names on to-do items from the cached project list. Existing
    /// non-blank names are never overwritten.
    /// </summary>
    private void HydrateTodoProjectNames(IReadOnlyList<DiscussTodoItem>? items)
    {
        if (items is null || items.Count == 0)
            return;
        Dictionary<int, string> map;
        lock (_collectionsSync)
        {
            // The map is built under the lock and then used outside it. GroupBy keeps duplicate
            // project Ids from making ToDictionary throw, and the first entry of each group
            // supplies the name, the same rule GetAccessibleTodoProjectOptions uses.
            map = _cachedProjects.Where(p => p is { IsNonProjectScope: false, Id: > 0 })
                .GroupBy(p => p.Id)
                .ToDictionary(
                    g => g.Key,
                    g => !string.IsNullOrWhiteSpace(g.First().DisplayTitle) ? g.First().DisplayTitle.Trim() : g.First().Name.Trim());
        }

        foreach (var t in items)
        {
            if (t is null)
                continue;
            // Only items with a positive ProjectId and a blank ProjectName are changed. For
            // example, an item with ProjectId 7 and no name takes the title of cached project 7,
            // if one exists.
            if (t.ProjectId is > 0 && string.IsNullOrWhiteSpace(t.ProjectName) &&
                map.TryGetValue(t.ProjectId.Value, out var nm) && !string.IsNullOrWhiteSpace(nm))
            {
                t.ProjectName = nm;
            }
        }
    }

    private static List<DiscussTodoItem> SortTodosForDisplay(IEnumerable<DiscussTodoItem> items)
    {
        // Null items and items marked for pending delete are dropped before sorting, so the
        // returned list only holds rows meant to be shown.
        var list = items.Where(t => t is not null && !t.IsPendingDelete).ToList();
        list.Sort(DiscussTodoSortHelper.CompareForDisplay);
        return list;
    }

    /// <summary>仅本地 SQLite，供刷新后立刻渲染；不占远程网络。</summary>
    public async Task<List<DiscussTodoItem>> LoadLocalTodosAsync()
    {
        // Pending-delete rows are excluded at the storage level as well as in SortTodosForDisplay.
        // Project names are filled from the in-memory project cache before sorting.
        var items = await _storage.LoadUserTodosAsync(includePendingDelete: false).ConfigureAwait(false);
        HydrateTodoProjectNames(items);
        return SortTodosForDisplay(items);
    }


    /// <summary>
    /// Returns a task for the remote fetch of one file key. A non-forced call joins a fetch already
    /// in flight. A forced call replaces the registered entry, so later callers wait on the new
    /// fetch while earlier callers still receive the old one's result.
    /// </summary>
    private Task<ScheduleTasksFetchResult> StartOrJoinRemoteScheduleTasksFetch(
        string key,
        int gen,
        bool forceRefresh)
    {
        // 非强制刷新：若已有进行中请求则直接复用其结果。
        if (!forceRefresh && _scheduleTasksInFlightFetches.TryGetValue(key, out var pending))
            return pending;

        // RunContinuationsAsynchronously stops awaiting callers from running their continuations
        // inline on the thread that completes the source.
        var tcs = new TaskCompletionSource<ScheduleTasksFetchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var candidate = tcs.Task;
        var entry = forceRefresh
            ? _scheduleTasksInFlightFetches.AddOrUpdate(key, candidate, (_, _) => candidate)
            : _scheduleTasksInFlightFetches.GetOrAdd(key, candidate);
        // If another caller registered its task first, that task is returned and this completion
        // source is left unused, so only one HTTP request runs per key.
        if (!ReferenceEquals(entry, candidate))
            return entry;

        // The fetch is started without awaiting. Callers observe its outcome only through the
        // returned task, which the completion source settles.
        RunRemoteScheduleTasksFetchAsync(key, gen, tcs);
        return candidate;
    }

    private async Task RunRemoteScheduleTasksFetchAsync(
        string key,
        int gen,
        TaskCompletionSource<ScheduleTasksFetchResult> tcs)
    {
        try
        {
            var result = await _api.GetScheduleTasksAsync(key, CancellationToken.None).ConfigureAwait(false);
            // The result is written to SQLite and the memory cache only when it succeeded and the
            // session generation is still the one captured at start. Waiters still receive the
            // result even when it is not stored.
            if (result.Success && gen == Volatile.Read(ref _sessionGeneration) && !_disposed)
            {
                await _storage.SaveScheduleTasksAsync(key, result.Tasks).ConfigureAwait(false);
                CacheScheduleTasks(key, result.Tasks);
                // The tick records when remote data last arrived for this key.
                // EnsureScheduleTasksHydratedForProjectAsync compares it with the TTL to skip
                // repeat requests.
                _scheduleTasksLastRemoteHydratedTick[key] = Environment.TickCount64;
                PostUi(() =>
                {
                    if (_disposed || gen != Volatile.Read(ref _sessionGeneration))
                        return;
                    ApplyCachedTaskProgressToActiveDialogsOnUi();
                    ScheduleTasksRefreshed?.Invoke(this, key);
                });
            }

            // The pair-based TryRemove deletes the entry only if it still points to this task. A
            // newer forced fetch registered under the same key is left in place. The entry is
            // removed before the result is set, so a caller arriving after completion starts a
            // fresh fetch.
            _scheduleTasksInFlightFetches.TryRemove(new KeyValuePair<string, Task<ScheduleTasksFetchResult>>(key, tcs.Task));
            tcs.TrySetResult(result);
        }
        catch (Exception ex)
        {
            // On failure the entry is cleared the same way and the exception goes to every waiter,
            // so the next caller can retry.
            _scheduleTasksInFlightFetches.TryRemove(new KeyValuePair<string, Task<ScheduleTasksFetchResult>>(key, tcs.Task));
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// 先读本地 SQLite（含 <see cref="_scheduleTasksCache"/>），TTL 内不发 HTTP；过期时再拉远端。
    /// </summary>
    internal async Task EnsureScheduleTasksHydratedForProjectAsync(DiscussProjectItem project, bool allowRemoteRefresh = true)
    {
        // Non-project scopes and projects without a file key have no schedule tasks, so nothing is
        // loaded for them.
        if (_disposed || project is null || project.IsNonProjectScope || string.IsNullOrWhiteSpace(project.EffectiveFileKey))
            return;
        var key = project.EffectiveFileKey.Trim();
        var gen = Volatile.Read(ref _sessionGeneration);

        // Disk is read only when the memory cache has no tasks for this key. An empty disk result
        // leaves the cache untouched and raises no refresh event.
        if (!_scheduleTasksCache.TryGetValue(key, out var inMem) || inMem is null || inMem.Count == 0)
        {
            var fromDisk = await _storage.LoadScheduleTasksAsync(key).ConfigureAwait(false);
            // A session switch or dispose during the SQLite read makes the loaded rows stale, so
            // they are discarded.
            if (gen != Volatile.Read(ref _sessionGeneration) || _disposed)
                return;
            if (fromDisk.Count > 0)
            {
                CacheScheduleTasks(key, fromDisk);
                PostUi(() =>
                {
                    if (_disposed || gen != Volatile.Read(ref _sessionGeneration))
                        return;
                    ApplyCachedTaskProgressToActiveDialogsOnUi();
                    ScheduleTasksRefreshed?.Invoke(this, key);
                });
            }
        }

        // Without a token, or after the server rejected credentials, the method stays on local
        // data only.
        if (!allowRemoteRefresh || _authRejected || !_auth.HasAnyToken)
            return;

        // A key with no recorded tick always goes to the server. Otherwise the time since the last
        // remote load is compared with ScheduleTasksAutoRefreshTtlMs, and the fetch is skipped
        // while that time is still shorter.
        if (_scheduleTasksLastRemoteHydratedTick.TryGetValue(key, out var tickAt))
        {
            var elapsed = unchecked(Environment.TickCount64 - tickAt);
            if (elapsed < ScheduleTasksAutoRefreshTtlMs)
                return;
        }

        try
        {
            await FetchRemoteScheduleTasksAsync(key, CancellationToken.None, false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 离线/超时等：保留本地缓存，不抛给调用方
            _ = ex;
        }
    }

    /// <summary>
    /// The dialog list and the selected project are copied under the lock, and the progress update
    /// then runs on that snapshot.
    /// </summary>
    private void ApplyCachedTaskProgressToActiveDialogsOnUi()
    {
        if (_disposed)
            return;
        List<DiscussDialogItem> snap;
        DiscussProjectItem? proj;
        lock (_collectionsSync)
        {
            snap = _allDialogs.ToList();
            proj = SelectedProject;
        }

        ApplyCachedTaskProgressToDialogsLocked(snap, proj);
    }

    /// <summary>
    /// 弹框点「发消息」：激活或选中对应任务的会话。
    /// </summary>
    /// <param name="task">含会话所用的 <see cref="ScheduleTaskOption.Id"/>（可为 rowTaskId）与展示用 wbs。</param>
    public async Task OpenTaskDiscussionFromPickerAsync(DiscussProjectItem project, ScheduleTaskOption task)
    {
        // Nothing is opened for a non-project scope, a missing task, a disposed session or
        // rejected credentials.
        if (project is null || project.IsNonProjectScope || task is null || _disposed || _authRejected)
            return;
        var scopeFileKey = project.EffectiveFileKey;
        var preferredTaskId = task.Id.Trim();
        // 选择器可为无会话的原生行优先携带 rowTaskId；若与列表行不一致且本地已有该讨论，则以 rowTaskId 激活列表会话。
        if (!string.IsNullOrWhiteSpace(task.RowTaskId) &&
            !string.Equals(task.RowTaskId, preferredTaskId, StringComparison.OrdinalIgnoreCase))
        {
            lock (_collectionsSync)
            {
                // This checks whether a non-direct dialog of this project already uses the
                // picker's Id. If one does, that Id is kept and the RowTaskId fallback is not
                // tried.
                var hasExactComposite = _allDialogs.Any(d =>
                    d is not { IsDirectMessage: true } &&
                    string.Equals(d.TaskId, preferredTaskId, StringComparison.OrdinalIgnoreCase) &&
                    DoesProjectItemMatchFileKey(project, d.ProjectFile));
                if (!hasExactComposite)
                {
                    // The fallback matches RowTaskId within the same project. Wbs is compared only
                    // when both sides have a value, so a blank Wbs on either side does not block
                    // the match.
                    var rowHit = _allDialogs.FirstOrDefault(d =>
                        d is not { IsDirectMessage: true } &&
                        string.Equals(d.TaskId, task.RowTaskId!.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        DoesProjectItemMatchFileKey(project, d.ProjectFile) &&
                        (string.IsNullOrWhiteSpace(task.Wbs) ||
                         string.IsNullOrWhiteSpace(d.Wbs) ||
                         string.Equals(d.Wbs.Trim(), task.Wbs.Trim(), StringComparison.OrdinalIgnoreCase)));
                    if (rowHit is not null)
                        preferredTaskId = rowHit.TaskId;
                }
            }
        }

        await ActivateOrSelectTaskAsync(
            scopeFileKey,
            preferredTaskId,
            task.Wbs,
            task.Name).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the key that identifies a message's preview download. A server id wins ("id:42" for
    /// Id 42); failing that a local temp id ("tmp:abc"); failing that the media URL or local path.
    /// An empty result means the download is not tracked and cannot be cancelled.
    /// </summary>
    private static string BuildPhotoPreviewJobKey(DiscussMessageItem msg)
    {
        if (msg.Id > 0)
            return $"id:{msg.Id}";
        if (!string.IsNullOrWhiteSpace(msg.LocalTempId))
            return "tmp:" + msg.LocalTempId;
        return msg.MediaUrl ?? msg.LocalFilePath ?? string.Empty;
    }

    /// <summary>
    /// 点击整图处理：
    /// - 如果当前图片正在加载/预览中，则本次点击视为 Toggle，取消该图片的后台预览下载（避免误触发看大图）；
    /// - 否则按原逻辑启动/重试预览下载，同样返回 true。
    /// </summary>
    public bool HandlePhotoPreviewClickOrToggle(DiscussMessageItem msg)
    {
        // Only image messages that still lack a thumbnail react to the click. Returning false
        // tells the caller the click was not consumed here.
        if (msg is null || !msg.IsImageMedia || msg.HasThumbnail || _disposed || _authRejected)
            return false;

        var jobKey = BuildPhotoPreviewJobKey(msg);
        // A registered job means a download is running, so this click cancels it. Removing the
        // entry first keeps the job's finally block from also removing it.
        if (!string.IsNullOrWhiteSpace(jobKey) && _activePhotoPreviewDownloads.TryRemove(jobKey, out var cts))
        {
            try { cts.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "handle_photo_preview_click_or_toggle_cancel", ex); }
            try { cts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "handle_photo_preview_click_or_toggle_dispose", ex); }
            PostUi(() =>
            {
                // The reset is skipped if a thumbnail arrived before this callback ran, so a
                // finished image is not shown as not downloaded.
                if (msg.ThumbnailSource is null)
                {
                    msg.AttachmentDownloadProgress = 0;
                    msg.AttachmentDownloadState = AttachmentDownloadState.NotDownloaded;
                }
            });
            return true;
        }

        // forceRestart lets a download that previously ended in the Failed state start again.
        HydrateThumbnailIfNeeded(msg, forceRestart: true);
        return true;
    }

    /// <summary>
    /// Only the media service's memory cache is consulted; no download is started. The return value
    /// tells whether any thumbnail on the message, its album items or its reply quote was set.
    /// </summary>
    internal bool TryHydrateThumbnailFromMemoryCache(DiscussMessageItem msg, int maxDisplayWidth = 720)
    {
        if (msg is null || msg.IsDeleted || _disposed || _authRejected)
            return false;

        var changed = false;
        if (msg.IsImageAlbumGroup)
        {
            foreach (var item in msg.GroupMediaItems)
            {
                if (TryHydrateSingleVisualFromMemoryCache(item, maxDisplayWidth))
                    changed = true;
            }
        }
        else if (msg.IsVisualMedia && TryHydrateSingleVisualFromMemoryCache(msg, maxDisplayWidth))
        {
            changed = true;
        }

        if (msg.HasReplyQuote && msg.ReplyToThumbnailSource is null)
        {
            var replyUrl = msg.ReplyToVisualUrl;
            // For video or external-preview replies the local file path is not used, so they only
            // match by URL.
            var replyLocal = msg.ReplyToIsVideo || msg.ReplyToIsExternalPreview
                ? null
                : msg.ReplyToVisualLocalPath;
            if (!string.IsNullOrWhiteSpace(replyUrl) || !string.IsNullOrWhiteSpace(replyLocal))
            {
                // The reply quote uses a fixed 64-pixel thumbnail width, separate from
                // maxDisplayWidth.
                var replyThumb = msg.ReplyToIsExternalPreview
                    ? _media.TryGetMemoryCachedExternalPreviewThumbnail(replyUrl)
                    : _media.TryGetMemoryCachedThumbnail(replyUrl, replyLocal, _api, maxPixelWidth: 64);
                if (replyThumb is not null)
                {
                    msg.ReplyToThumbnailSource = replyThumb;
                    changed = true;
                }
            }
        }

        return changed;
    }

    private bool TryHydrateSingleVisualFromMemoryCache(DiscussMessageItem? item, int maxDisplayWidth)
    {
        if (item is null || item.IsDeleted || item.ThumbnailSource is not null)
            return false;
        // Videos use their poster URL; images prefer the thumbnail URL and fall back to the full
        // media URL. Other media kinds have no URL and return false unless a local path applies,
        // and only images use a local path.
        var url = item.IsVideoMedia
            ? item.PosterUrl
            : item.IsImageMedia
                ? (!string.IsNullOrWhiteSpace(item.ImageThumbUrl) ? item.ImageThumbUrl : item.MediaUrl)
                : null;
        var localPath = item.IsImageMedia ? item.LocalFilePath : null;
        if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(localPath))
            return false;

        var thumb = _media.TryGetMemoryCachedThumbnail(url, localPath, _api, maxDisplayWidth);
        if (thumb is null)
            return false;

        item.ThumbnailSource = thumb;
        // Only images carry download progress, so a cache hit marks them fully downloaded.
        if (item.IsImageMedia)
        {
            item.AttachmentDownloadProgress = 1;
            item.AttachmentDownloadState = AttachmentDownloadState.Downloaded;
        }
        return true;
    }

    internal void HydrateVisibleThumbnails(IEnumerable<DiscussMessageItem> visibleMessages, int maxDisplayWidth = 720)
    {
        if (visibleMessages is null || _disposed || _authRejected)
            return;

        foreach (var msg in visibleMessages)
        {
            if (msg is null || msg.IsDeleted)
                continue;

            // Album groups hydrate each child item and skip the group itself. The
            // hidden-from-timeline check below is therefore not applied to them.
            if (msg.IsImageAlbumGroup)
            {
                foreach (var item in msg.GroupMediaItems)
                {
                    if (item is null || item.IsDeleted)
                        continue;
                    HydrateThumbnailIfNeeded(item, maxDisplayWidth: maxDisplayWidth);
                }
                continue;
            }

            if (msg.IsHiddenFromTimeline)
                continue;

            HydrateThumbnailIfNeeded(msg, maxDisplayWidth: maxDisplayWidth);
        }
    }

    /// <summary>重连/激活滚动后重试加载失败的缩略图。</summary>
    internal void RetryFailedThumbnailsInActiveThread()
    {
        if (_disposed || _authRejected)
            return;

        // The scan runs inside a posted callback so ActiveMessages is read on the UI side. Flags
        // are checked again because they can change before the callback runs.
        PostUi(() =>
        {
            if (_disposed || _authRejected)
                return;

            for (var i = ActiveMessages.Count - 1; i >= 0; i--)
            {
                var msg = ActiveMessages[i];
                if (msg is null || msg.IsDeleted)
                    continue;

                if (msg.IsImageAlbumGroup)
                {
                    foreach (var item in msg.GroupMediaItems)
                    {
                        if (item is null || item.IsDeleted)
                            continue;
                        // Only image items in the Failed state with no thumbnail are restarted.
                        // Downloads still running or not yet attempted are left alone.
                        if (item.IsImageMedia && item.ThumbnailSource is null && item.AttachmentDownloadState == AttachmentDownloadState.Failed)
                            HydrateThumbnailIfNeeded(item, forceRestart: true);
                    }

                    continue;
                }

                if (!msg.IsImageMedia || msg.ThumbnailSource is not null)
                    continue;
                if (msg.AttachmentDownloadState != AttachmentDownloadState.Failed)
                    continue;
                HydrateThumbnailIfNeeded(msg, forceRestart: true);
            }
        });
    }

    /// <summary>
    /// Loads a message's thumbnail: first from the memory cache, otherwise in a background task
    /// that downloads or decodes it. For images it also registers a cancellable job, reports
    /// progress and records the final state. The reply-quote thumbnail is handled first, even when
    /// the main thumbnail already exists.
    /// </summary>
    private void HydrateThumbnailIfNeeded(DiscussMessageItem msg, bool forceRestart = false, int maxDisplayWidth = 720)
    {
        HydrateReplyThumbnailIfNeeded(msg);
        if (msg.ThumbnailSource is not null || _disposed || _authRejected)
            return;

        var urlToLoad = msg.IsVideoMedia
            ? msg.PosterUrl
            : msg.IsImageMedia ? (!string.IsNullOrWhiteSpace(msg.ImageThumbUrl) ? msg.ImageThumbUrl : msg.MediaUrl)
            : null;
        var localToLoad = msg.IsImageMedia ? msg.LocalFilePath : null;
        if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
            return;

        // 内存缓存命中：不写进度条、不打「下载中」
        var fastThumb = _media.TryGetMemoryCachedThumbnail(urlToLoad, localToLoad, _api, maxDisplayWidth);
        // A memory-cache hit finishes synchronously, so the item never shows a downloading state.
        if (fastThumb is not null)
        {
            msg.ThumbnailSource = fastThumb;
            if (msg.IsImageMedia)
            {
                msg.AttachmentDownloadProgress = 1;
                msg.AttachmentDownloadState = AttachmentDownloadState.Downloaded;
            }
            return;
        }

        // 先前已失败时不自动重试（须显式 forceRestart，例如重连后）
        if (msg.IsImageMedia && !forceRestart && msg.AttachmentDownloadState == AttachmentDownloadState.Failed)
            return;

        var jobKey = BuildPhotoPreviewJobKey(msg);
        CancellationTokenSource? cts = null;
        // Only images get a cancellation source and a job entry. Videos load their poster with
        // CancellationToken.None and report no progress.
        if (msg.IsImageMedia && !string.IsNullOrWhiteSpace(jobKey))
        {
            // On a forced restart any running job for the key is cancelled and disposed before the
            // new one is registered.
            if (forceRestart && _activePhotoPreviewDownloads.TryRemove(jobKey, out var oldCts))
            {
                try { oldCts.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_thumbnail_if_needed_cancel", ex); }
                try { oldCts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_thumbnail_if_needed_dispose", ex); }
            }

            cts = new CancellationTokenSource();
            // TryAdd fails when another load for the same key is already registered. That load is
            // left to finish, and this call creates no duplicate.
            if (!_activePhotoPreviewDownloads.TryAdd(jobKey, cts))
            {
                cts.Dispose();
                return;
            }

            PostUi(() =>
            {
                if (msg.ThumbnailSource is null)
                {
                    // A small non-zero value shows the downloading state right away, before the
                    // first progress report.
                    msg.AttachmentDownloadProgress = 0.05;
                    msg.AttachmentDownloadState = AttachmentDownloadState.Downloading;
                }
            });
        }

        var localSnapshot = localToLoad;
        var gen = Volatile.Read(ref _sessionGeneration);
        var ct = cts?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            var gateAcquired = false;
            try
            {
                // When a local file exists and no width is known, the size and blur hint are read
                // from the file first. The placeholder can then take its final shape before the
                // thumbnail is decoded.
                if (msg.IsImageMedia && !string.IsNullOrWhiteSpace(localSnapshot) && msg.MediaWidth <= 0)
                {
                    var localMeta = _media.ExtractLocalImagePreviewMeta(localSnapshot);
                    if (localMeta.Width > 0 && localMeta.Height > 0 && gen == Volatile.Read(ref _sessionGeneration))
                    {
                        PostUi(() =>
                        {
                            if (msg.MediaWidth <= 0)
                                msg.MediaWidth = localMeta.Width;
                            if (msg.MediaHeight <= 0)
                                msg.MediaHeight = localMeta.Height;
                            if (string.IsNullOrWhiteSpace(msg.BlurThumbB64) && !string.IsNullOrWhiteSpace(localMeta.BlurThumbB64))
                                msg.BlurThumbB64 = localMeta.BlurThumbB64;
                        });
                    }
                }

                // 有本地文件时不经过下载门闸
                if (msg.IsImageMedia && string.IsNullOrWhiteSpace(localSnapshot))
                {
                    // Only remote image loads wait on the gate. If cancellation happens while
                    // waiting, gateAcquired stays false, so finally does not release a slot this
                    // task never took.
                    await _photoPreviewDownloadGate.WaitAsync(ct);
                    gateAcquired = true;
                }

                // 须节流：进度回调过于频繁会导致界面卡顿
                const int progressUiThrottleMs = 55;
                long lastUiTick = 0;
                var expectedTotal = msg.FileSizeBytes > 0 ? msg.FileSizeBytes : 0L;
                // The Progress instance is created inside Task.Run, where there is normally no
                // synchronization context, so its callback runs on the thread pool and UI changes
                // still go through PostUi.
                var progress = new Progress<(long downloadedBytes, long? totalBytes)>(p =>
                {
                    if (!msg.IsImageMedia || _disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                        return;
                    var now = Environment.TickCount64;
                    var knownTotal = p.totalBytes is > 0 ? p.totalBytes.Value : expectedTotal;
                    // Reports closer than 55 ms to the last posted one are dropped unless they
                    // reach the known total. For a 1000-byte file, a 400-byte report 10 ms after
                    // the last update is skipped, but the 1000-byte report is always posted.
                    if ((now - lastUiTick) < progressUiThrottleMs && (knownTotal <= 0 || p.downloadedBytes < knownTotal))
                        return;
                    lastUiTick = now;
                    PostUi(() =>
                    {
                        // The progress is applied only while the item is still downloading without
                        // a thumbnail, so a late report cannot overwrite the finished or failed
                        // state.
                        if (msg.ThumbnailSource is null && msg.IsAttachmentDownloading)
                            msg.UpdateAttachmentDownloadProgress(
                                p.downloadedBytes,
                                p.totalBytes ?? (expectedTotal > 0 ? expectedTotal : (long?)null));
                    });
                });
                var bmp = await _media.GetOrLoadThumbnailAsync(urlToLoad, localSnapshot, _api, ct, progress, maxDisplayWidth);
                // When the thumbnail URL yields nothing, the full media URL is tried once more,
                // unless the first attempt already used it or the load was cancelled.
                if (bmp is null
                    && msg.IsImageMedia
                    && !ct.IsCancellationRequested
                    && !string.IsNullOrWhiteSpace(msg.ImageThumbUrl)
                    && !string.IsNullOrWhiteSpace(msg.MediaUrl)
                    && !string.Equals(urlToLoad, msg.MediaUrl, StringComparison.Ordinal))
                {
                    bmp = await _media.GetOrLoadThumbnailAsync(msg.MediaUrl, localSnapshot, _api, ct, progress, maxDisplayWidth);
                }
                // A result from an older generation, a disposed session or rejected credentials is
                // discarded without any UI change.
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                    return;

                if (bmp is not null)
                {
                    PostUi(() =>
                    {
                        if (gen == Volatile.Read(ref _sessionGeneration) && !_disposed && !_authRejected)
                        {
                            msg.ThumbnailSource = bmp;
                            if (msg.IsImageMedia)
                            {
                                msg.AttachmentDownloadProgress = 1;
                                msg.AttachmentDownloadState = AttachmentDownloadState.Downloaded;
                            }
                        }
                    });
                }
                else if (msg.IsImageMedia)
                {
                    // A null bitmap without an exception still counts as a failure. The image
                    // keeps the Failed state until a forced restart.
                    PostUi(() =>
                    {
                        if (msg.ThumbnailSource is null)
                        {
                            msg.AttachmentDownloadProgress = 0;
                            msg.AttachmentDownloadState = AttachmentDownloadState.Failed;
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // 用户点击取消（或切换凭据），不显示错误态
                if (msg.IsImageMedia && !_disposed)
                    PostUi(() =>
                    {
                        // Cancellation returns the item to NotDownloaded rather than Failed, so an
                        // ordinary retry can start it again.
                        if (msg.ThumbnailSource is null)
                        {
                            msg.AttachmentDownloadProgress = 0;
                            msg.AttachmentDownloadState = AttachmentDownloadState.NotDownloaded;
                        }
                    });
            }
            catch
            {
                // 下载失败（HTTP/网络/解码），标记失败态
                if (msg.IsImageMedia && !_disposed)
                    PostUi(() =>
                    {
                        if (msg.ThumbnailSource is null)
                        {
                            msg.AttachmentDownloadProgress = 0;
                            msg.AttachmentDownloadState = AttachmentDownloadState.Failed;
                        }
                    });
            }
            finally
            {
                // The gate slot is released only by the task that acquired it, so the count of
                // running remote downloads stays correct.
                if (gateAcquired)
                {
                    try { _photoPreviewDownloadGate.Release(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_thumbnail_if_needed_release_gate", ex); }
                }

                if (cts is not null)
                {
                    // The pair-based TryRemove removes only this task's own source, so a newer job
                    // registered under the same key by a forced restart stays in place.
                    if (!string.IsNullOrWhiteSpace(jobKey))
                        _activePhotoPreviewDownloads.TryRemove(new KeyValuePair<string, CancellationTokenSource>(jobKey, cts));
                    try { cts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_thumbnail_if_needed_dispose_2", ex); }
                }
            }
        });
    }
}
