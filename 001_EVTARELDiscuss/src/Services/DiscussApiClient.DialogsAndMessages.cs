/*
 * Loads dialog lists, contacts, user presence, message pages, reply threads and search results
 * from the discussion server for this partial client class. Each public method builds a URL from
 * _auth.ServerUrl and sends it through SendWithBestTokenAsync with a request factory, since an
 * HttpRequestMessage cannot be sent twice and any resend needs a new one. It then checks the
 * status, reads the body through ReadBoundedStringAsync capped at MaxJsonResponseBytes, and parses
 * it with JsonDocument into model objects. Failed calls hand their responses to the auth-failure
 * inspection helpers and return an empty result or null. Contacts and unpaged task messages retry
 * on a desktop route when the mobile route fails.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Asks the server for one scope's threads, then keeps only rows with an id whose
    /// direct-message flag matches that scope. It collapses duplicate ids and returns the list
    /// newest first.
    /// </summary>
    public async Task<List<DiscussDialogItem>> GetDialogsAsync(string projectFile, CancellationToken ct = default)
    {
        // Blank input and any casing of the marker with surrounding spaces both give individual
        // scope; for example "  non_project " trims and matches case-insensitively.
        bool isIndividualScope = string.IsNullOrWhiteSpace(projectFile) ||
                                 string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);

        // Normalize: individual scope sends explicit "NON_PROJECT" marker, project scope sends the real file.
        string effectiveFile = isIndividualScope
            ? "NON_PROJECT"
            : projectFile.Trim();

        // Unified request — no dual-fetch.
        var items = await FetchThreadScopeAsync(effectiveFile, ct).ConfigureAwait(false);

        // Defensive client-side filter (belt-and-braces against mismatched backend response).
        var filtered = items
            .Where(d => !string.IsNullOrWhiteSpace(d.ThreadId))
            .Where(d => isIndividualScope ? d.EffectiveIsDirectMessage : !d.EffectiveIsDirectMessage)
            .ToList();

        // Deduplicate by ThreadId — defensive step against backend double-row returns.
        // Favors the candidate with the newest activity.
        var dedup = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
        // Ids compare case-insensitively, so "A" and "a" collapse into one entry. Because the test
        // is >=, a later row with an equal time replaces the earlier one; two rows for "A" both at
        // 100 keep the second.
        foreach (var d in filtered)
        {
            if (!dedup.TryGetValue(d.ThreadId, out var existing) || d.LastMessageTime >= existing.LastMessageTime)
                dedup[d.ThreadId] = d;
        }

        // Return the unified, date-sorted dialog list.
        var result = new List<DiscussDialogItem>(dedup.Values);
        // Sorts descending by LastMessageTime, so rows whose time defaulted to 0 sink to the end.
        // List.Sort is not stable, so the order of equal times is not fixed.
        result.Sort((a, b) => b.LastMessageTime.CompareTo(a.LastMessageTime));
        return result;
    }

    /// <summary>
    /// Performs the single GET for a file scope and turns the body into dialog items; a failed
    /// status yields an empty list rather than an exception.
    /// </summary>
    private async Task<List<DiscussDialogItem>> FetchThreadScopeAsync(string fileScope, CancellationToken ct)
    {
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        // The scope is escaped as one query value, so the marker or a path with spaces or
        // backslashes passes through intact.
        var url = $"{baseUrl}/api/mobile/v1/discussion/threads?file={Uri.EscapeDataString(fileScope)}";

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            // With throwOnAuthFailure false, the caller gets an empty list instead of an error for
            // this request.
            await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
            return new();
        }

        var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        return ParseThreadsFromJson(json, fileScope);
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object with a "threads" array; any other shape, or a
    /// blank string, gives an empty list. Malformed JSON makes JsonDocument.Parse throw, and
    /// nothing here catches it.
    /// </summary>
    public static List<DiscussDialogItem> ParseThreadsFromJson(string json, string fileScope)
    {
        var list = new List<DiscussDialogItem>();
        if (string.IsNullOrWhiteSpace(json)) return list;

        using var doc = JsonDocument.Parse(json);
        JsonElement arr;

        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            arr = doc.RootElement;
        }
        else if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                 doc.RootElement.TryGetProperty("threads", out var t) && t.ValueKind == JsonValueKind.Array)
        {
            arr = t;
        }
        else
        {
            return list;
        }

        // Unlike GetDialogsAsync, this test does not trim, so callers must pass the marker
        // exactly; GetDialogsAsync always passes the trimmed form.
        bool isDmScope = fileScope.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase);

        foreach (var el in arr.EnumerateArray())
        {
            // Rows may name their id under "id" or "thread_id"; "id" wins when it has a value.
            var threadId = GetStr(el, "id", "");
            if (string.IsNullOrWhiteSpace(threadId))
                threadId = GetStr(el, "thread_id", "");

            var projectFile = GetStr(el, "project_file", "");
            var taskId = GetStr(el, "task_id", "");
            var taskName = GetStr(el, "task_name", "");
            var peerName = GetStr(el, "peer_name", "");
            var peerAvatar = GetStr(el, "peer_avatar_url", "");

            // A thread only really belongs to a project dialog when it carries a concrete project path.
            bool hasRealProject = !string.IsNullOrWhiteSpace(projectFile) &&
                                  !projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase) &&
                                  !projectFile.Equals("NON-PROJECT", StringComparison.OrdinalIgnoreCase) &&
                                  !projectFile.Equals("INDIVIDUAL", StringComparison.OrdinalIgnoreCase);

            // Any one signal marks a direct message: the scope, the explicit flag, a marker
            // project value, or a task id prefix. Without a real project, a "dm_" thread id or a
            // peer name is also enough. For example, a blank project_file with peer_name "x" is a
            // DM. Project "plans/site.db" with peer_name set, thread "dm_7" and the flag false is
            // not a DM.
            bool isDm = isDmScope
                     || GetBool(el, "is_direct_message", false)
                     || projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                     || projectFile.Equals("NON-PROJECT", StringComparison.OrdinalIgnoreCase)
                     || projectFile.Equals("INDIVIDUAL", StringComparison.OrdinalIgnoreCase)
                     || taskId.StartsWith("DM_", StringComparison.OrdinalIgnoreCase)
                     || taskId.StartsWith("DM:", StringComparison.OrdinalIgnoreCase)
                     || (!hasRealProject
                         && (threadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
                             || !string.IsNullOrWhiteSpace(peerName)));

            // Last-resort safety net: if the row is unambiguously a project dialog (valid file path
            // that isn't any of the explicit NON_PROJECT / INDIVIDUAL sentinels) but has lost its
            // per-task thread_id to an orphan "dm_<peer>" assignment, we reconstruct the canonical
            // "thread_<file>_<task>" id so the UI routes to the correct chat instead of dropping
            // into the DM bucket. Peer metadata is discarded for this case.
            if (hasRealProject && !isDm)
            {
                // Peer fields are cleared so a project row shows its task name, because
                // PeerDisplayName falls back to taskName when peerName is blank.
                peerName = "";
                peerAvatar = "";
                if (threadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(taskId))
                {
                    // Backslashes become forward slashes first so GetFileName strips Windows-style
                    // folders on every platform. For example, project "plans\site.db" with task
                    // "T1" and thread "dm_7" becomes "thread_site.db_T1".
                    var dfile = Path.GetFileName(projectFile.Replace('\\', '/'));
                    if (!string.IsNullOrWhiteSpace(dfile))
                    {
                        threadId = "thread_" + dfile + "_" + taskId;
                    }
                }
            }

            // PeerId is set only for direct messages and only when peer_id reads as a 32-bit
            // integer. LastMessageType defaults to "TEXT". UnreadReactionCount is 0 without the
            // unread-reaction flag, and at least 1 with it, even if the count is missing or 0.
            var dialogItem = new DiscussDialogItem
            {
                ThreadId = threadId,
                ProjectFile = projectFile,
                TaskId = taskId,
                TaskName = taskName,
                Wbs = GetStr(el, "wbs", ""),
                IsDirectMessage = isDm,
                PeerId = isDm && el.TryGetProperty("peer_id", out var pidEl) && pidEl.TryGetInt32(out var pidInt) ? pidInt : null,
                PeerUsername = peerName,
                PeerDisplayName = !string.IsNullOrWhiteSpace(peerName) ? peerName : taskName,
                PeerAvatarUrl = peerAvatar,
                LastMessagePreview = GetStr(el, "last_message_content", ""),
                LastMessageSender = GetStr(el, "last_message_sender", ""),
                LastMessageType = GetStr(el, "last_message_type", "TEXT"),
                LastMessageMediaUrl = GetStr(el, "last_message_media_url", ""),
                LastMessageThumbnailUrl = GetStr(el, "last_message_thumbnail_url", ""),
                LastMessageFileName = GetStr(el, "last_message_file_name", ""),
                LastMessageIsDeleted = GetBool(el, "last_message_is_deleted", false),
                LastMessageAudioDuration = GetInt(el, "last_message_audio_duration", 0),
                LastMessageTime = GetLong(el, "last_message_time", 0),
                UnreadCount = GetInt(el, "unread_count", 0),
                HasUnreadReaction = GetBool(el, "has_unread_reaction", false),
                UnreadReactionMessageId = GetNullableLong(el, "unread_reaction_msg_id"),
                UnreadReactionCount = GetBool(el, "has_unread_reaction", false) ? Math.Max(1, GetInt(el, "unread_reaction_count", 1)) : 0,
                IsCritical = GetBool(el, "is_critical", false),
                ClearedAtMs = GetLong(el, "cleared_at_ms", 0),
                DeletedAtMs = GetLong(el, "deleted_at_ms", 0)
            };
            // The flag is set when the server says so or when
            // DiscussDialogItem.IsSelfDirectThreadId accepts the possibly rebuilt thread id.
            dialogItem.IsSavedMessages = GetBool(el, "is_saved_messages", false)
                || DiscussDialogItem.IsSelfDirectThreadId(threadId);
            list.Add(dialogItem);
        }

        return list;
    }

    /// <summary>
    /// Tries the mobile contacts route first and returns its array as soon as it parses. The
    /// desktop users route is tried only when the mobile call fails, returns a blank body or
    /// returns a non-array root. Both routes drop the project filter for blank or marker scopes,
    /// giving the global list.
    /// </summary>
    public async Task<List<DiscussTeamMember>> GetProjectMembersAsync(string projectFile, CancellationToken ct = default)
    {
        var list = new List<DiscussTeamMember>();
        var baseUrl = _auth.ServerUrl.TrimEnd('/');

        // A scope is "real project" only when the caller named a concrete file that
        // isn't the NON_PROJECT marker. Anything else (null, blank, NON_PROJECT)
        // falls back to the global contact list.
        var hasRealProject = !string.IsNullOrWhiteSpace(projectFile) &&
                             !projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase);

        // The mobile route names the filter "project_file", while the desktop route below names it
        // "project".
        var mobUrl = !hasRealProject
            ? $"{baseUrl}/api/mobile/v1/discussion/contacts"
            : $"{baseUrl}/api/mobile/v1/discussion/contacts?project_file={Uri.EscapeDataString(projectFile)}";
        using var mobResp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, mobUrl),
            ct).ConfigureAwait(false);

        if (mobResp.IsSuccessStatusCode)
        {
            var mobJson = await ReadBoundedStringAsync(mobResp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(mobJson))
            {
                using var mobDoc = JsonDocument.Parse(mobJson);
                if (mobDoc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in mobDoc.RootElement.EnumerateArray())
                        list.Add(ParseTeamMemberElement(el, _auth.Username));
                    // An empty mobile array still returns here, so an empty project never triggers
                    // the desktop request.
                    return list;
                }
            }
        }

        var deskUrl = !hasRealProject
            ? $"{baseUrl}/api/desktop/v1/users"
            : $"{baseUrl}/api/desktop/v1/users?project={Uri.EscapeDataString(projectFile)}";
        using var deskResp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, deskUrl),
            ct).ConfigureAwait(false);

        if (!deskResp.IsSuccessStatusCode)
        {
            // The mobile response is still in scope here because of its using declaration, so both
            // failures can be inspected together. The result is an empty list.
            await InspectPairAuthFailureAsync(mobResp, deskResp, ct).ConfigureAwait(false);
            return list;
        }

        var deskJson = await ReadBoundedStringAsync(deskResp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(deskJson)) return list;

        using var deskDoc = JsonDocument.Parse(deskJson);
        if (deskDoc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in deskDoc.RootElement.EnumerateArray())
                list.Add(ParseTeamMemberElement(el, _auth.Username));
        }

        return list;
    }

    /// <summary>
    /// The id comes from "user_id" and falls back to "id" when that is missing or not positive.
    /// Last-seen milliseconds come from "last_seen_at_ms", or else from parsing the ISO text. A
    /// member counts as self by the server flag or by a trimmed, case-insensitive username match
    /// with the signed-in user. Online status accepts either of two keys.
    /// </summary>
    private static DiscussTeamMember ParseTeamMemberElement(JsonElement el, string myUsername)
    {
        var userId = GetInt(el, "user_id", 0);
        if (userId <= 0)
            userId = GetInt(el, "id", 0);
        var username = GetStr(el, "username", "");
        var lastSeenIso = GetStr(el, "last_seen_at", "");
        var lastSeenMs = GetLong(el, "last_seen_at_ms", 0);
        if (lastSeenMs <= 0 && !string.IsNullOrWhiteSpace(lastSeenIso))
            lastSeenMs = DiscussPresenceFormatter.ParseIsoToUnixMs(lastSeenIso);
        var isSelf = GetBool(el, "is_self", false)
                     || (!string.IsNullOrWhiteSpace(myUsername) && string.Equals(username.Trim(), myUsername.Trim(), StringComparison.OrdinalIgnoreCase));
        return new DiscussTeamMember
        {
            Id = userId,
            Username = username,
            FullName = GetStr(el, "display_name", ""),
            Role = GetStr(el, "role", ""),
            Discipline = GetStr(el, "project_role", ""),
            AvatarUrl = GetStr(el, "avatar_url", ""),
            IsAssigned = GetBool(el, "is_project_member", false),
            IsAdmin = GetBool(el, "is_admin", false),
            IsOnline = GetBool(el, "is_online", false)
                       || GetBool(el, "online", false),
            PresenceExpiresAtMs = GetLong(el, "expires_at_ms", 0),
            LastSeenAtMs = lastSeenMs,
            LastSeenAtIso = lastSeenIso,
            IsSelf = isSelf
        };
    }

    /// <summary>
    /// Backend presence lookup (GET /api/mobile/v1/discussion/presence/{target}).
    /// Returns null when the target is blank or the lookup fails.
    /// </summary>
    public async Task<DiscussPresenceSnapshot?> GetUserPresenceAsync(string target, CancellationToken ct = default)
    {
        // A blank target returns null without any request.
        if (string.IsNullOrWhiteSpace(target)) return null;
        try
        {
            var baseUrl = _auth.ServerUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/mobile/v1/discussion/presence/{Uri.EscapeDataString(target.Trim())}";
            using var resp = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
            // Non-success statuses are inspected without throwing and map to null, matching the
            // documented contract.
            if (!resp.IsSuccessStatusCode) { await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false); return null; }

            var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json)) return null;

            using var doc = JsonDocument.Parse(json);
            // Only an object root is read; an array or scalar root gives null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var lastSeenIso = GetStr(doc.RootElement, "last_seen_at", "");
            var lastSeenMs = GetLong(doc.RootElement, "last_seen_at_ms", 0);
            if (lastSeenMs <= 0 && !string.IsNullOrWhiteSpace(lastSeenIso))
                lastSeenMs = DiscussPresenceFormatter.ParseIsoToUnixMs(lastSeenIso);
            return new DiscussPresenceSnapshot
            {
                UserId = GetInt(doc.RootElement, "user_id", 0),
                Username = GetStr(doc.RootElement, "username", ""),
                Online = GetBool(doc.RootElement, "online", false)
                         || GetBool(doc.RootElement, "is_online", false),
                ExpiresAtMs = GetLong(doc.RootElement, "expires_at_ms", 0),
                LastSeenAtMs = lastSeenMs,
                LastSeenAtIso = lastSeenIso
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is rethrown. Other cancellations, such as an
            // HttpClient timeout surfacing as TaskCanceledException, fall to the catch-all below.
            throw;
        }
        catch
        {
            // Any other failure, including malformed JSON, is reported as null rather than thrown.
            return null;
        }
    }

    /// <summary>
    /// Convenience wrapper for the latest page with no cursor, which discards the paging data in
    /// the page result.
    /// </summary>
    public async Task<List<DiscussMessageItem>> GetThreadMessagesAsync(
        string threadId, string projectFile, string taskId, int limit = 100, CancellationToken ct = default)
    {
        return (await GetThreadMessagesPageAsync(threadId, projectFile, taskId, limit, ct: ct).ConfigureAwait(false)).Messages;
    }

    /// <summary>
    /// Fetches one page of messages. At most one of before_timestamp, after_timestamp and after_id
    /// is sent, in that priority. The around parameters are used only when none of those three is
    /// given, and both around parameters may be sent together. Zero or negative cursors are not
    /// sent.
    /// </summary>
    public async Task<DiscussMessagesPageResult> GetThreadMessagesPageAsync(
        string? threadId,
        string? projectFile,
        string? taskId,
        int limit = 100,
        long? beforeTimestamp = null,
        long? aroundId = null,
        long? aroundTimestamp = null,
        long? afterId = null,
        long? afterTimestamp = null,
        CancellationToken ct = default)
    {
        var baseUrl = _auth.ServerUrl.TrimEnd('/');
        // A thread id that encodes to nothing gives an empty page without a request.
        var encodedThread = EncodeThreadIdPathSegments(threadId);
        if (string.IsNullOrEmpty(encodedThread))
            return new DiscussMessagesPageResult();

        var url = $"{baseUrl}/api/mobile/v1/discussion/threads/{encodedThread}/messages?limit={limit}";
        bool isAroundQuery = false;
        // Example: beforeTimestamp 0 with afterId 55 skips the first branch because the value is
        // not positive, then appends "&after_id=55".
        if (beforeTimestamp.HasValue && beforeTimestamp.Value > 0)
            url = $"{url}&before_timestamp={beforeTimestamp.Value}";
        else if (afterTimestamp.HasValue && afterTimestamp.Value > 0)
            url = $"{url}&after_timestamp={afterTimestamp.Value}";
        else if (afterId.HasValue && afterId.Value > 0)
            url = $"{url}&after_id={afterId.Value}";
        else
        {
            if (aroundId.HasValue && aroundId.Value > 0)
            {
                url = $"{url}&around_id={aroundId.Value}";
                // Marks the page as centered on a message so ParseMessagesPageFromJson can treat
                // it differently from a plain newest-first page.
                isAroundQuery = true;
            }
            if (aroundTimestamp.HasValue && aroundTimestamp.Value > 0)
            {
                url = $"{url}&around_timestamp={aroundTimestamp.Value}";
                isAroundQuery = true;
            }
        }

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            ct).ConfigureAwait(false);

        if (resp.IsSuccessStatusCode)
        {
            var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            return ParseMessagesPageFromJson(json, threadId, projectFile, taskId, _auth.Username, limit, isAroundQuery);
        }

        // Unpaged loads of a project task fall back to the desktop task discussion route.
        if (!beforeTimestamp.HasValue
            && !afterTimestamp.HasValue
            && !afterId.HasValue
            && !aroundId.HasValue
            && !aroundTimestamp.HasValue
            && !string.IsNullOrWhiteSpace(projectFile)
            && !string.IsNullOrWhiteSpace(taskId)
            && !projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
            && IsSafePathSegmentToken(projectFile)
            && IsSafePathSegmentToken(taskId))
        {
            // Reached only when the mobile call failed and every cursor argument is null. A cursor
            // passed as 0 is not sent to the mobile route but still blocks this fallback. The
            // project must be real, and both tokens must pass IsSafePathSegmentToken before they
            // are placed in the path.
            var dUrl = $"{baseUrl}/api/desktop/v1/projects/{Uri.EscapeDataString(projectFile)}/tasks/{Uri.EscapeDataString(taskId)}/discussion";
            using var dResp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, dUrl),
                ct).ConfigureAwait(false);

            if (dResp.IsSuccessStatusCode)
            {
                var dJson = await ReadBoundedStringAsync(dResp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
                // The desktop route is never an around query, so false is passed.
                return ParseMessagesPageFromJson(dJson, threadId, projectFile, taskId, _auth.Username, limit, false);
            }

            // When both routes fail, both responses are inspected together, and the caller gets an
            // empty page.
            await InspectPairAuthFailureAsync(resp, dResp, ct).ConfigureAwait(false);
            return new DiscussMessagesPageResult();
        }

        // Any other mobile failure, such as a paged request or a direct-message thread, returns an
        // empty page after inspection.
        await InspectSingleAuthFailureAsync(resp, ct).ConfigureAwait(false);
        return new DiscussMessagesPageResult();
    }

    /// <summary>
    /// Loads the root message and its replies. Null is returned for a blank thread id, a
    /// non-positive root id, an unencodable thread id, a failed request or an unexpected body.
    /// </summary>
    public async Task<DiscussSubThreadResult?> GetMessageSubThreadAsync(string threadId, long rootMessageId, int limit = 200, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(threadId) || rootMessageId <= 0)
            return null;

        // Example: a limit of 0 becomes 1 and 500 becomes 200.
        var boundedLimit = Math.Clamp(limit, 1, 200);
        var encodedThread = EncodeThreadIdPathSegments(threadId);
        if (string.IsNullOrEmpty(encodedThread)) return null;
        var baseUrl = _auth.ServerUrl.TrimEnd('/');

        var url = $"{baseUrl}/api/mobile/v1/discussion/threads/{encodedThread}/messages/{rootMessageId}/replies?limit={boundedLimit}";

        // Cancellation of any kind is rethrown here, whatever the token's state; every other
        // exception becomes null.
        try
        {
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct);

            if (!resp.IsSuccessStatusCode)
            {
                // Only 401 and 403 go to the auth inspector; other errors such as 404 just give
                // null.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    await InspectSingleAuthFailureAsync(resp, ct);
                return null;
            }

            var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
            if (string.IsNullOrWhiteSpace(json)) return null;

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            DiscussMessageItem? root = null;
            // Root and replies are parsed with the same fixed arguments and the signed-in
            // username, so both are built the same way. A missing or non-object root leaves Root
            // null.
            if (doc.RootElement.TryGetProperty("root", out var rootEl) && rootEl.ValueKind == JsonValueKind.Object)
                root = ParseMessageElementStatic(rootEl, threadId, string.Empty, "GENERAL", _auth.Username);

            var replies = new List<DiscussMessageItem>();
            if (doc.RootElement.TryGetProperty("replies", out var repliesEl) && repliesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in repliesEl.EnumerateArray())
                {
                    // Non-object entries are skipped, and replies the parser returns as null are
                    // dropped.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var reply = ParseMessageElementStatic(item, threadId, string.Empty, "GENERAL", _auth.Username);
                    if (reply != null) replies.Add(reply);
                }
            }

            // Total uses the server's "total" when it reads as a 32-bit integer; otherwise it is
            // the number of parsed replies. For example, a "total" of 340 with 200 returned
            // replies reports 340.
            return new DiscussSubThreadResult
            {
                Root = root,
                Replies = replies,
                Total = doc.RootElement.TryGetProperty("total", out var totalEl) && totalEl.TryGetInt32(out var totalInt) ? totalInt : replies.Count
            };
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Builds the search URL without I/O, so it can be used on its own. Optional filters are
    /// appended only when they carry a value. A trailing slash on the base is removed, and a null
    /// query is sent as an empty "q".
    /// </summary>
    internal static string BuildSearchDiscussionUrl(
        string baseUrl,
        string query,
        string? threadId = null,
        string? projectFile = null,
        string category = "all",
        long? beforeMs = null,
        long? afterMs = null,
        int limit = 50,
        string? sender = null,
        long? beforeId = null)
    {
        var normalizedBaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        // Example: limit 500 becomes 100 and limit 0 becomes 1.
        var boundedLimit = Math.Clamp(limit, 1, 100);
        // Example: category " Files " becomes "files", and a query of "a b" is escaped to "a%20b".
        var normalizedCategory = string.IsNullOrWhiteSpace(category) ? "all" : category.Trim().ToLowerInvariant();
        var builder = new StringBuilder($"{normalizedBaseUrl}/api/mobile/v1/discussion/search?q={Uri.EscapeDataString(query ?? string.Empty)}&category={Uri.EscapeDataString(normalizedCategory)}&limit={boundedLimit}");

        if (!string.IsNullOrWhiteSpace(threadId))
            builder.Append($"&thread_id={Uri.EscapeDataString(threadId.Trim())}");
        if (!string.IsNullOrWhiteSpace(projectFile))
            builder.Append($"&project_file={Uri.EscapeDataString(projectFile.Trim())}");
        if (!string.IsNullOrWhiteSpace(sender))
            builder.Append($"&sender={Uri.EscapeDataString(sender.Trim())}");
        // Only positive bounds are appended, and the before and after bounds may all appear
        // together.
        if (beforeMs.HasValue && beforeMs.Value > 0)
            builder.Append($"&before_ms={beforeMs.Value}");
        if (beforeId.HasValue && beforeId.Value > 0)
            builder.Append($"&before_id={beforeId.Value}");
        if (afterMs.HasValue && afterMs.Value > 0)
            builder.Append($"&after_ms={afterMs.Value}");

        return builder.ToString();
    }

    /// <summary>
    /// Without any stored token, this returns an empty response and sends no request.
    /// </summary>
    public async Task<DiscussSearchResponse> SearchDiscussionAsync(
        string query,
        string? threadId = null,
        string? projectFile = null,
        string category = "all",
        long? beforeMs = null,
        long? afterMs = null,
        int limit = 50,
        CancellationToken ct = default,
        string? sender = null,
        long? beforeId = null)
    {
        if (!_auth.HasAnyToken)
            return new DiscussSearchResponse();

        var url = BuildSearchDiscussionUrl(_auth.ServerUrl, query, threadId, projectFile, category, beforeMs, afterMs, limit, sender, beforeId);
        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            // Only 401 and 403 go to the auth inspector; every failure returns an empty response.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                await InspectSingleAuthFailureAsync(resp, ct);
            return new DiscussSearchResponse();
        }

        var json = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct);
        // The signed-in username goes to the parser along with the body.
        return ParseSearchDiscussionResponse(json, _auth.Username);
    }
}
