/*
 * Builds the quick-command search results and the filtered sidebar lists for a session.
 * BuildCommandPaletteItemsAsync takes a snapshot, or builds one when none is passed. It matches
 * built-in actions, authorized chats, projects, people and cached schedule tasks on the thread
 * pool, then appends bookmark and stored-message hits from storage. After every await it rechecks
 * disposal, auth state, session generation and account key, and returns an empty list if any of
 * them changed. RebuildFilteredCollectionsOnUi copies dialogs and members under _collectionsSync,
 * filters and orders them, and posts the result to the UI, dropping it if a newer rebuild, scope
 * change or session came first. PromoteDialogToTopOnUi reorders one row but keeps a pinned general
 * chat in first place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        // Command palette search
        public async Task<List<CommandPaletteItem>> BuildCommandPaletteItemsAsync(string rawQuery, string categoryFilter = "All", CancellationToken ct = default, CommandPaletteSnapshot snapshot = null)
        {
            // A disposed, rejected or paused session returns an empty list instead of throwing, so
            // callers can treat "no results" and "not available" the same way.
            if (_disposed || _authRejected || IsReauthPaused) return new List<CommandPaletteItem>();
            // The snapshot fixes which dialogs, projects and people are searched, and records the
            // generation and account it was taken for; those two values are compared against live
            // state later.
            if (snapshot == null) snapshot = await BuildCommandPaletteSnapshotAsync(ct).ConfigureAwait(false);
            // The state is checked again because the snapshot await may span a dispose or an auth
            // failure.
            if (snapshot == null || _disposed || _authRejected || IsReauthPaused) return new List<CommandPaletteItem>();

            string q = (rawQuery ?? string.Empty).Trim();
            // A leading ">" switches to command mode, so "> theme" searches for "theme".
            bool commandMode = q.StartsWith(">", StringComparison.Ordinal);
            if (commandMode) q = q.Substring(1).Trim();

            string normCat = string.IsNullOrWhiteSpace(categoryFilter) ? "All" : categoryFilter.Trim();
            // Command mode narrows only the default "All" category to Actions; an explicit
            // category such as "Chats" is kept.
            if (commandMode && string.Equals(normCat, "All", StringComparison.OrdinalIgnoreCase)) normCat = "Actions";

            // An unrecognized category name sets every flag false and also fails the "All" test
            // for message search, so it yields an empty list.
            bool includeActions = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("Actions", StringComparison.OrdinalIgnoreCase);
            bool includeChats = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("Chats", StringComparison.OrdinalIgnoreCase);
            bool includePeople = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("People", StringComparison.OrdinalIgnoreCase);
            bool includeProjects = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("Projects", StringComparison.OrdinalIgnoreCase);
            bool includeTasks = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("Tasks", StringComparison.OrdinalIgnoreCase);
            bool includeBookmarks = normCat.Equals("All", StringComparison.OrdinalIgnoreCase) || normCat.Equals("Bookmarks", StringComparison.OrdinalIgnoreCase);

            // These values are read once, before the work moves to the thread pool, and the
            // background lambda uses these copies instead of reading SelectedDialog or the theme
            // again.
            bool canCallActiveDialog = SelectedDialog != null && !SelectedDialog.EffectiveIsSavedMessages;
            bool isDarkActive = EVTAREL.Discuss.Themes.ThemePalette.IsDarkActive;
            bool isSelectedMuted = SelectedDialog?.IsMuted == true;

            List<CommandPaletteItem> items = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                var target = new List<CommandPaletteItem>();

                // 1. Saved Messages Shortcut (Treat Bookmarks as alias)
                if (includeChats || includeBookmarks)
                {
                    // Any of the three phrases matches, so a query aimed at bookmarks or notes
                    // still offers the Saved Messages shortcut.
                    if (MatchesCommandPaletteText("Saved Messages", q) || MatchesCommandPaletteText("Bookmarks", q) || MatchesCommandPaletteText("Personal notes", q))
                    {
                        target.Add(new CommandPaletteItem
                        {
                            Id = "cmd:saved_messages",
                            Kind = CommandPaletteItemKind.SavedMessages,
                            Title = "Saved Messages",
                            Subtitle = "Personal notes, bookmarks, pour specs & drawing files",
                            BadgeText = "SAVED",
                            ShortcutHint = "Ctrl+0",
                            AvatarInitials = "SM",
                            AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(7, "SavedMessages"),
                            IsGreenBadge = true
                        });
                    }
                }

                // 2. Standard Action & Command Dispatchers
                if (includeActions)
                {
                    // Tuple fields are id, title, subtitle, shortcut hint and avatar glyph; the
                    // theme and mute titles depend on the state captured above.
                    var actions = new[]
                    {
                        ("act:toggle_theme", isDarkActive ? "Switch to Light Mode" : "Switch to Night Mode", "Toggle EVTAREL Light / Night appearance", "Ctrl+Shift+N", "☀"),
                        ("act:toggle_compact_rail", "Toggle Compact Avatar Rail", "Collapse or expand the 68 px compact chat sidebar rail", "Ctrl+\\", "⇔"),
                        ("act:toggle_focus_mode", "Toggle Focus Mode (Do Not Disturb)", "Mute desktop message popups & sounds for 1 hour", "Ctrl+Shift+D", "🔕"),
                        ("act:auto_translate", "Toggle Auto-Translate This Chat", "Automatically translate incoming foreign messages in active chat", "Ctrl+Shift+E", "🌐"),
                        ("act:translate_latest", "Translate Latest Message", "Instant-translate the latest or hovered message", "Ctrl+E", "A⇄"),
                        ("act:ai_catchup", "AI Catch-Up / Daily Site Brief", "Summarize recent messages, blockers, decisions & action items", "Ctrl+Shift+U", "✨"),
                        ("act:next_unread", "Jump to Next Unread Chat", "Jump strictly to the next conversation with unread messages", "Alt+Shift+Down", "↓"),
                        ("act:toggle_mute", isSelectedMuted ? "Unmute Current Chat" : "Mute Current Chat", "Toggle desktop notifications for the active thread", "Ctrl+M", "🔔"),
                        ("act:jump_date", "Jump to Date in Current Chat", "Open Telegram-style calendar to navigate directly to any date", "Ctrl+G", "📅"),
                        ("act:thread_search", "Search in Current Conversation", "Find messages, dates, or translated text in this thread", "Ctrl+F", "🔍"),
                        ("act:task_picker", "Attach / Open Schedule Task Thread", "Pick a WBS schedule task in the active project", "Ctrl+T", "📋"),
                        ("act:today_tasks", "Today Tasks & Daily Work Plan", "View overdue/today tasks, Morning Plan, Evening Close-Out & PPC", "Ctrl+Shift+Y", "📆"),
                        ("act:weekly_progress", "Weekly Progress Snapshot", "Inspect Overall, Work Packages, Outline Levels & S-Curve history", "Ctrl+Shift+W", "📈"),
                        ("act:scurve_studio", "S-Curve & Completion Forecast Studio", "Open interactive multi-scope S-Curve, Forecast & PNG/Excel tools", "", "🎯"),
                        ("act:reminders_drawer", "Follow-Up Reminders", "View, snooze, or complete scheduled message follow-ups", "Ctrl+Shift+R", "⏰"),
                        ("act:todo_workspace", "Open My To-Do List", "View personal & project To-Do items, reminders, and overdue alerts", "Ctrl+Shift+T", "✓"),
                        ("act:todo_new", "New Personal To-Do", "Quick-add a To-Do item with due date, priority, and reminder", "Ctrl+Alt+N", "+"),
                        ("act:shortcuts", "Keyboard Shortcuts Cheat-Sheet", "View all navigation, formatting, and focus shortcuts", "Ctrl+/", "⌨"),
                        ("act:voice_call", "Start Voice Call", "Place a live WebRTC voice call in the active chat", "", "📞"),
                        ("act:video_call", "Start Video Call", "Place a live WebRTC video call in the active chat", "", "🎥"),
                        ("act:audio_settings", "Audio & Call Devices", "Switch microphone, speaker, and test audio", "", "🎧"),
                        ("act:settings", "Open Settings & Appearance", "Configure auto-downloads, UI scale, and translation languages", "Ctrl+,", "⚙")
                    };

                    foreach (var a in actions)
                    {
                        // Call actions are omitted when there is no active dialog or the active
                        // one is Saved Messages.
                        if (!canCallActiveDialog && (a.Item1 == "act:voice_call" || a.Item1 == "act:video_call")) continue;
                        // The shortcut text is matched as well, so typing "Ctrl+M" finds the mute
                        // action.
                        if (MatchesCommandPaletteText(a.Item2, q) || MatchesCommandPaletteText(a.Item3, q) || MatchesCommandPaletteText(a.Item4, q))
                        {
                            target.Add(new CommandPaletteItem
                            {
                                Id = a.Item1,
                                Kind = CommandPaletteItemKind.Action,
                                Title = a.Item2,
                                Subtitle = a.Item3,
                                BadgeText = "ACTION",
                                ShortcutHint = a.Item4,
                                AvatarInitials = a.Item5,
                                AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(3, a.Item1)
                            });
                        }
                    }
                }

                // 3. Authorized conversations
                if (includeChats)
                {
                    foreach (var d in snapshot.AuthorizedDialogs)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Direct messages show "Direct Message"; other chats use the display name
                        // mapped from ProjectFile and fall back to the raw file key when the name
                        // is missing or blank.
                        string projName = d.EffectiveIsDirectMessage ? "Direct Message" : (snapshot.ProjectDisplayMap.TryGetValue(d.ProjectFile ?? string.Empty, out var n) && !string.IsNullOrWhiteSpace(n) ? n : (d.ProjectFile ?? string.Empty));

                        if (MatchesCommandPaletteText(d.DisplayTitle, q) ||
                            MatchesCommandPaletteText(d.Wbs, q) ||
                            MatchesCommandPaletteText(d.PeerUsername, q) ||
                            MatchesCommandPaletteText(projName, q) ||
                            MatchesCommandPaletteText(d.LastMessagePreview, q))
                        {
                            // The subtitle is the project name, plus " · " and the last message
                            // body when one exists; the dialog itself is the payload.
                            target.Add(new CommandPaletteItem
                            {
                                Id = "dlg:" + d.ThreadId,
                                Kind = CommandPaletteItemKind.Dialog,
                                Title = d.DisplayTitle,
                                Subtitle = string.IsNullOrWhiteSpace(d.LastMessageBodyText) ? projName : projName + " · " + d.LastMessageBodyText,
                                BadgeText = d.BadgeTitle,
                                AvatarInitials = d.AvatarInitials,
                                AvatarBackgroundBrush = d.AvatarBackgroundBrush,
                                IsGreenBadge = d.EffectiveIsDirectMessage,
                                HasUnread = d.UnreadCount > 0,
                                UnreadText = d.UnreadCountText,
                                Payload = d
                            });
                            // The cap counts the whole list so far, not just chats: with Saved
                            // Messages and all 22 actions already present (23 items), at most 37
                            // chats are added.
                            if (target.Count >= 60) break;
                        }
                    }
                }

                // 4. WBS Projects
                if (includeProjects)
                {
                    // Projects are not capped, and this loop does not check for cancellation.
                    foreach (var p in snapshot.Projects)
                    {
                        if (MatchesCommandPaletteText(p.DisplayName, q) ||
                            MatchesCommandPaletteText(p.Name, q) ||
                            MatchesCommandPaletteText(p.ScheduleFile, q))
                        {
                            // The badge is "DIRECT" for the non-project scope, otherwise the
                            // revision code, or "PROJECT" when that code is blank.
                            target.Add(new CommandPaletteItem
                            {
                                Id = "proj:" + p.EffectiveFileKey,
                                Kind = CommandPaletteItemKind.Project,
                                Title = p.DisplayName,
                                Subtitle = p.IsNonProjectScope ? "1-on-1 Direct Messages & Saved Messages" : "Project Scope · " + p.ScheduleFile,
                                BadgeText = p.IsNonProjectScope ? "DIRECT" : (string.IsNullOrWhiteSpace(p.RevCode) ? "PROJECT" : p.RevCode),
                                AvatarInitials = p.IsNonProjectScope ? "DM" : "PJ",
                                AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(p.Id, p.DisplayName),
                                Payload = p
                            });
                        }
                    }
                }

                // 5. Contacts / People
                if (includePeople)
                {
                    // People are matched on display label or username, and this loop also stops
                    // once the list as a whole reaches 80 items.
                    foreach (var m in snapshot.UniquePeople)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (MatchesCommandPaletteText(m.DisplayLabel, q) || MatchesCommandPaletteText(m.Username, q))
                        {
                            target.Add(new CommandPaletteItem
                            {
                                Id = "usr:" + m.Username,
                                Kind = CommandPaletteItemKind.Person,
                                Title = m.DisplayLabel,
                                Subtitle = string.IsNullOrWhiteSpace(m.SubtitleText) ? "@" + m.Username : "@" + m.Username + " · " + m.SubtitleText,
                                BadgeText = m.IsOnlineNow ? "ONLINE" : "DM",
                                AvatarInitials = m.Initials,
                                AvatarBackgroundBrush = m.AvatarBackgroundBrush,
                                IsGreenBadge = m.IsOnlineNow,
                                Payload = m
                            });
                            if (target.Count >= 80) break;
                        }
                    }
                }

                // 6. Schedule Tasks / WBS Codes
                if (includeTasks)
                {
                    bool capHit = false;
                    // Tasks are read directly from the live cache keyed by project file, not from
                    // the snapshot, and projects the user is not authorized for are skipped.
                    foreach (var kv in _scheduleTasksCache)
                    {
                        ct.ThrowIfCancellationRequested();
                        string proj = kv.Key;
                        if (!IsAuthorizedProject(proj)) continue;

                        foreach (var t in kv.Value)
                        {
                            // Exclude milestones, inactive tasks and null entries
                            if (t == null || t.IsMilestone || !t.IsActive) continue;

                            if (string.IsNullOrEmpty(q) || MatchesCommandPaletteText(t.Name, q) || MatchesCommandPaletteText(t.Wbs, q) || MatchesCommandPaletteText(t.Id, q))
                            {
                                if (string.IsNullOrEmpty(q) && !normCat.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
                                    continue; // An empty query lists tasks only in the Tasks category

                                target.Add(new CommandPaletteItem
                                {
                                    Id = "tsk:" + proj + ":" + t.Id,
                                    Kind = CommandPaletteItemKind.Task,
                                    Title = t.Name,
                                    Subtitle = System.IO.Path.GetFileName(proj) + " · " + t.MetaLine,
                                    BadgeText = t.WbsBadgeText,
                                    AvatarInitials = string.IsNullOrWhiteSpace(t.Wbs) ? "TK" : (t.Wbs.Length <= 3 ? t.Wbs : t.Wbs.Substring(0, 3)),
                                    AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(0, t.WbsBadgeText),
                                    Payload = new ValueTuple<string, ScheduleTaskOption>(proj, t)
                                });
                                // capHit ends both loops once 100 items are reached, so no later
                                // project adds tasks.
                                if (target.Count >= 100) { capHit = true; break; }
                            }
                        }
                        if (capHit) break;
                    }
                }

                return target;
            }, ct).ConfigureAwait(false);

            // Results built for a snapshot whose session generation or account no longer matches
            // are discarded, so a user switch during the search cannot show another account's
            // data.
            if (_disposed || _authRejected || IsReauthPaused || snapshot.SessionGeneration != Volatile.Read(in _sessionGeneration) || !string.Equals(snapshot.AccountKey, _storage.AccountKey, StringComparison.Ordinal)) return new List<CommandPaletteItem>();

            // 7. Bookmarks filter: pull any pinned message bookmarks from database
            if (includeBookmarks)
            {
                // Bookmark and message hits are appended after the in-memory sections, so the
                // 60/80/100 caps above do not limit them.
                var pinnedHits = await SearchBookmarkedMessagesAsync(null, q, 25, ct).ConfigureAwait(false);
                if (_disposed || _authRejected || IsReauthPaused || snapshot.SessionGeneration != Volatile.Read(in _sessionGeneration) || !string.Equals(snapshot.AccountKey, _storage.AccountKey, StringComparison.Ordinal)) return new List<CommandPaletteItem>();
                foreach (var hit in pinnedHits)
                {
                    // Plain text falls back to the file name when the message has no content; an
                    // empty result becomes "Bookmarked attachment".
                    string txt = TelegramMessageFormatter.ToPlainText(hit.Message.Content ?? hit.Message.FileName);
                    items.Add(new CommandPaletteItem
                    {
                        Id = $"bm:{hit.Message.ThreadId}:{hit.Message.Id}",
                        Kind = CommandPaletteItemKind.Bookmark,
                        Title = string.IsNullOrWhiteSpace(txt) ? "Bookmarked attachment" : txt,
                        Subtitle = $"{hit.TaskName} · {hit.Message.Sender} · {hit.Message.DisplayTimeText}",
                        BadgeText = "BOOKMARK",
                        AvatarInitials = "🔖",
                        AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(hit.Message.Id, "Bookmark"),
                        Payload = hit
                    });
                }
            }

            // 8. Local FTS messages search (hide messages from deleted dialogs, unauthorized scopes and cleared history)
            if (!string.IsNullOrWhiteSpace(q) && q.Length >= 2 && normCat.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                var ftsHits = await _storage.SearchMessagesAsync(q, ThreadMessageFilterKind.All, null, null, 15, ct).ConfigureAwait(false);
                if (_disposed || _authRejected || IsReauthPaused || snapshot.SessionGeneration != Volatile.Read(in _sessionGeneration) || !string.Equals(snapshot.AccountKey, _storage.AccountKey, StringComparison.Ordinal)) return new List<CommandPaletteItem>();
                Dictionary<string, DiscussDialogItem> dialogsDict;
                // The lookup is keyed case-insensitively by thread id and the first dialog wins
                // for duplicate ids; it is built under the lock so the shared list is not read
                // while it changes.
                lock (_collectionsSync) dialogsDict = _allDialogs.Where(d => !string.IsNullOrWhiteSpace(d.ThreadId)).GroupBy(d => d.ThreadId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var hit in ftsHits)
                {
                    // The thread id of the hit is preferred, with the message's own thread id as
                    // the fallback.
                    if (hit.Message == null || hit.Message.IsDeleted) continue;
                    string hitTh = !string.IsNullOrWhiteSpace(hit.ThreadId) ? hit.ThreadId : hit.Message.ThreadId;
                    dialogsDict.TryGetValue(hitTh, out var hitDlg);

                    // Skip messages from deleted dialogs or unauthorized project scopes
                    if (hitDlg != null && !string.Equals(hitDlg.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase) && ShouldSuppressDeletedDialog(hitDlg, out _)) continue;
                    string hitProjFile = hit.Message.ProjectFile;
                    // A message without its own project file inherits the dialog's; with no
                    // dialog, whether the chat is direct is decided from the thread id alone.
                    if (string.IsNullOrWhiteSpace(hitProjFile)) hitProjFile = hitDlg?.ProjectFile ?? string.Empty;
                    bool hitIsDM = hitDlg?.EffectiveIsDirectMessage ?? IsDirectThreadIdentifier(hitTh);
                    if (!IsGlobalDialogOrHitAuthorized(hitProjFile, hitIsDM, snapshot.Projects)) continue;
                    // The cutoff is the later of the cleared-history time and the deleted-dialog
                    // marker: with a cutoff of 1000, a message created at 1000 is hidden and one
                    // at 1001 is shown; a CreatedAt of 0 is never hidden.
                    long clearedCutoff = GetClearedCutoff(hitTh);
                    if (_deletedDialogs.TryGetValue(hitTh, out long c2)) clearedCutoff = Math.Max(clearedCutoff, c2);
                    if (clearedCutoff > 0 && hit.Message.CreatedAt > 0 && hit.Message.CreatedAt <= clearedCutoff) continue;
                    // A message already listed as a bookmark, under the same "bm:" id, is not
                    // listed a second time as a plain message hit.
                    string msgIdKey = $"bm:{hitTh}:{hit.Message.Id}";
                    if (items.Any(x => string.Equals(x.Id, msgIdKey, StringComparison.OrdinalIgnoreCase))) continue;
                    // When the match was found in a translation, the title shows the original
                    // text, an arrow and the translated text.
                    string txt = !string.IsNullOrWhiteSpace(hit.MatchedTranslatedText)
                        ? TelegramMessageFormatter.ToPlainText(hit.Message.Content) + " → " + hit.MatchedTranslatedText
                        : TelegramMessageFormatter.ToPlainText(hit.Message.Content ?? hit.Message.FileName);
                    var dSearchHit = new DiscussSearchMessageHit { Message = hit.Message, ProjectFile = hit.Message.ProjectFile, TaskId = hit.Message.TaskId, TaskName = hit.Message.TaskId, MatchedTranslatedText = hit.MatchedTranslatedText };
                    items.Add(new CommandPaletteItem
                    {
                        Id = $"msg:{hitTh}:{hit.Message.Id}",
                        Kind = CommandPaletteItemKind.Message,
                        Title = string.IsNullOrWhiteSpace(txt) ? "Message match" : txt,
                        Subtitle = $"{hit.Message.Sender} · {hit.Message.DisplayTimeText}",
                        BadgeText = "MESSAGE",
                        AvatarInitials = "💬",
                        AvatarBackgroundBrush = AvatarPaletteHelper.GetGradientBrush(hit.Message.Id, hit.Message.Sender),
                        Payload = dSearchHit
                    });
                }
            }

            return items;
        }

        public int SessionGeneration => Volatile.Read(in _sessionGeneration);
        public bool IsAuthRejected => _authRejected;

        // ── UI collection rebuilders
        private void PromoteDialogToTopOnUi(DiscussDialogItem dlg)
        {
            // IndexOf returns -1 for a dialog not in the list, and since -1 is never above the
            // target index, nothing moves.
            int currentIndex = FilteredDialogs.IndexOf(dlg);
            // The target is index 1 when the first row is the pinned general chat and the promoted
            // dialog is not, e.g. a dialog at index 5 moves to 1 under a pinned general at 0.
            int target = (FilteredDialogs.Count > 0 && IsPinnedGeneralForSelectedProject(FilteredDialogs[0]) && !IsPinnedGeneralForSelectedProject(dlg)) ? 1 : 0;
            if (currentIndex > target) FilteredDialogs.Move(currentIndex, target);
        }

        private void RebuildFilteredCollectionsOnUi()
        {
            // The generation and scope sequence are taken now; each call also takes a new rebuild
            // number, so only the latest rebuild's post is applied.
            int gen = Volatile.Read(in _sessionGeneration);
            long scopeSeq = Volatile.Read(in _scopeSequence);
            long rebuildSeq = Interlocked.Increment(ref _filterRebuildSequence);
            var activeProj = SelectedProject;
            List<DiscussDialogItem> dialogsCopy;
            List<DiscussTeamMember> memCopy;
            // Copies are taken under the lock so the filtering below works on private lists
            // without holding _collectionsSync.
            lock (_collectionsSync)
            {
                dialogsCopy = _allDialogs.ToList();
                memCopy = _allMembers.ToList();
            }

            // Pin and draft state must be current before filtering and sorting, because the search
            // reads DraftText and the ordering reads pin state.
            foreach (var d in dialogsCopy) ApplyPinAndDraftStateToDialog(d);

            // The query stays lazy until ToList below, so the scope, deleted-dialog, filter-kind
            // and search conditions run together in one pass.
            var filtered = dialogsCopy.Where(d => DoesDialogBelongToProjectScope(d, activeProj) && !ShouldSuppressDeletedDialog(d, out _));

            switch (_activeFilter)
            {
                case DialogFilterKind.Tasks:
                case DialogFilterKind.Projects: // at the root: the project rows without the direct chats
                    filtered = filtered.Where(d => !d.EffectiveIsDirectMessage);
                    break;
                case DialogFilterKind.Direct:
                    filtered = filtered.Where(d => d.EffectiveIsDirectMessage);
                    break;
                case DialogFilterKind.Unread:
                    filtered = filtered.Where(d => d.UnreadCount > 0);
                    break;
                default:
                    break;
            }

            // Members are filtered by the selected project and the search text on their own; the
            // dialog filter kind does not apply to them.
            memCopy = FilterVisibleProjectMembers(memCopy, SelectedProject, _searchQuery);

            // Respect search query
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // The search is a case-insensitive substring match over title, WBS, last preview
                // and draft text.
                string q = _searchQuery;
                filtered = filtered.Where(d =>
                    d.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    d.Wbs.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    d.LastMessagePreview.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    d.DraftText.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            // The pinned general chat comes first, then user-pinned chats by newest pin time, then
            // everything else by latest message; ToList fixes the order before it is posted.
            var finalDialogs = filtered
                .OrderByDescending(IsPinnedGeneralForSelectedProject)
                .ThenByDescending(IsDialogUserPinned)
                .ThenByDescending(GetDialogPinnedAtMs)
                .ThenByDescending(d => d.LastMessageTime)
                .ToList();

            // Apply the rebuilt lists on the UI thread unless a newer rebuild or scope change superseded this one
            PostUi(() =>
            {
                // A newer session, a scope change or a later rebuild makes this result stale, and
                // returning here leaves the lists the newer work produces.
                if (_disposed || gen != Volatile.Read(in _sessionGeneration) || scopeSeq != Volatile.Read(in _scopeSequence) || rebuildSeq != Volatile.Read(in _filterRebuildSequence)) return;
                // Task progress is applied to the new list before it is compared with, and swapped
                // into, the visible collection.
                ApplyCachedTaskProgressToDialogsLocked(finalDialogs, activeProj);

                // The collection is replaced only when its order or contents differ, which avoids
                // a full reset of the bound list when nothing changed.
                if (!FilteredDialogs.SequenceEqual(finalDialogs))
                {
                    // Selection flags on rows that are about to leave the list are cleared so no
                    // removed item keeps IsSelected set.
                    foreach (var d in FilteredDialogs) d.IsSelected = false; // Pre-clear transient selections
                    FilteredDialogs.ReplaceRange(finalDialogs);
                }
                ApplyExclusiveSelectionOnUi(null); // Clear stale selections

                // Sidebar items are rebuilt only after FilteredDialogs holds the new order.
                RebuildSidebarItemsOnUi(); // Regenerate sidebar items

                // Members are replaced the same way, only when they differ.
                if (!ProjectMembers.SequenceEqual(memCopy))
                    ProjectMembers.ReplaceRange(memCopy);

                // Listeners are notified only after both lists and the sidebar items are up to
                // date.
                FilteredDialogsUpdated?.Invoke(this, EventArgs.Empty);
                HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
