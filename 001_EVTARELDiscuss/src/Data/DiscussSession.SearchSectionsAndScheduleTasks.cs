/*
 * Resolves which project or thread a chat belongs to, merges and de-duplicates chats and people
 * for global search, and serves schedule task lists per project. The search path runs as follows.
 * BuildProjectDisplayNameMap turns every project alias into one label. FilterGlobalDialogs, which
 * de-duplicates first, and FilterGlobalMembers narrow and cap the lists.
 * BuildGlobalSearchSectionItemsCore then flattens them, with message hits, into header-plus-row
 * items, and ResolveProjectLabel uses that same map for every project label. _cachedProjects and
 * _allDialogs are read and changed only under _collectionsSync. Schedule task caches are keyed by
 * the trimmed project file.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

/// <summary>
/// Central orchestration layer for EVTAREL.Discuss. Manages authentication,
/// project caching, thread loading, real-time sync via WebSocket, and message operations.
/// </summary>
public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Direct messages, a blank file and NON_PROJECT all map to one non-project scope item, which
    /// is created on first need. Any other file returns the first cached project, in list order,
    /// whose EffectiveFileKey, ScheduleFile, Name or any revision file equals the trimmed input,
    /// ignoring case.
    /// </summary>
    private DiscussProjectItem ResolveOrCreateProjectForJumpLocked(string projectFile, bool isDirectMessage)
    {
        // Holding the lock across the lookup and the Insert makes the check-then-create atomic, so
        // two callers cannot each add their own non-project item.
        lock (_collectionsSync)
        {
            // All three comparisons ignore case, so "non_project" or a whitespace-only file also
            // lands in the non-project scope.
            if (isDirectMessage || string.IsNullOrWhiteSpace(projectFile) || projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                var nonProject = _cachedProjects.FirstOrDefault(p => p.IsNonProjectScope);
                if (nonProject == null)
                {
                    nonProject = new DiscussProjectItem
                    {
                        Id = 0,
                        Name = "NON_PROJECT",
                        DisplayName = "Individual",
                        ScheduleFile = "NON_PROJECT",
                        RevCode = string.Empty
                    };
                    // Inserting at index 0 keeps the non-project scope first in the list, and
                    // later calls find it instead of creating another.
                    _cachedProjects.Insert(0, nonProject);
                }

                return nonProject;
            }

            // Trimming lets " Tower.xml " match a project whose key is "Tower.xml".
            var clean = projectFile.Trim();
            var existing = _cachedProjects.FirstOrDefault(p =>
                string.Equals(p.EffectiveFileKey, clean, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.ScheduleFile, clean, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase)
                || (p.RevisionFiles?.Any(r => string.Equals(r, clean, StringComparison.OrdinalIgnoreCase)) == true));
            return existing!;
        }
    }

    /// <summary>
    /// Any two non-project items count as the same scope whatever their keys. Other pairs compare
    /// EffectiveFileKey ignoring case, and a null on either side always gives false.
    /// </summary>
    private static bool IsSameProjectScope(DiscussProjectItem a, DiscussProjectItem b)
    {
        if (a == null || b == null)
            return false;
        if (a.IsNonProjectScope && b.IsNonProjectScope)
            return true;
        return string.Equals(a.EffectiveFileKey, b.EffectiveFileKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The check trims and ignores case, so "  thread_non_project_dm_42" counts as direct while a
    /// blank id does not.
    /// </summary>
    private static bool IsDirectThreadIdentifier(string threadId)
    {
        return !string.IsNullOrWhiteSpace(threadId)
               && threadId.Trim().StartsWith("thread_NON_PROJECT_DM_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps every alias of a project (effective key, schedule file, name, revision files) to one
    /// label, preferring DisplayName over Name. Projects with neither are skipped. Because the
    /// indexer overwrites, a later project sharing an alias replaces the earlier label. Example:
    /// Name "Tower", DisplayName "Tower A", ScheduleFile "tower_r3.xml" makes both "Tower" and
    /// "tower_r3.xml" map to "Tower A".
    /// </summary>
    private static Dictionary<string, string> BuildProjectDisplayNameMap(IEnumerable<DiscussProjectItem> projects)
    {
        // NON_PROJECT is seeded as "Individual", but a project that lists NON_PROJECT as an alias
        // would overwrite it in the loop below.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["NON_PROJECT"] = "Individual"
        };

        foreach (var project in projects)
        {
            var name = !string.IsNullOrWhiteSpace(project.DisplayName) ? project.DisplayName : project.Name;
            if (string.IsNullOrWhiteSpace(name))
                continue;

            if (!string.IsNullOrWhiteSpace(project.EffectiveFileKey))
                map[project.EffectiveFileKey] = name;
            if (!string.IsNullOrWhiteSpace(project.ScheduleFile))
                map[project.ScheduleFile] = name;
            if (!string.IsNullOrWhiteSpace(project.Name))
                map[project.Name] = name;
            if (project.RevisionFiles != null)
            {
                foreach (var rev in project.RevisionFiles)
                {
                    if (!string.IsNullOrWhiteSpace(rev))
                        map[rev] = name;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Keys by ThreadId ignoring case. Live dialogs go in first with plain assignment, so a later
    /// live duplicate wins. Disk dialogs only fill gaps through TryAdd, so a live copy always beats
    /// a disk copy of the same thread. The stored items are the caller's own instances, so
    /// ApplyCurrentUserIdentity changes them in place.
    /// </summary>
    internal static Dictionary<string, DiscussDialogItem> MergeGlobalDialogsMap(
        IReadOnlyList<DiscussDialogItem> liveDialogs,
        IReadOnlyList<DiscussDialogItem> diskDialogs,
        string currentUsername,
        string currentDisplayName,
        bool applyIdentityToLiveDialogs = true)
    {
        var merged = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var dialog in liveDialogs)
        {
            if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
                continue;
            // Disk dialogs always get the current identity, while live ones skip it when
            // applyIdentityToLiveDialogs is false.
            if (applyIdentityToLiveDialogs)
                dialog.ApplyCurrentUserIdentity(currentUsername, currentDisplayName);
            merged[dialog.ThreadId] = dialog;
        }

        foreach (var dialog in diskDialogs)
        {
            if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
                continue;
            dialog.ApplyCurrentUserIdentity(currentUsername, currentDisplayName);
            merged.TryAdd(dialog.ThreadId, dialog);
        }

        return merged;
    }

    /// <summary>
    /// One row per DM peer in global search. Prefer numeric PeerId — if it is missing/invalid,
    /// fall back to PeerUsername or title so alias/duplicate thread_ids cannot show the same person twice.
    /// </summary>
    internal static List<DiscussDialogItem> DeduplicateDialogsForGlobalSearch(IEnumerable<DiscussDialogItem> dialogs)
    {
        var byPerson = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var dialog in dialogs)
        {
            if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
                continue;

            // Keys are chosen in order: one shared key for all saved-message threads, then a
            // positive PeerId, then lower-cased PeerUsername, then lower-cased title, then the
            // thread id. Example: two DM threads whose PeerId is 7 both key to "dm_id:7" and
            // collapse to one row. Non-DM chats collapse only when their trimmed, lower-cased
            // thread ids are equal.
            string key;
            if (dialog.EffectiveIsDirectMessage)
            {
                if (dialog.EffectiveIsSavedMessages)
                    key = "dm_saved";
                else if (dialog.PeerId is > 0)
                    key = $"dm_id:{dialog.PeerId.Value}";
                else if (!string.IsNullOrWhiteSpace(dialog.PeerUsername))
                    key = "dm_user:" + dialog.PeerUsername.Trim().ToLowerInvariant();
                else if (!string.IsNullOrWhiteSpace(dialog.DisplayTitle))
                    key = "dm_title:" + dialog.DisplayTitle.Trim().ToLowerInvariant();
                else
                    key = "tid:" + dialog.ThreadId.Trim().ToLowerInvariant();
            }
            else
            {
                key = "tid:" + dialog.ThreadId.Trim().ToLowerInvariant();
            }

            if (!byPerson.TryGetValue(key, out var existing))
            {
                byPerson[key] = dialog;
                continue;
            }

            // A newer LastMessageTime replaces the kept dialog. On equal times, a thread id
            // starting with "dm_" replaces one that does not. Otherwise the first one seen stays.
            // Example: existing "thread_NON_PROJECT_DM_x" and incoming "dm_x", both at time 100,
            // leave "dm_x" as the row.
            var incomingIsCanonical = dialog.ThreadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase);
            var existingIsCanonical = existing.ThreadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase);
            if (dialog.LastMessageTime > existing.LastMessageTime
                || (dialog.LastMessageTime == existing.LastMessageTime && incomingIsCanonical && !existingIsCanonical))
                byPerson[key] = dialog;
        }

        // Output follows dictionary enumeration and is not sorted; FilterGlobalDialogs orders it
        // by time afterwards.
        return byPerson.Values.ToList();
    }

    /// <summary>
    /// Merges any number of member lists by trimmed, lower-cased Username, skipping null lists,
    /// null members and blank usernames.
    /// </summary>
    private static List<DiscussTeamMember> MergeUniqueMembers(params IEnumerable<DiscussTeamMember>[] sources)
    {
        var merged = new Dictionary<string, DiscussTeamMember>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            if (source == null)
                continue;
            foreach (var member in source)
            {
                if (member == null || string.IsNullOrWhiteSpace(member.Username))
                    continue;
                var key = member.Username.Trim().ToLowerInvariant();
                if (!merged.TryGetValue(key, out var existing))
                {
                    merged[key] = member;
                    continue;
                }

                // Because && binds tighter than ||, an incoming member replaces the kept one when
                // it is online and the kept one is not, or when the kept one has no FullName and
                // the incoming one does. So an offline member with a name can replace an online
                // one without a name.
                if (member.IsOnlineNow && !existing.IsOnlineNow || string.IsNullOrWhiteSpace(existing.FullName) && !string.IsNullOrWhiteSpace(member.FullName))
                    merged[key] = member;
            }
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// De-duplicates first, then keeps only dialogs whose title, task name, WBS, task id, peer
    /// username, last preview or project label contain the query, ignoring case. A blank query
    /// keeps every dialog. The query is not trimmed for matching, so a leading space is searched
    /// literally.
    /// </summary>
    private static List<DiscussDialogItem> FilterGlobalDialogs(
        IEnumerable<DiscussDialogItem> dialogs,
        string query,
        IReadOnlyDictionary<string, string> projectDisplayMap)
    {
        var hasQuery = !string.IsNullOrWhiteSpace(query);
        var filtered = new List<DiscussDialogItem>();
        foreach (var dialog in DeduplicateDialogsForGlobalSearch(dialogs))
        {
            if (hasQuery)
            {
                var projectLabel = ResolveProjectLabel(dialog.ProjectFile, projectDisplayMap);
                var match = dialog.DisplayTitle.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || dialog.TaskName.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || dialog.Wbs.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || dialog.TaskId.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || dialog.PeerUsername.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || dialog.LastMessagePreview.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || projectLabel.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (!match)
                    continue;
            }

            filtered.Add(dialog);
        }

        // Newest first, capped at 25 rows when searching and 15 when just listing recent chats.
        return filtered
            .OrderByDescending(d => d.LastMessageTime)
            .Take(hasQuery ? 25 : 15)
            .ToList();
    }

    /// <summary>
    /// Drops null or blank-username members and the current user, whether flagged IsSelf or matched
    /// by username. Only the first entry per username survives, unlike MergeUniqueMembers, which
    /// can prefer a later one.
    /// </summary>
    private static List<DiscussTeamMember> FilterGlobalMembers(
        IReadOnlyList<DiscussTeamMember> members,
        string? currentUsername,
        string query)
    {
        var hasQuery = !string.IsNullOrWhiteSpace(query);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filtered = new List<DiscussTeamMember>();
        foreach (var member in members)
        {
            if (member == null || string.IsNullOrWhiteSpace(member.Username) || member.IsSelf)
                continue;
            if (!string.IsNullOrWhiteSpace(currentUsername)
                && string.Equals(member.Username, currentUsername, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!seen.Add(member.Username))
                continue;

            if (hasQuery)
            {
                var match = member.FullName.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || member.Username.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (!match)
                    continue;
            }
            filtered.Add(member);
        }

        // Online members come first, then alphabetical by FullName, or by Username when FullName
        // is blank. The cap is GlobalRemoteSearchCacheMax with a query and 12 without.
        return filtered
            .OrderByDescending(m => m.IsOnlineNow)
            .ThenBy(m => string.IsNullOrWhiteSpace(m.FullName) ? m.Username : m.FullName, StringComparer.OrdinalIgnoreCase)
            .Take(hasQuery ? GlobalRemoteSearchCacheMax : 12)
            .ToList();
    }

    /// <summary>
    /// Blank or NON_PROJECT gives "Individual". Next comes a non-blank label from the map under the
    /// trimmed key. Otherwise the file name without its extension is used, e.g.
    /// "C:\Plans\Tower.xml" gives "Tower".
    /// </summary>
    private static string ResolveProjectLabel(string? projectFile, IReadOnlyDictionary<string, string> projectDisplayMap)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return "Individual";

        if (projectDisplayMap.TryGetValue(projectFile.Trim(), out var label) && !string.IsNullOrWhiteSpace(label))
            return label;

        return Path.GetFileNameWithoutExtension(projectFile.Trim());
    }

    /// <summary>
    /// Same as the core builder with the message section capped at 80 hits.
    /// </summary>
    private static List<GlobalSearchResultItem> BuildGlobalSearchSectionItems(
        IReadOnlyList<DiscussDialogItem> matchedDialogs,
        IReadOnlyList<DiscussTeamMember> matchedMembers,
        IReadOnlyList<DiscussSearchMessageHit> messageHits,
        string query,
        GlobalSearchTabKind tab,
        IReadOnlyDictionary<string, string> projectDisplayMap)
        => BuildGlobalSearchSectionItemsCore(matchedDialogs, matchedMembers, messageHits, query, tab, projectDisplayMap, 80);

    /// <summary>
    /// Produces one flat list in which each non-empty section starts with a header row carrying its
    /// row count. Sections come in the order chats, people, then messages. A section with no rows
    /// gets no header.
    /// </summary>
    private static List<GlobalSearchResultItem> BuildGlobalSearchSectionItemsCore(
        IReadOnlyList<DiscussDialogItem> matchedDialogs,
        IReadOnlyList<DiscussTeamMember> matchedMembers,
        IReadOnlyList<DiscussSearchMessageHit> messageHits,
        string query,
        GlobalSearchTabKind tab,
        IReadOnlyDictionary<string, string> projectDisplayMap,
        int maxMessages)
    {
        var items = new List<GlobalSearchResultItem>();

        // Chats and people appear only on the Chats tab; every tab can show the messages
        // section.
        if (tab == GlobalSearchTabKind.Chats)
        {
            if (matchedDialogs.Count > 0)
            {
                items.Add(new GlobalSearchResultItem
                {
                    Kind = GlobalSearchResultItemKind.SectionHeader,
                    SectionTitle = "CHATS & TASKS",
                    SectionCountText = matchedDialogs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                foreach (var dialog in matchedDialogs)
                {
                    var projectLabel = ResolveProjectLabel(dialog.ProjectFile, projectDisplayMap);
                    // DM rows show a "DM" badge and may show the online dot. Task and project rows
                    // show the project label and never the dot. The date stays empty when
                    // LastMessageTime is 0 or less.
                    items.Add(new GlobalSearchResultItem
                    {
                        Kind = GlobalSearchResultItemKind.Dialog,
                        Dialog = dialog,
                        ThreadId = dialog.ThreadId,
                        ProjectFile = dialog.ProjectFile,
                        ProjectDisplayName = projectLabel,
                        TaskId = dialog.TaskId,
                        TaskName = dialog.TaskName,
                        Wbs = dialog.Wbs,
                        IsDirectMessage = dialog.EffectiveIsDirectMessage,
                        PeerUsername = dialog.PeerUsername,
                        TitleText = dialog.DisplayTitle,
                        ScopeBadgeText = dialog.EffectiveIsDirectMessage ? "DM" : projectLabel,
                        SnippetText = dialog.SubtitleText,
                        DateTimeText = dialog.LastMessageTime > 0
                            ? DiscussSearchSnippetBuilder.FormatSearchDateTime(dialog.LastMessageTime)
                            : string.Empty,
                        HighlightQuery = query,
                        AvatarInitials = dialog.AvatarInitials,
                        AvatarBackgroundBrush = dialog.AvatarBackgroundBrush,
                        ShowGeneralAvatarIcon = dialog.ShowGeneralAvatarIcon,
                        ShowSavedAvatarIcon = dialog.ShowSavedAvatarIcon,
                        ShowTaskAvatarIcon = dialog.ShowTaskAvatarIcon,
                        IsOnlineNow = dialog.EffectiveIsDirectMessage && dialog.IsPeerOnlineNow,
                    });
                }
            }

            if (matchedMembers.Count > 0)
            {
                items.Add(new GlobalSearchResultItem
                {
                    Kind = GlobalSearchResultItemKind.SectionHeader,
                    SectionTitle = "PEOPLE",
                    SectionCountText = matchedMembers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                foreach (var member in matchedMembers)
                {
                    // Person rows carry NON_PROJECT and IsDirectMessage true, so picking one opens
                    // a direct chat rather than a project scope.
                    var title = !string.IsNullOrWhiteSpace(member.FullName) ? member.FullName : member.Username;
                    items.Add(new GlobalSearchResultItem
                    {
                        Kind = GlobalSearchResultItemKind.Person,
                        Member = member,
                        ProjectFile = "NON_PROJECT",
                        IsDirectMessage = true,
                        PeerUsername = member.Username,
                        TitleText = title,
                        ScopeBadgeText = member.IsOnlineNow ? "Online" : string.Empty,
                        SnippetText = member.SubtitleText,
                        HighlightQuery = query,
                        AvatarInitials = member.Initials,
                        AvatarBackgroundBrush = member.AvatarBackgroundBrush,
                        IsOnlineNow = member.IsOnlineNow
                    });
                }
            }
        }

        if (messageHits.Count > 0)
        {
            // Sorts newest first by CreatedAt, breaking ties by higher Id, then takes the cap.
            // Math.Max keeps at least one hit when maxMessages is 0 or negative. The header counts
            // the capped list, so 120 hits with a cap of 80 show "80".
            var orderedHits = messageHits
                .OrderByDescending(h => h.Message.CreatedAt)
                .ThenByDescending(h => h.Message.Id)
                .Take(Math.Max(1, maxMessages))
                .ToList();

            items.Add(new GlobalSearchResultItem
            {
                Kind = GlobalSearchResultItemKind.SectionHeader,
                SectionTitle = "MESSAGES",
                SectionCountText = orderedHits.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            // The flag passed to ResolveMessageDescriptor is true only on the Links tab.
            var matchTranslated = tab == GlobalSearchTabKind.Links;
            foreach (var hit in orderedHits)
            {
                var message = hit.Message;
                var projectLabel = ResolveProjectLabel(hit.ProjectFile, projectDisplayMap);
                // The title falls back step by step. A DM uses the peer name, then the sender,
                // then "Direct Message". A task chat uses "WBS TaskName", then the task name, then
                // the project label. Example: Wbs "1.2" and TaskName "Pour slab" give "1.2 Pour
                // slab".
                var chatTitle = hit.IsDirectMessage
                    ? (!string.IsNullOrWhiteSpace(hit.PeerName) ? hit.PeerName : !string.IsNullOrWhiteSpace(message.Sender) ? message.Sender : "Direct Message")
                    : !string.IsNullOrWhiteSpace(hit.Wbs)
                        ? $"{hit.Wbs} {hit.TaskName}".Trim()
                        : !string.IsNullOrWhiteSpace(hit.TaskName)
                            ? hit.TaskName
                            : projectLabel;
                // The thread id is the last resort when every other source was blank.
                if (string.IsNullOrWhiteSpace(chatTitle))
                    chatTitle = message.ThreadId;

                var (typeBadge, filterSuggestion, messageBody) = DiscussSearchSnippetBuilder.ResolveMessageDescriptor(message, matchTranslated);
                // The message's own translation is preferred over the translated text recorded on
                // the hit.
                var translatedSource = !string.IsNullOrWhiteSpace(message.TranslatedText)
                    ? message.TranslatedText
                    : hit.MatchedTranslatedText;
                var snippetSource = messageBody;
                // The snippet switches to the translation only when the query is absent from the
                // body but present in the translation, so a hit found through its translation
                // still shows matching words.
                if (!string.IsNullOrWhiteSpace(query)
                    && !messageBody.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(translatedSource)
                    && translatedSource.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    snippetSource = translatedSource;
                }

                var snippet = DiscussSearchSnippetBuilder.BuildCenteredSnippet(
                    snippetSource,
                    query,
                    112);

                var isSaved = DiscussDialogItem.IsSavedMessagesThreadKey(message.ThreadId, hit.TaskId);
                // A non-DM, non-saved thread gets the general icon when its task id is a general
                // one, its WBS is blank, or its WBS is "ALL". Every other non-DM, non-saved thread
                // gets the task icon. So at most one of the three icon flags is set, and DMs get
                // none.
                var showGeneralAvatar = !hit.IsDirectMessage && !isSaved
                    && (DiscussDialogItem.IsGeneralTaskId(hit.TaskId)
                        || string.IsNullOrWhiteSpace(hit.Wbs)
                        || string.Equals(hit.Wbs.Trim(), "ALL", StringComparison.OrdinalIgnoreCase));
                var showTaskAvatar = !hit.IsDirectMessage && !isSaved && !showGeneralAvatar;

                var resolvedMedia = message.ResolveVisualPreviewInfo();
                // The thumbnail prefers the cached bitmap, then the link preview thumbnail, then
                // the plain thumbnail source.
                var searchThumb = resolvedMedia.CachedBitmap ?? message.LinkPreviewThumbnail ?? message.ThumbnailSource;

                items.Add(new GlobalSearchResultItem(filterSuggestion)
                {
                    Kind = GlobalSearchResultItemKind.Message,
                    Message = message,
                    ThreadId = !string.IsNullOrWhiteSpace(message.ThreadId) ? message.ThreadId : hit.TaskId,
                    ProjectFile = hit.ProjectFile,
                    ProjectDisplayName = projectLabel,
                    TaskId = hit.TaskId,
                    TaskName = hit.TaskName,
                    Wbs = hit.Wbs,
                    IsDirectMessage = hit.IsDirectMessage,
                    PeerUsername = hit.IsDirectMessage ? hit.PeerName : string.Empty,
                    TitleText = chatTitle,
                    ScopeBadgeText = hit.IsDirectMessage ? "DM" : projectLabel,
                    TypeBadgeText = typeBadge,
                    SenderPrefixText = string.IsNullOrWhiteSpace(message.Sender) ? string.Empty : $"{message.Sender}: ",
                    SnippetText = snippet,
                    DateTimeText = message.CreatedAt > 0
                        ? DiscussSearchSnippetBuilder.FormatSearchDateTime(message.CreatedAt)
                        : string.Empty,
                    HighlightQuery = query,
                    AvatarInitials = BuildSearchAvatarInitials(chatTitle, hit.IsDirectMessage, hit.Wbs),
                    AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush((int)(message.Id & 0x7fffffff), chatTitle),
                    ShowGeneralAvatarIcon = showGeneralAvatar,
                    ShowSavedAvatarIcon = isSaved,
                    ShowTaskAvatarIcon = showTaskAvatar,
                    ThumbnailSource = searchThumb,
                    IsVideo = message.IsVideoMedia,
                    VideoDurationText = message.AudioDurationText,
                });
            }
        }

        return items;
    }

    private static string BuildSearchAvatarInitials(string? title, bool isDirectMessage, string? wbs)
    {
        if (!isDirectMessage && !string.IsNullOrWhiteSpace(wbs))
        {
            var raw = wbs.Trim();
            if (raw.Length > 4)
                return raw[..4];
            return raw;
        }

        var trimmed = (title ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return isDirectMessage ? "?" : "TK";

        var parts = trimmed.Split(new[] { ' ', '_', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        if (trimmed.Length < 2)
            return trimmed.ToUpperInvariant();
        return trimmed[..2].ToUpperInvariant();
    }
    /// <summary>
    /// Schedule task IDs that already have a cached discussion thread for this project.
    /// </summary>
    public HashSet<string> GetExistingDiscussionTaskIdsForProject(string projectFile)
    {
        // The set ignores case, so "T1" and "t1" become one entry. It stays empty for a blank or
        // NON_PROJECT file.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(projectFile) || projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return set;

        // Comparing only the file name lets the same schedule match across different folders;
        // AreProjectKeysEquivalent is checked as a second route.
        var fileName = Path.GetFileName(projectFile.Trim());
        lock (_collectionsSync)
        {
            foreach (var d in _allDialogs)
            {
                // DMs, general threads, dialogs without a task id, and dialogs that
                // ShouldSuppressDeletedDialog flags never count as existing discussions.
                if (d == null || d.IsDirectMessage || d.IsGeneralThread || string.IsNullOrWhiteSpace(d.TaskId))
                    continue;
                if (ShouldSuppressDeletedDialog(d, out _))
                    continue;
                var df = (d.ProjectFile ?? string.Empty).Trim();
                if (!string.Equals(Path.GetFileName(df), fileName, StringComparison.OrdinalIgnoreCase)
                    && !AreProjectKeysEquivalent(d.ProjectFile, projectFile))
                    continue;
                set.Add(d.TaskId.Trim());
            }
        }

        return set;
    }

    /// <summary>
    /// Looks in three places: the non-empty in-memory cache, then local storage, and returns an
    /// empty list for a blank or NON_PROJECT file. Only a non-empty storage result is cached and
    /// triggers a UI badge refresh, so an empty result reads storage again on the next call. ToList
    /// hands back a new list, so callers cannot change the cached one.
    /// </summary>
    public async Task<List<ScheduleTaskOption>> GetCachedScheduleTasksAsync(string projectFile)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return new List<ScheduleTaskOption>();

        var key = projectFile.Trim();
        if (TryGetCachedScheduleTasks(key, out var inMemory) && inMemory is { Count: > 0 })
            return inMemory.ToList();

        // ConfigureAwait(false) means the code after this may run off the UI thread, which is why
        // the badge refresh below is posted to the UI.
        var tasks = await _storage.LoadScheduleTasksAsync(key).ConfigureAwait(false);
        if (tasks.Count > 0)
        {
            CacheScheduleTasks(key, tasks);
            // Tree / global search use cache-first: refresh badges for rows resolved inside this session.
            PostUi(() =>
            {
                // The session can be disposed between posting and running, so the callback checks
                // again before touching dialogs.
                if (!_disposed)
                    ApplyCachedTaskProgressToActiveDialogsOnUi();
            });
        }

        return tasks.ToList();
    }

    /// <summary>
    /// Fetches schedule tasks from the server. When <paramref name="forceRefresh"/> is false, returns
    /// the in-memory cache while its last remote hydrate is within the TTL; otherwise starts or joins
    /// the remote request for the project.
    /// </summary>
    public async Task<ScheduleTasksFetchResult> FetchRemoteScheduleTasksAsync(string projectFile, CancellationToken ct = default, bool forceRefresh = false)
    {
        // Problems come back as a failed result with a user-facing message rather than as
        // exceptions.
        if (string.IsNullOrWhiteSpace(projectFile) || projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return new ScheduleTasksFetchResult { Success = false, ErrorMessage = "Select a project schedule first." };

        // The session generation is read once here and handed to the shared fetch, tying that
        // fetch to the session as it stood at this call.
        var generation = Volatile.Read(ref _sessionGeneration);
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return new ScheduleTasksFetchResult { Success = false, ErrorMessage = "Sign in to load schedule tasks." };

        var key = projectFile.Trim();

        // The cache is returned only when all of these hold: no forced refresh, non-empty cached
        // tasks, a recorded remote hydrate tick, and an age under the TTL on the monotonic
        // TickCount64 clock. Example: hydrated at tick 10000 and asked at tick 10000 + TTL - 1,
        // the caller gets the cache.
        if (!forceRefresh
            && _scheduleTasksCache.TryGetValue(key, out var cached)
            && cached is { Count: > 0 }
            && _scheduleTasksLastRemoteHydratedTick.TryGetValue(key, out var lastHydrated)
            && Environment.TickCount64 - lastHydrated < ScheduleTasksAutoRefreshTtlMs)
        {
            return new ScheduleTasksFetchResult { Success = true, Tasks = cached.ToList() };
        }

        // Callers for the same project share one in-flight request. WaitAsync(ct) stops only this
        // caller's wait when cancelled; the shared fetch keeps running for the others.
        var joinTask = StartOrJoinRemoteScheduleTasksFetch(key, generation, forceRefresh);
        return ct.CanBeCanceled
            ? await joinTask.WaitAsync(ct).ConfigureAwait(false)
            : await joinTask.ConfigureAwait(false);
    }
}
