/*
 * Resolves link previews for a thread's messages. One cancellation source, guarded by
 * _linkPreviewCtsLock, is shared by all calls for the same thread, and asking for a different
 * thread cancels the previous jobs. Fresh cached entries, and previews built locally by
 * TryBuildLocalEvtarelPreview, are applied on the UI thread at once. All other normalized URLs
 * are fetched in parallel, deduplicated per call and across calls through _inFlightLinkPreviews,
 * and throttled by _linkPreviewSemaphore. Fetched results are cached in memory and applied to the
 * selected thread's messages as they arrive. They are persisted in one batch after every fetch has
 * finished, and only if the session and account are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    private void CancelLinkPreviewJobs()
    {
        // The source is detached under the lock and cancelled outside it, so the callbacks Cancel
        // runs synchronously never execute while the lock is held.
        CancellationTokenSource? toDispose;
        lock (_linkPreviewCtsLock)
        {
            toDispose = _linkPreviewCts;
            _linkPreviewCts = null;
            _linkPreviewCtsThreadId = string.Empty;
        }

        if (toDispose != null)
        {
            try
            {
                toDispose.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_link_preview_jobs", ex);
            }

            try
            {
                toDispose.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_link_preview_jobs_dispose", ex);
            }
        }

        // In-flight keys are cleared so that new fetches are not blocked by URLs the cancelled
        // jobs still hold.
        _inFlightLinkPreviews.Clear();
    }

    /// <summary>
    /// Resolves embedded external link previews for messages: cached and local previews first, then
    /// network fetches with bounded concurrency.
    /// </summary>
    public async Task EnsureLinkPreviewsForMessagesAsync(
        string threadId,
        IReadOnlyList<DiscussMessageItem> orderedCandidates)
    {
        // A preview fetch needs a stored token, in addition to the disposal and auth checks.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken ||
            string.IsNullOrWhiteSpace(threadId) ||
            orderedCandidates == null || orderedCandidates.Count == 0)
            return;

        // The generation and account key captured here gate every later cache write, UI apply and
        // persist.
        var sessionGen = System.Threading.Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        var tid = threadId.Trim();
        CancellationToken ct;
        lock (_linkPreviewCtsLock)
        {
            // The current source is reused while it belongs to the same thread, compared without
            // regard to case, and is not cancelled. Otherwise it is replaced, and the old one is
            // cancelled and disposed inside the lock.
            if (_linkPreviewCts == null ||
                _linkPreviewCts.IsCancellationRequested ||
                !string.Equals(_linkPreviewCtsThreadId, tid, StringComparison.OrdinalIgnoreCase))
            {
                var prev = _linkPreviewCts;
                _linkPreviewCts = new CancellationTokenSource();
                _linkPreviewCtsThreadId = tid;
                if (prev != null)
                {
                    try
                    {
                        prev.Cancel();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "ensure_link_previews_for_messages_async_cancel", ex);
                    }

                    try
                    {
                        prev.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "ensure_link_previews_for_messages_async_dispose", ex);
                    }
                }
            }

            ct = _linkPreviewCts.Token;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var immediateApplies =
            new List<(DiscussMessageItem Msg, DiscussLinkPreviewData Data, string NormKey)>();
        // Keyed by normalized URL, so each missing thumbnail is loaded once even when many
        // messages share the link.
        var thumbOnlyQueue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fetchPairs = new List<(string RawUrl, string NormKey)>();
        var queuedFetch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in orderedCandidates)
        {
            var raw = LinkPreviewService.ExtractPreviewableUrl(m);
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var key = LinkPreviewService.NormalizeUrlKey(raw);
            if (string.IsNullOrWhiteSpace(key))
                continue;

            // A fresh cached entry is applied and never fetched again here. Only its thumbnail may
            // still need loading.
            if (_linkPreviewCache.TryGetValue(key, out var existing) &&
                LinkPreviewService.IsCacheFresh(existing, now))
            {
                immediateApplies.Add((m, existing, key));
                if (existing.HasPreview && !string.IsNullOrWhiteSpace(existing.ImageUrl) &&
                    _media.TryGetMemoryCachedExternalPreviewThumbnail(existing.ImageUrl!) == null)
                {
                    thumbOnlyQueue[key] = existing.ImageUrl!;
                }

                continue;
            }

            // The local preview is shown at once, but the URL is still queued, so the server
            // result can replace it.
            var evtarelOnly = LinkPreviewService.TryBuildLocalEvtarelPreview(raw, _auth.ServerUrl);
            if (evtarelOnly != null)
                immediateApplies.Add((m, evtarelOnly, key));

            // Two messages with the same normalized link cause one fetch.
            // ApplyLinkPreviewToActiveMessages later updates every matching message.
            if (queuedFetch.Add(key))
                fetchPairs.Add((raw, key));
        }

        if (immediateApplies.Count > 0)
        {
            PostUi(() =>
            {
                // The posted action skips work if this thread's jobs were cancelled before it ran.
                if (_disposed || ct.IsCancellationRequested)
                    return;
                foreach (var (m, data, nk) in immediateApplies)
                {
                    if (m.IsDeleted)
                        continue;
                    var raw = LinkPreviewService.ExtractPreviewableUrl(m);
                    // The URL is read again because the message may have been edited after
                    // selection.
                    if (string.IsNullOrWhiteSpace(raw) ||
                        !string.Equals(LinkPreviewService.NormalizeUrlKey(raw), nk, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var thumb = !string.IsNullOrWhiteSpace(data.ImageUrl)
                        ? _media.TryGetMemoryCachedExternalPreviewThumbnail(data.ImageUrl!)
                        : null;
                    m.ApplyLinkPreview(data, thumb);
                }
            });
        }

        foreach (var kv in thumbOnlyQueue)
        {
            var nk = kv.Key;
            var img = kv.Value;
            // Thumbnail loads run without awaiting and share the thread's token, so switching
            // threads cancels them.
            _ = LoadAndApplyLinkPreviewThumbnailAsync(nk, img, tid, ct);
        }

        if (fetchPairs.Count == 0 || ct.IsCancellationRequested)
            return;

        var fetchedBatch = new List<DiscussLinkPreviewData>();
        // The fetch tasks run concurrently, so additions to fetchedBatch are serialized by this
        // lock.
        object batchLock = new();

        // Select starts each fetch as soon as ToArray enumerates it. The semaphore, not this loop,
        // limits concurrency.
        var tasks = fetchPairs.Select(async pair =>
        {
            var (rawUrl, normKey) = pair;
            // Another call already fetching this key will cache and apply the result, so this one
            // skips it.
            if (!_inFlightLinkPreviews.TryAdd(normKey, 0))
                return;

            try
            {
                // WaitAsync throws on cancellation. That is caught below, and the in-flight key is
                // released in finally.
                await _linkPreviewSemaphore.WaitAsync(ct).ConfigureAwait(false);
                DiscussLinkPreviewData? data;
                try
                {
                    // The state is checked again after the slot is acquired, since the wait may
                    // have outlasted a thread switch or an account change.
                    if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen) ||
                        !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        return;

                    data = await _api.FetchLinkPreviewAsync(rawUrl, ct).ConfigureAwait(false);
                }
                finally
                {
                    // The slot is released before thumbnail loading, so image downloads never hold
                    // a fetch slot.
                    _linkPreviewSemaphore.Release();
                }

                if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal) ||
                    data == null)
                    return;

                // The server result is merged with a locally built fallback and stamped with the
                // key it was fetched under.
                var resolved = LinkPreviewService.MergeServerWithLocalFallback(data, rawUrl, _auth.ServerUrl);
                resolved.NormalizedUrl = normKey;
                // The cache is emptied in one step once it reaches MaxProcessedRealtimeIds
                // entries.
                if (_linkPreviewCache.Count >= MaxProcessedRealtimeIds)
                    _linkPreviewCache.Clear();
                _linkPreviewCache[normKey] = resolved;
                lock (batchLock)
                {
                    fetchedBatch.Add(resolved);
                }

                // Results without a preview are still cached and batched for storage, but nothing
                // is applied or loaded for them.
                if (resolved.HasPreview)
                {
                    PostUi(() =>
                    {
                        if (IsSessionGenerationValid(sessionGen))
                            ApplyLinkPreviewToActiveMessages(normKey, resolved, tid);
                    });

                    if (!string.IsNullOrWhiteSpace(resolved.ImageUrl))
                    {
                        await LoadAndApplyLinkPreviewThumbnailAsync(
                            normKey, resolved.ImageUrl, tid, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "ensure_link_previews_for_messages_async_fetch", ex);
            }
            finally
            {
                _inFlightLinkPreviews.TryRemove(normKey, out _);
            }
        }).ToArray();

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A cancelled, stale-session or switched-account run fetches without persisting, so
        // another account's storage never receives these previews.
        if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen) ||
            !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
            return;

        if (fetchedBatch.Count > 0)
            await _storage.SaveLinkPreviewsBatchAsync(fetchedBatch, MaxProcessedRealtimeIds)
                .ConfigureAwait(false);
    }

    private void ApplyLinkPreviewToActiveMessages(
        string normKey,
        DiscussLinkPreviewData resolved,
        string expectedThreadId)
    {
        // Runs on the UI thread and applies the preview only while the thread it was fetched for
        // is still selected. The thumbnail is looked up once for all matches, and may be null
        // until it loads.
        if (_disposed || !string.Equals(_selectedThreadId, expectedThreadId, StringComparison.OrdinalIgnoreCase))
            return;

        var thumb = !string.IsNullOrWhiteSpace(resolved.ImageUrl)
            ? _media.TryGetMemoryCachedExternalPreviewThumbnail(resolved.ImageUrl!)
            : null;

        foreach (var m in ActiveMessages)
        {
            if (m.IsDeleted)
                continue;
            // Every active message whose link normalizes to the key is updated, which covers
            // duplicates whose fetch was deduplicated. Each one is then passed to
            // PropagateTargetMediaToRepliesOnUi.
            var raw = LinkPreviewService.ExtractPreviewableUrl(m);
            if (string.IsNullOrWhiteSpace(raw) ||
                !string.Equals(LinkPreviewService.NormalizeUrlKey(raw), normKey, StringComparison.OrdinalIgnoreCase))
                continue;

            m.ApplyLinkPreview(resolved, thumb);
            PropagateTargetMediaToRepliesOnUi(m);
        }
    }
}
