/*
 * Keeps locally stored to-do items in line with the cloud and runs on-demand and per-thread chat
 * translation for the session. Local edits are pushed on a background task under the shared to-do
 * sync semaphore, which realtime pushes also take before they upsert or delete rows. Every
 * asynchronous path captures the session generation and account key first and checks them again
 * after each await, so results from an earlier session are dropped. Translation state lives in an
 * in-memory cache, an in-flight key set and per-thread dictionaries, which the enable, disable,
 * retry and clear methods reset together.
 */
using System.Globalization;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WpfApp = System.Windows.Application;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Returns at once and does the push on a thread-pool task, so callers never wait and never see
    /// errors. The snapshot only supplies LocalId: the row is read from storage again after the
    /// lock is taken, so the latest local state is what gets pushed.
    /// </summary>
    private void QueueTodoCloudPushOrSync(DiscussTodoItem snapshot)
    {
        // While disposed, rejected, paused for reauth or without a token, no push is attempted and
        // no flag on the item is changed.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
        {
            return;
        }

        // Captured before the task starts so the task can tell, after waiting on the lock, whether
        // the user signed out or switched accounts in the meantime.
        var sessionGen = System.Threading.Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        _ = Task.Run(async () =>
        {
            // Records whether this task still owns the semaphore. The path for items without a
            // ServerId releases it early, and the finally block must not release it a second time.
            var acquiredLock = false;
            try
            {
                // Serializes with realtime pushes and with other queued pushes. It waits with no
                // timeout and no cancellation.
                await _todoSyncLock.WaitAsync().ConfigureAwait(false);
                acquiredLock = true;
                if (!IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return;
                }

                // Reading by LocalId picks up edits made after the snapshot was taken. A row that
                // was removed or marked for deletion in the meantime is not pushed.
                var current = await _storage.GetUserTodoByLocalIdAsync(snapshot.LocalId).ConfigureAwait(false);
                if (current is null || current.IsPendingDelete)
                {
                    return;
                }

                // If it already has a ServerId, push it as an update
                if (current.ServerId is > 0)
                {
                    // Keeps the timestamp that was sent, so a local edit made during the request
                    // can be detected afterwards.
                    var pushedUpdatedAtMs = current.UpdatedAtUtcMs;
                    var (updateOk, serverRow, status, _) = await _api.UpdateTodoAsync(current.ServerId.Value, current, CancellationToken.None).ConfigureAwait(false);
                    if (updateOk && IsSessionGenerationValid(sessionGen) && string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    {
                        // The row is read again after the network call. If UpdatedAtUtcMs grew
                        // meanwhile, for example pushed 1000 and now 1005, a later edit happened;
                        // marking the row synced or copying server fields over it would lose that
                        // edit, so the row is left as it is.
                        var after = await _storage.GetUserTodoByLocalIdAsync(snapshot.LocalId).ConfigureAwait(false);
                        if (after is null || after.IsPendingDelete || after.UpdatedAtUtcMs > pushedUpdatedAtMs)
                        {
                            return;
                        }

                        after.IsSynced = true;
                        // Server fields are merged only when present. An empty project name or a
                        // timestamp of zero or less keeps the local value.
                        if (serverRow is not null)
                        {
                            if (!string.IsNullOrWhiteSpace(serverRow.ProjectName))
                            {
                                after.ProjectName = serverRow.ProjectName;
                            }

                            if (serverRow.UpdatedAtUtcMs > 0)
                            {
                                after.UpdatedAtUtcMs = serverRow.UpdatedAtUtcMs;
                            }

                            if (serverRow.CreatedAtUtcMs > 0)
                            {
                                after.CreatedAtUtcMs = serverRow.CreatedAtUtcMs;
                            }
                        }

                        // The change event is raised only after the upsert, so a UI reload reads
                        // the stored state.
                        await _storage.UpsertUserTodoAsync(after).ConfigureAwait(false);
                        RaiseTodosChangedOnUi();
                        return;
                    }

                    // A 404 means the server no longer knows this ServerId, so the local row is
                    // deleted rather than recreated. Any other failure returns and leaves the row
                    // untouched.
                    if (status == 404 && IsSessionGenerationValid(sessionGen) && string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    {
                        await _storage.DeleteUserTodoByLocalIdAsync(snapshot.LocalId).ConfigureAwait(false);
                        RaiseTodosChangedOnUi();
                        return;
                    }
                    else
                    {
                        return;
                    }
                }

                // Items without a ServerId go through the full sync instead. The semaphore is
                // released first because SemaphoreSlim is not reentrant; if
                // SyncTodosWithCloudAsync takes the same lock, holding it here would deadlock.
                _todoSyncLock.Release();
                acquiredLock = false;
                await SyncTodosWithCloudAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures from the full sync land here as well. They are logged as swallowed
                // because nothing awaits this task.
                DiscussDiagnosticLogger.TraceSwallowed("session", "queue_todo_cloud_push_or_sync", ex);
            }
            finally
            {
                if (acquiredLock)
                {
                    _todoSyncLock.Release();
                }
            }
        });
    }

    /// <summary>
    /// An event handler cannot return a Task, so the work is started and discarded. The wrapper
    /// below keeps its exceptions from going unobserved.
    /// </summary>
    private void OnRealtimeTodoSynced(object? sender, RealtimeTodoSyncEventArgs e)
    {
        _ = HandleRealtimeTodoSyncSafelyAsync(e);
    }

    /// <summary>
    /// Any failure, including cancellation, is logged as an error instead of escaping the discarded
    /// task.
    /// </summary>
    private async Task HandleRealtimeTodoSyncSafelyAsync(RealtimeTodoSyncEventArgs e)
    {
        try
        {
            await ApplyRealtimeTodoSyncAsync(e).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Error("TodoSync", "Failed applying realtime todo_sync push.", ex);
        }
    }

    /// <summary>
    /// Apply a realtime todo sync event.
    /// If the event carries full todo data, upsert it directly for instant updates.
    /// Otherwise fall back to a full sync from the cloud.
    /// Waits for the todo sync lock instead of dropping parallel push events
    /// during outbound todo sync, and rechecks the session once it holds the lock.
    /// </summary>
    internal async Task<bool> ApplyRealtimeTodoSyncAsync(RealtimeTodoSyncEventArgs? e, CancellationToken ct = default)
    {
        // False means nothing was applied. A null event, or a session that cannot talk to the
        // cloud, returns before the lock is touched.
        if (e == null || _disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
        {
            return false;
        }

        var sessionGen = System.Threading.Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        // The action is trimmed and lower-cased, so " Updated " matches. A null action becomes
        // empty and falls through to the full sync at the end.
        var action = (e.Action ?? string.Empty).Trim().ToLowerInvariant();

        if (action is "created" or "updated" && e.Todo?.ServerId is int srvId && srvId > 0)
        {
            // The zero-timeout attempt takes a free semaphore without waiting. Both waits sit
            // outside the try, so if ct cancels them an OperationCanceledException escapes before
            // the lock is held, and the finally never releases a lock it does not own.
            if (!await _todoSyncLock.WaitAsync(0, ct).ConfigureAwait(false))
            {
                // Another sync is in progress; wait for it.
                await _todoSyncLock.WaitAsync(ct).ConfigureAwait(false);
            }
            try
            {
                // Recheck the session after acquiring the lock
                if (_disposed || _authRejected || IsReauthPaused || !IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // Matching on ServerId means a local row already linked to this server id is
                // updated in place instead of a duplicate being inserted.
                var sameServer = (await _storage.LoadUserTodosAsync(true).ConfigureAwait(false))
                    .FirstOrDefault(t => t is not null && t.ServerId == srvId);

                var serverItem = e.Todo;
                if (sameServer is not null)
                {
                    // Conflict resolution: local must be synced and the server copy at least as new
                    if (sameServer.IsPendingDelete || !sameServer.IsSynced) return false;
                    // Equal timestamps let the server copy win. For example, local 5000 and server
                    // 5000 is applied, while local 5001 and server 5000 returns false.
                    if (serverItem.UpdatedAtUtcMs < sameServer.UpdatedAtUtcMs)
                    {
                        return false; // local is newer, keep it
                    }

                    // Preserve local dedup marker if same reminder time
                    var preservedNotified = (sameServer.ReminderTimeUtcMs == serverItem.ReminderTimeUtcMs) 
                        ? sameServer.NotifiedReminderUtcMs 
                        : (long?)null;

                    // Server fields are copied onto the existing row, so its LocalId is kept.
                    // NotifiedReminderUtcMs survives only when the reminder time is unchanged;
                    // otherwise it is set to 0.
                    sameServer.Title = serverItem.Title;
                    sameServer.Description = serverItem.Description;
                    sameServer.DueDate = serverItem.DueDate;
                    sameServer.Priority = serverItem.Priority;
                    sameServer.Category = serverItem.Category;
                    sameServer.Recurrence = serverItem.Recurrence;
                    sameServer.ReminderTimeUtcMs = serverItem.ReminderTimeUtcMs;
                    sameServer.IsCompleted = serverItem.IsCompleted;
                    sameServer.ProjectId = serverItem.ProjectId;
                    sameServer.ProjectName = serverItem.ProjectName;
                    sameServer.NotifiedReminderUtcMs = preservedNotified ?? 0;
                    sameServer.CreatedAtUtcMs = serverItem.CreatedAtUtcMs;
                    sameServer.UpdatedAtUtcMs = serverItem.UpdatedAtUtcMs;
                    sameServer.IsSynced = true;
                    HydrateTodoProjectNames(new[] { sameServer });
                    await _storage.UpsertUserTodoAsync(sameServer).ConfigureAwait(false);
                }
                else
                {
                    // A server id with no local match is stored as a new synced row, using the
                    // pushed object itself.
                    serverItem.IsSynced = true;
                    HydrateTodoProjectNames(new[] { serverItem });
                    await _storage.UpsertUserTodoAsync(serverItem).ConfigureAwait(false);
                }

                // The row has already been written. Only the UI event is skipped if the session
                // changed during the upsert, and the method still returns true.
                if (IsSessionGenerationValid(sessionGen))
                {
                    RaiseTodosChangedOnUi();
                }
                return true;
            }
            finally
            {
                _todoSyncLock.Release();
            }
        }
        else if (action == "deleted" && e.TodoId is int delId && delId > 0)
        {
            if (!await _todoSyncLock.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await _todoSyncLock.WaitAsync(ct).ConfigureAwait(false);
            }
            try
            {
                if (_disposed || _authRejected || IsReauthPaused || !IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // Only a synced row with that ServerId that is not pending delete is removed. A
                // row with unpushed local edits is kept, and no match returns false without a full
                // sync.
                var localMatch = (await _storage.LoadUserTodosAsync(true).ConfigureAwait(false))
                    .FirstOrDefault(t => t is not null && t.ServerId == delId && t.IsSynced && !t.IsPendingDelete);

                if (localMatch is null)
                {
                    return false;
                }

                await _storage.DeleteUserTodoByLocalIdAsync(localMatch.LocalId).ConfigureAwait(false);
                if (IsSessionGenerationValid(sessionGen))
                {
                    RaiseTodosChangedOnUi();
                }
                return true;
            }
            finally
            {
                _todoSyncLock.Release();
            }
        }

        return await SyncTodosWithCloudAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// On-demand translate for a single message. Returns whether the user can
    /// proceed (paid plan) and dispatches against the cloud, persists the
    /// per-message cache locally, and pushes the result into the in-memory
    /// message item so the UI updates without a full reload.
    /// </summary>
    public async Task<DiscussTranslateActionResult> TranslateMessageAsync(
        DiscussMessageItem msg, CancellationToken ct = default)
    {
        // Early exits return a result object instead of throwing. Only caller cancellation is
        // rethrown, further down.
        if (msg is null || _disposed || _authRejected || IsReauthPaused)
        {
            return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Message is unavailable." };
        }

        var sessionGen = System.Threading.Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        // The source text is read once and hashed. The hash validates cached entries and later
        // detects edits made while the request was running.
        var sourceText = msg.GetTranslatablePlainText();
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return new DiscussTranslateActionResult { Success = false, ErrorMessage = "No translatable text in this message." };
        }

        // Entitlement is checked locally before any network call. The server can still refuse,
        // which is handled after the response arrives.
        if (!_auth.HasPaidChatTranslationAccess)
        {
            return new DiscussTranslateActionResult
            {
                Success = false,
                IsPaidPlanRequired = true,
                PlanTier = _auth.PlanTier,
                ErrorMessage = "Chat translation requires Plus, Pro, Team, or Enterprise.",
            };
        }

        var normKey = ChatTranslationService.NormalizeThreadPrefKey(msg.ThreadId);
        // An explicit request lifts a manual hide that HideMessageTranslation recorded, so this
        // message is no longer in the thread's hidden set.
        if (msg.Id > 0 && !string.IsNullOrEmpty(normKey)
            && _manuallyHiddenTranslationsByThread.TryGetValue(normKey, out var hiddenSet))
        {
            hiddenSet.TryRemove(msg.Id, out _);
        }

        var prefs = DiscussAuthService.LoadChatTranslationPreferences();
        var targetLang = prefs.TargetLang;
        var sourceHash = ChatTranslationService.ComputeSourceTextHash(sourceText);
        var cacheKey = TdStorageEngine.BuildTranslationCacheKey(msg.Id, targetLang);

        // A memory hit needs the same message id and requested language, a SourceTextHash equal to
        // the current text's hash, and non-blank text. An edited message therefore misses the
        // cache and is translated again.
        if (msg.Id > 0
            && _translationCache.TryGetValue(cacheKey, out var memCached)
            && memCached is not null
            && string.Equals(memCached.SourceTextHash, sourceHash, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(memCached.TranslatedText))
        {
            // Item changes go through PostUi with a _disposed check because the item belongs to
            // the UI thread. A cache hit makes no network call.
            PostUi(() =>
            {
                if (_disposed) return;
                msg.ApplyTranslationResult(memCached.TranslatedText, memCached.DetectedLang, targetLang, sourceHash);
            });
            return new DiscussTranslateActionResult { Success = true, FromCache = true, PlanTier = _auth.PlanTier };
        }

        // Messages with Id 0 or less have no cache key, so the key is built from "tmp:",
        // LocalTempId, the target language and the source hash. A second request with the same key
        // returns "already in progress" instead of a duplicate call.
        var flightKey = msg.Id > 0 ? cacheKey : "tmp:" + msg.LocalTempId + ":" + targetLang + ":" + sourceHash;
        if (!_inFlightTranslations.TryAdd(flightKey, 0))
        {
            return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Translation already in progress." };
        }

        // Set before the try so the UI shows progress; the branches below replace it with a
        // result, an error or the original text.
        PostUi(() =>
        {
            if (_disposed) return;
            msg.SetTranslatingState(true);
        });

        try
        {
            // The id sent with the text is the server id in invariant digits, else the temp id,
            // else "0". It is used to pick the matching row from the response.
            var itemId = msg.Id > 0
                ? msg.Id.ToString(CultureInfo.InvariantCulture)
                : (!string.IsNullOrWhiteSpace(msg.LocalTempId) ? msg.LocalTempId : "0");

            var response = await _api.TranslateDiscussionMessagesAsync(
                msg.ThreadId,
                targetLang,
                new[] { (Id: itemId, Text: sourceText) },
                ct).ConfigureAwait(false);

            // Checked right after the await because the user may have cancelled, signed out or
            // switched accounts while the request ran.
            if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen)
                || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
            {
                return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Session changed." };
            }

            // On a server refusal, UpdatePlanEntitlement receives the reported tier, with blank
            // becoming "free". The translation is hidden and PlanTierUpdated is raised on the UI
            // thread.
            if (response.IsPaidPlanRequired)
            {
                var tier = string.IsNullOrWhiteSpace(response.PlanTier) ? "free" : response.PlanTier;
                _auth.UpdatePlanEntitlement(tier, false, tier);
                PostUi(() =>
                {
                    if (_disposed) return;
                    msg.HideTranslation();
                    PlanTierUpdated?.Invoke(this, _auth.PlanTier);
                });
                return new DiscussTranslateActionResult
                {
                    Success = false,
                    IsPaidPlanRequired = true,
                    PlanTier = _auth.PlanTier,
                    ErrorMessage = response.ErrorMessage,
                };
            }

            if (!response.Success)
            {
                var err = string.IsNullOrWhiteSpace(response.ErrorMessage) ? "Unable to translate right now." : response.ErrorMessage;
                PostUi(() =>
                {
                    if (_disposed) return;
                    msg.SetTranslationError(err);
                });
                return new DiscussTranslateActionResult { Success = false, ErrorMessage = err };
            }

            // Prefers the row whose Id equals the sent id, and otherwise takes the first row,
            // since only one item was sent.
            var row = response.Translations.FirstOrDefault(r => string.Equals(r.Id, itemId, StringComparison.Ordinal))
                      ?? response.Translations.FirstOrDefault();
            if (row is null || string.IsNullOrWhiteSpace(row.TranslatedText))
            {
                PostUi(() =>
                {
                    if (_disposed) return;
                    msg.SetTranslationError("Server returned an empty translation.");
                });
                return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Server returned an empty translation." };
            }

            // Hashed again here: if the user edited the message during the request, the hashes
            // differ, the translation is discarded and the original text is shown.
            var text = msg.GetTranslatablePlainText() ?? string.Empty;
            var hashNow = ChatTranslationService.ComputeSourceTextHash(text);
            if (!string.Equals(hashNow, sourceHash, StringComparison.Ordinal))
            {
                PostUi(() =>
                {
                    if (_disposed) return;
                    msg.HideTranslation();
                });
                return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Message changed while translating." };
            }

            // The server's target language is used when it normalizes, otherwise the requested
            // one. The detected language falls back to a trimmed lower-case form when
            // NormalizeLangTag returns null.
            var resolvedTarget = ChatTranslationService.NormalizeLangTag(response.TargetLang) ?? targetLang;
            var detected = ChatTranslationService.NormalizeLangTag(row.DetectedLang) ?? (row.DetectedLang ?? string.Empty).Trim().ToLowerInvariant();

            // Only messages with a server id are cached in memory and saved to storage. Temporary
            // messages get the translation on screen only.
            if (msg.Id > 0)
            {
                if (ct.IsCancellationRequested || !IsSessionGenerationValid(sessionGen)
                    || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Session changed." };
                }

                var rec = new CachedChatTranslationRecord
                {
                    MessageId = msg.Id,
                    TargetLang = resolvedTarget,
                    SourceTextHash = sourceHash,
                    DetectedLang = detected,
                    TranslatedText = row.TranslatedText,
                    UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                // Size cap: blow away the cache wholesale rather than
                // keep per-key bookkeeping.
                if (_translationCache.Count >= 2000)
                {
                    // Clearing at 2000 entries bounds memory without per-key tracking. Storing the
                    // 2001st record empties the cache, which then holds just the new record;
                    // records saved earlier through SaveTranslationAsync are not touched here.
                    _translationCache.Clear();
                }
                // Stored under the resolved target, so when the server reports a language other
                // than the requested one, this key differs from the cacheKey looked up above.
                _translationCache[TdStorageEngine.BuildTranslationCacheKey(msg.Id, resolvedTarget)] = rec;
                await _storage.SaveTranslationAsync(rec).ConfigureAwait(false);
            }

            if (!IsSessionGenerationValid(sessionGen))
            {
                return new DiscussTranslateActionResult { Success = false, ErrorMessage = "Session changed." };
            }

            PostUi(() =>
            {
                // Checked again on the UI thread because the session can change between posting
                // and running.
                if (!IsSessionGenerationValid(sessionGen))
                {
                    return;
                }
                msg.ApplyTranslationResult(row.TranslatedText, detected, resolvedTarget, sourceHash);
            });
            // FromCache reports the server's Cached flag for this row, not a hit in the local
            // cache.
            return new DiscussTranslateActionResult { Success = true, FromCache = row.Cached, PlanTier = _auth.PlanTier };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from ct lands here. The translation is hidden and the exception is
            // rethrown. Cancellations not tied to ct fall to the general handler and show as an
            // error.
            PostUi(() =>
            {
                if (_disposed) return;
                msg.HideTranslation();
            });
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes an error result, and the exception message is shown on the
            // item.
            var errMsg = "Translation failed: " + ex.Message;
            PostUi(() =>
            {
                if (_disposed) return;
                msg.SetTranslationError(errMsg);
            });
            return new DiscussTranslateActionResult { Success = false, ErrorMessage = errMsg };
        }
        finally
        {
            // The flight key is always removed, so a failed or cancelled attempt does not block
            // the next click.
            _inFlightTranslations.TryRemove(flightKey, out _);
        }
    }

    /// <summary>
    /// Reset a message back to its original (untranslated) text and keep
    /// auto-translate from re-applying it. The user can click Translate again
    /// to see the translation again.
    /// </summary>
    public void HideMessageTranslation(DiscussMessageItem msg)
    {
        if (msg is null || _disposed)
        {
            return;
        }

        var normKey = ChatTranslationService.NormalizeThreadPrefKey(msg.ThreadId);
        // Only messages with a server id go into the thread's hidden set, which is created on
        // first use per normalized key. Temporary messages are only reset on screen.
        if (msg.Id > 0 && !string.IsNullOrEmpty(normKey))
        {
            var hidden = _manuallyHiddenTranslationsByThread.GetOrAdd(normKey, _ => new ConcurrentDictionary<long, byte>());
            hidden[msg.Id] = 0;
        }

        PostUi(() =>
        {
            if (_disposed) return;
            msg.HideTranslation();
        });
    }

    // ----------------------------------------------------------
    // Auto-translate per thread (paid feature)
    // ----------------------------------------------------------

    public bool IsThreadAutoTranslateEnabled(string threadId)
        => _auth.HasPaidChatTranslationAccess
            && DiscussAuthService.IsThreadAutoTranslateEnabled(threadId);

    /// <summary>
    /// Blank or unnormalizable ids are never reported as translating. Otherwise the answer is
    /// whether _autoTranslatingThreads holds the normalized key.
    /// </summary>
    public bool IsThreadAutoTranslating(string threadId)
    {
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        return !string.IsNullOrEmpty(normKey) && _autoTranslatingThreads.ContainsKey(normKey);
    }

    /// <summary>
    /// A blank key, or a thread with no recorded pause, reports None.
    /// </summary>
    public AutoTranslatePauseReason GetThreadAutoTranslatePauseReason(string threadId)
    {
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        return string.IsNullOrEmpty(normKey)
            ? AutoTranslatePauseReason.None
            : _autoTranslatePauseByThread.GetValueOrDefault(normKey, AutoTranslatePauseReason.None);
    }

    /// <summary>
    /// The status is read on the calling thread and only the event is posted to the UI thread, so
    /// handlers see the state as it was at the time of the call.
    /// </summary>
    private void RaiseAutoTranslateStateChanged(string threadId, bool paidPlanRequired = false, string planTier = "")
    {
        if (_disposed || string.IsNullOrWhiteSpace(threadId))
        {
            return;
        }

        var safeThreadId = threadId.Trim();
        var args = new DiscussAutoTranslateStatusChangedEventArgs(
            safeThreadId,
            IsThreadAutoTranslateEnabled(safeThreadId),
            IsThreadAutoTranslating(safeThreadId),
            GetThreadAutoTranslatePauseReason(safeThreadId),
            paidPlanRequired,
            planTier);
        PostUi(() =>
        {
            if (_disposed)
            {
                return;
            }
            AutoTranslateStateChanged?.Invoke(this, args);
        });
    }

    /// <summary>
    /// Attempted-hash keys begin with the normalized thread key and a pipe, for example "t42|de"
    /// for thread "t42". Removing that prefix lets the thread's messages be tried again. The match
    /// ignores case and runs over a copied key list.
    /// </summary>
    private void ClearAutoAttemptedHashesForThread(string normKey)
    {
        if (string.IsNullOrEmpty(normKey))
        {
            return;
        }

        var prefix = normKey + "|";
        foreach (var k in _autoAttemptedHashesByThreadLang.Keys.ToList())
        {
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                _autoAttemptedHashesByThreadLang.TryRemove(k, out _);
            }
        }
    }

    /// <summary>
    /// Each token source is removed before it is cancelled, so only the caller whose TryRemove
    /// succeeds cancels and disposes it. All per-thread state, including manual hides and attempted
    /// hashes, is cleared afterwards.
    /// </summary>
    private void CancelAllAutoTranslateJobs()
    {
        foreach (var kvp in _autoTranslateCtsByThread.ToList())
        {
            if (_autoTranslateCtsByThread.TryRemove(kvp.Key, out var cts))
            {
                // Cancel+dispose on a token source can throw if already
                // disposed by a racing flow — harmless on both sides; swallow
                // so the remaining threads can still cancel.
                try { cts.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_auto_translate_jobs", ex); }
                try { cts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_all_auto_translate_jobs_dispose", ex); }
            }
        }
        _autoTranslatingThreads.Clear();
        _autoTranslatePauseByThread.Clear();
        _manuallyHiddenTranslationsByThread.Clear();
        _autoAttemptedHashesByThreadLang.Clear();
        _autoInFlightMessageIds.Clear();
    }

    /// <summary>
    /// Toggle ON auto-translate for a thread.
    /// </summary>
    public bool EnableAutoTranslateForThread(string threadId)
    {
        // Returns false with no change when disposed, rejected, unpaid or given a blank key.
        // Otherwise it resets attempted hashes, the pause and manual hides so earlier failures and
        // hidden messages become eligible again, then saves the flag under the raw thread id.
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (_disposed || _authRejected || !_auth.HasPaidChatTranslationAccess || string.IsNullOrEmpty(normKey))
        {
            return false;
        }
        ClearAutoAttemptedHashesForThread(normKey);
        _autoTranslatePauseByThread.TryRemove(normKey, out _);
        _manuallyHiddenTranslationsByThread.TryRemove(normKey, out _);
        DiscussAuthService.SetThreadAutoTranslate(threadId, true);
        RaiseAutoTranslateStateChanged(threadId);
        return true;
    }

    /// <summary>
    /// Toggle OFF auto and clear all in-thread translations. Cancels any
    /// pending auto-translate job and resets per-message state so the UI
    /// reverts to source text.
    /// </summary>
    public void DisableAndShowOriginalForThread(string threadId)
    {
        // The normalized key drives the in-memory state, while the saved flag uses the raw thread
        // id, as EnableAutoTranslateForThread does.
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (string.IsNullOrEmpty(normKey))
        {
            return;
        }

        // The running job's token is cancelled and disposed before the messages are reset below.
        if (_autoTranslateCtsByThread.TryRemove(normKey, out var cts))
        {
            // Same rationale as CancelAllAutoTranslateJobs — racing Cancel
            // paths can legitimately throw on an already-disposed source.
            try { cts.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "disable_and_show_original_for_thread_cancel", ex); }
            try { cts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "disable_and_show_original_for_thread_dispose", ex); }
        }
        ClearAutoAttemptedHashesForThread(normKey);
        _autoTranslatingThreads.TryRemove(normKey, out _);
        _autoTranslatePauseByThread.TryRemove(normKey, out _);
        _manuallyHiddenTranslationsByThread.TryRemove(normKey, out _);

        DiscussAuthService.SetThreadAutoTranslate(threadId, false);

        // Collect cached target messages under a short lock, then
        // reset them on the UI thread.
        List<DiscussMessageItem>? cachedList = null;
        // History keys are normalized the same way as thread ids, and only the first matching list
        // is copied. Copying under the lock lets the UI work run without holding it.
        lock (_historySync)
        {
            foreach (var kvp in _historyCache)
            {
                if (string.Equals(
                        ChatTranslationService.NormalizeThreadPrefKey(kvp.Key),
                        normKey,
                        StringComparison.Ordinal))
                {
                    cachedList = kvp.Value.ToList();
                    break;
                }
            }
        }
        PostUi(() =>
        {
            if (_disposed) return;
            // Both the visible messages of this thread and the copied history items are reset,
            // because the history list can hold item objects that are not in ActiveMessages.
            foreach (var msg in ActiveMessages)
            {
                if (!string.Equals(ChatTranslationService.NormalizeThreadPrefKey(msg.ThreadId), normKey, StringComparison.Ordinal))
                {
                    continue;
                }
                msg.HideTranslation();
            }
            if (cachedList is not null)
            {
                foreach (var msg in cachedList)
                {
                    msg.HideTranslation();
                }
            }
        });

        RaiseAutoTranslateStateChanged(threadId);
    }

    /// <summary>Clear the failure cool-down so the next sweep can retry immediately.</summary>
    public void RetryAutoTranslateForThread(string threadId)
    {
        // Unlike EnableAutoTranslateForThread, it does not check the paid plan and leaves the
        // saved flag and manual hides as they are.
        var normKey = ChatTranslationService.NormalizeThreadPrefKey(threadId);
        if (_disposed || _authRejected || string.IsNullOrEmpty(normKey))
        {
            return;
        }
        ClearAutoAttemptedHashesForThread(normKey);
        _autoTranslatePauseByThread.TryRemove(normKey, out _);
        RaiseAutoTranslateStateChanged(threadId);
    }

    /// <summary>
    /// Bulk-clear every thread's auto-translate flag and show original
    /// text for all loaded messages.
    /// </summary>
    public void ClearAllAutoTranslateThreads()
    {
        // Saved flags are cleared first, then every job and all per-thread state. Messages are
        // reset afterwards on the UI thread from a copy taken under _historySync.
        DiscussAuthService.ClearAllAutoTranslateThreads();
        CancelAllAutoTranslateJobs();

        // Collect every cached dialog's messages under lock,
        // then reset them on the UI thread.
        List<DiscussMessageItem> allCached = new();
        lock (_historySync)
        {
            foreach (var list in _historyCache.Values)
            {
                allCached.AddRange(list);
            }
        }
        PostUi(() =>
        {
            if (_disposed) return;
            foreach (var msg in ActiveMessages)
            {
                msg.HideTranslation();
            }
            foreach (var msg in allCached)
            {
                msg.HideTranslation();
            }
        });
        // Only the selected dialog's thread receives a state event.
        if (SelectedDialog is not null)
        {
            RaiseAutoTranslateStateChanged(SelectedDialog.ThreadId);
        }
    }
}
