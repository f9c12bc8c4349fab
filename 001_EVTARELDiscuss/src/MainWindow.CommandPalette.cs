/*
 * Handles the command palette's keys and clicks, and runs the entry the user picks. The search box
 * key handler moves the selection, cycles the category tabs with Tab and Shift+Tab, and on Enter
 * runs the selected entry. If the query or category changed since the last applied refresh, Enter
 * refreshes the list first and runs the entry only if the text is still the same. Running an entry
 * always closes the palette first, then acts by entry kind. A dialog may need a project switch
 * before it is selected, and a message goes through a dialog switch and then a jump to the message
 * id. Async work goes through RunUiAsync, tagged with the caller's name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    internal void TxtCommandPaletteSearch_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key handled here sets e.Handled, so the search box never sees Escape, the arrows,
        // Tab or Enter.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseCommandPaletteModal();
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            // The count guard keeps the arrows inert on an empty list; the index passed on may be
            // one past either end, and SetCommandPaletteSelectedIndex receives it as is.
            if (_commandPaletteItems.Count > 0)
            {
                SetCommandPaletteSelectedIndex(_commandPaletteSelectedIndex + 1);
            }

            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            if (_commandPaletteItems.Count > 0)
            {
                SetCommandPaletteSelectedIndex(_commandPaletteSelectedIndex - 1);
            }

            return;
        }

        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            // The category is matched case-insensitively against CommandPaletteCategories.
            var idx = Array.FindIndex(CommandPaletteCategories, c => string.Equals(c, _commandPaletteCategory, StringComparison.OrdinalIgnoreCase));
            var dir = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
            // Adding Length keeps the dividend non-negative, because C# % keeps the sign of the
            // left operand. With 4 categories, Tab at index 3 gives (3+1+4)%4 = 0 and Shift+Tab at
            // index 0 gives (0-1+4)%4 = 3. An unknown current category (idx -1) jumps to index 0
            // in either direction.
            var nextIdx = idx < 0 ? 0 : (idx + dir + CommandPaletteCategories.Length) % CommandPaletteCategories.Length;
            _commandPaletteCategory = CommandPaletteCategories[nextIdx];
            UpdateCommandPaletteCategoryTabsUi();
            // The refresh is not awaited, so the key handler returns at once and the list updates
            // later.
            RunUiAsync(() => RefreshCommandPaletteResultsAsync(false), nameof(TxtCommandPaletteSearch_PreviewKeyDown));
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            var curQuery = _commandPaletteOverlayControl?.TxtCommandPaletteSearch.Text ?? string.Empty;
            var curCat = _commandPaletteCategory;
            // Compares the live text and category with what the last refresh applied. This stops
            // Enter from running an entry of a list that was built for an older query.
            if (!string.Equals(curQuery, _commandPaletteAppliedQuery, StringComparison.Ordinal)
                || !string.Equals(curCat, _commandPaletteAppliedCategory, StringComparison.Ordinal))
            {
                RunUiAsync(async () =>
                {
                    await RefreshCommandPaletteResultsAsync(false);
                    // The palette may have been closed while the refresh was awaited, and then
                    // nothing runs.
                    if (!IsCommandPaletteOverlayOpen || _commandPaletteOverlayControl == null)
                    {
                        return;
                    }

                    // If the user kept typing during the refresh, the new list no longer matches
                    // curQuery, so nothing is run.
                    if (!string.Equals(
                            _commandPaletteOverlayControl.TxtCommandPaletteSearch.Text ?? string.Empty,
                            curQuery,
                            StringComparison.Ordinal))
                    {
                        return;
                    }

                    // The entry at the selected index after the refresh is run; an out-of-range
                    // index, such as on an empty result, runs nothing.
                    if (_commandPaletteSelectedIndex >= 0 && _commandPaletteSelectedIndex < _commandPaletteItems.Count)
                    {
                        var first = _commandPaletteItems[_commandPaletteSelectedIndex];
                        await ExecuteCommandPaletteItemAsync(first);
                    }
                }, nameof(TxtCommandPaletteSearch_PreviewKeyDown));
                return;
            }

            // Query and category are unchanged, so the current list is valid and the selected
            // entry runs without a refresh.
            if (_commandPaletteSelectedIndex >= 0 && _commandPaletteSelectedIndex < _commandPaletteItems.Count)
            {
                var selectedItem = _commandPaletteItems[_commandPaletteSelectedIndex];
                RunUiAsync(() => ExecuteCommandPaletteItemAsync(selectedItem), nameof(TxtCommandPaletteSearch_PreviewKeyDown));
            }
        }
    }

    internal void CommandPaletteItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled even when the sender's Tag is not a palette item.
        e.Handled = true;
        if (sender is FrameworkElement fe && fe.Tag is CommandPaletteItem item)
        {
            RunUiAsync(() => ExecuteCommandPaletteItemAsync(item), nameof(CommandPaletteItem_MouseLeftButtonUp));
        }
    }

    internal async Task ExecuteCommandPaletteItemAsync(CommandPaletteItem item)
    {
        if (item == null)
        {
            return;
        }

        // The palette closes for every kind, even when the payload does not match and no action
        // follows.
        CloseCommandPaletteModal();
        // Any entry except an action (the settings commands are actions) also closes an open download settings modal.
        if (item.Kind != CommandPaletteItemKind.Action && IsDownloadSettingsOverlayOpen)
        {
            CloseDownloadSettingsModal(false);
        }

        switch (item.Kind)
        {
            case CommandPaletteItemKind.SavedMessages:
                await _session.OpenSavedMessagesAsync();
                break;

            case CommandPaletteItemKind.Dialog:
                if (item.Payload is DiscussDialogItem dlg)
                {
                    await NavigateToDialogAcrossProjectsAsync(dlg);
                }

                break;

            case CommandPaletteItemKind.Person:
                if (item.Payload is DiscussTeamMember person)
                {
                    await _session.OpenOrCreateDirectMessageAsync(person);
                }

                break;

            case CommandPaletteItemKind.Project:
                if (item.Payload is DiscussProjectItem proj)
                {
                    await _session.SwitchProjectAsync(proj);
                }

                break;

            case CommandPaletteItemKind.Task:
                // A Task payload is a tuple: its string goes first to ActivateOrSelectTaskAsync,
                // followed by the option's Id, Wbs and Name.
                if (item.Payload is ValueTuple<string, ScheduleTaskOption> pair)
                {
                    await _session.ActivateOrSelectTaskAsync(pair.Item1, pair.Item2.Id, pair.Item2.Wbs, pair.Item2.Name, null, true);
                }

                break;

            case CommandPaletteItemKind.Bookmark:
            case CommandPaletteItemKind.Message:
                // Bookmarks and messages share one path; a hit without a Message is ignored.
                if (item.Payload is DiscussSearchMessageHit hit && hit.Message != null)
                {
                    await JumpToGlobalSearchMessageHitAsync(hit);
                }

                break;

            case CommandPaletteItemKind.Action:
                // Action ids are matched exactly; an id not listed here does nothing beyond
                // closing the palette.
                switch (item.Id)
                {
                    case "act:toggle_theme":
                        // The reveal animation starts from whichever sidebar button is visible in
                        // the current rail mode.
                        ThemeManager.ToggleLightNight(GetRevealOriginForElement(IsCompactSidebarRail ? BtnExpandSidebarRail : BtnHamburgerMenu));
                        break;
                    case "act:toggle_compact_rail":
                        ToggleCompactSidebarRailFromUi();
                        break;
                    case "act:toggle_focus_mode":
                        ToggleFocusModeQuickFromUi();
                        break;
                    case "act:auto_translate":
                        if (_session.SelectedDialog != null)
                        {
                            HeaderCtxAutoTranslate_Click(this, new RoutedEventArgs());
                        }

                        break;
                    case "act:translate_latest":
                        await TriggerKeyboardInstantTranslateAsync();
                        break;
                    case "act:ai_catchup":
                        if (_session.SelectedDialog != null)
                        {
                            OpenThreadCatchUpModal();
                        }

                        break;
                    case "act:next_unread":
                        {
                            // A null result means there is no unread chat; otherwise the sidebar
                            // selection and header are synced to the newly selected dialog.
                            var next = await _session.SelectStrictNextUnreadDialogAsync(1);
                            if (next == null)
                            {
                                ShowChatToast("All caught up — no unread chats");
                            }
                            else
                            {
                                SyncDialogListSelection();
                                UpdateHeaderFromSession();
                            }

                            break;
                        }
                    case "act:shortcuts":
                        OpenKeyboardShortcutsModal();
                        break;
                    case "act:toggle_mute":
                        if (_session.SelectedDialog != null)
                        {
                            // Reads the current mute state and writes its opposite, so the toast
                            // reports the new state.
                            var nextMute = !_session.IsThreadMuted(_session.SelectedDialog.ThreadId);
                            await _session.SetThreadMutedAsync(_session.SelectedDialog.ThreadId, nextMute);
                            ShowChatToast(nextMute ? "Notifications muted for this chat" : "Notifications unmuted");
                        }

                        break;
                    case "act:thread_search":
                        if (_session.SelectedDialog != null)
                        {
                            OpenThreadSearchPanel();
                        }

                        break;
                    case "act:jump_date":
                        if (_session.SelectedDialog != null)
                        {
                            OpenTelegramCalendarPopup(LstMessages, null, null);
                        }

                        break;
                    case "act:task_picker":
                        // The task picker opens only for a real project, not for the non-project
                        // scope.
                        if (_session.SelectedProject != null && !_session.SelectedProject.IsNonProjectScope)
                        {
                            OpenTaskPickerModal();
                        }

                        break;
                    case "act:today_tasks":
                        ToggleTodayTasksDrawerFromUi();
                        break;
                    case "act:weekly_progress":
                        ToggleWeeklyProgressDrawerFromUi();
                        break;
                    case "act:scurve_studio":
                        OpenSCurveStudioFromUi();
                        break;
                    case "act:reminders_drawer":
                        ToggleRemindersDrawerFromUi();
                        break;
                    case "act:todo_workspace":
                        OpenTodoWorkspace();
                        break;
                    case "act:todo_new":
                        OpenQuickCreateTodoFromUi();
                        break;
                    case "act:voice_call":
                        // Calls need a selected chat that is not Saved Messages.
                        if (_session.SelectedDialog != null && !_session.SelectedDialog.EffectiveIsSavedMessages)
                        {
                            BtnHeaderCall_Click(this, new RoutedEventArgs());
                        }

                        break;
                    case "act:video_call":
                        if (_session.SelectedDialog != null && !_session.SelectedDialog.EffectiveIsSavedMessages)
                        {
                            BtnHeaderVideo_Click(this, new RoutedEventArgs());
                        }

                        break;
                    case "act:audio_settings":
                        OpenAudioSettingsModal();
                        break;
                    case "act:settings":
                        OpenDownloadSettingsModal();
                        break;
                }

                break;
        }
    }

    /// <summary>
    /// Turns a message search hit into a global search result, switches to or creates its dialog,
    /// then scrolls to the message.
    /// </summary>
    private async Task JumpToGlobalSearchMessageHitAsync(DiscussSearchMessageHit hit)
    {
        if (hit?.Message == null)
        {
            return;
        }

        // The jump depth rises for the whole jump and falls in finally, so it is restored even if
        // the switch or the jump throws. The > 0 guard keeps it from going negative.
        _activeMessageJumpDepth++;
        try
        {
            var tid = !string.IsNullOrWhiteSpace(hit.Message.ThreadId)
                ? hit.Message.ThreadId
                : string.Empty;
            // Builds a GlobalSearchResultItem so that palette hits use the same dialog switch as
            // global search; PeerName goes into PeerUsername.
            var item = new GlobalSearchResultItem
            {
                Kind = GlobalSearchResultItemKind.Message,
                Message = hit.Message,
                ThreadId = tid,
                ProjectFile = hit.ProjectFile,
                TaskId = hit.TaskId,
                TaskName = hit.TaskName,
                Wbs = hit.Wbs,
                IsDirectMessage = hit.IsDirectMessage,
                PeerUsername = hit.PeerName
            };

            var switched = await _session.SwitchToOrCreateDialogForGlobalHitAsync(item);
            SyncDialogListSelection();
            UpdateHeaderFromSession();
            // The scroll jump happens only when the switch reports success and the message has a
            // positive id.
            if (switched && hit.Message.Id > 0)
            {
                // Uses the thread id of the dialog now selected, which may be a dialog just
                // created by the switch, and falls back to the hit's thread id.
                var targetThreadId = !string.IsNullOrWhiteSpace(_session.SelectedDialog?.ThreadId)
                    ? _session.SelectedDialog!.ThreadId
                    : tid;
                // A CreatedAt of 0 or less gives no time anchor to the jump.
                var anchorTicks = hit.Message.CreatedAt > 0 ? hit.Message.CreatedAt : (long?)null;
                await JumpToMessageByIdAsync(hit.Message.Id, targetThreadId, anchorTicks);
            }
        }
        finally
        {
            if (_activeMessageJumpDepth > 0)
            {
                _activeMessageJumpDepth--;
            }
        }
    }

    /// <summary>
    /// Switches to the project that owns the dialog when needed, then selects the dialog.
    /// </summary>
    private async Task NavigateToDialogAcrossProjectsAsync(DiscussDialogItem dlg)
    {
        // Direct messages belong to the non-project scope. The project switches only when that
        // scope exists and is not already selected.
        if (dlg.EffectiveIsDirectMessage)
        {
            var nonProject = _session.Projects.FirstOrDefault(p => p.IsNonProjectScope);
            if (nonProject != null && (_session.SelectedProject == null || !_session.SelectedProject.IsNonProjectScope))
            {
                await _session.SwitchProjectAsync(nonProject);
            }
        }
        else if (!string.IsNullOrWhiteSpace(dlg.ProjectFile))
        {
            var proj = _session.ResolveProjectForDialog(dlg);
            // Switches only when the resolved project is a different instance from the selected
            // one.
            if (proj != null && !ReferenceEquals(_session.SelectedProject, proj))
            {
                await _session.SwitchProjectAsync(proj);
            }
        }

        // After a project switch the sidebar holds its own dialog instances, so the one with the
        // same thread id (ignoring case) is preferred. The passed item is used only when none
        // matches.
        var target = _session.FilteredDialogs.FirstOrDefault(d =>
                         string.Equals(d.ThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase))
                     ?? dlg;
        await _session.SelectDialogAsync(target);
    }
}
