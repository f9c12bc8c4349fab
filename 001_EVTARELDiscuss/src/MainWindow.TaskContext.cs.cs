/*
 * Runs the chat window's confirmation modals and its task checklist overlay. The clear-history and
 * delete-chat flows work the same way. They read the dialog stored when their modal opened and
 * block repeat clicks with a busy flag. They then call the session, and on success they close the
 * modal, reset scroll state for that thread and refresh only the overlays that are visible. The
 * risky-file and generic confirm modals also keep pending state (a path and source, or a
 * callback), which their buttons copy before closing the modal, because closing clears it. The
 * checklist overlay control is built once and wired to toasts, badge updates and posting to chat,
 * and every posting path re-checks the session generation after each await so it can drop stale
 * results.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------------
        // CLEAR CHAT HISTORY SPECIFIC EVENTS
        // ---------------------------------------------------------------
        internal void BtnConfirmClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is stored when the clear-history modal opens, so null means nothing is
            // pending; the busy flag ignores further clicks while a clear is running.
            var dialog = _pendingClearDialog;
            if (dialog == null || _isClearHistoryBusy) return;

            bool isSaved = dialog.EffectiveIsSavedMessages;
            // Clearing for everyone needs three things: a chat that is not Saved Messages, the
            // ticked checkbox, and the session's permission. A ticked box on Saved Messages still
            // gives false, so that clear is always personal.
            bool forEveryone = !isSaved && _clearForEveryoneChecked && _session.CanClearHistoryForEveryone(dialog);

            RunUiAsync(async () =>
            {
                // The flag is checked again at the start of the async body, so only one clear can
                // run even if two bodies start; this early return sits outside the try and leaves
                // the flags untouched.
                if (_isClearHistoryBusy) return;
                _isClearHistoryBusy = true;
                SetClearHistoryModalBusy(true);
                try
                {
                    var (ok, errorMessage) = await _session.ClearThreadHistoryAsync(dialog, forEveryone);
                    if (!ok)
                    {
                        // On failure the modal stays open and the finally re-enables it for a
                        // retry; a blank server message falls back to the generic text.
                        ShowChatToast(string.IsNullOrWhiteSpace(errorMessage)
                            ? "Could not clear chat history."
                            : errorMessage, true);
                        return;
                    }

                    // The modal closes only after the session reports success; the finally below
                    // then resets busy state on the closed modal.
                    CloseClearHistoryModal(true);

                    // Reset local scroll/load state for that thread
                    _scrollTracker.ResetForThread(dialog.ThreadId);
                    // The thread's scroll state was just reset, so the floating scroll button is
                    // recomputed from it.
                    UpdateFloatingScrollButtonUi();

                    // The info overlay and search panel may show content from the cleared thread,
                    // so each is refreshed, but only while it is visible.
                    if (IsChatInfoOverlayOpen)
                        RefreshChatInfoOverlayContent();

                    if (PnlThreadSearch.Visibility == Visibility.Visible)
                        RefreshThreadSearchResults();

                    // The toast picks the same scope as the request: Saved Messages first, then
                    // everyone, then only this user.
                    ShowChatToast(
                        isSaved
                            ? "Saved Messages cleared"
                            : forEveryone
                                ? "Chat history cleared for everyone"
                                : "Chat history cleared for you",
                        false);
                }
                finally
                {
                    // This runs after success, failure or an exception, so the buttons are always
                    // re-enabled and a later clear is not blocked.
                    _isClearHistoryBusy = false;
                    SetClearHistoryModalBusy(false);
                }
            }, nameof(BtnConfirmClearHistory_Click));
        }

        // ---------------------------------------------------------------
        // CHAT DELETION SHARED LOGIC
        // ---------------------------------------------------------------
        private void OpenDeleteChatModal(DiscussDialogItem dialog)
        {
            // Builds or reuses the shared overlay and stores the dialog, which the delete buttons
            // and SetDeleteChatModalBusy read later.
            var ov = EnsureConfirmationModalsOverlay();
            _pendingDeleteChatDialog = dialog;
            bool isSaved = dialog.EffectiveIsSavedMessages;
            // Same rule as clearing: the everyone option is never offered for Saved Messages.
            bool canEveryone = !isSaved && _session.CanClearHistoryForEveryone(dialog);

            // Setup Copy
            ov.TxtDeleteChatTitle.Text = isSaved ? "Delete Saved Messages" : "Delete chat";
            // Direct messages are worded "with" the other person and group threads "in" the thread
            // title.
            ov.TxtDeleteChatSubtitle.Text = isSaved
                ? "Are you sure you want to delete all your saved messages and remove this chat from your list?"
                : dialog.IsDirectMessage
                    ? $"Permanently delete this conversation with {dialog.DisplayTitle}?"
                    : $"Permanently delete this conversation in {dialog.DisplayTitle}?";

            // Setup Avatar
            ov.BorderDeleteChatAvatar.Background = dialog.AvatarBackgroundBrush;
            ov.TxtDeleteChatInitials.Text = dialog.AvatarInitials;
            ov.TxtDeleteChatName.Text = dialog.DisplayTitle;
            ov.TxtDeleteChatBadge.Text = dialog.BadgeTitle;
            try
            {
                // Badge colours arrive as hex strings; a value the converter cannot parse throws,
                // and the catch keeps the XAML colours.
                var bgColor = (Color)ColorConverter.ConvertFromString(dialog.BadgeBackgroundHex);
                var fgColor = (Color)ColorConverter.ConvertFromString(dialog.BadgeForegroundHex);
                // Frozen brushes are read-only, so WPF skips change tracking for them.
                var bgBrush = new SolidColorBrush(bgColor); bgBrush.Freeze();
                var fgBrush = new SolidColorBrush(fgColor); fgBrush.Freeze();
                ov.BdgDeleteChatScope.Background = bgBrush;
                ov.TxtDeleteChatBadge.Foreground = fgBrush;
            }
            catch { /* leave defaults from XAML */ }

            // Setup Buttons visibility and copy
            if (isSaved)
            {
                // Saved Messages uses the everyone button as its only delete button;
                // SetDeleteChatModalBusy gives it the "Delete Saved Messages" label.
                ov.BtnDeleteChatForEveryone.Visibility = Visibility.Visible;
                ov.BtnDeleteChatForMe.Visibility = Visibility.Collapsed;
                ov.TxtDeleteChatScopeHint.Text = "All saved notes, media, and bookmarks will be permanently deleted from your cloud storage across all devices. This action cannot be undone. You can reopen Saved Messages anytime from the menu or by forwarding a message.";
            }
            else
            {
                // For other chats "Delete for me" is always shown, and "for everyone" only when
                // the session allows it.
                ov.BtnDeleteChatForEveryone.Visibility = canEveryone ? Visibility.Visible : Visibility.Collapsed;
                ov.BtnDeleteChatForMe.Visibility = Visibility.Visible;
                ov.TxtDeleteChatScopeHint.Text = canEveryone
                    ? (dialog.IsDirectMessage
                        ? $"Choose whether to delete this entire chat for both you and {dialog.DisplayTitle}, or only from your view."
                        : "Choose whether to delete this chat for all project members or only from your view.")
                    : "This chat will be deleted from your view. Other project members keep their copy.";
            }

            // Sets the idle labels, which depend on the dialog stored above, so this call must
            // come after _pendingDeleteChatDialog is assigned.
            SetDeleteChatModalBusy(false);
            ov.DeleteChatOverlay.Visibility = Visibility.Visible;
            EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateModalOpen(ov.DeleteChatCard, ov.DeleteChatOverlay, 8);
            SyncConfirmationModalsHostVisibility();

            // Focus is queued at Input priority because a control that is not yet visible cannot
            // take focus; the default focus goes to Cancel rather than a delete button.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                try { ov.BtnCancelDeleteChat?.Focus(); } catch { }
            }));
        }

        /// <summary>
        /// While a delete runs, cancel and backdrop clicks do nothing; only the success path passes
        /// force to close anyway.
        /// </summary>
        private void CloseDeleteChatModal(bool force = false)
        {
            if (_isDeleteChatBusy && !force) return;
            _pendingDeleteChatDialog = null;
            // The overlay control may not exist yet, so null is tolerated and host visibility is
            // still synced.
            var ov = _confirmationModalsOverlayControl;
            if (ov != null && ov.DeleteChatOverlay.Visibility != Visibility.Collapsed)
            {
                EVTAREL.Discuss.Services.DiscussMotionHelper.ResetMotionState(ov.DeleteChatCard, ov.DeleteChatOverlay);
                ov.DeleteChatOverlay.Visibility = Visibility.Collapsed;
            }
            SyncConfirmationModalsHostVisibility();
        }

        /// <summary>
        /// Busy mode disables all three buttons and puts progress text on the button that was
        /// pressed; idle mode restores both labels.
        /// </summary>
        private void SetDeleteChatModalBusy(bool isBusy, bool deletingForEveryone = false)
        {
            var ov = _confirmationModalsOverlayControl;
            if (ov == null) return;
            var dialog = _pendingDeleteChatDialog;
            // Reads the pending dialog, so once CloseDeleteChatModal has set it to null, the idle
            // labels fall back to "Delete for everyone" and "Delete for me".
            bool isSaved = dialog?.EffectiveIsSavedMessages == true;

            ov.BtnDeleteChatForEveryone.IsEnabled = !isBusy;
            ov.BtnDeleteChatForMe.IsEnabled = !isBusy;
            ov.BtnCancelDeleteChat.IsEnabled = !isBusy;

            if (isBusy)
            {
                // Saved Messages shows progress on the everyone button whatever the flag says,
                // because that is its only delete button.
                if (isSaved)
                    ov.TxtDeleteChatForEveryoneLabel.Text = "Deleting...";
                else if (deletingForEveryone)
                    ov.TxtDeleteChatForEveryoneLabel.Text = "Deleting for everyone...";
                else
                    ov.TxtDeleteChatForMeLabel.Text = "Deleting for me...";
            }
            else
            {
                ov.TxtDeleteChatForEveryoneLabel.Text =
                    isSaved
                        ? "Delete Saved Messages"
                        : dialog?.IsDirectMessage == true
                            ? $"Delete for everyone (also for {dialog.DisplayTitle})"
                            : "Delete for everyone";
                ov.TxtDeleteChatForMeLabel.Text = "Delete for me";
            }
        }

        /// <summary>
        /// Follows the clear-history flow: check the pending dialog, set busy, call the session,
        /// and on success close the modal and resync dependent UI.
        /// </summary>
        private async Task ExecuteDeleteChatAsync(bool deleteForEveryone)
        {
            var dialog = _pendingDeleteChatDialog;
            if (dialog == null || _isDeleteChatBusy) return;

            bool isSaved = dialog.EffectiveIsSavedMessages;
            // The button's request is checked again against the session rule, so "for everyone" on
            // a chat that does not allow it only deletes it for this user.
            bool forEveryone = !isSaved && deleteForEveryone && _session.CanClearHistoryForEveryone(dialog);

            _isDeleteChatBusy = true;
            // The second argument chooses which button shows progress; Saved Messages counts as
            // the everyone button.
            SetDeleteChatModalBusy(true, isSaved || forEveryone);

            try
            {
                var (ok, errorMessage) = await _session.DeleteThreadChatAsync(dialog, forEveryone);
                if (!ok)
                {
                    ShowChatToast(string.IsNullOrWhiteSpace(errorMessage)
                        ? "Could not delete chat."
                        : errorMessage, true);
                    return;
                }

                // Forced, because _isDeleteChatBusy is still true here and a plain close would
                // return early.
                CloseDeleteChatModal(true);

                // Reset layout state
                _scrollTracker.ResetForThread(dialog.ThreadId);
                // The deleted chat may have been the selected one, so list selection and the
                // header are rebuilt from session state.
                SyncDialogListSelection();
                UpdateHeaderFromSession();
                UpdateFloatingScrollButtonUi();

                if (IsChatInfoOverlayOpen)
                {
                    // When no dialog is left selected, the info overlay has nothing to show, so it
                    // closes instead of refreshing.
                    if (_session.SelectedDialog == null)
                        CloseChatInfoOverlay();
                    else
                        RefreshChatInfoOverlayContent();
                }

                if (PnlThreadSearch.Visibility == Visibility.Visible)
                {
                    // The search panel is refreshed only if the deleted thread is still selected
                    // (ids compared case-insensitively); otherwise its results belong to another
                    // thread, or no thread, so it closes.
                    if (_session.SelectedDialog == null ||
                        !string.Equals(_session.SelectedDialog.ThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
                    {
                        CloseThreadSearchPanel();
                    }
                    else
                    {
                        RefreshThreadSearchResults();
                    }
                }

                ShowChatToast(
                    isSaved
                        ? "Saved Messages deleted"
                        : forEveryone
                            ? $"Chat with {dialog.DisplayTitle} deleted for everyone"
                            : $"Chat with {dialog.DisplayTitle} deleted for you",
                    false);
            }
            finally
            {
                // This also runs after success; by then the pending dialog is null, so the labels
                // reset to the generic wording.
                _isDeleteChatBusy = false;
                SetDeleteChatModalBusy(false);
            }
        }

        // Delete Chat Modal UI Events
        internal void BtnDeleteChatForEveryone_Click(object sender, RoutedEventArgs e)
        {
            // Both delete buttons share one method; the flag is only a request, which
            // ExecuteDeleteChatAsync may narrow to "for me".
            RunUiAsync(() => ExecuteDeleteChatAsync(deleteForEveryone: true), nameof(BtnDeleteChatForEveryone_Click));
        }

        internal void BtnDeleteChatForMe_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => ExecuteDeleteChatAsync(deleteForEveryone: false), nameof(BtnDeleteChatForMe_Click));
        }

        internal void BtnCancelDeleteChat_Click(object sender, RoutedEventArgs e)
        {
            CloseDeleteChatModal();
        }

        internal void DeleteChatBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the dimmed backdrop counts as cancel and is ignored while a delete is
            // running.
            CloseDeleteChatModal();
        }

        internal void DeleteChatCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops clicks inside the card from bubbling up to the
            // backdrop handler and closing the modal.
            e.Handled = true;
        }

        // ---------------------------------------------------------------
        // RISKY FILE OPEN SPECIF EVENTS
        // ---------------------------------------------------------------
        private void OpenRiskyFileOpenModal(string fullPath, bool isExternalSavedFile, string sourceMediaUrl)
        {
            // Keeps the path, external flag and source URL so the confirm buttons can still use
            // them after the modal has hidden itself.
            var ov = EnsureConfirmationModalsOverlay();
            _pendingRiskyOpenPath = fullPath;
            _pendingRiskyOpenIsExternal = isExternalSavedFile;
            _pendingRiskyOpenSourceUrl = sourceMediaUrl;

            var fileName = Path.GetFileName(fullPath);
            // GetExtension keeps the dot, so "report.xlsm" shows ".XLSM" in the hint; a file
            // without an extension gets the neutral hint.
            var ext = (Path.GetExtension(fullPath) ?? string.Empty).ToUpperInvariant();
            ov.TxtRiskyFileName.Text = fileName;
            ov.TxtRiskyFileExtHint.Text = string.IsNullOrEmpty(ext)
                ? "Confirm before opening this file."
                : $"Opening a {ext} file may invoke macros, archives, or viewers.";

            ov.RiskyFileOpenOverlay.Visibility = Visibility.Visible;
            EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateModalOpen(ov.RiskyFileOpenCard, ov.RiskyFileOpenOverlay, 8);
            SyncConfirmationModalsHostVisibility();

            // Focus is queued until the overlay can take it and lands on Cancel.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                try { ov.BtnRiskyFileCancel?.Focus(); } catch { }
            }));
        }

        private void CloseRiskyFileOpenModal()
        {
            // The pending values are cleared first, so every handler must copy them before calling
            // this.
            _pendingRiskyOpenPath = null;
            _pendingRiskyOpenSourceUrl = null;
            _pendingRiskyOpenIsExternal = false;
            var ov = _confirmationModalsOverlayControl;
            if (ov != null && ov.RiskyFileOpenOverlay.Visibility != Visibility.Collapsed)
            {
                EVTAREL.Discuss.Services.DiscussMotionHelper.ResetMotionState(ov.RiskyFileOpenCard, ov.RiskyFileOpenOverlay);
                ov.RiskyFileOpenOverlay.Visibility = Visibility.Collapsed;
                SyncConfirmationModalsHostVisibility();
            }
        }

        internal void BtnRiskyFileOpenAnyway_Click(object sender, RoutedEventArgs e)
        {
            // The pending values are copied before closing, because closing sets them to null.
            var path = _pendingRiskyOpenPath;
            var ext = _pendingRiskyOpenIsExternal;
            var source = _pendingRiskyOpenSourceUrl;
            CloseRiskyFileOpenModal();
            // The file is checked again at click time because it may have moved or been deleted
            // while the modal was open; a missing file just closes the modal.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                LaunchVerifiedAttachmentShell(path, ext, source);
            }
        }

        internal void BtnRiskyFileShowFolder_Click(object sender, RoutedEventArgs e)
        {
            // The path is copied for the same reason: closing clears it.
            var path = _pendingRiskyOpenPath;
            CloseRiskyFileOpenModal();
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                OpenAttachmentFolderAndSelect(path);
            }
        }

        internal void BtnRiskyFileCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseRiskyFileOpenModal();
        }

        internal void RiskyFileOpenBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseRiskyFileOpenModal();
        }

        internal void RiskyFileOpenCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        // ---------------------------------------------------------------
        // SHARED TASK CHECKLIST CONTROLLER LOGIC (EXTRACED)
        // ---------------------------------------------------------------
        internal void ShowLuxuryConfirmModal(string title, string body, string confirmLabel, System.Action onConfirm, string cancelLabel = "Cancel", bool isDestructive = false)
        {
            // Only one callback can be pending; opening the modal again replaces the previous one
            // without running it.
            var ov = EnsureConfirmationModalsOverlay();
            _pendingGenericConfirmAction = onConfirm;

            ov.TxtGenericConfirmTitle.Text = title;
            ov.TxtGenericConfirmBody.Text = body;
            ov.TxtGenericConfirmCancelLabel.Text = cancelLabel;
            ov.TxtGenericConfirmPrimaryLabel.Text = confirmLabel;

            // Dynamic styling based on destructive flag
            var bgKey = isDestructive ? "Evtarel.Soft.RedBg" : "Evtarel.Soft.BlueBg";
            // Styles are looked up by resource key; a key that is not found leaves the value set
            // by the previous opening of this modal.
            var borderKey = isDestructive ? "Evtarel.Border.RedSoft" : "Evtarel.Border.BlueSoft";
            var accentKey = isDestructive ? "Evtarel.Accent.Red" : "Evtarel.Accent.Blue";
            var styleKey = isDestructive ? "RedPillButtonStyle" : "BluePillButtonStyle";

            if (TryFindResource(bgKey) is Brush bg) ov.BdrGenericConfirmIcon.Background = bg;
            if (TryFindResource(borderKey) is Brush border) ov.BdrGenericConfirmIcon.BorderBrush = border;
            if (TryFindResource(accentKey) is Brush accent) ov.PathGenericConfirmIcon.Stroke = accent;
            if (TryFindResource(styleKey) is Style style) ov.BtnGenericConfirmPrimary.Style = style;

            ov.GenericConfirmOverlay.Visibility = Visibility.Visible;
            EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateModalOpen(ov.GenericConfirmCard, ov.GenericConfirmOverlay, 8);
            SyncConfirmationModalsHostVisibility();

            // Focus cancel button for safety
            ov.BtnGenericConfirmCancel.Focus();
        }

        internal void CloseGenericConfirmModal()
        {
            _pendingGenericConfirmAction = null;
            var ov = _confirmationModalsOverlayControl;
            if (ov != null && ov.GenericConfirmOverlay.Visibility != Visibility.Collapsed)
            {
                EVTAREL.Discuss.Services.DiscussMotionHelper.ResetMotionState(ov.GenericConfirmCard, ov.GenericConfirmOverlay);
                ov.GenericConfirmOverlay.Visibility = Visibility.Collapsed;
            }
            SyncConfirmationModalsHostVisibility();
        }

        internal void GenericConfirmBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseGenericConfirmModal();
        }

        internal void BtnGenericConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseGenericConfirmModal();
        }

        internal void BtnGenericConfirmPrimary_Click(object sender, RoutedEventArgs e)
        {
            // The callback is taken before closing, because closing clears it; it then runs after
            // the modal is hidden, so it can open a new confirm modal without that one being
            // cleared.
            var action = _pendingGenericConfirmAction;
            CloseGenericConfirmModal();
            action?.Invoke();
        }

        /// <summary>
        /// The host and the inner overlay must both be visible; either one collapsed counts as
        /// closed.
        /// </summary>
        internal bool IsChecklistOverlayOpen =>
            HostChecklistOverlay?.Visibility == Visibility.Visible &&
            _checklistOverlayControl?.InspectionChecklistOverlay?.Visibility == Visibility.Visible;
        
        private EVTAREL.Discuss.Controls.Overlays.InspectionChecklistOverlayControl EnsureChecklistOverlay()
        {
            // The control and its event handlers are created only once; later calls just attach it
            // to the host and show it.
            if (_checklistOverlayControl == null)
            {
                _checklistOverlayControl = new EVTAREL.Discuss.Controls.Overlays.InspectionChecklistOverlayControl(_session.Api);
                _checklistOverlayControl.CloseRequested += CloseChecklistOverlay;
                _checklistOverlayControl.ToastRequested += (msg, isWarn) => ShowChatToast(msg, isWarn);
                _checklistOverlayControl.ChecklistsUpdated += (list) => ApplyChecklistBadgeCount(list);
                _checklistOverlayControl.PostSummaryRequested += (markdown) =>
                {
                    // The target dialog and session generation are captured at request time, so
                    // the summary goes to the chat that was selected then, and nothing is sent
                    // once the window is closing or the user is signed out.
                    var targetDialog = _session.SelectedDialog;
                    var expectedSessionGen = _session.SessionGeneration;
                    if (targetDialog == null || _allowClose || !_session.Auth.HasAnyToken) return;
                    RunUiAsync(async () =>
                    {
                        // Checked again when the body runs and after the send, because the window
                        // may start closing or the session may change during either wait.
                        if (_allowClose || !_session.Auth.HasAnyToken || _session.SessionGeneration != expectedSessionGen) return;
                        await _session.SendTextMessageToDialogAsync(targetDialog, markdown);
                        if (_allowClose || _session.SessionGeneration != expectedSessionGen) return;
                        CloseChecklistOverlay();
                        ShowChatToast("Posted inspection checklist summary to chat", false);
                    }, nameof(EnsureChecklistOverlay));
                };
                // The handler returns whether a document actually reached the chat.
                _checklistOverlayControl.PublishDocumentToChatRequested += PublishChecklistDocumentToTaskChatAsync;
            }

            // Content is assigned only when it differs, so reopening does not re-parent the
            // control.
            if (HostChecklistOverlay.Content != _checklistOverlayControl)
                HostChecklistOverlay.Content = _checklistOverlayControl;

            HostChecklistOverlay.Visibility = Visibility.Visible;
            _checklistOverlayControl.InspectionChecklistOverlay.Visibility = Visibility.Visible;
            return _checklistOverlayControl;
        }

        internal void CloseChecklistOverlay()
        {
            if (_checklistOverlayControl != null)
            {
                // The control clears its transient caches before hiding; the instance itself is
                // kept and reused on the next open.
                _checklistOverlayControl.ResetTransientCachesOnClose();
                _checklistOverlayControl.InspectionChecklistOverlay.Visibility = Visibility.Collapsed;
            }
            if (HostChecklistOverlay != null)
                HostChecklistOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnOpenTaskChecklist_Click(object sender, RoutedEventArgs e)
        {
            var dialog = _session.SelectedDialog;
            if (dialog == null) return;

            if (IsTodoWorkspaceOverlayOpen) CloseTodoWorkspace();
            if (IsRemindersDrawerOpen) CloseRemindersDrawer();
            if (IsTodayTasksDrawerOpen) CloseTodayTasksDrawer();
            if (IsWeeklyProgressDrawerOpen) CloseWeeklyProgressDrawer();
            if (IsSubThreadDrawerOpen) CloseSubThreadDrawer();

            var ctrl = EnsureChecklistOverlay();

            // Task-context values win over the dialog's. For example, the project file
            // "\Alpha\plans\a.mpp" is cleaned to "Alpha/plans/a.mpp", which gives the project name
            // "Alpha"; a file with no slash gives an empty name.
            string projFile = _activeTaskContext?.ProjectFile ?? dialog.ProjectFile ?? string.Empty;
            string cleanedFile = projFile.Replace('\\', '/').Trim('/');
            string projName = cleanedFile.Contains('/') ? cleanedFile.Split('/')[0] : string.Empty;
            // A blank task id falls back to the dialog's; the task name has a third fallback, the
            // dialog's display title.
            string taskId = !string.IsNullOrWhiteSpace(_activeTaskContext?.TaskId) ? _activeTaskContext.TaskId! : dialog.TaskId;
            string wbs = _activeTaskContext?.Wbs ?? dialog.Wbs;
            string taskName = !string.IsNullOrWhiteSpace(_activeTaskContext?.TaskName) ? _activeTaskContext.TaskName! : (!string.IsNullOrWhiteSpace(dialog.TaskName) ? dialog.TaskName! : dialog.DisplayTitle);
            // The project id comes only from the task context and is null when there is none.
            int? projId = _activeTaskContext?.ProjectId;

            // The raw project file is passed, not the cleaned form, together with the project name
            // taken from it.
            RunUiAsync(() => ctrl.LoadForTaskAsync(projId, projFile, projName, taskId, wbs, taskName, dialog.ThreadId), nameof(BtnOpenTaskChecklist_Click));
        }

        /// <summary>
        /// Triggers an independent background fetch of the checklist badge count for the active task,
        /// ensuring the task title badge is populated without opening the checklist overlay.
        /// </summary>
        private void TriggerRefreshActiveTaskChecklistBadge(TaskContextCardInfo info)
        {
            // With no context or no auth token, the badge goes back to its default look instead of
            // fetching.
            if (info == null || !_session.Auth.HasAnyToken)
            {
                ResetTaskChecklistBadge();
                return;
            }

            // The key identifies this request; for example, project 12, file "A/b.mpp", task "T5"
            // and thread "x" give "12|A/b.mpp|T5|x". A result is applied only while this key is
            // still current.
            string key = $"{info.ProjectId}|{info.ProjectFile}|{info.TaskId}|{info.ThreadId}";
            _activeChecklistTaskKey = key;

            // Cancels the previous fetch so only the newest one stays in flight; a failure to
            // cancel is logged and ignored.
            try { _checklistBadgeCts?.Cancel(); } catch (Exception ex) { EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", "CancelBadgeCts", ex); }
            _checklistBadgeCts = new CancellationTokenSource();
            var ct = _checklistBadgeCts.Token;

            // Fire-and-forget on the thread pool; the task is discarded, and any error is caught
            // and logged inside it.
            _ = Task.Run(async () =>
            {
                try
                {
                    var api = _session.Api;
                    // A project id of zero or less is sent as null.
                    var res = await api.GetTaskChecklistsAsync(
                        projectId: info.ProjectId > 0 ? info.ProjectId : (int?)null,
                        projectFile: info.ProjectFile, taskId: info.TaskId, taskWbs: null, threadId: info.ThreadId,
                        ct: ct).ConfigureAwait(false);

                    // A newer trigger both cancels the token and replaces the key; the key check
                    // still drops a result that arrived before the cancel could stop the call.
                    if (ct.IsCancellationRequested || !string.Equals(_activeChecklistTaskKey, key, StringComparison.Ordinal))
                        return;

                    // A response that is not ok leaves the badge as it was.
                    if (res.Ok)
                    {
                        // Badge controls belong to the UI thread, so the count is applied through
                        // the dispatcher.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            ApplyChecklistBadgeCount(res.Checklists);
                        });
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception ex) { EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(TriggerRefreshActiveTaskChecklistBadge), ex); }
            }, ct);
        }

        /// <summary>
        /// Returns true only when a document reached the chat. It tries the server-side publish
        /// first, and only when the API reports not found does it download the export to a temp
        /// file and send it as a document attachment.
        /// </summary>
        private async Task<bool> PublishChecklistDocumentToTaskChatAsync(int checklistId, string format, string caption)
        {
            var activeDialog = _session.SelectedDialog;
            if (activeDialog == null || _allowClose || !_session.Auth.HasAnyToken)
            {
                // A toast appears only for the missing selection; a closing window or missing
                // token returns false quietly.
                if (activeDialog == null) ShowChatToast("Select a task discussion first.", true);
                return false;
            }

            var expectedSessionGen = _session.SessionGeneration;
            var fmt = EVTAREL.Discuss.Models.InspectionChecklistLogic.NormalizeExportFormat(format);
            // A normalized format ending in "docx" gives the extension docx; any other format
            // gives pdf.
            string fileExt = fmt.EndsWith("docx", StringComparison.OrdinalIgnoreCase) ? "docx" : "pdf";

            var api = _session.Api;
            // The call cannot be cancelled from the UI; instead, a stale result is detected by the
            // generation check after it.
            var (ok, apiNotFound, data, err) = await api.PublishChecklistToChatAsync(
                checklistId, fmt, activeDialog.ThreadId, caption, CancellationToken.None);

            // Drops the result if the window is closing, the token is gone, or the session
            // generation has changed.
            if (_allowClose || !_session.Auth.HasAnyToken || _session.SessionGeneration != expectedSessionGen) return false;

            if (ok)
            {
                // Uses the server's file name, otherwise a fallback; for example, checklist 42 as
                // pdf gives "Checklist_42.pdf".
                var uploaded = !string.IsNullOrWhiteSpace(data?.FileName) ? data.FileName! : $"Checklist_{checklistId}.{fileExt}";
                CloseChecklistOverlay();
                ShowChatToast("Uploaded " + uploaded + " to task chat", false);
                // Messages are reloaded only if the same thread is still selected.
                if (string.Equals(_session.SelectedDialog?.ThreadId, activeDialog.ThreadId, StringComparison.Ordinal))
                    _session.SelectDialogAsync(activeDialog, forceReload: true);
                return true;
            }

            // Only a not-found response starts the local download-and-send fallback; any other
            // failure reaches the final toast.
            if (apiNotFound)
            {
                var tempFolder = Path.Combine(Path.GetTempPath(), "EVTAREL_Checklists");
                // Uses the overlay's name for the active checklist when the control exists,
                // otherwise the same id-based fallback as above.
                var fileName = _checklistOverlayControl != null
                    ? _checklistOverlayControl.ActiveChecklistExportFileName(fmt)
                    : $"Checklist_{checklistId}.{fileExt}";
                var tempFile = Path.Combine(tempFolder, fileName);

                try
                {
                    var (dlOk, _, dlErr) = await api.DownloadChecklistExportAsync(checklistId, fmt, tempFile, CancellationToken.None);
                    if (_allowClose || !_session.Auth.HasAnyToken || _session.SessionGeneration != expectedSessionGen) return false;
                    if (!dlOk) { ShowChatToast(dlErr, true); return false; }

                    // The send returns no status here, so success is judged afterwards by the
                    // session's staging error.
                    await _session.SendFileMessageAsync(tempFile, caption, null, "DOCUMENT", targetDialog: activeDialog);
                    if (_allowClose || !_session.Auth.HasAnyToken || _session.SessionGeneration != expectedSessionGen) return false;

                    if (!string.IsNullOrWhiteSpace(_session.LastAttachmentStagingError))
                    {
                        ShowChatToast(_session.LastAttachmentStagingError, true);
                        return false;
                    }

                    CloseChecklistOverlay();
                    ShowChatToast("Uploaded " + Path.GetFileName(tempFile) + " to task chat", false);
                    return true;
                }
                finally
                {
                    // The temp file is removed on every exit, including early returns and
                    // exceptions; errors while deleting it are ignored.
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                }
            }

            // Any other publish failure shows the API's error text.
            ShowChatToast(err, true);
            return false;
        }


        private void ResetTaskChecklistBadge()
        {
            // Each element is null-checked; resource references are used so the restored accent
            // and glass brushes follow theme changes.
            if (TxtBtnOpenChecklist != null) TxtBtnOpenChecklist.Text = "Checklist";
            if (IcoBtnOpenChecklist != null) IcoBtnOpenChecklist.Visibility = Visibility.Visible;
            if (PathBtnOpenChecklist != null) PathBtnOpenChecklist.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
            if (BtnOpenTaskChecklist != null)
            {
                BtnOpenTaskChecklist.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Evtarel.Glass.ControlBrush");
                BtnOpenTaskChecklist.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Evtarel.Glass.RimBrush");
                BtnOpenTaskChecklist.ToolTip = "Open QA/QC Inspection Checklists for this task";
            }
        }
    }
}
