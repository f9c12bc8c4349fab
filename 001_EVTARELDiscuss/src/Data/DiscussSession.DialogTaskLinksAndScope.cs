/*
 * Links discussion dialogs to cached schedule tasks and sets their task icon and progress. It also
 * keeps one dialog highlighted, decides which dialogs belong to a project or to the direct-message
 * scope, merges General threads, picks a default dialog, builds the project list and turns outbox
 * records into message items. DoesProjectItemMatchFileKey underlies
 * DoesDialogBelongToProjectScope, and that scope test is shared by the icon pass, the highlight
 * pass and the default-dialog choice. The task index fields (_cachedTaskIndexProjKey,
 * _cachedTaskIndexListRef and the four lookup maps) persist between calls and are rebuilt only
 * when the project key or the task list instance changes. _collectionsSync guards _allDialogs and
 * _allMembers, and CurrentUserDisplayName takes that lock before calling
 * ResolveCurrentUserDisplayNameLocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>TaskId/WBS/name в selected проекте → иконки и прогресс (без фоновых I/O).</summary>
    void ApplyCachedTaskProgressToDialogsLocked(
        List<DiscussDialogItem> dialogs,
        DiscussProjectItem activeProj)
    {
        // Null or empty input does nothing, and so does the non-project scope, because it holds
        // only direct messages and has no schedule tasks to match.
        if (dialogs == null || dialogs.Count == 0 || activeProj == null || activeProj.IsNonProjectScope)
        {
            return;
        }

        // The trimmed key is the lookup key into _scheduleTasksCache and also the identity under
        // which the task index below is cached.
        var projKey = activeProj.EffectiveFileKey.Trim();
        if (string.IsNullOrWhiteSpace(projKey))
        {
            return;
        }

        // Only an exact cache-key hit allows a task icon. A list found through the fallback still
        // supplies progress, but effUnique stays false for every dialog, so their icons become
        // Unknown.
        var exactKeyHit = _scheduleTasksCache.TryGetValue(projKey, out var tasks) && tasks != null && tasks.Count > 0;
        if (!exactKeyHit)
        {
            // The fallback takes the first non-empty cached list whose key matches the project, in
            // dictionary enumeration order. If none matches, matched is the default pair and tasks
            // becomes null.
            var matched = _scheduleTasksCache.FirstOrDefault(kv =>
                kv.Value != null && kv.Value.Count > 0 && DoesProjectItemMatchFileKey(activeProj, kv.Key));
            tasks = matched.Value;
        }

        if (tasks == null || tasks.Count == 0)
        {
            // Расписание ещё не загружено: сбрасываем иконки диалогов проекта.
            foreach (var d in dialogs)
            {
                // Only icons of dialogs in this project's scope are reset, and progress values are
                // left as they were.
                if (d != null && d.TaskAvatarKind != ScheduleTaskAvatarKind.Unknown
                    && DoesDialogBelongToProjectScope(d, activeProj))
                {
                    d.TaskAvatarKind = ScheduleTaskAvatarKind.Unknown;
                }
            }
            return;
        }

        // Кэшированный index: пересобираем только когда сменился projKey ИЛИ ссылка на
        // список задач.
        if (!string.Equals(_cachedTaskIndexProjKey, projKey, StringComparison.OrdinalIgnoreCase)
            || !ReferenceEquals(_cachedTaskIndexListRef, tasks)
            || _cachedTaskByUniqueId == null
            || _cachedTaskByRowId == null
            || _cachedTaskByWbs == null
            || _cachedTaskByUniqueName == null)
        {
            // byId and byWbs keep the first task seen plus a uniqueness flag. byRowId keeps every
            // task for a row id, because several schedule rows can share one. byName maps an
            // ambiguous name to null.
            var byId = new Dictionary<string, (ScheduleTaskOption Task, bool Unique)>(StringComparer.OrdinalIgnoreCase);
            var byRowId = new Dictionary<string, List<ScheduleTaskOption>>(StringComparer.OrdinalIgnoreCase);
            var byWbs = new Dictionary<string, (ScheduleTaskOption Task, bool Unique)>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, ScheduleTaskOption?>(StringComparer.OrdinalIgnoreCase);

            foreach (var t in tasks)
            {
                if (t == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(t.Id))
                {
                    // Keys are trimmed and compared case-insensitively, matching the trimmed
                    // dialog values used in the lookups below.
                    AddFirstTaskMatch(byId, t.Id.Trim(), t);
                }

                if (!string.IsNullOrWhiteSpace(t.RowTaskId))
                {
                    var row = t.RowTaskId.Trim();
                    if (!byRowId.TryGetValue(row, out var rowMatches))
                    {
                        rowMatches = new List<ScheduleTaskOption>(1);
                        byRowId[row] = rowMatches;
                    }

                    rowMatches.Add(t);
                }

                if (!string.IsNullOrWhiteSpace(t.Wbs))
                {
                    AddFirstTaskMatch(byWbs, t.Wbs.Trim(), t);
                }

                if (!string.IsNullOrWhiteSpace(t.Name))
                {
                    var nk = t.Name!.Trim();
                    // Первый wins — фолбэк "задача с таким именем в этом проекте".
                    if (!byName.TryAdd(nk, t))
                    {
                        // Example: two tasks named "Foundation" leave byName["Foundation"] = null.
                        // A third task with that name fails TryAdd again and keeps the entry null,
                        // so name lookup never resolves it.
                        byName[nk] = null; // двусмысленно — не используем по имени
                    }
                }
            }

            // Storing the key and the list reference lets later calls with the same list skip the
            // rebuild. A new list instance, even one with equal contents, forces a rebuild.
            _cachedTaskIndexProjKey = projKey;
            _cachedTaskIndexListRef = tasks;
            _cachedTaskByUniqueId = byId;
            _cachedTaskByRowId = byRowId;
            _cachedTaskByWbs = byWbs;
            _cachedTaskByUniqueName = byName;
        }

        var idx = _cachedTaskByUniqueId!;
        var rowIdx = _cachedTaskByRowId!;
        var wbsIdx = _cachedTaskByWbs!;
        var nameIdx = _cachedTaskByUniqueName!;

        foreach (var d in dialogs)
        {
            // Only task threads get icons and progress, and other dialogs keep their current
            // values.
            if (d == null || !d.IsTaskThread)
            {
                continue;
            }

            if (!DoesDialogBelongToProjectScope(d, activeProj))
            {
                continue;
            }

            var taskCode = (d.TaskId ?? string.Empty).Trim();
            // General threads are not tied to a schedule task, so they never get an icon or
            // progress from this pass.
            if (string.Equals(taskCode, "GENERAL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(taskCode, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var dialogWbs = (d.Wbs ?? string.Empty).Trim();
            // "ALL" is the general, non-specific WBS, so only a non-empty value other than "ALL"
            // counts as a concrete WBS for narrowing or confirming a match.
            var wbsIsDecimal = dialogWbs.Length > 0 && !string.Equals(dialogWbs, "ALL", StringComparison.OrdinalIgnoreCase);
            var dialogName = (d.TaskName ?? string.Empty).Trim();

            // Резолв соответствия: UniqueID → row Id → WBS → имя.
            ScheduleTaskOption? match = null;
            bool matchUnique = false;

            // The first hit wins, in this order: UniqueID, row Id, WBS, unique name. A UniqueID
            // hit is used even when its flag says it is ambiguous.
            if (!string.IsNullOrWhiteSpace(taskCode) && idx.TryGetValue(taskCode, out var byIdHit))
            {
                (match, matchUnique) = byIdHit;
            }
            else if (!string.IsNullOrWhiteSpace(taskCode)
                     && rowIdx.TryGetValue(taskCode, out var rowMatches)
                     && rowMatches.Count > 0)
            {
                // Mobile и legacy диалоги могут хранить row Id как TaskID.
                // Если WBS тоже есть, сначала подбираем строку с тем же WBS.
                match = wbsIsDecimal
                    ? rowMatches.Find(t => string.Equals(t.Wbs?.Trim(), dialogWbs, StringComparison.OrdinalIgnoreCase))
                    : null;
                // Example: row "12" has three tasks with WBS 1.1, 1.2 and 1.2. Dialog WBS 1.1
                // gives a unique match, 1.2 gives the first 1.2 task as non-unique, and 1.9 finds
                // nothing and is non-unique. Without a concrete WBS, the match is unique only if
                // the row has exactly one task.
                matchUnique = wbsIsDecimal
                    ? match != null &&
                      (rowMatches.Count == 1 ||
                          rowMatches.Count(t => string.Equals(t.Wbs?.Trim(), dialogWbs, StringComparison.OrdinalIgnoreCase)) == 1)
                    : rowMatches.Count == 1;
                // When no row matched the WBS, the first row is still used so that progress can be
                // shown, but it counts as non-unique.
                match ??= rowMatches[0];
            }
            else if (wbsIsDecimal && wbsIdx.TryGetValue(dialogWbs, out var byWbsHit))
            {
                (match, matchUnique) = byWbsHit;
            }
            else if (!string.IsNullOrWhiteSpace(dialogName)
                     && nameIdx.TryGetValue(dialogName, out var byNameHit)
                     && byNameHit != null)
            {
                // Имя в проекте уникально. Считаем совпадение однозначным, если WBS
                // пуст/неконкретный или совпал.
                match = byNameHit;
                // A unique name confirms the match unless the dialog carries a concrete WBS that
                // differs from the task's WBS.
                matchUnique = !wbsIsDecimal
                    || string.Equals(byNameHit.Wbs?.Trim(), dialogWbs, StringComparison.OrdinalIgnoreCase);
            }

            // An icon needs both an exact cache-key hit and an unambiguous task match.
            var effUnique = exactKeyHit && matchUnique;
            d.TaskAvatarKind = effUnique && match != null ? match.AvatarKind : ScheduleTaskAvatarKind.Unknown;

            // Progress is set for any match, even an ambiguous one whose icon is Unknown. Progress
            // is read as a fraction: 0.35 becomes 35 and 1.2 is clamped to 100. With no match, the
            // previous progress stays.
            if (match != null)
            {
                // Clamp 0–100%.
                d.TaskProgressPercent = Math.Clamp(match.Progress * 100.0, 0.0, 100.0);
            }
        }
    }

    /// <summary>Добавляет первый match для ключа; повторный ключ помечается как неуникальный.</summary>
    private static void AddFirstTaskMatch(
        Dictionary<string, (ScheduleTaskOption Task, bool Unique)> index,
        string key,
        ScheduleTaskOption task)
    {
        // Example: the first task with Id "A" stores (t1, true), and a second stores (t1, false).
        // The first task is kept but marked ambiguous, and later duplicates leave it that way.
        if (!index.TryAdd(key, (task, true)))
        {
            index[key] = (index[key].Task, false);
        }
    }

    /// <summary>
    /// Finds the dialog for _selectedThreadId and clears IsSelected on every other instance in
    /// _highlightedDialogs, extraStaleDialog, FilteredDialogs and a snapshot of _allDialogs,
    /// because a stale highlighted instance may sit in any of them. Only then is the target marked.
    /// It does nothing after disposal.
    /// </summary>
    private void ApplyExclusiveSelectionOnUi(DiscussDialogItem? extraStaleDialog = null)
    {
        if (_disposed)
        {
            return;
        }

        var activeTid = _selectedThreadId;
        var preferred = SelectedDialog;
        var activeProj = SelectedProject;

        DiscussDialogItem? target = null;
        // An empty thread id leaves target null, so every dialog is deselected.
        if (!string.IsNullOrWhiteSpace(activeTid))
        {
            // Сначала пробуем тот же экземпляр SelectedDialog (если ThreadId совпадает) — экономим
            // линейный поиск с предикатом по всему FilteredDialogs.
            // Иначе — fallback на FirstOrDefault.
            if (preferred != null
                && string.Equals(preferred.ThreadId, activeTid, StringComparison.OrdinalIgnoreCase)
                && FilteredDialogs.Any(d => ReferenceEquals(d, preferred)))
            {
                target = preferred;
            }
            else
            {
                // The fallback also requires project scope, so a matching thread id from another
                // scope is not selected.
                target = FilteredDialogs.FirstOrDefault(d =>
                    string.Equals(d.ThreadId, activeTid, StringComparison.OrdinalIgnoreCase)
                    && DoesDialogBelongToProjectScope(d, activeProj));
            }
        }

        // The target is skipped in every clearing pass, so its IsSelected never drops to false
        // before it is set again below.
        foreach (var item in _highlightedDialogs)
        {
            if (!ReferenceEquals(item, target))
            {
                item.IsSelected = false;
            }
        }

        _highlightedDialogs.Clear();
        if (extraStaleDialog != null && !ReferenceEquals(extraStaleDialog, target))
        {
            extraStaleDialog.IsSelected = false;
        }

        foreach (var item in FilteredDialogs.Where(d => !ReferenceEquals(d, target)))
        {
            item.IsSelected = false;
        }

        List<DiscussDialogItem> allSnapshot;
        lock (_collectionsSync)
        {
            // Snapshot under lock: other threads may mutate _allDialogs.
            allSnapshot = _allDialogs.ToList();
        }

        // The snapshot is walked outside the lock, so IsSelected changes never run while
        // _collectionsSync is held.
        foreach (var item in allSnapshot)
        {
            if (!ReferenceEquals(item, target))
            {
                item.IsSelected = false;
            }
        }

        // SelectedDialog is reassigned only when the target was found in the filtered list.
        if (target != null)
        {
            target.IsSelected = true;
            _highlightedDialogs.Add(target);
            SelectedDialog = target;
        }
        else if (!string.IsNullOrWhiteSpace(activeTid)
                 && preferred != null
                 && string.Equals(preferred.ThreadId, activeTid, StringComparison.OrdinalIgnoreCase)
                 && DoesDialogBelongToProjectScope(preferred, activeProj))
        {
            // The selected dialog is not in the filtered list but still belongs
            // to the project scope: keep it highlighted.
            preferred.IsSelected = true;
            _highlightedDialogs.Add(preferred);
        }

        SyncActiveProjectCardHighlightOnUi();
    }

    /// <summary>
    /// The non-project scope matches only the "NON_PROJECT" key. A path-like key must have a first
    /// folder equal to the project name or the Leaf of one of its keys before the equivalence
    /// checks run. Example: "Alpha/plan.xml" against a project named "Beta" with no Alpha leaf
    /// returns false.
    /// </summary>
    internal static bool DoesProjectItemMatchFileKey(DiscussProjectItem project, string fileKey)
    {
        if (project == null || string.IsNullOrWhiteSpace(fileKey))
        {
            return false;
        }

        if (project.IsNonProjectScope)
        {
            return string.Equals(fileKey.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);
        }

        // Backslashes are normalized and edge slashes trimmed, so after trimming any remaining
        // separator gives slash > 0.
        var reqFolder = fileKey.Trim().Replace('\\', '/').Trim('/');
        var slash = reqFolder.IndexOf('/');
        if (slash > 0)
        {
            reqFolder = reqFolder.Substring(0, slash).Trim();
            
            var pName = (project.Name ?? string.Empty).Trim();
            var pEffKey = Leaf(project.EffectiveFileKey);
            var pSched = Leaf(project.ScheduleFile);
            
            // If the project has no usable name or key leaf, the folder check is skipped and the
            // result rests only on AreProjectKeysEquivalent.
            if (!string.IsNullOrEmpty(pName) || !string.IsNullOrEmpty(pEffKey) || !string.IsNullOrEmpty(pSched)
                || (project.RevisionFiles != null && project.RevisionFiles.Any(f => !string.IsNullOrEmpty(Leaf(f)))))
            {
                bool match = (!string.IsNullOrEmpty(pName) && string.Equals(pName, reqFolder, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(pEffKey) && string.Equals(pEffKey, reqFolder, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(pSched) && string.Equals(pSched, reqFolder, StringComparison.OrdinalIgnoreCase))
                    || (project.RevisionFiles != null && project.RevisionFiles.Any(f => string.Equals(Leaf(f), reqFolder, StringComparison.OrdinalIgnoreCase)));
                if (!match)
                {
                    return false;
                }
            }
        }

        // The key matches if it is equivalent to any one of the project's key, schedule file, name
        // or revision files.
        return AreProjectKeysEquivalent(project.EffectiveFileKey, fileKey)
               || AreProjectKeysEquivalent(project.ScheduleFile, fileKey)
               || AreProjectKeysEquivalent(project.Name, fileKey) || (project.RevisionFiles != null && project.RevisionFiles.Any(f => AreProjectKeysEquivalent(f, fileKey)));
    }

    /// <summary>
    /// A dialog without a ThreadId never belongs to any scope. With no project or a non-project
    /// scope, only direct messages belong. A real project excludes direct messages and accepts
    /// dialogs with no ProjectFile as its own.
    /// </summary>
    internal static bool DoesDialogBelongToProjectScope(DiscussDialogItem dialog, DiscussProjectItem? project)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
        {
            return false;
        }

        if (project == null || project.IsNonProjectScope)
        {
            return dialog.EffectiveIsDirectMessage;
        }

        if (dialog.EffectiveIsDirectMessage)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(dialog.ProjectFile)
               || DoesProjectItemMatchFileKey(project, dialog.ProjectFile);
    }

    /// <summary>
    /// Id 0 together with LocalTempId marks a message that is not yet sent. The sender is the
    /// logged-in user, or "Me" when the username is blank, and the queued state and last error
    /// carry over for display.
    /// </summary>
    DiscussMessageItem WalToMessageItem(OutboxWalRecord rec)
    {
        return new DiscussMessageItem
        {
            Id                  = 0,
            LocalTempId         = rec.LocalTempId,
            ThreadId            = rec.ThreadId,
            ProjectFile         = rec.ProjectFile,
            TaskId              = rec.TaskId,
            Sender              = string.IsNullOrWhiteSpace(_auth.Username) ? "Me" : _auth.Username,
            SenderRole          = _auth.Role,
            MessageType         = rec.MessageType,
            Content             = rec.Content,
            LocalFilePath       = rec.LocalFilePath,
            LocalFileSha256     = rec.LocalFileSha256,
            MediaUrl            = rec.MediaUrl,
            FileName            = rec.FileName,
            FileSizeBytes       = rec.FileSizeBytes,
            AudioDurationSeconds = rec.AudioDurationSeconds,
            QuickTag            = rec.QuickTag,
            CreatedAt           = rec.CreatedAtMs,
            IsOwnMessage        = true,
            IsSilent            = rec.IsSilent,
            ScheduledAtMs       = rec.ScheduledAtMs,
            SubmissionId        = rec.SubmissionId,
            DeliveryState       = rec.State,
            ErrorMessage        = rec.LastError,
            ReplyToId           = rec.ReplyToId,
            ReplyToSender       = rec.ReplyToSender,
            ReplyToContent      = rec.ReplyToContent
        };
    }

    /// <summary>
    /// The thread id is built from the last path segment of the key. Example: "Projects\Alpha"
    /// becomes "Projects/Alpha", then folder "Alpha", then "thread_Alpha_GENERAL".
    /// </summary>
    internal static DiscussDialogItem CreateCanonicalGeneralProjectDialog(
        DiscussProjectItem project,
        long timestampMs = 0)
    {
        var projectFile = project.EffectiveFileKey?.Trim() ?? string.Empty;
        var normalizedFile = projectFile.Replace('\\', '/').Trim('/');
        var slashIndex = normalizedFile.LastIndexOf('/');
        var projectFolder = slashIndex >= 0
            ? normalizedFile[(slashIndex + 1)..]
            : normalizedFile;
        // When trimming leaves nothing, as with the key "/", the raw key is used instead, giving
        // "thread_/_GENERAL".
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            projectFolder = projectFile;
        }

        return new DiscussDialogItem
        {
            ThreadId = "thread_" + projectFolder + "_GENERAL",
            ProjectFile = projectFile,
            TaskId = "GENERAL",
            TaskName = "General Project Discussion",
            Wbs = "ALL",
            IsDirectMessage = false,
            LastMessageTime = timestampMs
        };
    }

    /// <summary>
    /// Keeps exactly one General thread for the project: duplicates are merged
    /// into the most active one, and a synthetic General thread is inserted at
    /// the top when none exists yet.
    /// </summary>
    internal static void EnsureGeneralProjectThreadInList(
        IList<DiscussDialogItem> dialogs,
        DiscussProjectItem project,
        string? selfUsername = null,
        string? selfDisplayName = null)
    {
        // Does nothing without a real project scope that has a file key.
        if (dialogs == null || project == null || project.IsNonProjectScope)
        {
            return;
        }

        var projectFile = project.EffectiveFileKey;
        if (string.IsNullOrWhiteSpace(projectFile))
        {
            return;
        }

        var candidates = new List<DiscussDialogItem>();
        foreach (var dialog in dialogs)
        {
            // General threads with no ProjectFile count as candidates for any project.
            if (dialog?.IsGeneralThread != true)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(dialog.ProjectFile) &&
                !DoesProjectItemMatchFileKey(project, dialog.ProjectFile))
            {
                continue;
            }

            candidates.Add(dialog);
        }

        if (candidates.Count > 0)
        {
            // The canonical id is used only to break a full tie between candidates.
            var canonicalThreadId = CreateCanonicalGeneralProjectDialog(project).ThreadId;
            var winner = candidates[0];
            for (var i = 1; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var candidateHasActivity =
                    candidate.LastMessageTime > 0 ||
                    !string.IsNullOrWhiteSpace(candidate.LastMessagePreview) ||
                    !string.IsNullOrWhiteSpace(candidate.LastMessageSender);
                var winnerHasActivity =
                    winner.LastMessageTime > 0 ||
                    !string.IsNullOrWhiteSpace(winner.LastMessagePreview) ||
                    !string.IsNullOrWhiteSpace(winner.LastMessageSender);

                // The later LastMessageTime wins. On equal times, the candidate with any preview,
                // sender or time wins. On a full tie, the candidate with the canonical thread id
                // wins. Example: two candidates at time 0, only one with a preview, gives that
                // one.
                if (candidate.LastMessageTime > winner.LastMessageTime ||
                    (candidate.LastMessageTime == winner.LastMessageTime &&
                     candidateHasActivity &&
                     !winnerHasActivity) ||
                    (candidate.LastMessageTime == winner.LastMessageTime &&
                     candidateHasActivity == winnerHasActivity &&
                     string.Equals(candidate.ThreadId, canonicalThreadId, StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(winner.ThreadId, canonicalThreadId, StringComparison.OrdinalIgnoreCase)))
                {
                    winner = candidate;
                }
            }

            foreach (var candidate in candidates)
            {
                if (!ReferenceEquals(candidate, winner))
                {
                    // Counters merge by Max rather than sum, so the same unread messages are not
                    // counted twice. The winner's own UnreadReactionMessageId is kept when it has
                    // one.
                    winner.UnreadCount = Math.Max(winner.UnreadCount, candidate.UnreadCount);
                    winner.ClearedAtMs = Math.Max(winner.ClearedAtMs, candidate.ClearedAtMs);
                    if (candidate.HasUnreadReaction)
                    {
                        winner.HasUnreadReaction = true;
                        winner.UnreadReactionCount = Math.Max(winner.UnreadReactionCount,
                            candidate.UnreadReactionCount);
                        winner.UnreadReactionMessageId ??= candidate.UnreadReactionMessageId;
                    }
                }
            }

            // Removing from the end keeps the remaining indexes valid while the list shrinks.
            for (var i = dialogs.Count - 1; i >= 0; i--)
            {
                var item = dialogs[i];
                if (item != null && !ReferenceEquals(item, winner) && candidates.Any(c => ReferenceEquals(c, item)))
                {
                    dialogs.RemoveAt(i);
                }
            }

            if (string.IsNullOrWhiteSpace(winner.Wbs))
            {
                winner.Wbs = "ALL";
            }

            // Blank names, General task ids and the older "General Discussion" label are all
            // replaced by the canonical name.
            if (string.IsNullOrWhiteSpace(winner.TaskName) ||
                DiscussDialogItem.IsGeneralTaskId(winner.TaskName) ||
                string.Equals(winner.TaskName, "General Discussion", StringComparison.OrdinalIgnoreCase))
            {
                winner.TaskName = "General Project Discussion";
            }

            if (string.IsNullOrWhiteSpace(winner.ProjectFile))
            {
                winner.ProjectFile = projectFile;
            }

            return;
        }

        // With no candidate, a synthetic General thread with LastMessageTime 0 is inserted first,
        // carrying the current user's identity when one is given.
        var generalDialog = CreateCanonicalGeneralProjectDialog(project);
        if (!string.IsNullOrWhiteSpace(selfUsername) ||
            !string.IsNullOrWhiteSpace(selfDisplayName))
        {
            generalDialog.ApplyCurrentUserIdentity(selfUsername, selfDisplayName);
        }

        dialogs.Insert(0, generalDialog);
    }

    /// <summary>
    /// For a real project the order is its General thread, then its newest non-direct thread.
    /// Otherwise it is the newest direct message. The final fallback is the newest dialog of any
    /// kind, so a non-empty list never yields null.
    /// </summary>
    internal static DiscussDialogItem? SelectPreferredDefaultDialogLocked(
        IReadOnlyList<DiscussDialogItem> dialogs,
        DiscussProjectItem? project)
    {
        if (dialogs == null || dialogs.Count == 0)
        {
            return null;
        }

        if (project != null && !project.IsNonProjectScope)
        {
            var general = dialogs.FirstOrDefault(d =>
                d.IsGeneralThread &&
                (string.IsNullOrWhiteSpace(d.ProjectFile) || DoesProjectItemMatchFileKey(project, d.ProjectFile)));
            if (general != null)
            {
                return general;
            }

            var projectThread = dialogs
                .Where(d => !d.EffectiveIsDirectMessage &&
                            (string.IsNullOrWhiteSpace(d.ProjectFile) || DoesProjectItemMatchFileKey(project, d.ProjectFile)))
                .OrderByDescending(d => d.LastMessageTime)
                .FirstOrDefault();
            if (projectThread != null)
            {
                return projectThread;
            }
        }
        else
        {
            var directThread = dialogs
                .Where(d => d.EffectiveIsDirectMessage)
                .OrderByDescending(d => d.LastMessageTime)
                .FirstOrDefault();
            if (directThread != null)
            {
                return directThread;
            }
        }

        return dialogs
            .OrderByDescending(d => d.LastMessageTime)
            .FirstOrDefault();
    }


    bool IsPinnedGeneralForSelectedProject(DiscussDialogItem? dialog)
    {
        var p = SelectedProject;
        if (dialog == null || p == null || p.IsNonProjectScope)
        {
            return false;
        }

        // Uses the same General-thread test as SelectPreferredDefaultDialogLocked, so the default
        // choice and the pinned thread agree.
        return dialog.IsGeneralThread &&
               (string.IsNullOrWhiteSpace(dialog.ProjectFile) || DoesProjectItemMatchFileKey(p, dialog.ProjectFile));
    }


    /// <summary>
    /// Keeps the remote order and drops null items. It fills a blank display name on every
    /// non-project item and inserts a synthetic Individual entry first only when none came from the
    /// remote list.
    /// </summary>
    internal static List<DiscussProjectItem> BuildProjectListWithIndividual(IEnumerable<DiscussProjectItem> remoteProjects)
    {
        var list = new List<DiscussProjectItem>();
        var hasIndividual = false;

        foreach (var p in remoteProjects)
        {
            if (p == null)
            {
                continue;
            }

            if (p.IsNonProjectScope)
            {
                if (string.IsNullOrWhiteSpace(p.DisplayName))
                {
                    p.DisplayName = "Individual";
                }
                hasIndividual = true;
            }

            list.Add(p);
        }

        if (!hasIndividual)
        {
            list.Insert(0, new DiscussProjectItem
            {
                Id = 0,
                Name = "NON_PROJECT",
                DisplayName = "Individual",
                ScheduleFile = "NON_PROJECT",
                RevCode = string.Empty
            });
        }

        return list;
    }


    /// <summary>Full name from team card for the logged-in user; stored without leading '@'.</summary>
    public string? CurrentUserDisplayName
    {
        get
        {
            // Takes _collectionsSync because _allMembers is a shared collection.
            lock (_collectionsSync)
            {
                return ResolveCurrentUserDisplayNameLocked();
            }
        }
    }

    string ResolveCurrentUserDisplayNameLocked()
    {
        // A member flagged IsSelf is preferred, then a case-insensitive username match. The result
        // is never null: it is empty when no member or no full name is found.
        var self =
            _allMembers.FirstOrDefault(m => m.IsSelf) ??
            _allMembers.FirstOrDefault(m => !string.IsNullOrWhiteSpace(_auth.Username) &&
                                            string.Equals(m.Username, _auth.Username, StringComparison.OrdinalIgnoreCase));

        var raw = self?.FullName?.Trim();
        return raw ?? string.Empty;
    }

}
