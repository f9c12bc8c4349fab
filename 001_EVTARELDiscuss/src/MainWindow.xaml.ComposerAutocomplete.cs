/*
 * Drives the composer's inline suggestion popup and the banner that tracks a slash command run in
 * the selected conversation. On each refresh, UpdateComposerAutocompletePopup reads the trigger
 * character and token at the caret, then builds a short list: mentions for '@', schedule tasks and
 * threads for '#', or commands and templates for '/'. The '#' lookups are delayed by a shared
 * DispatcherTimer, and the one-shot bypass flag lets the timer tick or an async task preload skip
 * that delay on the next call. Key and mouse handlers move the selection and commit an item by
 * replacing the trigger token. The banner methods find the run for the selected thread and recolor
 * the banner for its phase through theme resource references.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the suggestion list from scratch on every call. The list is kept within a small
    /// cap: eight items for '@' and '#', and commands plus templates up to ten for '/'. It also
    /// restores the previous selection and opens or closes the popup.
    /// </summary>
    private void UpdateComposerAutocompletePopup()
    {
        if (PopupComposerAutocomplete is null || LstComposerAutocomplete is null || TxtComposer is null)
            return;

        // The bypass flag is read and cleared before any early return, so one bypass covers
        // exactly one refresh. It cannot carry over to a later keystroke.
        bool bypassDebounce = _taskAutocompleteDebounceBypassOnce;
        _taskAutocompleteDebounceBypassOnce = false;

        // Records the document version and caret position this refresh was computed for.
        _lastAutocompleteDocVersion = TxtComposer.DocumentVersion;
        _lastAutocompleteCaret = TxtComposer.CaretIndex;

        // The popup stays closed when no conversation is selected, while voice recording is not
        // idle, or when the caret is not inside a trigger token. A pending '#' debounce is stopped
        // as well, so it cannot reopen the popup later.
        if (_session.SelectedDialog is null || _voiceRecorderService.State != VoiceRecordingState.Idle ||
            !TxtComposer.TryGetActiveTriggerToken(out var ch, out var activeToken))
        {
            _taskAutocompleteDebounceTimer?.Stop();
            if (PopupComposerAutocomplete.IsOpen) PopupComposerAutocomplete.IsOpen = false;
            if (_composerAutocompleteItems.Count > 0) _composerAutocompleteItems.Clear();
            return;
        }

        // A null token becomes an empty query. An empty query matches every candidate in all three
        // branches.
        var q = (activeToken ?? string.Empty).Trim();
        var results = new List<ComposerAutocompleteItem>(8);

        if (ch == '@')
        {
            _taskAutocompleteDebounceTimer?.Stop();
            if (TxtComposerAutocompleteHeader is not null)
                TxtComposerAutocompleteHeader.Text = "MENTION TEAMMATE (@)";

            // This set is shared by all three mention sources and ignores case. Each handle is
            // listed once, and the first source that offers it wins, so a handle from the team
            // list shadows the same handle from a direct message or from message history.
            var seenMentions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Search active team users
            var mentionPeers = _session.GetMentionMembersForActiveDialog();
            foreach (var peer in mentionPeers)
            {
                if (peer is null || peer.IsSelf) continue;
                // The handle is the username when present, otherwise the display label. The query
                // is matched against both.
                var handle = !string.IsNullOrWhiteSpace(peer.Username) ? peer.Username : peer.DisplayLabel;
                if (string.IsNullOrWhiteSpace(handle) || !seenMentions.Add(handle)) continue;

                if (string.IsNullOrWhiteSpace(q) || 
                    peer.DisplayLabel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    peer.Username.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(ComposerAutocompleteItem.FromMember(peer));
                }

                // The cap is checked after adding, so the list stops at exactly eight. The later
                // sources then run only if space is left.
                if (results.Count >= 8) break;
            }

            // 2. Search Direct Messages peers
            if (results.Count < 8)
            {
                foreach (var d in _session.FilteredDialogs)
                {
                    // Only direct message dialogs count here. Saved-messages dialogs are skipped.
                    if (d is null || !d.IsDirectMessage || d.EffectiveIsSavedMessages) continue;

                    // A stored username may carry a leading '@', which is trimmed so the badge and
                    // the inserted text never show "@@".
                    var handleFallback = !string.IsNullOrWhiteSpace(d.PeerUsername) ? d.PeerUsername.TrimStart('@') : d.DisplayTitle;
                    if (string.IsNullOrWhiteSpace(handleFallback) || !seenMentions.Add(handleFallback)) continue;

                    if (string.IsNullOrWhiteSpace(q) || 
                        d.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        handleFallback.Contains(q, StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(new ComposerAutocompleteItem
                        {
                            IsTask = false,
                            PrimaryText = d.DisplayTitle,
                            BadgeText = "@" + handleFallback,
                            SecondaryText = "Direct Message",
                            RightPillText = d.IsPeerOnlineNow ? "online" : string.Empty,
                            AvatarInitials = d.AvatarInitials,
                            AvatarBrush = d.AvatarBackgroundBrush,
                            ReplacementMarkdown = "@" + handleFallback + " "
                        });
                    }

                    if (results.Count >= 8) break;
                }
            }

            // 3. Search Messages History sender usernames fallback
            if (results.Count < 8)
            {
                // Walks the messages from newest to oldest, so recent senders fill the remaining
                // slots first.
                for (int i = _session.ActiveMessages.Count - 1; i >= 0; i--)
                {
                    var msg = _session.ActiveMessages[i];
                    if (msg is null || msg.IsOwnMessage || string.IsNullOrWhiteSpace(msg.Sender)) continue;

                    var senderHandle = msg.Sender.Trim();
                    // Spaces are removed to form a single-word handle. For example, sender "Ana
                    // Diaz" gives badge and insertion "@AnaDiaz " and initials "AN". A one-letter
                    // name uses that letter alone.
                    var normalizedHandle = senderHandle.Replace(" ", string.Empty);
                    if (!seenMentions.Add(normalizedHandle)) continue;

                    if (string.IsNullOrWhiteSpace(q) || senderHandle.Contains(q, StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(new ComposerAutocompleteItem
                        {
                            IsTask = false,
                            PrimaryText = senderHandle,
                            BadgeText = "@" + normalizedHandle,
                            SecondaryText = "In this conversation",
                            AvatarInitials = senderHandle.Length >= 2 ? senderHandle[..2].ToUpperInvariant() : senderHandle.ToUpperInvariant(),
                            AvatarBrush = ThemePalette.CreateBrush("Evtarel.Accent.BlueButton"),
                            ReplacementMarkdown = "@" + normalizedHandle + " "
                        });
                    }

                    if (results.Count >= 8) break;
                }
            }
        }
        else if (ch == '#')
        {
            // A non-empty '#' query does not search right away. It schedules a debounced refresh
            // and returns, leaving the current popup as it is until the timer fires. An empty
            // query, or a call made with the bypass flag set, searches at once.
            if (q.Length > 0 && !bypassDebounce)
            {
                ScheduleDebouncedHashAutocomplete();
                return;
            }

            _taskAutocompleteDebounceTimer?.Stop();
            if (TxtComposerAutocompleteHeader is not null)
                TxtComposerAutocompleteHeader.Text = "LINK SCHEDULE TASK (#)";

            // The selected project is used when it is a real project scope. Otherwise the project
            // is resolved from the selected dialog. If neither gives a project, the key is empty
            // and no preload runs.
            var anchoredProject = _session.SelectedProject is not null && !_session.SelectedProject.IsNonProjectScope
                ? _session.SelectedProject
                : _session.ResolveProjectForDialog(_session.SelectedDialog);
            var projectKey = anchoredProject is not null && !anchoredProject.IsNonProjectScope ? anchoredProject.EffectiveFileKey : string.Empty;
            // A preload starts when the project key differs from the last preloaded one, or when
            // the task list is still empty. The call is not awaited, so this refresh uses whatever
            // tasks are already loaded.
            if (!string.IsNullOrWhiteSpace(projectKey) && (!string.Equals(_autocompleteTaskPreloadProjectKey, projectKey, StringComparison.OrdinalIgnoreCase) || _allTaskPickerTasks.Count == 0))
            {
                _ = PreloadProjectTasksForAutocompleteAsync(projectKey);
            }

            // The project's existing discussion task ids go to the filter together with the query.
            // The filter returns at most eight schedule tasks.
            var linkedThreadKeys = _session.GetExistingDiscussionTaskIdsForProject(projectKey);
            var remoteTasks = ScheduleTaskOption.FilterTasksTopN(
                _allTaskPickerTasks,
                ScheduleTaskFilterKind.All,
                q,
                linkedThreadKeys,
                8);

            foreach (var taskRow in remoteTasks)
            {
                results.Add(ComposerAutocompleteItem.FromTask(taskRow));
            }

            if (results.Count < 8)
            {
                foreach (var d in _session.FilteredDialogs)
                {
                    // Only project threads are added here. Direct messages and saved messages are
                    // excluded, and the query is matched against the title, the WBS and the task
                    // name.
                    if (d is null || d.IsDirectMessage || d.EffectiveIsSavedMessages) continue;

                    if (string.IsNullOrWhiteSpace(q) ||
                        d.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        d.Wbs.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        d.TaskName.Contains(q, StringComparison.OrdinalIgnoreCase))
                    {
                        // When the dialog has a WBS, the badge reads "WBS <wbs>". Otherwise the
                        // badge falls back to the badge title. The label uses the task name if one
                        // is set, else the display title.
                        var badge = string.IsNullOrWhiteSpace(d.Wbs) ? d.BadgeTitle : "WBS " + d.Wbs;
                        var label = string.IsNullOrWhiteSpace(d.TaskName) ? d.DisplayTitle : d.TaskName;
                        
                        // Skips a thread whose label already appears in the list, compared without
                        // case, so a thread does not repeat a schedule task of the same name.
                        if (results.Any(r => string.Equals(r.PrimaryText, label, StringComparison.OrdinalIgnoreCase))) continue;

                        // Inserts a bold bracketed link. For example, badge "WBS 1.2" and label
                        // "Pour slab" give "**[WBS 1.2 · Pour slab]** ".
                        results.Add(new ComposerAutocompleteItem
                        {
                            IsTask = true,
                            PrimaryText = label,
                            BadgeText = badge,
                            SecondaryText = "Discussion Thread",
                            RightPillText = string.IsNullOrWhiteSpace(d.Wbs) ? "Thread" : d.Wbs,
                            AvatarInitials = "#",
                            AvatarBrush = ThemePalette.CreateBrush("Evtarel.Soft.BlueBg"),
                            ReplacementMarkdown = "**[" + badge + " · " + label + "]** "
                        });
                    }

                    if (results.Count >= 8) break;
                }
            }
        }
        else if (ch == '/')
        {
            _taskAutocompleteDebounceTimer?.Stop();
            var sel = _session.SelectedDialog;
            // Project commands are offered only in threads that are neither direct messages nor
            // saved messages. General-thread commands also need IsGeneralThread. The user's export
            // permission is passed through to the command filter.
            var dialogSupportsSlash = sel is not null && !sel.IsDirectMessage && !DiscussDialogItem.IsSavedMessagesThreadKey(sel.ThreadId, sel.TaskId);
            var dialogSupportsGenSlash = dialogSupportsSlash && sel is not null && sel.IsGeneralThread;
            
            var slashCmds = DiscussSlashCommandService.FilterCommandsForDialog(
                q,
                dialogSupportsSlash,
                dialogSupportsGenSlash,
                _session.CanCurrentUserRunProjectExportCommands);
                
            foreach (var cmd in slashCmds)
            {
                results.Add(ComposerAutocompleteItem.FromActionCommand(cmd));
            }
            
            // The header says whether any project command matched or only templates remain.
            if (TxtComposerAutocompleteHeader is not null)
                TxtComposerAutocompleteHeader.Text = slashCmds.Count > 0 ? "PROJECT COMMANDS & TEMPLATES (/)" : "QUICK REPLY TEMPLATES (/)";

            // Every matching command is kept. Templates, at most eight from the filter, are then
            // appended only until the list reaches ten items.
            var templateRows = SlashTemplateService.FilterTemplates(q, 8);
            foreach (var template in templateRows)
            {
                if (results.Count >= 10) break;
                results.Add(ComposerAutocompleteItem.FromSlashTemplate(template));
            }
        }

        // The selected item is remembered by its primary text, and only while the popup is open.
        // After the list is rebuilt, the helper can keep the highlight on the same row.
        var previousPrimaryText = PopupComposerAutocomplete.IsOpen && LstComposerAutocomplete.SelectedItem is ComposerAutocompleteItem previouslySelectedItem
            ? previouslySelectedItem.PrimaryText
            : null;

        // The whole list is swapped in one replace call rather than item by item.
        _composerAutocompleteItems.ReplaceRange(results);

        if (_composerAutocompleteItems.Count == 0)
        {
            PopupComposerAutocomplete.IsOpen = false;
            return;
        }

        var preservedIndex = ComposerAutocompleteSelectionHelper.ResolveInitialOrPreservedIndex(_composerAutocompleteItems, previousPrimaryText);
        SetComposerAutocompleteSelectedIndex(preservedIndex);
        
        // The format bar is closed before the suggestion popup opens, so the two popups never show
        // together.
        if (PopupComposerFormatBar is not null && PopupComposerFormatBar.IsOpen)
            PopupComposerFormatBar.IsOpen = false;
            
        PopupComposerAutocomplete.IsOpen = true;
    }

    /// <summary>
    /// Each call restarts a 90 ms countdown. Typing "#abc" quickly therefore gives a single refresh
    /// 90 ms after the last key.
    /// </summary>
    private void ScheduleDebouncedHashAutocomplete()
    {
        // The timer is created once, on this window's dispatcher at Background priority, and
        // reused on every later call.
        _taskAutocompleteDebounceTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(90)
        };

        // Removing the handler before adding it keeps exactly one subscription, however often this
        // runs.
        _taskAutocompleteDebounceTimer.Tick -= OnTaskAutocompleteDebounceTimerTick;
        _taskAutocompleteDebounceTimer.Tick += OnTaskAutocompleteDebounceTimerTick;

        // Stopping before starting resets the elapsed time. A new keystroke always pushes the
        // pending refresh back by the full interval.
        _taskAutocompleteDebounceTimer.Stop();
        _taskAutocompleteDebounceTimer.Start();
    }

    private void OnTaskAutocompleteDebounceTimerTick(object? sender, EventArgs e)
    {
        _taskAutocompleteDebounceTimer?.Stop();
        // Sets the bypass so the refresh below searches tasks instead of scheduling another
        // debounce.
        _taskAutocompleteDebounceBypassOnce = true;
        UpdateComposerAutocompletePopup();
    }

    /// <summary>
    /// Fills the shared task list for the '#' popup, first from the session cache and then from the
    /// remote fetch if the list is still empty. Either source is applied only while the list is
    /// empty. After it is applied, the popup refreshes immediately through the bypass flag.
    /// </summary>
    private async Task PreloadProjectTasksForAutocompleteAsync(string projectKey)
    {
        if (string.IsNullOrWhiteSpace(projectKey)) return;
        // The key is stored before the first await. Refreshes that run during the load therefore
        // see this project as already requested, as long as the task list has items.
        _autocompleteTaskPreloadProjectKey = projectKey;

        try
        {
            var cachedTasks = await _session.GetCachedScheduleTasksAsync(projectKey);
            if (cachedTasks.Count > 0 && _allTaskPickerTasks.Count == 0)
            {
                _allTaskPickerTasks.Clear();
                _allTaskPickerTasks.AddRange(cachedTasks);
                _taskAutocompleteDebounceBypassOnce = true;
                UpdateComposerAutocompletePopup();
            }

            // The remote fetch runs only when the cache gave nothing. A failed or empty result
            // leaves the list unchanged.
            if (_allTaskPickerTasks.Count == 0)
            {
                var remoteResult = await _session.FetchRemoteScheduleTasksAsync(projectKey);
                if (remoteResult.Success && remoteResult.Tasks.Count > 0)
                {
                    _allTaskPickerTasks.Clear();
                    _allTaskPickerTasks.AddRange(remoteResult.Tasks);
                    _taskAutocompleteDebounceBypassOnce = true;
                    UpdateComposerAutocompletePopup();
                }
            }
        }
        catch {}
    }

    /// <summary>
    /// Returns true only when it consumed the key, so the caller can skip its own handling. It does
    /// nothing unless the popup is open with items and no modifier key is held, which leaves
    /// combinations such as Shift+Enter to the composer.
    /// </summary>
    internal bool TryHandleComposerAutocompleteKeyDown(KeyEventArgs e)
    {
        if (e.Handled) return false;
        if (PopupComposerAutocomplete is null || !PopupComposerAutocomplete.IsOpen || _composerAutocompleteItems.Count == 0) return false;
        if (Keyboard.Modifiers != ModifierKeys.None) return false;

        // WPF reports some keys as Key.System, with the real key in SystemKey, so that one is used
        // instead.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case Key.Down:
                StepComposerAutocompleteSelection(1);
                e.Handled = true;
                return true;
            case Key.Up:
                StepComposerAutocompleteSelection(-1);
                e.Handled = true;
                return true;
            case Key.Tab:
            case Key.Enter:
                // If nothing is selected or the replacement fails, Enter or Tab is left unhandled
                // and goes on to the composer's usual processing.
                if (CommitSelectedComposerAutocompleteItem())
                {
                    e.Handled = true;
                    return true;
                }
                return false;
            case Key.Escape:
                PopupComposerAutocomplete.IsOpen = false;
                TxtComposer?.Focus();
                e.Handled = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The helper may clamp or reject the requested index, so its result is what gets applied. The
    /// list scrolls only when that result is a valid row.
    /// </summary>
    private void SetComposerAutocompleteSelectedIndex(int index)
    {
        if (LstComposerAutocomplete is null) return;
        int resolved = ComposerAutocompleteSelectionHelper.ApplySelection(_composerAutocompleteItems, index);
        LstComposerAutocomplete.SelectedIndex = resolved;
        if (resolved >= 0 && resolved < _composerAutocompleteItems.Count)
        {
            LstComposerAutocomplete.ScrollIntoView(_composerAutocompleteItems[resolved]);
        }
    }

    private void StepComposerAutocompleteSelection(int delta)
    {
        if (_composerAutocompleteItems.Count == 0 || LstComposerAutocomplete is null) return;
        // The helper computes the next index from the current one, the item count and the step: +1
        // for Down, -1 for Up.
        int nextIdx = ComposerAutocompleteSelectionHelper.ComputeNextIndex(LstComposerAutocomplete.SelectedIndex, _composerAutocompleteItems.Count, delta);
        SetComposerAutocompleteSelectedIndex(nextIdx);
    }

    private bool CommitSelectedComposerAutocompleteItem()
    {
        return CommitComposerAutocompleteItem(LstComposerAutocomplete?.SelectedItem as ComposerAutocompleteItem);
    }

    /// <summary>
    /// Closes the popup first, then swaps the trigger token at the caret for the item's markdown.
    /// </summary>
    private bool CommitComposerAutocompleteItem(ComposerAutocompleteItem? item)
    {
        if (item is null || TxtComposer is null) return false;

        if (PopupComposerAutocomplete is not null) PopupComposerAutocomplete.IsOpen = false;

        // Setting the flag marks this edit as programmatic for the draft-typing logic. The finally
        // block always clears the flag, even if the replacement throws.
        _suppressComposerDraftTyping = true;
        bool success;
        try
        {
            success = TxtComposer.ReplaceActiveTriggerToken(item.ReplacementMarkdown);
        }
        finally
        {
            _suppressComposerDraftTyping = false;
        }

        if (success)
        {
            _composerAutocompleteItems.Clear();
            TxtComposer.Focus();
            // On success the items are cleared. The text-changed handler is then called directly
            // with a synthetic event, so the follow-up logic runs once for the inserted text.
            TxtComposer_TextChanged(TxtComposer, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
        }
        return success;
    }

    /// <summary>
    /// The row's Tag holds its item. Mouse-down only highlights the row, and marking the event
    /// handled keeps the list's own click handling out.
    /// </summary>
    private void ComposerAutocompleteItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ComposerAutocompleteItem item) return;
        var index = _composerAutocompleteItems.IndexOf(item);
        if (index >= 0) SetComposerAutocompleteSelectedIndex(index);
        e.Handled = true;
    }

    /// <summary>
    /// The commit happens on mouse-up, so a press only highlights the row and the release inserts
    /// it.
    /// </summary>
    private void ComposerAutocompleteItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ComposerAutocompleteItem item) return;
        e.Handled = true;
        CommitComposerAutocompleteItem(item);
    }

    /// <summary>
    /// Shows the run for the selected thread or hides the banner. The reveal animation plays only
    /// when animateReveal is set and either the banner was hidden or the run differs from the one
    /// last revealed.
    /// </summary>
    internal void RefreshSlashCommandBannerForActiveDialog(bool animateReveal = false)
    {
        if (PnlSlashCommandBanner is null) return;

        var threadId = _session.SelectedDialog?.ThreadId ?? string.Empty;
        // With no selected thread or no recorded run, the reveal key is cleared, so the next run's
        // banner animates again. The banner collapses, and the animation and elapsed timer are
        // updated for the hidden state.
        if (string.IsNullOrWhiteSpace(threadId) || !_slashCommandRuns.TryGet(threadId, out var run) || run is null)
        {
            _lastRevealedSlashCmdKey = string.Empty;
            PnlSlashCommandBanner.Visibility = Visibility.Collapsed;
            UpdateSlashCommandBannerAnimation(false);
            UpdateSlashCommandElapsedTimer();
            return;
        }

        // One timestamp is taken so the subtitle and the status badge describe the same instant.
        var now = DateTime.UtcNow;

        if (TxtSlashCmdToken is not null) TxtSlashCmdToken.Text = run.CommandToken;
        if (TxtSlashCmdTitle is not null) TxtSlashCmdTitle.Text = SlashCommandRunTracker.FormatTitle(run);
        if (TxtSlashCmdSubtitle is not null) TxtSlashCmdSubtitle.Text = SlashCommandRunTracker.FormatSubtitle(run, now);
        if (TxtSlashCmdStatusBadge is not null) TxtSlashCmdStatusBadge.Text = SlashCommandRunTracker.FormatStatusBadge(run, now);

        ApplySlashCommandBannerVisualPhase(run.Phase);

        var chromeChanged = PnlSlashCommandBanner.Visibility != Visibility.Visible;
        // The key joins the thread id and the run generation. If "t42:3" was already revealed, a
        // later refresh skips the animation, but a new run shown as "t42:4" animates again.
        var revealKey = $"{run.ThreadId}:{run.Generation}";
        if (chromeChanged)
        {
            PnlSlashCommandBanner.Visibility = Visibility.Visible;
        }

        if (animateReveal && (chromeChanged || !string.Equals(_lastRevealedSlashCmdKey, revealKey, StringComparison.Ordinal)))
        {
            _lastRevealedSlashCmdKey = revealKey;
            DiscussMotionHelper.AnimateRevealDown(PnlSlashCommandBanner, 6);
        }

        // The banner animation is on only while the run is processing. The elapsed timer is
        // updated on every refresh.
        UpdateSlashCommandBannerAnimation(run.Phase == SlashCommandRunPhase.Processing);
        UpdateSlashCommandElapsedTimer();
    }

    /// <summary>
    /// Maps the run phase to theme resource keys: green for Succeeded, red for Failed, and blue for
    /// every other phase. SetResourceReference keeps each brush bound to its key, so a theme change
    /// updates the banner without calling this again.
    /// </summary>
    private void ApplySlashCommandBannerVisualPhase(SlashCommandRunPhase phase)
    {
        if (PnlSlashCommandBanner is null) return;

        string borderKey, accentKey, wellBgKey, wellBorderKey, tokenBgKey, tokenBorderKey, tokenFgKey, statusIconKey;

        switch (phase)
        {
            case SlashCommandRunPhase.Succeeded:
                borderKey = "Evtarel.Border.GreenSoft";
                accentKey = "Evtarel.Accent.Green";
                wellBgKey = "Evtarel.Soft.GreenBg";
                wellBorderKey = "Evtarel.Border.GreenSoft";
                statusIconKey = "GeoCheck";
                tokenBgKey = "Evtarel.Soft.GreenBg";
                tokenBorderKey = "Evtarel.Border.GreenSoft";
                tokenFgKey = "Evtarel.Soft.GreenFg";
                break;
            case SlashCommandRunPhase.Failed:
                borderKey = "Evtarel.Border.RedSoft";
                accentKey = "Evtarel.Accent.Red";
                wellBgKey = "Evtarel.Soft.RedBg";
                wellBorderKey = "Evtarel.Soft.RedBorder";
                statusIconKey = "GeoClose";
                tokenBgKey = "Evtarel.Soft.RedBg";
                tokenBorderKey = "Evtarel.Soft.RedBorder";
                tokenFgKey = "Evtarel.Soft.RedFg";
                break;
            default:
                borderKey = "Evtarel.Border.BlueMedium";
                accentKey = "Evtarel.Accent.Blue";
                wellBgKey = "Evtarel.Soft.BlueBg";
                wellBorderKey = "Evtarel.Border.BlueSoft";
                statusIconKey = "GeoFileText";
                tokenBgKey = "Evtarel.Soft.BlueBg";
                tokenBorderKey = "Evtarel.Border.BlueMedium";
                tokenFgKey = "Evtarel.Accent.Blue";
                break;
        }

        PnlSlashCommandBanner.SetResourceReference(Border.BorderBrushProperty, borderKey);
        BdrSlashCmdAccentBar?.SetResourceReference(Border.BackgroundProperty, accentKey);
        BdrSlashCmdIconWell?.SetResourceReference(Border.BackgroundProperty, wellBgKey);
        BdrSlashCmdIconWell?.SetResourceReference(Border.BorderBrushProperty, wellBorderKey);

        BdrSlashCmdTokenPill?.SetResourceReference(Border.BackgroundProperty, tokenBgKey);
        BdrSlashCmdTokenPill?.SetResourceReference(Border.BorderBrushProperty, tokenBorderKey);
        TxtSlashCmdToken?.SetResourceReference(TextBlock.ForegroundProperty, tokenFgKey);

        BdrSlashCmdStatusPill?.SetResourceReference(Border.BackgroundProperty, tokenBgKey);
        BdrSlashCmdStatusPill?.SetResourceReference(Border.BorderBrushProperty, tokenBorderKey);
        DotSlashCmdPulse?.SetResourceReference(Shape.FillProperty, accentKey);
        TxtSlashCmdStatusBadge?.SetResourceReference(TextBlock.ForegroundProperty, tokenFgKey);

        if (PathSlashCmdIcon is not null)
        {
            // The icon geometry changes only when the resource exists and is a Geometry. Otherwise
            // the previous icon stays. A succeeded run draws its stroke in a separate green text
            // brush.
            if (TryFindResource(statusIconKey) is Geometry geo)
                PathSlashCmdIcon.Data = geo;
            PathSlashCmdIcon.SetResourceReference(Shape.StrokeProperty, phase == SlashCommandRunPhase.Succeeded ? "Evtarel.Accent.GreenText" : accentKey);
        }

        // The spinner shows only while processing. The dismiss button is hidden during processing
        // and shown in every other phase.
        var isProcessing = phase == SlashCommandRunPhase.Processing;
        if (EllipseSlashCmdTrack is not null)
            EllipseSlashCmdTrack.Visibility = isProcessing ? Visibility.Visible : Visibility.Collapsed;
        if (PathSlashCmdSpinnerArc is not null)
            PathSlashCmdSpinnerArc.Visibility = isProcessing ? Visibility.Visible : Visibility.Collapsed;
        if (BtnDismissSlashCommandBanner is not null)
            BtnDismissSlashCommandBanner.Visibility = isProcessing ? Visibility.Collapsed : Visibility.Visible;

        if (BdrSlashCmdProgressTrack is not null && BdrSlashCmdProgressFill is not null)
        {
            // A failed run hides the progress track entirely.
            if (phase == SlashCommandRunPhase.Failed)
            {
                BdrSlashCmdProgressTrack.Visibility = Visibility.Collapsed;
            }
            else if (phase == SlashCommandRunPhase.Succeeded)
            {
                BdrSlashCmdProgressTrack.Visibility = Visibility.Visible;
                BdrSlashCmdProgressTrack.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
                BdrSlashCmdProgressFill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Accent.Green");
                BdrSlashCmdProgressFill.HorizontalAlignment = HorizontalAlignment.Stretch;
                BdrSlashCmdProgressFill.Width = double.NaN;
                if (SlashCmdProgressTranslate is not null)
                {
                    // Passing null removes any running X animation. Without this, the animated
                    // value would override the reset to 0 and the full-width fill would stay
                    // shifted.
                    SlashCmdProgressTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                    SlashCmdProgressTranslate.X = 0;
                }
            }
            else
            {
                // In any other phase, a fixed 116-wide segment sits at the left on a blue track,
                // rather than a fill stretched across the track.
                BdrSlashCmdProgressTrack.Visibility = Visibility.Visible;
                BdrSlashCmdProgressTrack.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueAltBg");
                BdrSlashCmdProgressFill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Accent.Blue");
                BdrSlashCmdProgressFill.HorizontalAlignment = HorizontalAlignment.Left;
                BdrSlashCmdProgressFill.Width = 116;
            }
        }
    }
}
