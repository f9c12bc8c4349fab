/*
 * Extends a chat thread's in-memory history with newer server pages, rebuilds it from the newest
 * server and local pages, and computes month calendars of message activity. The two history
 * loaders share one semaphore, so only one history fetch runs at a time. Both capture the session
 * generation before awaiting and re-check it, plus disposal, auth state and the selected thread,
 * before writing results. UI updates are posted to the UI thread only after the shared history
 * cache has been updated under its lock. The calendar path builds a local month from storage and
 * in-memory history, then overlays server data and caches the merged result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>Carga el siguiente bloque más reciente después del corte local.</summary>
        public async Task<int> LoadNewerMessagesAsync()
        {
            var dialog = SelectedDialog;
            if (dialog == null
                || string.IsNullOrWhiteSpace(dialog.ThreadId)
                || _disposed
                || _authRejected
                || !_auth.HasAnyToken)
            {
                return 0;
            }

            // The thread id is copied once so every later lookup and check uses the same key, even
            // if the selected dialog changes during the awaits.
            var tid = dialog.ThreadId;
            if (!_hasMoreNewerByThread.TryGetValue(tid, out var hasMoreNewer) || !hasMoreNewer)
            {
                return 0;
            }

            // A zero timeout makes this a try-acquire: if another load already holds the gate, the
            // call returns 0 at once instead of queuing behind it. The gate is taken before the
            // try block, so the finally only releases what was acquired.
            if (!await _loadOlderGate.WaitAsync(0))
            {
                return 0;
            }

            // The generation is captured before any await; comparing it after the request discards
            // results that belong to a session that has since been reset.
            var gen = Volatile.Read(ref _sessionGeneration);
            try
            {
                List<DiscussMessageItem> current;
                if (!TryGetHistorySnapshot(tid, out current) || current == null || current.Count == 0)
                {
                    // With no local history there is no timestamp to continue from, so both flags
                    // are cleared and listeners are told that no newer slice exists.
                    _hasMoreNewerByThread[tid] = false;
                    _isDetachedFromLatestByThread[tid] = false;
                    PostUi(() =>
                    {
                        NewerMessagesAvailabilityChanged?.Invoke(this, false);
                        HistoricalSliceDetachedChanged?.Invoke(this, false);
                    });
                    return 0;
                }

                // The continuation point is the newest positive timestamp in the snapshot; for
                // timestamps 100, 250 and 0 the result is 250. Zero-time items are ignored, and if
                // nothing is positive the default 0 stops the load below.
                var latestTs = current
                    .Where(m => m.CreatedAt > 0)
                    .Select(m => m.CreatedAt)
                    .DefaultIfEmpty(0)
                    .Max();
                if (latestTs <= 0)
                {
                    return 0;
                }

                const int chunkSize = 100;
                var page = await _api.GetThreadMessagesPageAsync(
                    tid,
                    dialog.ProjectFile,
                    dialog.TaskId,
                    limit: chunkSize,
                    afterTimestamp: latestTs);
                // Results are dropped if the session was reset, disposed or rejected while the
                // request was in flight.
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                {
                    return 0;
                }

                var cutoff = GetClearedCutoff(tid);
                List<DiscussMessageItem> newerToAppend;
                bool nextHasMoreNewer;
                bool stillDetached;
                lock (_historySync)
                {
                    // The cache entry is re-read under the lock because it may have changed during
                    // the await; the earlier snapshot is used only when the thread has no cache
                    // entry.
                    var existing = _historyCache.TryGetValue(tid, out var cached) ? cached : current;
                    var existingIds = new HashSet<long>(
                        existing.Where(m => m.Id > 0).Select(m => m.Id));
                    // Messages at or before the cleared cutoff are dropped. Using >= rather than >
                    // keeps messages that share the boundary timestamp, and the id set removes the
                    // ones already held. HashSet.Add both tests and records each id, so duplicates
                    // inside the page are removed too, while messages without a positive id always
                    // pass.
                    newerToAppend = page.Messages
                        .Where(m => m.CreatedAt > cutoff
                            && m.CreatedAt >= latestTs
                            && (m.Id <= 0 || existingIds.Add(m.Id)))
                        .OrderBy(m => m.CreatedAt)
                        .ThenBy(m => m.Id)
                        .ToList();
                    // The flag stays set only if the server reports more and this page added
                    // something. A page that only repeats known messages therefore ends further
                    // newer loading instead of requesting the same window again.
                    nextHasMoreNewer = page.HasMoreNewer && newerToAppend.Count > 0;
                    // The view counts as detached from the latest messages exactly while more
                    // newer pages remain.
                    stillDetached = nextHasMoreNewer;
                    _hasMoreNewerByThread[tid] = nextHasMoreNewer;
                    _isDetachedFromLatestByThread[tid] = stillDetached;
                    if (newerToAppend.Count > 0)
                    {
                        var merged = new List<DiscussMessageItem>(existing.Count + newerToAppend.Count);
                        merged.AddRange(existing);
                        merged.AddRange(newerToAppend);
                        // The new items are appended after the existing list without re-sorting.
                        // This relies on the filter keeping only timestamps at or after the
                        // previous newest one.
                        SetHistoryLocked(tid, merged);
                    }
                }

                // The appended slice is persisted only once it reaches the latest messages; while
                // the view is still detached, the fetched slice lives only in memory.
                if (!stillDetached && newerToAppend.Count > 0)
                {
                    await _storage.MergeHistorySliceAsync(tid, newerToAppend, cutoff);
                }

                // Re-checked after the storage await so that a thread switch or session reset in
                // the meantime does not push messages into another conversation's view.
                if (gen == Volatile.Read(ref _sessionGeneration)
                    && !_disposed
                    && !_authRejected
                    && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    var appendSnapshot = newerToAppend;
                    PostUi(() =>
                    {
                        // Checked again inside the posted callback because it runs later, when the
                        // selected thread may already differ.
                        if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        if (appendSnapshot.Count > 0)
                        {
                            // The visible list is deduplicated separately because it can hold
                            // messages the cache merge did not account for. Messages without a
                            // positive id are always appended.
                            var existingIds = new HashSet<long>();
                            for (var i = 0; i < ActiveMessages.Count; i++)
                            {
                                var id = ActiveMessages[i].Id;
                                if (id > 0)
                                {
                                    existingIds.Add(id);
                                }
                            }

                            var toAdd = new List<DiscussMessageItem>(appendSnapshot.Count);
                            foreach (var m in appendSnapshot)
                            {
                                if (m.Id <= 0 || existingIds.Add(m.Id))
                                {
                                    toAdd.Add(m);
                                }
                            }

                            if (toAdd.Count > 0)
                            {
                                ActiveMessages.AddRange(toAdd);
                                for (var i = 0; i < toAdd.Count; i++)
                                {
                                    HydrateThumbnailIfNeeded(toAdd[i]);
                                }
                                // The timeline presentation is refreshed only when something was
                                // actually added, but the availability events below fire in every
                                // case.
                                RefreshActiveTimelinePresentationOnUi(null);
                            }
                        }

                        NewerMessagesAvailabilityChanged?.Invoke(this, nextHasMoreNewer);
                        HistoricalSliceDetachedChanged?.Invoke(this, stillDetached);
                    });
                }

                return newerToAppend.Count;
            }
            catch (Exception)
            {
                // Any failure reports zero loaded messages. Flags already written under the lock
                // stay as they are.
                return 0;
            }
            finally
            {
                _loadOlderGate.Release();
            }
        }

        public async Task<bool> JumpBackToLatestAsync(CancellationToken ct = default)
        {
            var dialog = SelectedDialog;
            if (dialog == null
                || string.IsNullOrWhiteSpace(dialog.ThreadId)
                || _disposed
                || _authRejected
                || !_auth.HasAnyToken)
            {
                return false;
            }

            var gen = Volatile.Read(ref _sessionGeneration);
            var tid = dialog.ThreadId;
            // Unlike the newer-page loader, this waits for the gate, so a jump queues behind a
            // running load. A cancelled wait throws before the try block and leaves nothing to
            // release.
            await _loadOlderGate.WaitAsync(ct);
            try
            {
                // With no since value this asks for the newest page of up to 100 messages.
                var page = await _api.GetThreadMessagesPageAsync(
                    tid,
                    dialog.ProjectFile,
                    dialog.TaskId,
                    limit: 100,
                    ct: ct);
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected
                    || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (page.ClearedAtMs > 0)
                {
                    // The cleared cutoff only ever moves forward: AddOrUpdate keeps the larger of
                    // the stored and the received value. The cutoff is persisted without awaiting.
                    _clearedCutoffs.AddOrUpdate(tid, page.ClearedAtMs, (_, prev) => Math.Max(prev, page.ClearedAtMs));
                    _ = _storage.SaveClearedCutoffAsync(tid, page.ClearedAtMs);
                }

                // Passing no cursor loads the newest 200 locally stored messages, which are merged
                // with the server page after the cutoff is applied.
                var localPage = await _storage.LoadHistoryPageWithCursorAsync(
                    tid,
                    limit: 200);
                var cached = localPage.Messages;
                var cutoff = GetClearedCutoff(tid);
                var merged = MergeLatestPageWithCache(cached, page.Messages, cutoff);
                // More older messages exist if either the server or local storage reports some
                // beyond what was merged.
                var hasMoreOlder = page.HasMoreOlder || localPage.HasMoreOlder;
                lock (_historySync)
                {
                    SetHistoryLocked(tid, merged);
                    _hasMoreOlderByThread[tid] = hasMoreOlder;
                    // After a jump the view holds the newest messages, so the newer-page and
                    // detached flags are reset together under the history lock.
                    _hasMoreNewerByThread[tid] = false;
                    _isDetachedFromLatestByThread[tid] = false;
                }

                // The merged window is persisted and pins are synced from the server page before
                // the UI is touched.
                await _storage.MergeHistorySliceAsync(tid, merged, cutoff);
                SyncPinsFromMessagesPage(tid, page, merged);

                if (gen == Volatile.Read(ref _sessionGeneration)
                    && !_disposed
                    && !_authRejected
                    && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    // The UI receives its own copy, so later changes to the cached list do not
                    // reach the posted callback.
                    var uiSnapshot = merged.ToList();
                    var hasOlder = hasMoreOlder;
                    PostUi(() =>
                    {
                        if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        // This flag is set for the whole in-place replacement and cleared in
                        // finally, even if a refresh step throws.
                        _isBulkReplacingMessages = true;
                        try
                        {
                            SyncActiveMessagesInPlaceOnUi(uiSnapshot, out _);
                            RefreshAttachmentDownloadStates(ActiveMessages, preserveFailed: true);
                            RefreshActiveTimelinePresentationOnUi(null);
                            OlderMessagesAvailabilityChanged?.Invoke(this, hasOlder);
                            NewerMessagesAvailabilityChanged?.Invoke(this, false);
                            HistoricalSliceDetachedChanged?.Invoke(this, false);
                        }
                        finally
                        {
                            _isBulkReplacingMessages = false;
                        }
                    });
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller, while every other failure is reported as
                // false. The gate is released in either case.
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _loadOlderGate.Release();
            }
        }

        public void InvalidateThreadCalendarCache(string? threadId = null)
        {
            // Global search caches are invalidated on every call, whether or not a thread id is
            // given.
            InvalidateGlobalSearchCaches();

            // A null or blank thread id clears every cached month.
            if (string.IsNullOrWhiteSpace(threadId))
            {
                _calendarMonthCache.Clear();
                return;
            }

            // Cache keys have the form account|thread|yyyy-MM|offset, so "|thread|" matches the
            // thread segment. Because the pipes are included, thread "ab" does not match "|abc|".
            // The prefix check also catches keys whose first segment is the thread id.
            var keyExact = "|" + threadId.Trim() + "|";
            var keyPrefix = threadId.Trim() + "|";
            foreach (var key in _calendarMonthCache.Keys)
            {
                if (key.Contains(keyExact, StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _calendarMonthCache.TryRemove(key, out _);
                }
            }
        }

        public static int GetLocalTimezoneOffsetMinutes(DateTime? utcNowOverride = null)
        {
            // The offset is taken at the given instant, so daylight-saving changes give different
            // values at different times of year.
            var at = utcNowOverride ?? DateTime.UtcNow;
            var offset = TimeZoneInfo.Local.GetUtcOffset(at);
            // Rounded to whole minutes and clamped to ±840 minutes (±14 hours). A +05:30 zone
            // yields 330.
            return Math.Clamp((int)Math.Round(offset.TotalMinutes), -840, 840);
        }

        public async Task<DiscussCalendarMonthResult> GetThreadCalendarMonthLocalAsync(
            string threadId,
            int year,
            int month,
            CancellationToken ct = default)
        {
            var tzOffset = GetLocalTimezoneOffsetMinutes();
            // History at or before the thread's cleared cutoff is excluded from the calendar, both
            // in storage and in the in-memory overlay.
            var clearedCutoffMs = GetClearedCutoff(threadId);
            var local = await _storage.GetThreadCalendarMonthLocalAsync(
                threadId,
                year,
                month,
                tzOffset,
                clearedCutoffMs,
                ct).ConfigureAwait(false);

            List<DiscussMessageItem>? historyCopy = null;
            if (TryGetHistorySnapshot(threadId, out var hist) && hist is { Count: > 0 })
            {
                historyCopy = hist;
            }

            // Without in-memory history the storage result is returned unchanged.
            if (historyCopy == null || historyCopy.Count == 0)
            {
                return local;
            }

            // Days and active months are copied so the storage result itself is not changed by the
            // overlay below.
            var days = new Dictionary<string, DiscussCalendarDaySummary>(local.Days, StringComparer.Ordinal);
            var activeMonths = new HashSet<string>(local.ActiveMonths, StringComparer.Ordinal);
            var minMs = local.MinCreatedAtMs;
            var maxMs = local.MaxCreatedAtMs;

            // Adding the offset in milliseconds to the UTC instant and reading the result as UTC
            // yields the local wall-clock date. With an offset of 120, a message at 23:30 UTC
            // lands on the next local day.
            var tzDelta = tzOffset * 60_000L;
            foreach (var item in historyCopy)
            {
                // Deleted messages, call messages, messages at or before the cleared cutoff and
                // messages without a positive timestamp never count toward the calendar.
                if (item == null || item.IsDeleted || item.IsCallMessage || item.CreatedAt <= clearedCutoffMs || item.CreatedAt <= 0L)
                    continue;

                // A min of zero or less counts as unset. Min and max are widened before the grid
                // filter, so they cover all qualifying history, not just the shown month.
                minMs = minMs <= 0L ? item.CreatedAt : Math.Min(minMs, item.CreatedAt);
                maxMs = Math.Max(maxMs, item.CreatedAt);

                DateTime localDate;
                try
                {
                    // FromUnixTimeMilliseconds throws for values outside its supported range; such
                    // items are skipped instead of failing the whole month.
                    localDate = DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAt + tzDelta).UtcDateTime;
                }
                catch
                {
                    continue;
                }

                // Active months are gathered for the whole requested year, even for messages
                // outside the displayed grid.
                if (localDate.Year == year)
                    activeMonths.Add($"{year:0000}-{localDate.Month:00}");

                var dateKey = localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var monthStart = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
                // The grid starts on the Sunday on or before the 1st (DayOfWeek counts Sunday as
                // 0) and spans 42 days, six full weeks. For a month starting on a Wednesday, the
                // grid starts three days earlier.
                var calendarStart = monthStart.AddDays(-(int)monthStart.DayOfWeek);
                var calendarEnd = calendarStart.AddDays(42);
                if (localDate.Date < calendarStart.Date || localDate.Date >= calendarEnd.Date)
                    continue;

                // Videos preview their poster, other visual media their thumbnail or else the
                // media URL, and non-visual messages get no preview.
                var previewUrl = item.IsVisualMedia
                    ? (item.IsVideoMedia
                        ? (item.PosterUrl ?? String.Empty).Trim()
                        : !String.IsNullOrWhiteSpace(item.ImageThumbUrl)
                            ? item.ImageThumbUrl.Trim()
                            : (item.MediaUrl ?? String.Empty).Trim())
                    : String.Empty;
                // A local preview path is used only for images that already have a cached
                // attachment.
                var previewLocalPath = item.IsImageMedia && !String.IsNullOrWhiteSpace(item.CachedAttachmentPath)
                    ? item.CachedAttachmentPath.Trim()
                    : String.Empty;
                var previewType = item.IsVisualMedia ? (item.IsVideoMedia ? "VIDEO" : "IMAGE") : String.Empty;

                if (!days.TryGetValue(dateKey, out var day))
                {
                    // A day first seen in history counts one message, and one media item if the
                    // message is visual.
                    days[dateKey] = new DiscussCalendarDaySummary
                    {
                        Date = localDate.Date,
                        DateKey = dateKey,
                        MessageCount = 1,
                        MediaCount = !String.IsNullOrEmpty(previewType) ? 1 : 0,
                        FirstMessageId = item.Id,
                        FirstCreatedAtMs = item.CreatedAt,
                        LastMessageId = item.Id,
                        LastCreatedAtMs = item.CreatedAt,
                        PreviewMediaUrl = previewUrl,
                        PreviewMediaType = previewType,
                        PreviewLocalPath = previewLocalPath
                    };
                    continue;
                }

                // An existing day is updated only by a message with a positive id that is newer
                // than the day's last recorded message, so older or unsent items leave it
                // unchanged.
                if (item.Id <= 0L || day.LastCreatedAtMs >= item.CreatedAt)
                    continue;

                // The message count is not incremented here: the existing count is kept, raised to
                // at least 1. Only the last message, the first timestamp and any missing preview
                // fields change, and previews that are already set win.
                days[dateKey] = new DiscussCalendarDaySummary
                {
                    Date = day.Date,
                    DateKey = day.DateKey,
                    MessageCount = Math.Max(day.MessageCount, 1),
                    MediaCount = Math.Max(day.MediaCount, !String.IsNullOrEmpty(previewType) ? 1 : 0),
                    FirstMessageId = day.FirstMessageId > 0L ? day.FirstMessageId : item.Id,
                    FirstCreatedAtMs = day.FirstCreatedAtMs > 0L ? Math.Min(day.FirstCreatedAtMs, item.CreatedAt) : item.CreatedAt,
                    LastMessageId = item.Id,
                    LastCreatedAtMs = Math.Max(day.LastCreatedAtMs, item.CreatedAt),
                    PreviewMediaUrl = !String.IsNullOrWhiteSpace(day.PreviewMediaUrl) ? day.PreviewMediaUrl : previewUrl,
                    PreviewMediaType = !String.IsNullOrWhiteSpace(day.PreviewMediaType) ? day.PreviewMediaType : previewType,
                    PreviewLocalPath = !String.IsNullOrWhiteSpace(day.PreviewLocalPath) ? day.PreviewLocalPath : previewLocalPath
                };
            }

            return new DiscussCalendarMonthResult
            {
                ThreadId = threadId,
                Year = year,
                Month = month,
                TimezoneOffsetMinutes = tzOffset,
                HasServerCoverage = local.HasServerCoverage,
                MinCreatedAtMs = minMs,
                MaxCreatedAtMs = maxMs,
                ActiveMonths = activeMonths,
                Days = days
            };
        }

        public async Task<DiscussCalendarMonthResult> GetThreadCalendarMonthAsync(
            string threadId,
            int year,
            int month,
            bool forceRefresh = false,
            CancellationToken ct = default)
        {
            // A blank thread id yields an empty month without server coverage and touches neither
            // storage nor the network.
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return new DiscussCalendarMonthResult
                {
                    ThreadId = String.Empty,
                    Year = year,
                    Month = month,
                    TimezoneOffsetMinutes = GetLocalTimezoneOffsetMinutes(),
                    HasServerCoverage = false
                };
            }

            var sessionGen = Volatile.Read(ref _sessionGeneration);
            var acctKey = _storage.AccountKey;
            var cleanTid = threadId.Trim();
            var tzOffset = GetLocalTimezoneOffsetMinutes();
            // The key combines account, thread, month and timezone offset, so a change of account
            // or offset never reuses another entry.
            var cacheKey = $"{acctKey}|{cleanTid}|{year:0000}-{month:00}|{tzOffset}";
            // Only results with server coverage are served from cache, and only such results are
            // stored below. forceRefresh skips the lookup but still refreshes the entry.
            if (!forceRefresh && _calendarMonthCache.TryGetValue(cacheKey, out var cached)
                && cached.HasServerCoverage)
            {
                return cached;
            }

            var local = await GetThreadCalendarMonthLocalAsync(cleanTid, year, month, ct).ConfigureAwait(false);
            // If the session was reset or the account changed during the local query, the server
            // is not asked and the local result is returned.
            if (!IsSessionGenerationValid(sessionGen)
                || !String.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
            {
                return local;
            }

            try
            {
                // The same offset is sent to the server so that both sides bucket messages into
                // the same local days.
                var server = await _api.GetThreadCalendarMonthAsync(cleanTid, year, month, tzOffset, ct).ConfigureAwait(false);
                // A server result without coverage, or one that arrives after a session or account
                // change, falls back to the local month and is not cached.
                if (!server.HasServerCoverage
                    || !IsSessionGenerationValid(sessionGen)
                    || !String.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return local;
                }

                var merged = MergeCalendarMonthResults(local, server);
                // The cache is bounded by clearing it entirely once it reaches 64 entries, before
                // the new entry is added.
                if (_calendarMonthCache.Count >= 64)
                {
                    _calendarMonthCache.Clear();
                }

                _calendarMonthCache[cacheKey] = merged;
                return merged;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, while any other server failure falls back to the local
                // month.
                throw;
            }
            catch
            {
                return local;
            }
        }

        internal static DiscussCalendarMonthResult MergeCalendarMonthResults(
            DiscussCalendarMonthResult localCal,
            DiscussCalendarMonthResult serverCal)
        {
            // Without server coverage there is nothing to overlay, and the local result is
            // returned as is.
            if (serverCal == null || !serverCal.HasServerCoverage)
            {
                return localCal;
            }

            // Active months are the union of both sides.
            var activeMonths = new HashSet<string>(serverCal.ActiveMonths, StringComparer.Ordinal);
            foreach (var am in localCal.ActiveMonths)
            {
                activeMonths.Add(am);
            }

            var days = new Dictionary<string, DiscussCalendarDaySummary>(StringComparer.Ordinal);
            // For every day the server reports, its counts, ids and timestamps win. Preview URL
            // and type fall back to the local values when the server's are blank, and the local
            // file path always comes from the local side.
            foreach (var kvp in serverCal.Days)
            {
                localCal.Days.TryGetValue(kvp.Key, out var local);
                var srv = kvp.Value;
                days[kvp.Key] = new DiscussCalendarDaySummary
                {
                    Date = srv.Date,
                    DateKey = srv.DateKey,
                    MessageCount = srv.MessageCount,
                    MediaCount = srv.MediaCount,
                    FirstMessageId = srv.FirstMessageId,
                    FirstCreatedAtMs = srv.FirstCreatedAtMs,
                    LastMessageId = srv.LastMessageId,
                    LastCreatedAtMs = srv.LastCreatedAtMs,
                    PreviewMediaUrl = !String.IsNullOrWhiteSpace(srv.PreviewMediaUrl)
                        ? srv.PreviewMediaUrl
                        : local?.PreviewMediaUrl ?? String.Empty,
                    PreviewMediaType = !String.IsNullOrWhiteSpace(srv.PreviewMediaType)
                        ? srv.PreviewMediaType
                        : local?.PreviewMediaType ?? String.Empty,
                    PreviewLocalPath = local?.PreviewLocalPath ?? String.Empty
                };
            }

            foreach (var kvp in localCal.Days)
            {
                // A local-only day is kept only if it has messages but no positive first id. Local
                // days with real ids that the server does not list are dropped.
                if (!days.ContainsKey(kvp.Key) && kvp.Value.FirstMessageId <= 0 && kvp.Value.MessageCount > 0)
                {
                    days[kvp.Key] = kvp.Value;
                }
            }

            // The minimum is the smaller of the two positive values, or whichever side is
            // positive; zero means unknown. Local 500 and server 300 give 300, and local 500 with
            // server 0 gives 500.
            var minMs = localCal.MinCreatedAtMs > 0 && serverCal.MinCreatedAtMs > 0
                ? Math.Min(localCal.MinCreatedAtMs, serverCal.MinCreatedAtMs)
                : serverCal.MinCreatedAtMs > 0
                    ? serverCal.MinCreatedAtMs
                    : localCal.MinCreatedAtMs;
            var maxMs = Math.Max(localCal.MaxCreatedAtMs, serverCal.MaxCreatedAtMs);

            return new DiscussCalendarMonthResult
            {
                ThreadId = serverCal.ThreadId,
                Year = serverCal.Year,
                Month = serverCal.Month,
                TimezoneOffsetMinutes = serverCal.TimezoneOffsetMinutes,
                HasServerCoverage = true,
                MinCreatedAtMs = minMs,
                MaxCreatedAtMs = maxMs,
                ActiveMonths = activeMonths,
                Days = days
            };
        }

        internal static List<DiscussMessageItem> MergeHistoricalWindowWithCache(
            IReadOnlyList<DiscussMessageItem>? existingCached,
            IReadOnlyList<DiscussMessageItem> windowMessages,
            long clearedCutoffMs,
            long? anchorMessageId = null)
        {
            // Messages are keyed by server id when positive, otherwise by local temp id, otherwise
            // by timestamp and sender. A window message with the same key replaces the cached one.
            var map = new Dictionary<string, DiscussMessageItem>(StringComparer.Ordinal);
            // Holds the cached items by positive id, so window copies of the same message can
            // inherit locally derived data.
            var windowMsgById = new Dictionary<long, DiscussMessageItem>();

            if (existingCached != null)
            {
                foreach (var item in existingCached)
                {
                    // Sent messages at or before the cleared cutoff are dropped. Messages in other
                    // delivery states survive the cutoff, so pending or failed local sends stay
                    // visible.
                    if (clearedCutoffMs > 0
                        && item.CreatedAt > 0
                        && item.CreatedAt <= clearedCutoffMs
                        && item.DeliveryState == MessageDeliveryState.Sent)
                    {
                        continue;
                    }

                    if (item.Id > 0)
                    {
                        windowMsgById[item.Id] = item;
                    }

                    var key = item.Id > 0
                        ? $"id:{item.Id}"
                        : !string.IsNullOrWhiteSpace(item.LocalTempId)
                            ? $"tmp:{item.LocalTempId}"
                            : $"ts:{item.CreatedAt}:{item.Sender}";
                    map[key] = item;
                }
            }

            foreach (var item in windowMessages)
            {
                if (clearedCutoffMs > 0
                    && item.CreatedAt > 0
                    && item.CreatedAt <= clearedCutoffMs
                    && item.DeliveryState == MessageDeliveryState.Sent)
                {
                    continue;
                }

                if (item.Id > 0
                    && windowMsgById.TryGetValue(item.Id, out var prevById))
                {
                    // A window item has no thumbnail or cached attachment path of its own yet, so
                    // both are copied from the cached item. This writes into the window item
                    // passed in.
                    if (item.ThumbnailSource == null && prevById.ThumbnailSource != null)
                    {
                        item.ThumbnailSource = prevById.ThumbnailSource;
                    }

                    if (string.IsNullOrWhiteSpace(item.CachedAttachmentPath)
                        && !string.IsNullOrWhiteSpace(prevById.CachedAttachmentPath))
                    {
                        item.CachedAttachmentPath = prevById.CachedAttachmentPath;
                    }
                }

                var key = item.Id > 0
                    ? $"id:{item.Id}"
                    : !string.IsNullOrWhiteSpace(item.LocalTempId)
                        ? $"tmp:{item.LocalTempId}"
                        : $"ts:{item.CreatedAt}:{item.Sender}";
                map[key] = item;
            }

            // The sort orders by timestamp and breaks ties by id, because dictionary order is not
            // a timeline order.
            var merged = map.Values.ToList();
            merged.Sort((a, b) =>
            {
                var cmp = a.CreatedAt.CompareTo(b.CreatedAt);
                return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
            });

            if (merged.Count > MaxMessagesPerThreadInMemory)
            {
                // With an anchor present in the merged list, the kept window places it about half
                // the limit from the start. The start is clamped to the range 0 to Count minus the
                // limit, so the slice is always exactly the limit long, and an anchor near the end
                // yields the newest messages.
                if (anchorMessageId.HasValue && anchorMessageId.Value > 0)
                {
                    var anchorIdx = merged.FindIndex(m => m.Id == anchorMessageId.Value);
                    if (anchorIdx >= 0)
                    {
                        const int before = MaxMessagesPerThreadInMemory / 2;
                        var windowStart = Math.Max(0, Math.Min(anchorIdx - before, merged.Count - MaxMessagesPerThreadInMemory));
                        return merged.GetRange(windowStart, MaxMessagesPerThreadInMemory);
                    }
                }

                // Without a usable anchor the oldest messages are dropped, keeping the newest
                // messages up to the limit.
                var drop = merged.Count - MaxMessagesPerThreadInMemory;
                merged.RemoveRange(0, drop);
            }

            return merged;
        }
    }
}
