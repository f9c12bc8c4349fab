/*
 * Re-applies chat translation preferences to every cached message row, and translates a thread's
 * incoming messages in batches. When settings change, the handler clears the
 * per-thread-and-language attempt records and the pause reasons. If the target language changed,
 * it also cancels any running batch. The batch method splits candidates into translations it
 * already holds in memory, which it applies on the UI thread at once, and API misses. It then
 * claims the misses and a per-thread slot and sends them in chunks of 15. Results are cached,
 * persisted and applied only while the captured session generation and account key still match, so
 * results from a previous session or account are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    /// <summary>
    /// Called on the UI thread after chat translation preferences are saved, so open threads pick up the
    /// new target language.
    /// </summary>
    public void OnChatTranslationPreferencesChanged(
        string previousTargetLang,
        DiscussChatTranslationPreferences updatedPrefs)
    {
        if (_disposed)
            return;
        // A null normalization falls back to "en". An unset previous target and a new target of
        // "en" therefore count as unchanged, and the comparison below ignores case.
        var prevNorm = ChatTranslationService.NormalizeLangTag(previousTargetLang) ?? "en";
        var nextTarget = ChatTranslationService.NormalizeLangTag(updatedPrefs.TargetLang) ?? "en";
        var targetChanged =
            !string.Equals(prevNorm, nextTarget, StringComparison.OrdinalIgnoreCase);
        // Clearing the attempt records lets messages that were already tried be sent again under
        // the new settings. Clearing the pauses lifts RateLimited and OfflineOrError stops, so
        // translation can resume.
        _autoAttemptedHashesByThreadLang.Clear();
        _autoTranslatePauseByThread.Clear();
        // Only a new target cancels running batches, because their replies would be in the old
        // language.
        if (targetChanged)
        {
            // The keys are copied first. TryRemove then hands each source to exactly one owner, so
            // it is cancelled and disposed once. The batch's own finally leaves the entry alone
            // once it no longer holds that same instance.
            foreach (var k in _autoTranslateCtsByThread.Keys.ToList())
            {
                if (_autoTranslateCtsByThread.TryRemove(k, out var cts))
                {
                    try
                    {
                        // Cancel comes before Dispose so the batch sees the request. Failures are
                        // logged and swallowed so that one source cannot stop the loop.
                        cts.Cancel();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "on_chat_translation_preferences_changed_cancel", ex);
                    }

                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "on_chat_translation_preferences_changed_dispose", ex);
                    }
                }
            }

            // Dropping the running markers and claimed ids lets a new batch for the same thread
            // claim its slot and messages at once, even while the cancelled one is still winding down.
            _autoTranslatingThreads.Clear();
            _autoInFlightMessageIds.Clear();
        }

        var allCached = new List<DiscussMessageItem>();
        // The rows are copied under _historySync so that the posted UI pass walks a stable list
        // rather than the live history cache.
        lock (_historySync)
        {
            foreach (var list in _historyCache.Values)
                allCached.AddRange(list);
        }

        var activeTid = SelectedDialog?.ThreadId ?? string.Empty;
        // The auto-translate state of the selected thread is read now, before posting, so the
        // decision matches the moment the settings changed.
        var activeThreadAutoOn = !string.IsNullOrWhiteSpace(activeTid) &&
            IsThreadAutoTranslateEnabled(activeTid);

        PostUi(() =>
        {
            if (_disposed)
                return;
            foreach (var row in allCached)
            {
                // Every cached row gets the new do-not-translate list, the received-message flag
                // and the target. Passing targetChanged lets a row tell whether its shown
                // translation is now for the wrong language.
                row.ApplyChatTranslationPreferences(
                    updatedPrefs.DoNotTranslateLangs,
                    updatedPrefs.AutoTranslateReceivedMessages,
                    targetChanged,
                    nextTarget);
            }

            // A new batch runs only after the rows are updated. Because attempts and pauses were
            // just cleared, its messages can be sent again.
            if (activeThreadAutoOn)
                _ = OnSelectedThreadAutoTranslateAsync();
        });

        // This runs synchronously, before the posted UI work, and reports no paid-plan revocation
        // and an empty tier.
        if (!string.IsNullOrWhiteSpace(activeTid))
            RaiseAutoTranslateStateChanged(activeTid, false, "");
    }

    /// <summary>
    /// Client-side batched translate for messages loaded from cache/server.
    /// Sequential chunks of 15; skips in-flight ids, session hash attempts, and untranslatable text.
    /// </summary>
    public async Task AutoTranslateMessagesBatchAsync(
        string threadId,
        IReadOnlyList<DiscussMessageItem> orderedCandidates,
        CancellationToken ct = default)
    {
        // A missing thread, an empty candidate list, a disposed session, a rejected login or a
        // paused reauth all return before any state is touched.
        if (_disposed || _authRejected || IsReauthPaused || string.IsNullOrWhiteSpace(threadId) ||
            orderedCandidates == null || orderedCandidates.Count == 0)
            return;

        // The generation and account key are captured before the first await. Later checks compare
        // against them, so a sign-out or account switch during a request stops the write-back.
        var sessionGen = System.Threading.Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        var tid = threadId.Trim();
        // The normalized key indexes every per-thread dictionary. The trimmed id is still what
        // goes to the API and to the enabled check.
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(tid);
        if (string.IsNullOrEmpty(normKey))
            return;

        if (!IsThreadAutoTranslateEnabled(tid))
            return;
        // A paused thread stays idle until the pause entry is removed, for example by
        // OnChatTranslationPreferencesChanged.
        if (GetThreadAutoTranslatePauseReason(tid) != AutoTranslatePauseReason.None)
            return;

        var prefs = DiscussAuthService.LoadChatTranslationPreferences();
        var targetLang = ChatTranslationService.NormalizeLangTag(prefs.TargetLang) ?? "en";
        // Attempts are tracked per thread and language. With a normalized key K and a target of
        // "de", the key is "K|de", so switching the target starts with an empty attempt map.
        var attemptKey = $"{normKey}|{targetLang}";
        _autoAttemptedHashesByThreadLang.TryGetValue(attemptKey, out var attempted);
        _manuallyHiddenTranslationsByThread.TryGetValue(normKey, out var manualHides);

        var orderedIds = new HashSet<long>();
        var cacheHits = new List<(DiscussMessageItem Msg, CachedChatTranslationRecord Rec, string Hash)>();
        var apiMisses = new List<(DiscussMessageItem Msg, string PlainText, string Hash)>();

        foreach (var msg in orderedCandidates)
        {
            // Candidates are checked in caller order. The cheap checks on the row run before
            // hashing or language detection.
            if (msg == null || msg.Id <= 0 || msg.IsDeleted || msg.IsCallMessage || msg.IsHiddenFromTimeline)
                continue;
            // A message id that appears twice is handled once.
            if (!orderedIds.Add(msg.Id))
                continue;
            if (manualHides != null && manualHides.ContainsKey(msg.Id))
                continue;
            // An id claimed by another running batch is left to that batch.
            if (_autoInFlightMessageIds.ContainsKey(msg.Id))
                continue;

            var plain = msg.GetTranslatablePlainText();
            if (string.IsNullOrWhiteSpace(plain))
                continue;

            var hash = ChatTranslationService.ComputeSourceTextHash(plain);
            // The row already shows a translation for this target and this exact source hash. If
            // the message was edited, the hash differs and it is translated again.
            if (msg.HasVisibleTranslation &&
                string.Equals(msg.TranslationTargetLang, targetLang, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(msg.TranslationSourceTextHash, hash, StringComparison.Ordinal))
                continue;

            if (!ChatLanguageDetector.ShouldAutoTranslateMessage(plain, targetLang, prefs.DoNotTranslateLangs))
                continue;

            var cacheKey = TdStorageEngine.BuildTranslationCacheKey(msg.Id, targetLang);
            // A cached record is used only if its hash matches the current text, so a cached
            // translation of an older edit is never applied.
            if (_translationCache.TryGetValue(cacheKey, out var cached) &&
                cached != null &&
                string.Equals(cached.SourceTextHash, hash, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(cached.TranslatedText))
            {
                cacheHits.Add((msg, cached, hash));
                continue;
            }

            if (_inFlightTranslations.ContainsKey(cacheKey))
                continue;

            // A message sent before with identical text in this thread and language is not
            // retried. After an edit its hash changes and it qualifies again.
            if (attempted != null && attempted.TryGetValue(msg.Id, out var attHash) &&
                string.Equals(attHash, hash, StringComparison.Ordinal))
                continue;

            apiMisses.Add((msg, plain, hash));
        }

        if (cacheHits.Count > 0)
        {
            // Cache hits are applied even if the API pass below exits early. Conditions may change
            // before the posted action runs, so enablement, deletion and manual hides are checked
            // again.
            PostUi(() =>
            {
                if (_disposed || !IsThreadAutoTranslateEnabled(tid))
                    return;
                _manuallyHiddenTranslationsByThread.TryGetValue(normKey, out var hid);
                foreach (var (msg, rec, hash) in cacheHits)
                {
                    if (msg.IsDeleted)
                        continue;
                    if (hid != null && hid.ContainsKey(msg.Id))
                        continue;
                    var plainNow = msg.GetTranslatablePlainText();
                    // The hash is recomputed on the UI thread. Text edited after selection does
                    // not receive the old translation.
                    if (string.IsNullOrWhiteSpace(plainNow) ||
                        !string.Equals(ChatTranslationService.ComputeSourceTextHash(plainNow), hash, StringComparison.Ordinal))
                        continue;
                    // If the language tag cannot be normalized, the raw detected value, trimmed
                    // and lowercased, is kept instead of being dropped.
                    var detNorm = ChatTranslationService.NormalizeLangTag(rec.DetectedLang) ??
                        (rec.DetectedLang ?? string.Empty).Trim().ToLowerInvariant();
                    msg.ApplyTranslationResult(rec.TranslatedText, detNorm, targetLang, hash);
                }
            });
        }

        if (apiMisses.Count == 0)
            return;

        // Only one API batch runs per thread. A concurrent caller returns here after applying its
        // cache hits.
        if (!_autoTranslatingThreads.TryAdd(normKey, 0))
            return;

        // The linked source ends the batch when either the caller cancels or
        // OnChatTranslationPreferencesChanged cancels the source registered for this thread.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _autoTranslateCtsByThread[normKey] = linkedCts;

        var claimedIds = new List<long>(apiMisses.Count);
        foreach (var g in apiMisses)
        {
            // Only ids this call actually claimed are recorded, so the finally block releases just
            // those.
            if (_autoInFlightMessageIds.TryAdd(g.Msg.Id, 0))
                claimedIds.Add(g.Msg.Id);
        }

        var paidPlanRequired = false;
        var revokedTier = string.Empty;
        RaiseAutoTranslateStateChanged(tid, false, "");
        try
        {
            var linkedCt = linkedCts.Token;
            var offset = 0;
            // The misses are processed in order in chunks of 15. For 32 misses the offsets are 0,
            // 15 and 30, and the chunks hold 15, 15 and min(15, 2) = 2 messages.
            while (offset < apiMisses.Count)
            {
                // Cancellation, disposal, a rejected login and disabling are checked before each
                // chunk, so a batch that has started can stop between requests.
                if (linkedCt.IsCancellationRequested || _disposed || _authRejected ||
                    !IsThreadAutoTranslateEnabled(tid))
                    break;

                var chunk = apiMisses.GetRange(offset, Math.Min(15, apiMisses.Count - offset));
                var wire = chunk
                    .Select(c => (Id: c.Msg.Id.ToString(CultureInfo.InvariantCulture), Text: c.PlainText))
                    .ToArray();
                var data = await _api.TranslateDiscussionMessagesAsync(tid, targetLang, wire, linkedCt).ConfigureAwait(false);
                if (linkedCt.IsCancellationRequested || _disposed)
                    break;

                // The server refused the plan. The tier falls back to "free" when it is blank, the
                // entitlement is downgraded, and auto-translate is turned off for the thread.
                // Shown translations are hidden on the UI thread. Returning still runs the finally
                // block, which reports the flag and tier.
                if (data.IsPaidPlanRequired)
                {
                    revokedTier = string.IsNullOrWhiteSpace(data.PlanTier) ? "free" : data.PlanTier;
                    _auth.UpdatePlanEntitlement(revokedTier, false, revokedTier);
                    DiscussAuthService.SetThreadAutoTranslate(tid, false);
                    paidPlanRequired = true;
                    PostUi(() =>
                    {
                        if (_disposed)
                            return;
                        foreach (var m in ActiveMessages)
                        {
                            if (string.Equals(ChatTranslationService.NormalizeThreadPrefKey(m.ThreadId), normKey, StringComparison.Ordinal))
                                m.HideTranslation();
                        }

                        PlanTierUpdated?.Invoke(this, _auth.PlanTier);
                    });
                    return;
                }

                if (data.IsRateLimited)
                {
                    // The pause stops this thread's later batches at the pause check above.
                    _autoTranslatePauseByThread[normKey] = AutoTranslatePauseReason.RateLimited;
                    return;
                }

                if (!data.Success)
                {
                    _autoTranslatePauseByThread[normKey] = AutoTranslatePauseReason.OfflineOrError;
                    return;
                }

                // Attempts are recorded only after a successful reply. An id the server left out
                // is therefore not resent for the same text.
                var attMap = _autoAttemptedHashesByThreadLang.GetOrAdd(attemptKey, _ => new ConcurrentDictionary<long, string>());
                foreach (var c in chunk)
                    attMap[c.Msg.Id] = c.Hash;

                // Entries with a blank id are dropped. If an id repeats, the first entry wins, so
                // ToDictionary cannot throw.
                var byId = data.Translations
                    .Where(t => !string.IsNullOrWhiteSpace(t.Id))
                    .GroupBy(t => t.Id, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

                // The target language reported by the server takes precedence over the requested
                // one, and the requested one is used when the server omits it.
                var targetNormServer = ChatTranslationService.NormalizeLangTag(data.TargetLang) ?? targetLang;
                var cacheAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var persistBatch = new List<CachedChatTranslationRecord>();
                var toApply = new List<(DiscussMessageItem Msg, string Trans, string DetNorm, string TargetNorm, string Hash)>();

                foreach (var (msg, _, hash) in chunk)
                {
                    var idStr = msg.Id.ToString(CultureInfo.InvariantCulture);
                    if (!byId.TryGetValue(idStr, out var item) || string.IsNullOrWhiteSpace(item.TranslatedText))
                        continue;
                    var detNorm = ChatTranslationService.NormalizeLangTag(item.DetectedLang) ??
                        (item.DetectedLang ?? string.Empty).Trim().ToLowerInvariant();
                    var translatedText = item.TranslatedText.Trim();
                    if (string.IsNullOrWhiteSpace(translatedText))
                        continue;
                    // These checks use the caller's token. On a session or account change the loop
                    // breaks, and the check below then ends the outer loop before anything is
                    // persisted.
                    if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen) ||
                        !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        break;
                    var rec = new CachedChatTranslationRecord
                    {
                        MessageId = msg.Id,
                        TargetLang = targetNormServer,
                        SourceTextHash = hash,
                        DetectedLang = detNorm,
                        TranslatedText = translatedText,
                        UpdatedAtMs = cacheAt,
                    };
                    // The memory cache is capped at 2000 records. When it is full it is emptied in
                    // one step rather than trimmed.
                    if (_translationCache.Count >= 2000)
                        _translationCache.Clear();
                    // The key uses the server's target. A record found by the lookup above was
                    // stored under the same normalized language.
                    _translationCache[TdStorageEngine.BuildTranslationCacheKey(msg.Id, targetNormServer)] = rec;
                    persistBatch.Add(rec);
                    toApply.Add((msg, translatedText, detNorm, targetNormServer, hash));
                }

                if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    break;

                // The batch is written to storage before it is shown, so a later load can find it
                // in the cache.
                if (persistBatch.Count > 0)
                    await _storage.SaveTranslationsBatchAsync(persistBatch).ConfigureAwait(false);

                if (toApply.Count > 0 && IsSessionGenerationValid(sessionGen))
                {
                    PostUi(() =>
                    {
                        // The generation and enablement are checked again because the posted
                        // action may run after a sign-out or after auto-translate was disabled.
                        if (!IsSessionGenerationValid(sessionGen) || !IsThreadAutoTranslateEnabled(tid))
                            return;
                        _manuallyHiddenTranslationsByThread.TryGetValue(normKey, out var hid);
                        foreach (var (msg, trans, detNorm, targetNorm, hash) in toApply)
                        {
                            if (msg.IsDeleted)
                                continue;
                            if (hid != null && hid.ContainsKey(msg.Id))
                                continue;
                            var plainNow = msg.GetTranslatablePlainText();
                            if (string.IsNullOrWhiteSpace(plainNow) ||
                                !string.Equals(ChatTranslationService.ComputeSourceTextHash(plainNow), hash, StringComparison.Ordinal))
                                continue;
                            msg.ApplyTranslationResult(trans, detNorm, targetNorm, hash);
                        }
                    });
                }

                offset += 15;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure pauses the thread as OfflineOrError, unless cancellation caused
            // it.
            if (!linkedCts.IsCancellationRequested)
                _autoTranslatePauseByThread[normKey] = AutoTranslatePauseReason.OfflineOrError;
        }
        finally
        {
            // Claimed ids are released unless a newer batch has registered for the thread, so
            // later batches can pick these messages up again.
            // The slot and the entry are removed only if it is still this call's source. A
            // settings change may already have removed it, or a newer batch may have registered
            // its own.
            var ownsThread = _autoTranslateCtsByThread.TryGetValue(normKey, out var cur) && ReferenceEquals(cur, linkedCts);
            if (ownsThread || cur == null)
            {
                foreach (var id in claimedIds)
                    _autoInFlightMessageIds.TryRemove(id, out _);
            }
            if (ownsThread)
            {
                _autoTranslatingThreads.TryRemove(normKey, out _);
                _autoTranslateCtsByThread.TryRemove(normKey, out _);
            }
            try
            {
                linkedCts.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "auto_translate_messages_batch_async_dispose", ex);
            }

            // The final state event carries the paid-plan flag and the revoked tier. A normal or
            // paused finish reports false and an empty tier.
            if (!_disposed)
                RaiseAutoTranslateStateChanged(tid, paidPlanRequired, revokedTier);
        }
    }
}
