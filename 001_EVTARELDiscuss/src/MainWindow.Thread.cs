/*
 * Handles the chat list's context menu and hover buttons, the thread header menu, the
 * delete-message confirmation modal, the clear-history modal and the catch-up overlay callbacks.
 * Opening a context menu resolves the target dialog and caches it in _contextMenuDialogItem, so
 * each menu click acts on that dialog; closing the menu clears the cache. The delete modal fills
 * _pendingDeleteMessages, its buttons run ExecuteDeleteMessageAsync on a snapshot of that list,
 * and _isDeleteBusy blocks closing and repeat runs while a delete is awaited. The clear-history
 * modal keeps _pendingClearDialog and _clearForEveryoneChecked, and UpdateClearHistoryOptionUi
 * redraws the checkbox from both. Only the Open methods create the overlay through
 * EnsureConfirmationModalsOverlay; the other modal helpers read _confirmationModalsOverlayControl
 * and return when it is null.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        /// <summary>True while a catch-up PDF export started from the modal is in flight.</summary>
        private bool _isExportingCatchUpPdf;

        /// <summary>Inserts the daily brief markdown from the catch-up modal into the composer.</summary>
        private void ThreadCatchUpOverlay_InsertBriefRequested(string markdown)
        {
            // The modal closes first, even when the markdown is blank or there is no composer, so
            // an insert request always dismisses the overlay.
            CloseThreadCatchUpModal();
            if (string.IsNullOrWhiteSpace(markdown) || TxtComposer == null)
                return;
            // The text goes in at the caret and does not replace the draft; focus then moves back
            // to the composer so the user can keep typing.
            TxtComposer.InsertTextAtCaret(markdown);
            TxtComposer.Focus();
            ShowChatToast("Daily brief inserted into composer");
        }

        private void ThreadCatchUpOverlay_UpgradeRequested(string planTier)
        {
            // Closes the catch-up modal, then opens the upgrade modal with the plan tier the
            // overlay reported.
            CloseThreadCatchUpModal();
            OpenTranslateUpgradeModal(planTier);
        }

        /// <summary>Fetches the daily brief preview for the catch-up modal; requires a project chat scope.</summary>
        private Task<DailySiteBriefPreviewResult> ThreadCatchUpOverlay_RequestDailyBriefPreviewAsync(string threadId, string scope, CancellationToken ct) {
            var dlg = ResolveCatchUpTargetDialog(threadId);
            // Takes the project file from the first source that has one: the resolved dialog, then
            // the catch-up target context, then the active task context, else an empty string. For
            // example, with no dialog and a catch-up context of " P1 ", the value is "P1".
            var pf = (dlg?.ProjectFile ?? _catchUpTargetTaskContext?.ProjectFile ?? _activeTaskContext?.ProjectFile ?? string.Empty).Trim();
            // A blank project or a scope outside project chat returns a completed failure result
            // and never calls the session. A null dialog counts as not a direct message.
            if (string.IsNullOrWhiteSpace(pf) || !DiscussSession.IsProjectChatScope(dlg?.EffectiveIsDirectMessage ?? false, pf)) {
                return Task.FromResult(new DailySiteBriefPreviewResult { Success = false, ErrorMessage = "Project scope required." });
            }
            // Scope is normalized case-insensitively: "TODAY" becomes "today", and anything else,
            // including null, becomes "24h".
            var sc = string.Equals(scope, "today", StringComparison.OrdinalIgnoreCase) ? "today" : "24h";
            var req = new DailySiteBriefRequest
            {
                ProjectFile  = pf,
                ThreadId     = !string.IsNullOrWhiteSpace(threadId) ? threadId : dlg?.ThreadId,
                Scope        = sc,
                IncludePending = true,
                IncludeAi = true
            };
            // The caller's cancellation token is passed to the session fetch.
            return _session.FetchDailySiteBriefPreviewAsync(req, ct);
        }

        /// <summary>Starts the daily brief PDF export unless one is already running.</summary>
        private void ThreadCatchUpOverlay_ExportDailyBriefPdfRequested(string threadId, string scope, DiscussCatchUpResponse cachedResp) {
            // Returns without starting a second export while the flag reports one in flight. The
            // cached catch-up response goes to the export together with the thread and scope.
            if (_isExportingCatchUpPdf) return;
            RunUiAsync(() => ExportThreadCatchUpDailySiteBriefPdfAsync(threadId, scope), "ExportDailyBriefPdfAsync");
        }

        /// <summary>Header-menu "Auto Translate": toggles auto-translate for the selected thread,
        /// or opens the upgrade modal when paid translation access is missing.</summary>
        internal void HeaderCtxAutoTranslate_Click(object sender, RoutedEventArgs e) {
            var d = _session.SelectedDialog;
            if (d == null) return;
            // When auto-translate is already on, this turns it off, shows the original text and
            // refreshes the bar without animation. Turning it off never checks the plan.
            if (_session.IsThreadAutoTranslateEnabled(d.ThreadId)) {
                _session.DisableAndShowOriginalForThread(d.ThreadId);
                RefreshAutoTranslateBarUi();
                return;
            }
            // Only turning auto-translate on needs paid access; without it the upgrade modal opens
            // with the current plan tier.
            if (!_session.Auth.HasPaidChatTranslationAccess) {
                OpenTranslateUpgradeModal(_session.Auth.PlanTier);
                return;
            }
            EnableAutoTranslateForCurrentThread();
        }
        /// <summary>Header-menu "Clear Chat History"; routes to the modal.</summary>
        internal void HeaderCtxClearHistory_Click(object sender, RoutedEventArgs e) {
            // No selected dialog means the click does nothing.
            var d = _session.SelectedDialog;
            if (d != null) OpenClearHistoryModal(d);
        }
        /// <summary>Header-menu delete chat; routes the click to the modal.</summary>
        internal void HeaderCtxDeleteChat_Click(object sender, RoutedEventArgs e) {
            var d = _session.SelectedDialog;
            if (d != null) OpenDeleteChatModal(d);
        }
        /// <summary>Resolves the dialog targeted by a chat-list context menu, falling back to the selected dialog.</summary>
        private DiscussDialogItem ResolveContextMenuDialog(object sender) {
            // The cached menu target is reused only while it still belongs to the selected
            // project. Otherwise the cache is cleared and the target is resolved again.
            if (_contextMenuDialogItem != null && DiscussSession.DoesDialogBelongToProjectScope(_contextMenuDialogItem, _session.SelectedProject))
                return _contextMenuDialogItem;
            _contextMenuDialogItem = null;
            // The sender is the ContextMenu when this is called from Opened, and a MenuItem when
            // called from a click; for a top-level item, the MenuItem's Parent is the menu.
            var menu   = sender as ContextMenu ?? (sender as MenuItem)?.Parent as ContextMenu;
            var target = menu?.PlacementTarget as FrameworkElement;
            // The dialog comes from the DataContext of the element the menu was opened on, which
            // is the list row's bound item.
            var fromTpl = target?.DataContext as DiscussDialogItem;
            if (fromTpl != null && DiscussSession.DoesDialogBelongToProjectScope(fromTpl, _session.SelectedProject))
                return fromTpl;
            // The last fallback is the selected dialog, which may be null; callers check for null.
            return _session.SelectedDialog;
        }

        /// <summary>
        /// Clears the cache so the next menu opening does not reuse a dialog from an earlier one.
        /// </summary>
        internal void DialogListContextMenu_Closed(object sender, RoutedEventArgs e) { _contextMenuDialogItem = null; }

        internal void DialogListContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var menu   = sender as ContextMenu;
            if (menu == null) return;

            var target = ResolveContextMenuDialog(menu);
            // With no resolvable dialog the menu closes at once. Otherwise the target is cached so
            // the click handlers act on this dialog even if the selection changes.
            if (target == null) { menu.IsOpen = false; return; }
            _contextMenuDialogItem = target;

            bool   muted = _session.IsThreadMuted(target.ThreadId);
            bool   pinned = _session.IsDialogUserPinned(target);
            string muteLabel = muted ? "Unmute notifications" : "Mute notifications";
            string pinLabel = pinned ? "Unpin from top" : "Pin to top";
            // Mark read is offered when either the unread count is positive or the HasUnread flag
            // is set.
            bool canMarkRead = target.UnreadCount > 0 || target.HasUnread;

            // Items are matched by their Name. Entries that are not MenuItems are skipped, and
            // items with other names are left unchanged.
            foreach (var raw in menu.Items) {
                if (!(raw is MenuItem mi)) continue;
                switch (mi.Name) {
                    case "CtxDialogPin":
                        // The general thread cannot be pinned, so its pin item is both hidden and
                        // disabled.
                        mi.Visibility = target.IsGeneralThread ? Visibility.Collapsed : Visibility.Visible;
                        mi.Header = pinLabel;
                        mi.IsEnabled = !target.IsGeneralThread;
                        break;
                    case "CtxDialogMarkRead":
                        mi.Visibility = canMarkRead ? Visibility.Visible : Visibility.Collapsed;
                        mi.IsEnabled = canMarkRead;
                        break;
                    case "CtxDialogMute":
                        // Mute is disabled while a chat-info mute operation is busy.
                        mi.Header = muteLabel; mi.IsEnabled = !_isChatInfoMuteBusy;
                        // The icon is swapped only when it has the Viewbox, Canvas, Path
                        // structure; any other icon keeps its look and only the header changes.
                        if (mi.Icon is Viewbox mvb && mvb.Child is Canvas mCanvas && mCanvas.Children.Count > 0 && mCanvas.Children[0] is System.Windows.Shapes.Path mPath) {
                            // The icon shows the action a click would take: a muted thread shows
                            // the volume-up geometry with the blue accent.
                            var geoKey = muted ? "GeoVolumeUp" : "GeoVolumeOff";
                            // If the geometry resource is not found, the path keeps its current
                            // data.
                            if (TryFindResource(geoKey) is Geometry geo) mPath.Data = geo;
                            mPath.Stroke = ThemePalette.CreateBrush(muted ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
                        }
                        break;
                    case "CtxDialogChatInfo":
                        // Saved Messages is checked first, then direct messages; every other
                        // dialog gets "View chat info".
                        mi.Header = target.EffectiveIsSavedMessages ? "Saved Messages info"
                            : target.IsDirectMessage ? "View user info" : "View chat info";
                        mi.IsEnabled = true;
                        break;
                    // Clear history and delete chat are always enabled when the menu opens.
                    case "CtxDialogClearHistory": case "CtxDialogDeleteChat": mi.IsEnabled = true; break;
                }
            }
        }

        // ── Chat-list 3-dot menu actions ──────────────────────────────────────

        private void TogglePinForDialog(DiscussDialogItem d) {
            // Null dialogs and the general thread are ignored, which matches the hidden pin item
            // for the general thread.
            if (d == null || d.IsGeneralThread) return;
            RunUiAsync(async () => {
                var isPinned = await _session.ToggleDialogPinnedAsync(d);
                // The toast wording follows the pinned state the session returns, not the state
                // before the toggle.
                ShowChatToast(isPinned ? $"Pinned {d.DisplayTitle} to top" : $"Unpinned {d.DisplayTitle}");
            }, "TogglePinForDialog");
        }

        /// <summary>Opens the timed mute menu for the supplied dialog; <paramref name="anchor"/> is the
        /// popup placement reference.</summary>
        private void ToggleMuteForDialog(DiscussDialogItem d, FrameworkElement anchor = null) {
            // Does nothing for a blank thread id or while a mute operation is busy. The
            // context-menu path passes no anchor, and the hover button passes itself.
            if (d == null || string.IsNullOrWhiteSpace(d.ThreadId) || _isChatInfoMuteBusy) return;
            OpenTimedMuteMenu(anchor, d);
        }

        internal void DialogCtxPin_Click(object sender, RoutedEventArgs e) { TogglePinForDialog(ResolveContextMenuDialog(sender)); }
        /// <summary>
        /// Marks the click handled so it stops bubbling to the containing elements; the dialog is
        /// read from the button's Tag.
        /// </summary>
        internal void BtnDialogHoverPin_Click(object sender, RoutedEventArgs e) { e.Handled = true; if (sender is FrameworkElement fe && fe.Tag is DiscussDialogItem i) TogglePinForDialog(i); }

        internal void DialogCtxMarkRead_Click(object sender, RoutedEventArgs e) {
            var d = ResolveContextMenuDialog(sender);
            if (d == null) return;
            _session.MarkDialogRead(d);
            // The floating scroll button is refreshed only when the dialog marked read is the open
            // one.
            if (ReferenceEquals(d, _session.SelectedDialog)) UpdateFloatingScrollButtonUi();
            ShowChatToast($"Marked {d.DisplayTitle} as read");
        }

        internal void DialogCtxMute_Click(object sender, RoutedEventArgs e) {
            ToggleMuteForDialog(ResolveContextMenuDialog(sender));
        }
        internal void BtnDialogHoverMute_Click(object sender, RoutedEventArgs e) { e.Handled = true; if (sender is FrameworkElement fe && fe.Tag is DiscussDialogItem i) ToggleMuteForDialog(i, fe); }

        internal void DialogCtxChatInfo_Click(object sender, RoutedEventArgs e) {
            var d = ResolveContextMenuDialog(sender);
            if (d == null) return;
            RunUiAsync(async () => {
                // A dialog that is not selected is selected first: scroll tracking resets for its
                // thread, the dialog reloads, and the list selection and header sync, all before
                // the info overlay opens.
                if (!ReferenceEquals(d, _session.SelectedDialog)) {
                    _scrollTracker.ResetForThread(d.ThreadId);
                    UpdateFloatingScrollButtonUi();
                    await _session.SelectDialogAsync(d, forceReload: true);
                    SyncDialogListSelection(); UpdateHeaderFromSession();
                }
                // Opens the overlay only after any selection change has been awaited, so it
                // reflects the chosen dialog.
                OpenChatInfoOverlay();
            }, "DialogCtxChatInfo_Click");
        }

        internal void DialogCtxClearHistory_Click(object sender, RoutedEventArgs e) {
            var d = ResolveContextMenuDialog(sender);
            if (d != null) OpenClearHistoryModal(d);
        }
        internal void DialogCtxDeleteChat_Click(object sender, RoutedEventArgs e) {
            var d = ResolveContextMenuDialog(sender);
            if (d != null) OpenDeleteChatModal(d);
        }

        // ── Delete message modal ─────────────────────────────────────────────

        private void OpenDeleteMessageModal(DiscussMessageItem msg) {
            if (msg == null) return;
            // A single message goes through the same batch path as a one-item array.
            OpenDeleteMessagesModal(new[] { msg });
        }

        private void OpenDeleteMessagesModal(IReadOnlyList<DiscussMessageItem> messages) {
            // Drops nulls and messages the session does not allow deleting, then removes
            // duplicates by default equality. An empty result opens nothing and leaves the pending
            // list unchanged.
            var list = (messages ?? Array.Empty<DiscussMessageItem>())
                .Where(m => m != null && _session.CanDeleteMessage(m))
                .Distinct()
                .ToList();
            if (list.Count == 0) return;

            // The pending list is replaced, not appended to. ExecuteDeleteMessageAsync and
            // SetDeleteModalBusy read it later.
            _pendingDeleteMessages.Clear();
            _pendingDeleteMessages.AddRange(list);

            var confirmationModals = EnsureConfirmationModalsOverlay();

            var isBatch = list.Count > 1;
            var isSaved = _session.IsSavedMessagesSelection(list);
            // Delete for everyone is never offered for Saved Messages. Otherwise it appears only
            // when CanDeleteAllForEveryone accepts the whole list.
            var canShowDeleteForEveryone = !isSaved && _session.CanDeleteAllForEveryone(list);

            if (!isBatch) {
                var msg = list[0];
                // A message counts as unsent when it has no positive id and is not deleted, for
                // example Id 0 or -1.
                var isUnsent = msg.Id <= 0 && !msg.IsDeleted;

                confirmationModals.TxtDeleteMessageTitle.Text = isSaved ? "Delete saved message"
                    : msg.IsDeleted ? "Remove deleted message" : "Delete message";
                // The subtitle is chosen in this order: unsent, saved, can delete for everyone,
                // local only.
                confirmationModals.TxtDeleteMessageSubtitle.Text = isUnsent
                    ? "This message hasn't finished sending yet."
                    : isSaved ? "Permanently delete this message from Saved Messages? This action cannot be undone."
                    : canShowDeleteForEveryone ? "Do you want to delete this message?"
                    : "Delete this message from your chat view?";

                var previewText = EVTAREL.Discuss.Models.DiscussMessageItem.BuildReplyPreviewSnippet(msg);
                // A blank snippet falls back to a fixed placeholder, which depends on whether the
                // message is deleted.
                if (string.IsNullOrWhiteSpace(previewText))
                    previewText = msg.IsDeleted ? "Deleted message" : "[Message]";
                confirmationModals.TxtDeleteMessagePreview.Text = previewText;
            } else {
                confirmationModals.TxtDeleteMessageTitle.Text = isSaved ? $"Delete {list.Count} saved messages" : $"Delete {list.Count} messages";
                confirmationModals.TxtDeleteMessageSubtitle.Text = isSaved ? $"Permanently delete these {list.Count} messages from Saved Messages? This action cannot be undone."
                    : canShowDeleteForEveryone ? $"Do you want to delete these {list.Count} selected messages?"
                    : $"Delete these {list.Count} selected messages from your chat view?";
                // The batch preview shows the count plus a summary of the whole list, for example
                // "3 messages (…)".
                confirmationModals.TxtDeleteMessagePreview.Text = $"{list.Count} messages ({DiscussMessageItem.BuildMultiForwardSummary(list)})";
            }

            // For Saved Messages only the "everyone" button shows; SetDeleteModalBusy labels it
            // "Delete", and ExecuteDeleteMessageAsync turns its request into a delete for me.
            if (isSaved) {
                confirmationModals.BtnDeleteForEveryone.Visibility = Visibility.Visible;
                confirmationModals.BtnDeleteForMe.Visibility = Visibility.Collapsed;
            } else {
                confirmationModals.BtnDeleteForEveryone.Visibility = canShowDeleteForEveryone ? Visibility.Visible : Visibility.Collapsed;
                confirmationModals.BtnDeleteForMe.Visibility = Visibility.Visible;
            }
            // Resets the labels and enables the buttons. This must follow filling the pending
            // list, because the labels are derived from it.
            SetDeleteModalBusy(false);

            confirmationModals.DeleteMessageOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(confirmationModals.DeleteMessageCard, confirmationModals.DeleteMessageOverlay);
            SyncConfirmationModalsHostVisibility();
            // Focus moves to Cancel at Input priority, after the overlay has been shown. Any focus
            // exception is swallowed.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => {
                    try { confirmationModals.BtnCancelDeleteMessage?.Focus(); } catch { }
                }));
        }

        private void CloseDeleteMessageModal(bool force = false) {
            // While a delete is busy, Cancel and a backdrop click are ignored; only a forced
            // close, such as after success, goes through.
            if (_isDeleteBusy && !force) return;
            _pendingDeleteMessages.Clear();
            var confirmationModals = _confirmationModalsOverlayControl;
            // The animation state is reset only for a visible overlay. Host visibility is synced
            // in every case.
            if (confirmationModals != null && confirmationModals.DeleteMessageOverlay.Visibility != Visibility.Collapsed) {
                DiscussMotionHelper.ResetMotionState(confirmationModals.DeleteMessageCard, confirmationModals.DeleteMessageOverlay);
                confirmationModals.DeleteMessageOverlay.Visibility = Visibility.Collapsed;
            }
            SyncConfirmationModalsHostVisibility();
        }

        private void SetDeleteModalBusy(bool isBusy, bool deletingForEveryone = false) {
            var confirmationModals = _confirmationModalsOverlayControl;
            if (confirmationModals == null) return;
            // After a successful delete, the pending list has already been cleared by the forced
            // close when the finally block calls this.
            var isSaved = _session.IsSavedMessagesSelection(_pendingDeleteMessages);

            confirmationModals.BtnDeleteForEveryone.IsEnabled = !isBusy;
            confirmationModals.BtnDeleteForMe.IsEnabled = !isBusy;
            confirmationModals.BtnCancelDeleteMessage.IsEnabled = !isBusy;

            if (isBusy) {
                // The busy label goes on the button that was used: the everyone button for saved
                // or for-everyone deletes, else the for-me button. The early return keeps the idle
                // labels from overwriting it.
                if (isSaved || deletingForEveryone) confirmationModals.TxtDeleteForEveryoneLabel.Text = "Deleting...";
                else confirmationModals.TxtDeleteForMeLabel.Text = "Deleting...";
                return;
            }

            // A single message that is already deleted reads "Remove for me"; any other selection
            // reads "Delete for me".
            var isRemoveLocalOnly = _pendingDeleteMessages.Count == 1 && _pendingDeleteMessages[0].IsDeleted;
            confirmationModals.TxtDeleteForEveryoneLabel.Text = isSaved ? "Delete" : "Delete for everyone";
            confirmationModals.TxtDeleteForMeLabel.Text = isRemoveLocalOnly ? "Remove for me" : "Delete for me";
        }

        private async Task ExecuteDeleteMessageAsync(bool deleteForEveryone) {
            // An empty pending list or a delete in progress makes the call a no-op, which ignores
            // repeat clicks.
            if (_pendingDeleteMessages.Count == 0 || _isDeleteBusy) return;

            // A snapshot is used because closing the modal clears the pending list while this
            // method still needs the batch.
            var batch = _pendingDeleteMessages.ToList();
            var isSaved = _session.IsSavedMessagesSelection(batch);
            // Permission is checked again at run time: saved messages always take the for-me path,
            // and for-everyone becomes for-me when the batch no longer qualifies.
            if (isSaved || (deleteForEveryone && !_session.CanDeleteAllForEveryone(batch)))
                deleteForEveryone = false;

            // The message selection is cleared after success when more than one message was
            // deleted or selection mode was active.
            var wasBatchSelection = batch.Count > 1 || _session.IsMessageSelectionMode;

            _isDeleteBusy = true;
            SetDeleteModalBusy(true, isSaved || deleteForEveryone);

            try {
                var (success, removedCount, errorMsg) = await _session.DeleteMessagesAsync(batch, deleteForEveryone);
                // On failure the modal stays open with its pending list intact, and a toast shows
                // the error or fallback text. The finally block still re-enables the buttons.
                if (!success) {
                    ShowChatToast(string.IsNullOrWhiteSpace(errorMsg) ? "Could not delete message(s)." : errorMsg, isError: true);
                    return;
                }
                // The close must be forced because _isDeleteBusy is still true at this point.
                CloseDeleteMessageModal(force: true);
                if (wasBatchSelection) _session.ClearMessageSelection();
                // Open views that list messages, the chat info overlay and thread search, are
                // refreshed after the delete.
                if (IsChatInfoOverlayOpen) RefreshChatInfoOverlayContent();
                if (PnlThreadSearch.Visibility == Visibility.Visible)
                    RefreshThreadSearchResults();

                // A removed count of 0 or 1 gives the singular text. For example, 3 removed for
                // everyone shows "Deleted 3 messages for everyone".
                if (isSaved) ShowChatToast(removedCount <= 1 ? "Deleted from Saved Messages" : $"Deleted {removedCount} messages from Saved Messages");
                else if (removedCount <= 1) ShowChatToast(deleteForEveryone ? "Message deleted for everyone" : "Message deleted for you");
                else ShowChatToast(deleteForEveryone ? $"Deleted {removedCount} messages for everyone" : $"Deleted {removedCount} messages for you");
            } finally {
                // Always clears the busy flag and restores the buttons, on success, failure or
                // exception.
                _isDeleteBusy = false;
                SetDeleteModalBusy(false);
            }
        }

        internal void BtnDeleteForEveryone_Click(object sender, RoutedEventArgs e) { RunUiAsync(() => ExecuteDeleteMessageAsync(true), "BtnDeleteForEveryone_Click"); }
        internal void BtnDeleteForMe_Click(object sender, RoutedEventArgs e) { RunUiAsync(() => ExecuteDeleteMessageAsync(false), "BtnDeleteForMe_Click"); }
        internal void BtnCancelDeleteMessage_Click(object sender, RoutedEventArgs e) { CloseDeleteMessageModal(); }
        internal void DeleteMessageBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseDeleteMessageModal(); }
        /// <summary>
        /// Marks the mouse-down handled so a click inside the card does not reach the backdrop
        /// handler and close the modal.
        /// </summary>
        internal void DeleteMessageCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; }

        // ── Modal handlers ───────────────────────────────────────────────────

        /// <summary>Opens the history-clear overlay via <see cref="ConfirmationModalsOverlayControl"/>.</summary>
        private void OpenClearHistoryModal(DiscussDialogItem dialog) {
            var confirmationModals = EnsureConfirmationModalsOverlay();

            // The checkbox state resets on every opening. The dialog is dereferenced without a
            // null check; all the shown callers check it first.
            _pendingClearDialog = dialog;
            _clearForEveryoneChecked = false;

            var isSaved = dialog.EffectiveIsSavedMessages;
            confirmationModals.TxtClearHistorySubtitle.Text = isSaved
                ? "Are you sure you want to delete all your saved messages? This action cannot be undone."
                : dialog.IsDirectMessage ? "Are you sure you want to clear all message history with " + dialog.DisplayTitle + "?"
                : "Are you sure you want to clear all message history in " + dialog.DisplayTitle + "?";

            // The for-everyone option is hidden for Saved Messages and when the session does not
            // allow clearing for everyone.
            var canClearForEveryone = !isSaved && _session.CanClearHistoryForEveryone(dialog);
            confirmationModals.PnlClearForEveryoneOption.Visibility = canClearForEveryone ? Visibility.Visible : Visibility.Collapsed;
            confirmationModals.TxtClearForEveryoneLabel.Text = dialog.IsDirectMessage
                ? "Also delete for " + dialog.DisplayTitle
                : "Also clear for everyone";
            // Draws the checkbox from the just-reset state and enables the buttons before the
            // overlay becomes visible.
            UpdateClearHistoryOptionUi();
            SetClearHistoryModalBusy(false);

            confirmationModals.ClearHistoryOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(confirmationModals.ClearHistoryCard, confirmationModals.ClearHistoryOverlay);
            SyncConfirmationModalsHostVisibility();
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => {
                    try { confirmationModals.BtnCancelClearHistory?.Focus(); } catch { }
                }));
        }

        private void CloseClearHistoryModal(bool force = false) {
            // Same busy guard as the delete modal: only a forced close goes through while clearing
            // is in progress.
            if (_isClearHistoryBusy && !force) return;
            _pendingClearDialog = null;
            _clearForEveryoneChecked = false;
            var confirmationModals = _confirmationModalsOverlayControl;
            if (confirmationModals != null && confirmationModals.ClearHistoryOverlay.Visibility != Visibility.Collapsed) {
                DiscussMotionHelper.ResetMotionState(confirmationModals.ClearHistoryCard, confirmationModals.ClearHistoryOverlay);
                confirmationModals.ClearHistoryOverlay.Visibility = Visibility.Collapsed;
            }
            SyncConfirmationModalsHostVisibility();
        }

        private void UpdateClearHistoryOptionUi() {
            var confirmationModals = _confirmationModalsOverlayControl;
            if (confirmationModals == null) return;
            var isSaved = _pendingClearDialog?.EffectiveIsSavedMessages == true;
            // The box shows as checked only when it is not Saved Messages, a dialog is pending,
            // clearing for everyone is allowed, and the user has toggled it on. A leftover flag
            // alone never shows a tick.
            var isChecked = !isSaved
                            && _pendingClearDialog != null
                            && _session.CanClearHistoryForEveryone(_pendingClearDialog)
                            && _clearForEveryoneChecked;

            // Saved Messages always shows an empty box and a cross-device deletion hint, whatever
            // the flag holds.
            if (isSaved) {
                // Saved Messages never offer "Also delete for everyone" — visually consistent with default
                var disabledBrush = ThemePalette.CreateBrush("Evtarel.Surface.Input");
                confirmationModals.ChkClearForEveryoneBox.Background = disabledBrush;
                confirmationModals.ChkClearForEveryoneBox.BorderBrush = ThemePalette.CreateBrush("Evtarel.Border.Strong");
                confirmationModals.ChkClearForEveryoneTick.Visibility = Visibility.Collapsed;
                confirmationModals.TxtClearHistoryScopeHint.Text =
                    "All saved notes, media, and bookmarks will be permanently deleted from your cloud storage across all devices.";
            } else if (isChecked) {
                // The checked state uses the red button brush for fill and border and shows the
                // tick. Direct messages name the other participant in the hint.
                var redBrush = ThemePalette.CreateBrush("Evtarel.Accent.RedButton");
                confirmationModals.ChkClearForEveryoneBox.Background = redBrush;
                confirmationModals.ChkClearForEveryoneBox.BorderBrush = redBrush;
                confirmationModals.ChkClearForEveryoneTick.Visibility = Visibility.Visible;
                confirmationModals.TxtClearHistoryScopeHint.Text = _pendingClearDialog!.IsDirectMessage
                    ? "All messages will be permanently cleared for both you and " + _pendingClearDialog.DisplayTitle + "."
                    : "All messages will be permanently cleared for all members in this chat.";
            } else {
                confirmationModals.ChkClearForEveryoneBox.Background = ThemePalette.CreateBrush("Evtarel.Surface.Input");
                confirmationModals.ChkClearForEveryoneBox.BorderBrush = ThemePalette.CreateBrush("Evtarel.Border.Strong");
                confirmationModals.ChkClearForEveryoneTick.Visibility = Visibility.Collapsed;
                confirmationModals.TxtClearHistoryScopeHint.Text =
                    "Messages will be cleared only from your view. Other participants keep their copy.";
            }
        }

        /// <summary>
        /// Updates the buttons, the option panel and the confirm label only; it does not change
        /// _isClearHistoryBusy.
        /// </summary>
        private void SetClearHistoryModalBusy(bool isBusy) {
            var confirmationModals = _confirmationModalsOverlayControl;
            if (confirmationModals == null) return;
            confirmationModals.BtnCancelClearHistory.IsEnabled = !isBusy;
            confirmationModals.BtnConfirmClearHistory.IsEnabled = !isBusy;
            confirmationModals.PnlClearForEveryoneOption.IsEnabled = !isBusy;
            confirmationModals.TxtConfirmClearHistoryLabel.Text = isBusy ? "Clearing..." : "Clear history";
        }

        internal void PnlClearForEveryoneOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Toggles are ignored while clearing is busy, with no pending dialog, or when clearing
            // for everyone is not allowed. Handled is set only when the toggle happens.
            if (_isClearHistoryBusy) return;
            var dialog = _pendingClearDialog;
            if (dialog == null || !_session.CanClearHistoryForEveryone(dialog)) return;
            _clearForEveryoneChecked = !_clearForEveryoneChecked;
            UpdateClearHistoryOptionUi();
            e.Handled = true;
        }
        internal void BtnCancelClearHistory_Click(object sender, RoutedEventArgs e) { CloseClearHistoryModal(); }
        internal void ClearHistoryBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseClearHistoryModal(); }
        /// <summary>
        /// Mouse-downs inside the card are handled so they never reach the backdrop's close
        /// handler.
        /// </summary>
        internal void ClearHistoryCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; }
    }
}
