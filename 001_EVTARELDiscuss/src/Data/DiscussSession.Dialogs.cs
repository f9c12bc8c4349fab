/*
 * Fills in preview thumbnails for conversation-list rows whose last message is a photo or other
 * visual media and which have no thumbnail yet. HydrateVisibleDialogThumbnails and
 * HydrateVisibleDialogThumbnailsForItems pick the candidate rows, and each one goes through
 * HydrateDialogThumbnailIfNeeded. That method first reuses a small bitmap already decoded for the
 * last cached history message, then tries the media memory cache, and only then starts a
 * background load, throttled by _dialogThumbnailGate and deduplicated per thread and source. Every
 * write to a dialog row goes through PostUi, so it lands on the UI context. A background result is
 * dropped if the session generation has changed, or the session was disposed or its authentication
 * rejected, while it ran.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Text.Json;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    /// <summary>
    /// Takes a snapshot of at most 30 candidates under _collectionsSync and hydrates them after the
    /// lock is released, so the history lock, cache lookups and task starts never nest inside the
    /// collections lock.
    /// </summary>
    internal void HydrateVisibleDialogThumbnails()
    {
        List<DiscussDialogItem> visible;
        lock (_collectionsSync)
        {
            visible = FilteredDialogs
                .Where(static d => d is not null && d.IsLastMessageVisualMedia && d.LastMessageThumbnailSource is null)
                .Take(30)
                .ToList();

            // When the filtered view yields no candidates, the search falls back to the full
            // dialog list, for example after a filter whose matching rows all have thumbnails
            // already.
            if (visible.Count == 0)
            {
                visible = _allDialogs
                    .Where(static d => d is not null && d.IsLastMessageVisualMedia && d.LastMessageThumbnailSource is null)
                    .Take(30)
                    .ToList();
            }
        }

        foreach (var dlg in visible)
        {
            HydrateDialogThumbnailIfNeeded(dlg);
        }
    }

    /// <summary>
    /// The caller chooses the rows. Unlike the snapshot path there is no 30-row cap, and null rows
    /// are skipped.
    /// </summary>
    internal void HydrateVisibleDialogThumbnailsForItems(IEnumerable<DiscussDialogItem>? dialogs)
    {
        if (dialogs is null || _disposed || _authRejected)
        {
            return;
        }

        foreach (var dlg in dialogs)
        {
            if (dlg is not null && dlg.IsLastMessageVisualMedia && dlg.LastMessageThumbnailSource is null)
            {
                HydrateDialogThumbnailIfNeeded(dlg);
            }
        }
    }

    /// <summary>Tier‑3 RAM panic: drop decoded chat thumbnails so the process can shrink before idle GC.</summary>
    public async Task TrimMemoryForBackgroundIdleAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Drops decoded thread bitmaps and the media memory cache before the storage shrink, so
        // these are freed even if the storage calls below throw.
        ReleaseColdThreadBitmapsExcept(null, null, false);
        _media.ClearMemoryCache();

        // A storage failure is logged and swallowed, so the idle trim never throws to its caller.
        try
        {
            _storage.ShrinkReadPoolForIdle();
            await _storage.ShrinkMemoryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "trim_memory_for_background_idle_async", ex);
        }
    }

    /// <summary>
    /// Cache-only lookup that never starts a load, and it assigns the thumbnail directly rather
    /// than through PostUi. It returns true when the row already had a thumbnail or a cached one
    /// was found, and false otherwise.
    /// </summary>
    internal bool TryHydrateDialogThumbnailFromMemoryCache(DiscussDialogItem? dlg)
    {
        if (dlg is null || !dlg.IsLastMessageVisualMedia || dlg.LastMessageThumbnailSource is not null || _disposed || _authRejected)
        {
            // Reports true for a row that is already hydrated, even when the session is disposed.
            // It reports false for null, non-visual or not-yet-hydrated rows on a disposed or
            // rejected session.
            return dlg?.LastMessageThumbnailSource is not null;
        }

        var urlToLoad = dlg.EffectiveLastMessageThumbnailUrl;
        // A local file path counts as a source only for image media. Other visual media can load
        // only from the URL.
        var localToLoad = dlg.IsLastMessageImageMedia ? dlg.LastMessageLocalFilePath : null;
        if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
        {
            return false;
        }

        var hit = _media.TryGetMemoryCachedThumbnail(urlToLoad, localToLoad, _api);
        if (hit is null)
        {
            return false;
        }

        dlg.LastMessageThumbnailSource = hit;
        return true;
    }

    private void HydrateDialogThumbnailIfNeeded(DiscussDialogItem dlg)
    {
        if (!dlg.IsLastMessageVisualMedia || dlg.LastMessageThumbnailSource is not null || _disposed || _authRejected)
        {
            return;
        }

        DiscussMessageItem? msg = null;
        // Takes the newest cached message of the thread (the last element) under _historySync. A
        // thread with no cached history leaves msg null and skips straight to the URL and path
        // lookup.
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(dlg.ThreadId, out var cached) && cached.Count > 0)
            {
                msg = cached[^1];
            }
        }

        if (msg is not null && !msg.IsDeleted && msg.IsVisualMedia)
        {
            // Reuses the message's bitmap only if it is already thumbnail-sized. For example, an
            // 80×60 bitmap is reused, but a 1280×720 one falls through, so the list row never
            // holds a full-size image.
            if (msg.ThumbnailSource is not null && msg.ThumbnailSource.PixelWidth <= 96 && msg.ThumbnailSource.PixelHeight <= 96)
            {
                var thumb = msg.ThumbnailSource;
                PostUi(() => dlg.LastMessageThumbnailSource = thumb);
                return;
            }

            // Backfills the URL and local path from the message. On the UI context PostUi runs
            // these at once, so the lookup below sees them; from other threads they arrive later.
            if (string.IsNullOrWhiteSpace(dlg.LastMessageThumbnailUrl))
            {
                var resolved = ResolveDialogThumbnailUrl(msg);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    PostUi(() => dlg.LastMessageThumbnailUrl = resolved);
                }
            }

            if (string.IsNullOrWhiteSpace(dlg.LastMessageLocalFilePath) && !string.IsNullOrWhiteSpace(msg.LocalFilePath))
            {
                var localPathCopy = msg.LocalFilePath;
                PostUi(() =>
                {
                    // Checked again inside the posted action, so a path set in the meantime is not
                    // overwritten.
                    if (string.IsNullOrWhiteSpace(dlg.LastMessageLocalFilePath))
                    {
                        dlg.LastMessageLocalFilePath = localPathCopy;
                    }
                });
            }
        }

        var urlToLoad = dlg.EffectiveLastMessageThumbnailUrl;
        var localToLoad = dlg.IsLastMessageImageMedia ? dlg.LastMessageLocalFilePath : null;
        if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
        {
            return;
        }

        // Example: thread "t1" with no URL and local path "img.png" gives the key "t1|img.png". A
        // URL, when present, always wins over the path.
        var dedupKey = dlg.ThreadId + "|" + (string.IsNullOrWhiteSpace(urlToLoad) ? localToLoad ?? string.Empty : urlToLoad);

        var bitmapMemHit = _media.TryGetMemoryCachedThumbnail(urlToLoad, localToLoad, _api);
        if (bitmapMemHit is not null)
        {
            PostUi(() =>
            {
                // Applied only if the row still shows the same URL, so a bitmap for a last message
                // that was replaced before this ran is discarded.
                if (dlg.IsLastMessageVisualMedia && string.Equals(dlg.EffectiveLastMessageThumbnailUrl, urlToLoad, StringComparison.Ordinal))
                {
                    dlg.LastMessageThumbnailSource = bitmapMemHit;
                }
            });
            return;
        }

        // TryAdd fails while a load for the same thread and source is running, so repeated calls
        // start at most one task per key.
        if (!_inFlightDialogThumbnailKeys.TryAdd(dedupKey, 0))
        {
            return;
        }

        // Captured before the task starts. Dispose increments the generation, which invalidates
        // every task begun earlier.
        var gen = Volatile.Read(ref _sessionGeneration);
        _ = Task.Run(async () =>
        {
            var gateAcquired = false;
            try
            {
                await _dialogThumbnailGate.WaitAsync().ConfigureAwait(false);
                gateAcquired = true;
                // Checked again after the gate wait, which may be long, so no load starts for a
                // session that has already been torn down.
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                {
                    return;
                }

                var thumb = await _media.GetOrLoadThumbnailAsync(urlToLoad, localToLoad, _api).ConfigureAwait(false);
                if (thumb is not null && gen == Volatile.Read(ref _sessionGeneration) && !_disposed && !_authRejected)
                {
                    var bmp = thumb;
                    PostUi(() =>
                    {
                        // Third check, on the UI context: the generation or the row's URL may have
                        // changed between the load and this posted action.
                        if (dlg.IsLastMessageVisualMedia
                            && gen == Volatile.Read(ref _sessionGeneration)
                            && string.Equals(
                                dlg.EffectiveLastMessageThumbnailUrl,
                                urlToLoad,
                                StringComparison.Ordinal))
                        {
                            dlg.LastMessageThumbnailSource = bmp;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_dialog_thumbnail_if_needed", ex);
            }
            finally
            {
                // The gate is released only if WaitAsync succeeded, so a wait that threw never
                // releases a slot it did not take.
                if (gateAcquired)
                {
                    try
                    {
                        _dialogThumbnailGate.Release();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_dialog_thumbnail_if_needed_release_gate", ex);
                    }
                }

                // The key is always removed, even after a failure, so a later call can retry the
                // same source.
                _inFlightDialogThumbnailKeys.TryRemove(dedupKey, out _);
            }
        });
    }

    /// <summary>
    /// Runs the action inline when already on _uiCtx and otherwise posts it. _disposed is checked
    /// only at post time, so actions queued before Dispose still run.
    /// </summary>
    private void PostUi(Action action)
    {
        if (_disposed)
        {
            return;
        }

        if (ReferenceEquals(SynchronizationContext.Current, _uiCtx))
        {
            action();
            return;
        }

        _uiCtx.Post(_ => action(), null);
    }
}
