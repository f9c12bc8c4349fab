/*
 * Builds the sender filter choices for the selected conversation, passes recent-search calls
 * through to storage, and runs paged search inside one conversation. A search goes through up to
 * three stages: an in-memory snapshot on the first page, the local database whenever any filter is
 * set, and the remote API when a token is available. Each stage drops messages already seen and
 * keeps the order newest-first by CreatedAt, then by Id. After every await the selected dialog's
 * thread id is checked again, and the results are thrown away if the user has switched
 * conversations. InvalidateGlobalSearchCaches resets the shared global cache fields under their
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Returns "All Members" followed by the distinct sender labels in sorted order. In a direct
    /// message the labels come from the message senders plus the self and peer names; in any other
    /// dialog they come from the senders plus the project members.
    /// </summary>
    internal static List<string> BuildInChatSenderFilterOptions(
        DiscussDialogItem? dialog,
        IEnumerable<DiscussMessageItem>? activeMessages,
        IEnumerable<DiscussTeamMember>? projectMembers,
        string? currentUsername,
        string? currentDisplayName)
    {
        // Case-insensitive, so "Ann" and "ann" become one entry, and the first spelling added is
        // the one kept.
        HashSet<string> labels = new(StringComparer.OrdinalIgnoreCase);
        var tid = dialog?.ThreadId;

        if (activeMessages is not null)
        {
            foreach (var m in activeMessages)
            {
                if (m is null || m.IsDeleted || string.IsNullOrWhiteSpace(m.Sender))
                {
                    continue;
                }

                // Thread filtering applies only when the dialog has a thread id; with no dialog,
                // every non-deleted message with a sender counts.
                if (!string.IsNullOrWhiteSpace(tid) && !DoesMessageBelongToThread(m, tid!, allowBlankThreadId: false))
                {
                    continue;
                }

                labels.Add(m.Sender.Trim());
            }
        }

        // Project members are used only when the dialog is not a direct message, so a direct
        // message lists just its senders, self and peer.
        if (dialog is not null && dialog.EffectiveIsDirectMessage)
        {
            var cleanSelfUser = (currentUsername ?? string.Empty).Trim();
            var cleanSelfDisplay = (currentDisplayName ?? string.Empty).Trim();
            // Self counts as present if either the username or the display name is already a
            // label, which stops one person appearing under two names.
            var hasSelfLabel = labels.Any(s =>
                !string.IsNullOrWhiteSpace(cleanSelfUser) && string.Equals(s, cleanSelfUser, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(cleanSelfDisplay) && string.Equals(s, cleanSelfDisplay, StringComparison.OrdinalIgnoreCase));
            if (!hasSelfLabel)
            {
                // The display name is preferred over the username. For example, display "Ann Lee"
                // and user "ann" with neither in the set adds "Ann Lee".
                var fallbackSelf = !string.IsNullOrWhiteSpace(cleanSelfDisplay) ? cleanSelfDisplay : cleanSelfUser;
                if (!string.IsNullOrWhiteSpace(fallbackSelf))
                {
                    labels.Add(fallbackSelf);
                }
            }

            // A saved-messages dialog has no peer, so only the self label is ensured.
            if (!dialog.EffectiveIsSavedMessages)
            {
                var peerUser = (dialog.PeerUsername ?? string.Empty).Trim();
                var peerTitle = (dialog.DisplayTitle ?? string.Empty).Trim();
                var hasPeerLabel = labels.Any(s =>
                    !string.IsNullOrWhiteSpace(peerUser) && string.Equals(s, peerUser, StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(peerTitle) && string.Equals(s, peerTitle, StringComparison.OrdinalIgnoreCase));
                if (!hasPeerLabel)
                {
                    var fallbackPeer = !string.IsNullOrWhiteSpace(peerTitle) ? peerTitle : peerUser;
                    if (!string.IsNullOrWhiteSpace(fallbackPeer))
                    {
                        labels.Add(fallbackPeer);
                    }
                }
            }
        }
        else if (projectMembers is not null)
        {
            foreach (var member in projectMembers)
            {
                if (member is null || string.IsNullOrWhiteSpace(member.DisplayLabel))
                {
                    continue;
                }

                labels.Add(member.DisplayLabel.Trim());
            }
        }

        // Only the people are sorted, and the capacity is Count + 1 for the leading "All Members"
        // entry, which always stays first.
        var orderedPeople = labels.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        List<string> senderOptions = new(orderedPeople.Count + 1)
        {
            "All Members",
        };
        senderOptions.AddRange(orderedPeople);
        return senderOptions;
    }

    /// <summary>
    /// After disposal these return an empty or completed task without touching storage.
    /// </summary>
    public Task<List<RecentSearchEntry>> LoadRecentSearchesAsync(string? scope, int limit = 10, CancellationToken ct = default)
        => _disposed ? Task.FromResult(new List<RecentSearchEntry>()) : _storage.LoadRecentSearchesAsync(scope, limit, ct);

    public Task SaveRecentSearchAsync(string? scope, string? queryText, string? senderFilter = null, string? projectFilter = null, string category = "all", CancellationToken ct = default)
        => _disposed ? Task.CompletedTask : _storage.SaveRecentSearchAsync(scope, queryText, senderFilter, projectFilter, category, ct);

    public Task DeleteRecentSearchAsync(long id, CancellationToken ct = default)
        => _disposed ? Task.CompletedTask : _storage.DeleteRecentSearchAsync(id, ct);

    public Task ClearRecentSearchesAsync(string? scope, CancellationToken ct = default)
        => _disposed ? Task.CompletedTask : _storage.ClearRecentSearchesAsync(scope, ct);

    /// <summary>
    /// A convenience wrapper that passes no beforeId, so it always runs as a first page of up to 80
    /// matches and drops the paging cursor.
    /// </summary>
    public async Task<List<ThreadSearchMatch>> SearchThreadMessagesAsync(
        string? query,
        ThreadMessageFilterKind kind,
        long? beforeMs = null,
        CancellationToken ct = default,
        string? senderFilter = null)
    {
        var page = await SearchThreadMessagesPageAsync(query, kind, beforeMs, 
        pageSize: 80, ct: ct, senderFilter: senderFilter).ConfigureAwait(false);
        return page.Matches;
    }

    public async Task<ThreadSearchPageResult> SearchThreadMessagesPageAsync(
        string? query,
        ThreadMessageFilterKind kind,
        long? beforeMs = null,
        long? beforeId = null,
        string? senderFilter = null,
        int pageSize = 40,
        CancellationToken ct = default)
    {
        // Captured once; later steps compare it with the current SelectedDialog to detect a switch
        // of conversation during an await.
        var dialog = SelectedDialog;
        if (dialog is null || string.IsNullOrWhiteSpace(dialog.ThreadId))
        {
            return new ThreadSearchPageResult();
        }

        var tid = dialog.ThreadId!;
        var cleanQuery = (query ?? string.Empty).Trim();
        var cleanSender = (senderFilter ?? string.Empty).Trim();
        // For example, a requested 5 becomes 10 and a requested 500 becomes 100.
        var boundedPage = Math.Clamp(pageSize, 10, 100);
        // The first page is any call without a positive beforeId cursor; only the first page
        // includes in-memory messages, because they have no cursor.
        var firstPage = !beforeId.HasValue || beforeId.Value <= 0;

        var localMatches = new List<ThreadSearchMatch>();
        if (firstPage)
        {
            // A non-empty history snapshot is preferred over the currently active messages.
            var sourceMessages = TryGetHistorySnapshot(tid, out var snap) && snap is not null && snap.Count > 0
                ? snap
                : ActiveMessages.ToList();

            sourceMessages = sourceMessages.Where(m => DoesMessageBelongToThread(m, tid, allowBlankThreadId: false)).ToList();
            localMatches = FilterThreadMessages(sourceMessages, cleanQuery, kind, beforeMs, cleanSender);
        }

        var localCutoff = GetClearedCutoff(tid);
        // The database is searched only when some filter is set; with no query, kind All, no date
        // and no sender, only the in-memory matches are returned.
        var localNeedsCompanion = !string.IsNullOrWhiteSpace(cleanQuery)
                                  || kind != ThreadMessageFilterKind.All
                                  || beforeMs.HasValue
                                  || !string.IsNullOrWhiteSpace(cleanSender);
        if (localNeedsCompanion)
        {
            // The first page asks for up to 150 rows whatever the page size; later pages ask for
            // boundedPage rows starting after beforeId.
            IReadOnlyList<LocalFtsMessageHit> cached = await _storage.SearchMessagesAsync(
                    cleanQuery,
                    kind,
                    tid,
                    beforeMs,
                    firstPage ? 150 : boundedPage,
                    ct,
                    cleanSender,
                    beforeId)
                .ConfigureAwait(false);

            // The await may outlast a switch to another conversation, and returning empty keeps
            // old results from showing in the new one.
            if (!string.Equals(SelectedDialog?.ThreadId, tid, StringComparison.OrdinalIgnoreCase))
            {
                return new ThreadSearchPageResult();
            }

            if (cached.Count > 0)
            {
                // The identity key is the server id when it is positive; unsent messages use the
                // temp id plus the creation time.
                HashSet<string> seenKeys = new(localMatches.Select(lm => lm.Message.Id > 0 ? $"id:{lm.Message.Id}" : $"tmp:{lm.Message.LocalTempId}:{lm.Message.CreatedAt}"), StringComparer.OrdinalIgnoreCase);

                foreach (var hit in cached)
                {
                    var msg = hit.Message;
                    
                    if (msg is null || msg.IsDeleted || msg.IsCallMessage)
                    {
                        continue;
                    }

                    // Database hits are checked with the non-strict thread grammar, while
                    // in-memory and remote messages use the strict one.
                    if (!DoesMessageBelongToThread(msg, tid, allowBlankThreadId: true))
                    {
                        continue;
                    }

                    // Messages at or before the cleared-history cutoff are hidden. A cutoff of 0
                    // turns this off, and messages with CreatedAt 0 always pass.
                    if (localCutoff > 0 && msg.CreatedAt > 0 && msg.CreatedAt <= localCutoff)
                    {
                        continue;
                    }

                    if (beforeMs.HasValue && beforeMs.Value > 0 && msg.CreatedAt > 0 && msg.CreatedAt > beforeMs.Value)
                    {
                        continue;
                    }

                    // This breaks ties at the cursor timestamp. With beforeMs 1000 and beforeId
                    // 50, a message at 1000 with id 50 or 51 is skipped and one with id 49 is
                    // kept.
                    if (beforeId.HasValue
                        && beforeId.Value > 0
                        && beforeMs.HasValue
                        && msg.CreatedAt == beforeMs.Value
                        && msg.Id >= beforeId.Value)
                    {
                        continue;
                    }

                    if (!MatchesSenderFilter(msg, cleanSender))
                    {
                        continue;
                    }

                    var hitKey = msg.Id > 0 ? $"id:{msg.Id}" : $"tmp:{msg.LocalTempId}:{msg.CreatedAt}";
                    if (!seenKeys.Add(hitKey))
                    {
                        continue;
                    }

                    localMatches.Add(new ThreadSearchMatch(
                        msg,
                        cleanQuery,
                        kind == ThreadMessageFilterKind.Links,
                        hit.MatchedTranslatedText));
                }

                // Sorting is newest first, and equal timestamps put the higher id first; the
                // remote merge later uses the same order.
                localMatches.Sort((a, b) =>
                {
                    var cmp = b.Message.CreatedAt.CompareTo(a.Message.CreatedAt);
                    return cmp != 0 ? cmp : b.Message.Id.CompareTo(a.Message.Id);
                });
            }
        }

        // No remote call is made after disposal, after an auth rejection or without any token, and
        // the local count stands in as the estimate.
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new ThreadSearchPageResult
            {
                Matches = localMatches,
                TotalEstimate = localMatches.Count,
            };
        }

        // This is the negation of localNeedsCompanion: an unfiltered search never goes to the
        // server.
        var empty = string.IsNullOrWhiteSpace(cleanQuery)
                    && kind == ThreadMessageFilterKind.All
                    && !beforeMs.HasValue
                    && string.IsNullOrWhiteSpace(cleanSender);

        if (empty)
        {
            return new ThreadSearchPageResult
            {
                Matches = localMatches,
                TotalEstimate = localMatches.Count,
            };
        }

        try
        {
            // The page cursor goes in beforeIdCompound while the plain beforeId stays null; the
            // remote page size is always boundedPage.
            var response = await _api.SearchDiscussionAsync(
                    cleanQuery,
                    threadId: tid,
                    projectFile: dialog.ProjectFile,
                    category: MapFilterKindToApiCategory(kind),
                    beforeMs: beforeMs,
                    limit: boundedPage,
                    ct: ct,
                    sender: cleanSender,
                    beforeId: beforeId)
                .ConfigureAwait(false);

            if (!string.Equals(SelectedDialog?.ThreadId, tid, StringComparison.OrdinalIgnoreCase))
            {
                return new ThreadSearchPageResult();
            }

            // A failed response falls back to the local matches, with no paging cursor.
            if (!response.Success)
            {
                return new ThreadSearchPageResult
                {
                    Matches = localMatches,
                    TotalEstimate = localMatches.Count,
                };
            }

            // The cutoff is read again after the request instead of reusing localCutoff.
            var cutoff = GetClearedCutoff(tid);
            // Local matches with server ids are keyed by id, so a remote copy of the same message
            // is skipped and the local match, which carries the translated text, wins. Unsent
            // local messages are kept apart.
            var remoteMatches = new Dictionary<long, ThreadSearchMatch>();
            var localOnlyMatches = new List<ThreadSearchMatch>();
            foreach (var lm in localMatches)
            {
                if (lm.Message.Id > 0)
                {
                    remoteMatches[lm.Message.Id] = lm;
                }
                else
                {
                    localOnlyMatches.Add(lm);
                }
            }

            foreach (var hit in response.Messages)
            {
                var dmsg = hit.Message;
                if (dmsg is null || dmsg.IsDeleted || dmsg.IsCallMessage)
                {
                    continue;
                }

                if (!DoesMessageBelongToThread(dmsg, tid, allowBlankThreadId: false))
                {
                    continue;
                }

                if (cutoff > 0 && dmsg.CreatedAt > 0 && dmsg.CreatedAt <= cutoff)
                {
                    continue;
                }

                if (beforeMs.HasValue && beforeMs.Value > 0 && dmsg.CreatedAt > 0 && dmsg.CreatedAt > beforeMs.Value)
                {
                    continue;
                }

                if (!MatchesSenderFilter(dmsg, cleanSender))
                {
                    continue;
                }

                // Remote messages without a positive id are dropped, and a remote message never
                // replaces a local entry with the same id.
                if (dmsg.Id > 0 && !remoteMatches.ContainsKey(dmsg.Id))
                {
                    remoteMatches[dmsg.Id] = new ThreadSearchMatch(dmsg, cleanQuery, kind == ThreadMessageFilterKind.Links, null);
                }
            }

            var merged = new List<ThreadSearchMatch>(localOnlyMatches.Count + remoteMatches.Count);
            merged.AddRange(localOnlyMatches);
            merged.AddRange(remoteMatches.Values);
            merged.Sort((a, b) =>
            {
                var cmp = b.Message.CreatedAt.CompareTo(a.Message.CreatedAt);
                return cmp != 0 ? cmp : b.Message.Id.CompareTo(a.Message.Id);
            });

            var nextMs = response.NextBeforeMs;
            var nextId = response.NextBeforeId;
            // If the server reports more results but gives no complete cursor, the cursor is taken
            // from the oldest merged message that has a server id, which is the last one after the
            // sort.
            if (response.HasMore && (!nextMs.HasValue || !nextId.HasValue))
            {
                var tail = merged.LastOrDefault(m => m.Message.Id > 0);
                if (tail is not null)
                {
                    nextMs = tail.Message.CreatedAt;
                    nextId = tail.Message.Id;
                }
            }

            // The total is never below the number of matches actually returned.
            var total = Math.Max(merged.Count, response.TotalEstimate);

            return new ThreadSearchPageResult
            {
                Matches = merged,
                HasMore = response.HasMore,
                NextBeforeMs = nextMs,
                NextBeforeId = nextId,
                TotalEstimate = total,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; every other error falls back to the local matches.
            throw;
        }
        catch (Exception)
        {
            return new ThreadSearchPageResult
            {
                Matches = localMatches,
                TotalEstimate = localMatches.Count,
            };
        }
    }

    /// <summary>
    /// Clears every global search cache under the same lock its readers use, so no reader sees a
    /// half-reset state.
    /// </summary>
    internal void InvalidateGlobalSearchCaches()
    {
        lock (_globalSearchCacheLock)
        {
            _cachedGlobalCatalogTickMs = 0;
            _cachedGlobalDiskDialogs = null;
            _cachedGlobalDiskMembers = null;
            _globalRemoteSearchCache.Clear();
            _globalRemoteSearchLru.Clear();
        }
    }
}
