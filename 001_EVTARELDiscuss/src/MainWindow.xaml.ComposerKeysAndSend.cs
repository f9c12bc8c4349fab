/*
 * Handles the main window's composer and its checklist badge. As the user types, the text is saved
 * as a per-thread draft, becomes the comment on a pending forward, or is kept out of drafts while
 * a message is being edited. Key presses pass through a fixed chain: popups, Escape layers,
 * edit-last-message, the send shortcut, then paste. A send goes to exactly one path: edit,
 * forward, slash command or plain message. The shared flag _suppressComposerDraftTyping stops the
 * code's own clears of the text from being saved back as drafts. Realtime checklist syncs refresh
 * the badge and the open overlay on the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Runtime.CompilerServices;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
        /// <summary>
        /// Adds up the stats of every list, counting a null Stats as zero, then sets the badge
        /// text, icon, brushes and tooltip. Each target element is null-checked and skipped when
        /// absent, and the method returns at once if the text element is missing.
        /// </summary>
        private void ApplyChecklistBadgeCount(List<InspectionChecklistSummaryDto>? lists)
        {
            if (TxtBtnOpenChecklist == null) return;

            // A null or empty list hands off to ResetTaskChecklistBadge, and none of the colouring
            // below runs.
            if (lists == null || lists.Count == 0)
            {
                ResetTaskChecklistBadge();
                return;
            }

            var totalChecks = lists.Sum(c => c.Stats?.Total ?? 0);
            var passedChecks = lists.Sum(c => c.Stats?.Passed ?? 0);
            var failedChecks = lists.Sum(c => c.Stats?.Failed ?? 0);
            var naChecks = lists.Sum(c => c.Stats?.Na ?? 0);
            var pendingChecks = lists.Sum(c => c.Stats?.Pending ?? 0);

            // True only when every list's Status is "passed" or "signed_off", ignoring case; a
            // single list with any other status, or with a null status, makes it false.
            var allSatisfied = lists.All(c =>
                string.Equals(c.Status, "passed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Status, "signed_off", StringComparison.OrdinalIgnoreCase));

            // The first argument is the number of lists, not the number of checks.
            TxtBtnOpenChecklist.Text =
                InspectionChecklistLogic.FormatBadgeText(lists.Count, passedChecks, totalChecks, failedChecks, allSatisfied);

            if (IcoBtnOpenChecklist != null)
            {
                IcoBtnOpenChecklist.Visibility = Visibility.Visible;
            }

            // Brush keys start as the neutral blue/glass set. Failures are checked first, so one
            // failed check turns the badge red even if every list is signed_off. Green also needs
            // at least one check: lists that all read "passed" but have zero checks stay blue.
            var accentKey = "Evtarel.Accent.Blue";
            var bgKey = "Evtarel.Glass.ControlBrush";
            var borderKey = "Evtarel.Glass.RimBrush";
            if (failedChecks > 0)
            {
                accentKey = "Evtarel.Accent.Red";
                bgKey = "Evtarel.Soft.RedBg";
                borderKey = "Evtarel.Soft.RedBorder";
            }
            else if (allSatisfied && totalChecks > 0)
            {
                accentKey = "Evtarel.Accent.GreenText";
                bgKey = "Evtarel.Soft.GreenBg";
                borderKey = "Evtarel.Border.GreenSoft";
            }

            if (PathBtnOpenChecklist != null)
            {
                // SetResourceReference links the property to the resource key dynamically, so a
                // later change to that resource's brush is picked up without calling this method
                // again.
                PathBtnOpenChecklist.SetResourceReference(Shape.StrokeProperty, accentKey);
            }

            if (BtnOpenTaskChecklist != null)
            {
                BtnOpenTaskChecklist.SetResourceReference(Control.BackgroundProperty, bgKey);
                BtnOpenTaskChecklist.SetResourceReference(Control.BorderBrushProperty, borderKey);
                // The tooltip shows counts only when checks exist, for example "QA/QC Checklists:
                // Pass 7/10 · Fail 1 · N/A 1 · Pending 1"; otherwise it shows the generic prompt.
                if (totalChecks > 0)
                {
                    BtnOpenTaskChecklist.ToolTip = $"QA/QC Checklists: Pass {passedChecks}/{totalChecks} · Fail {failedChecks} · N/A {naChecks} · Pending {pendingChecks}";
                }
                else
                {
                    BtnOpenTaskChecklist.ToolTip = "Open QA/QC Inspection Checklists for this task";
                }
            }
        }
        /// <summary>
        /// Ignores the event while the window is closing (_allowClose), when there is no auth
        /// token, or when the args are null. The work is queued on the dispatcher and not awaited,
        /// so any exception is logged through TraceSwallowed rather than rethrown.
        /// </summary>
        private void Session_ChecklistSynced(object? sender, RealtimeChecklistSyncEventArgs e)
        {
            if (_allowClose || !_session.Auth.HasAnyToken || e == null)
            {
                return;
            }

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (_activeTaskContext != null)
                    {
                        TriggerRefreshActiveTaskChecklistBadge(_activeTaskContext);
                    }

                    if (IsChecklistOverlayOpen && _checklistOverlayControl != null)
                    {
                        // Prefers the checklist already open in the overlay, then the event's
                        // ChecklistId, then null when neither is positive. For example, with no
                        // active overlay checklist (0) and event id 42, the refresh focuses 42.
                        var focusId = _checklistOverlayControl.ActiveChecklistId > 0
                            ? _checklistOverlayControl.ActiveChecklistId
                            : (e.ChecklistId > 0 ? e.ChecklistId : (int?)null);
                        await _checklistOverlayControl.RefreshAllAsync(focusId, true);
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(Session_ChecklistSynced), ex);
                }
            });
        }
        /// <summary>
        /// The button and the keyboard shortcut both reach SendComposerTextAsync through
        /// RunUiAsync, which is given the handler name as its label.
        /// </summary>
        private void BtnSendMessage_Click(object sender, RoutedEventArgs e) => RunUiAsync(() => SendComposerTextAsync(), nameof(BtnSendMessage_Click));
        /// <summary>
        /// The button and popup UI are refreshed on every change, even a suppressed one. Draft
        /// bookkeeping is skipped while _suppressComposerDraftTyping is set. A forward draft takes
        /// the text as its pending comment. While editing, the text is kept out of the thread draft
        /// so the edit does not overwrite it. Otherwise the text becomes the thread's draft.
        /// </summary>
        private void TxtComposer_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateComposerPrimaryActionUi();
            UpdateComposerExpandButtonVisibility();
            if (TxtComposer == null) return;
            UpdateComposerAiButtonVisibility();

            if (_isComposerFullScreen)
            {
                UpdateFullScreenFormatButtonsState(TxtComposer.GetSelectionStyleState());
            }
            if (_suppressComposerDraftTyping)
            {
                return;
            }

            var text = TxtComposer.Text ?? string.Empty;
            var forwardDraft = _session.ActiveForwardDraft;
            if (forwardDraft != null)
            {
                forwardDraft.PendingComment = text;
            }
            else if (_editingMessage == null)
            {
                // The selected dialog's thread wins, with _activeDraftThreadId as the fallback; if
                // both are blank, no draft is stored anywhere.
                var composerThreadId = _session.SelectedDialog?.ThreadId ?? _activeDraftThreadId;
                if (!string.IsNullOrWhiteSpace(composerThreadId))
                {
                    // Whitespace-only text removes the local entry, but the session still receives
                    // the raw text through SetThreadDraft.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        _composerDrafts[composerThreadId] = text;
                    }
                    else
                    {
                        _composerDrafts.Remove(composerThreadId);
                    }

                    _session.SetThreadDraft(composerThreadId, text);
                }
            }
            // The session is told of the change on the forward, edit and draft paths alike.
            _session.NotifyComposerTextChanged(text);

            if (!_suppressComposerDraftTyping)
            {
                UpdateComposerAutocompletePopup();
            }
        }
        private void TxtComposer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateComposerExpandButtonVisibility();
        }
        /// <summary>
        /// Only Escape is swallowed, so it closes the format bar alone and does not reach the
        /// Escape layers further down.
        /// </summary>
        internal static bool ShouldSwallowComposerKeyWhenFormatBarOpen(Key key)
        {
            return key == Key.Escape;
        }

        /// <summary>
        /// Decides which keys leave the format bar open: bare modifier presses, so pressing Ctrl
        /// before a chord does not close it, and the formatting chords. Ctrl alone allows B, I, U
        /// and K. Ctrl+Shift allows X, 7, 8, A, M, N, P, numpad 7 and 8, and period. Alt is part of
        /// the mask, so Ctrl+Alt+B matches neither chord and returns false.
        /// </summary>
        private static bool IsPureModifierOrComposerFormatShortcut(Key key, ModifierKeys mods)
        {
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt
                or Key.LWin or Key.RWin)
                return true;
            var ctrlOnly = (mods & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == ModifierKeys.Control;
            if (ctrlOnly
                && key is Key.B or Key.I or Key.U or Key.K)
                return true;
            var ctrlShift = (mods & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
                            == (ModifierKeys.Control | ModifierKeys.Shift);
            if (ctrlShift
                && key is Key.X or Key.D7 or Key.D8 or Key.A or Key.M or Key.N or Key.P
                    or Key.NumPad7 or Key.NumPad8 or Key.OemPeriod)
                return true;
            return false;
        }

        /// <summary>
        /// The checks run in priority order, and each handled branch returns, so one key press does
        /// only one thing. Autocomplete sees keys first, then Escape on the link and AI popovers,
        /// the AI shortcut, the format bar, the Escape layers, Up-to-edit, send, and Ctrl+V.
        /// </summary>
        private void TxtComposer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TryHandleComposerAutocompleteKeyDown(e))
            {
                return;
            }

            if (PopupComposerLink != null && PopupComposerLink.IsOpen && e.Key == Key.Escape)
            {
                CloseComposerLinkPopover(restoreFocus: true);
                e.Handled = true;
                return;
            }
            if (PopupComposerAiAssist != null && PopupComposerAiAssist.IsOpen && e.Key == Key.Escape)
            {
                CloseComposerAiAssist(restoreFocus: true);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.A
                && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                OpenComposerAiAssist(true);
                return;
            }

            // With the format bar open, Escape only closes the bar. Any other key that is not a
            // modifier or format chord also closes it but is not handled, so it carries on; for
            // example, the send key still sends.
            if (PopupComposerFormatBar != null && PopupComposerFormatBar.IsOpen)
            {
                if (ShouldSwallowComposerKeyWhenFormatBarOpen(e.Key))
                {
                    _forceFormatBarVisible = false;
                    PopupComposerFormatBar.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                if (!IsPureModifierOrComposerFormatShortcut(e.Key, Keyboard.Modifiers))
                {
                    _forceFormatBarVisible = false;
                    PopupComposerFormatBar.IsOpen = false;
                }
            }

            // Each Escape press peels off one layer: full screen, then the forward options popup,
            // then the forward draft, then edit or reply state. With a forward draft and its
            // options popup open, the first press closes the popup and the second cancels the
            // draft.
            if (e.Key == Key.Escape)
            {
                if (_isComposerFullScreen)
                {
                    SetComposerFullScreen(false);
                    e.Handled = true;
                    return;
                }

                if (PopupForwardOptions != null && PopupForwardOptions.IsOpen)
                {
                    e.Handled = true;
                    PopupForwardOptions.IsOpen = false;
                    return;
                }
                if (_session.ActiveForwardDraft != null)
                {
                    e.Handled = true;
                    CancelActiveForwardDraftOnUi();
                    return;
                }
                if (_editingMessage != null || _replyToMessage != null)
                {
                    e.Handled = true;
                    ClearReplyState();
                    return;
                }
            }

            // Up with no modifiers in an empty composer, when not already editing, opens the last
            // own editable message for editing. When there is none, the key is not handled and
            // moves the caret as usual.
            if (e.Key == Key.Up
                && Keyboard.Modifiers == ModifierKeys.None
                && string.IsNullOrEmpty(TxtComposer.Text)
                && _editingMessage == null)
            {
                var lastOwnMessage = _session.FindLastEditableOwnMessageInActiveThread();
                if (lastOwnMessage != null)
                {
                    e.Handled = true;
                    StartEditMessage(lastOwnMessage);
                    return;
                }
            }

            // The user's _prefSendShortcutMode decides whether this key sends. When a blocking
            // overlay is up, the key is still marked handled, so the composer does not process it,
            // but nothing is sent.
            if (DiscussSendShortcutHelper.EvaluateKey(e.Key, Keyboard.Modifiers, _prefSendShortcutMode) == SendKeyAction.Send)
            {
                if (!HasNoComposerBlockingOverlay())
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                RunUiAsync(() => SendComposerTextAsync(), nameof(TxtComposer_PreviewKeyDown));
                return;
            }

            // Ctrl+V without Shift or Alt first tries to stage a clipboard attachment. When that
            // returns false, the event stays unhandled and the normal text paste runs.
            if (e.Key == Key.V && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == ModifierKeys.Control)
            {
                if (TryStageClipboardAttachmentIntoModal())
                {
                    e.Handled = true;
                    return;
                }
            }
        }
        /// <summary>
        /// The thread comes from the command's dialog first, then the selected dialog, then
        /// _activeDraftThreadId. The draft is removed locally and in the session with
        /// preserveEditable false. The text is cleared, the autocomplete popup and full screen are
        /// closed, reply state is dropped without reflow, and the voice/send button is updated.
        /// </summary>
        private void ClearComposerStateAfterSlashDispatch(DiscussDialogItem? cmdDialog)
        {
            var dispatchThreadId = cmdDialog?.ThreadId
                ?? _session.SelectedDialog?.ThreadId
                ?? _activeDraftThreadId;
            if (!string.IsNullOrWhiteSpace(dispatchThreadId))
            {
                _composerDrafts.Remove(dispatchThreadId);
                _session.SetThreadDraft(dispatchThreadId, string.Empty);
            }

            // The flag makes TextChanged skip saving the empty text as a draft. The finally block
            // clears it even if the setter throws; otherwise every later keystroke would stop
            // saving drafts.
            _suppressComposerDraftTyping = true;
            try
            {
                TxtComposer.Text = string.Empty;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            if (PopupComposerAutocomplete != null && PopupComposerAutocomplete.IsOpen)
            {
                PopupComposerAutocomplete.IsOpen = false;
            }

            if (_isComposerFullScreen)
            {
                SetComposerFullScreen(false);
            }

            ClearReplyState(restorePreEditDraft: false);
            UpdateComposerPrimaryActionUi();
        }

        /// <summary>
        /// Runs only in a project's General thread that is not a direct message, and only for users
        /// allowed to run exports. _slashCommandRuns.TryBegin allows one run per thread. The
        /// Generation it returns is passed to every completion and auto-dismiss call, tying them to
        /// this run.
        /// </summary>
        internal async Task ExecuteProjectExportSlashCommandAsync(DiscussDialogItem? cmdDialog, DiscussSlashCommandInvocation cmdInvocation, bool clearComposer)
        {
            if (cmdDialog == null || !cmdDialog.IsGeneralThread || cmdDialog.IsDirectMessage)
            {
                ShowChatToast("Run /excelscurve and /pdfprogress inside General Project Discussion.", isError: true);
                return;
            }

            if (!_session.CanCurrentUserRunProjectExportCommands)
            {
                ShowChatToast("Only Tenant Admins, Project Managers, and Planners can run this command.", isError: true);
                return;
            }

            // The lock key is the thread id, or an empty string when that is null.
            var lockThreadId = cmdDialog.ThreadId ?? string.Empty;
            // If the lock is refused, the composer is left untouched because clearing happens only
            // after TryBegin succeeds, so the typed command stays available to resend.
            if (!_slashCommandRuns.TryBegin(lockThreadId, cmdInvocation.Command, DateTime.UtcNow, out var runState) || runState == null)
            {
                RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
                ShowChatToast("Export is already in progress for this project...", isError: true);
                return;
            }

            if (clearComposer)
            {
                ClearComposerStateAfterSlashDispatch(cmdDialog);
            }

            RefreshSlashCommandBannerForActiveDialog(animateReveal: true);

            try
            {
                // The user may switch dialogs during the await. The thread ids are compared
                // ignoring case: if the user is still on the project, the banner shows the result;
                // otherwise a toast reports it.
                var cmdResult = await _session.RunProjectSlashCommandAsync(cmdDialog, cmdInvocation);
                var dialogStillOnProject = string.Equals(
                    _session.SelectedDialog?.ThreadId,
                    lockThreadId,
                    StringComparison.OrdinalIgnoreCase);

                if (cmdResult.Success)
                {
                    _slashCommandRuns.CompleteSuccess(lockThreadId, runState.Generation, cmdResult.FileName, DateTime.UtcNow);
                    PlaySubtleAcousticCue(DiscussAcousticCue.Send);
                    if (dialogStillOnProject)
                    {
                        RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
                    }
                    else
                    {
                        // The toast names the posted file when there is one, for example "Posted
                        // report.xlsx to <project title>". Without a file name it reads "Posted
                        // /pdfprogress export to <project title>".
                        var doneTitle = string.IsNullOrWhiteSpace(cmdResult.FileName)
                            ? $"Posted /{runState.Command} export to {cmdDialog.DisplayTitle}"
                            : $"Posted {cmdResult.FileName} to {cmdDialog.DisplayTitle}";
                        ShowChatToast(doneTitle);
                    }

                    // Not awaited. Success banners are dismissed after 3600 ms; failure banners
                    // stay for 8000 ms.
                    AutoDismissSlashCommandBannerAsync(lockThreadId, runState.Generation, delayMs: 3600);
                }
                else
                {
                    var failureMessage = string.IsNullOrWhiteSpace(cmdResult.ErrorMessage)
                        ? "Export command failed."
                        : cmdResult.ErrorMessage;
                    _slashCommandRuns.CompleteFailure(lockThreadId, runState.Generation, failureMessage, DateTime.UtcNow);
                    if (dialogStillOnProject)
                    {
                        RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
                    }
                    else
                    {
                        ShowChatToast(failureMessage, isError: true);
                    }

                    AutoDismissSlashCommandBannerAsync(lockThreadId, runState.Generation, delayMs: 8000);
                }
            }
            catch (Exception ex)
            {
		            DiscussDiagnosticLogger.TraceSwallowed("MainWindow.Composer", nameof(ExecuteProjectExportSlashCommandAsync), ex);
                var failureMessage = $"Export command failed: {ex.Message}";
                _slashCommandRuns.CompleteFailure(lockThreadId, runState.Generation, failureMessage, DateTime.UtcNow);
                // dialogStillOnProject belongs to the try block, so the catch compares the thread
                // ids again before choosing between the banner and a toast.
                if (string.Equals(_session.SelectedDialog?.ThreadId, lockThreadId, StringComparison.OrdinalIgnoreCase))
                {
                    RefreshSlashCommandBannerForActiveDialog(animateReveal: false);
                }
                else
                {
                    ShowChatToast(failureMessage, isError: true);
                }

                AutoDismissSlashCommandBannerAsync(lockThreadId, runState.Generation, delayMs: 8000);
            }
        }

        /// <summary>
        /// Picks exactly one path in priority order: edit, forward, slash command, plain message.
        /// isSilent and scheduledAtMs are used only by the plain-message path.
        /// </summary>
        private async Task SendComposerTextAsync(bool isSilent = false, long scheduledAtMs = 0)
        {
            if (_editingMessage != null)
            {
                var editTarget = _editingMessage;
                // The edited text is trimmed. It may be empty only when the message has media.
                var editedText = (TxtComposer.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(editedText) && !editTarget.HasMedia)
                {
                    ShowChatToast("Edited message cannot be empty", isError: true);
                    return;
                }

                // The composer and edit state are cleared before the server edit is awaited, so on
                // failure the text is already gone and only the error toast remains.
                ClearReplyState(restorePreEditDraft: false);
                _suppressComposerDraftTyping = true;
                try
                {
                    TxtComposer.Text = string.Empty;
                }
                finally
                {
                    _suppressComposerDraftTyping = false;
                }

                if (_isComposerFullScreen)
                {
                    SetComposerFullScreen(false);
                }

                UpdateComposerPrimaryActionUi();

                var (editSucceeded, editError) = await _session.EditMessageAsync(editTarget, editedText);
                if (!editSucceeded)
                {
                    ShowChatToast(string.IsNullOrWhiteSpace(editError) ? "Could not edit message." : editError, isError: true);
                }
                else
                {
                    ShowChatToast("Message edited", isError: false);
                }
                return;
            }

            var forwardDraft = _session.ActiveForwardDraft;
            if (forwardDraft != null)
            {
                // _isSendingForwardDraft and the disabled send button block a second send while
                // this one is in flight. The finally block restores both whatever the outcome.
                if (_isSendingForwardDraft)
                {
                    return;
                }

                _isSendingForwardDraft = true;
                if (PopupForwardOptions != null)
                {
                    PopupForwardOptions.IsOpen = false;
                }
                var pending = (TxtComposer.Text ?? string.Empty).Trim();
                // Read before sending so the toast counts the messages the draft held.
                var sentCount = forwardDraft.MessageCount;
                if (BtnSendMessage != null) BtnSendMessage.IsEnabled = false;
                try
                {
                    var result = await _session.SendActiveForwardDraftAsync(pending);
                    // The composer is cleared only when the send reports more than zero; on zero,
                    // the typed text stays as the pending comment.
                    if (result > 0)
                    {
                        _suppressComposerDraftTyping = true;
                        try
                        {
                            TxtComposer.Text = string.Empty;
                        }
                        finally
                        {
                            _suppressComposerDraftTyping = false;
                        }

                        if (_isComposerFullScreen)
                        {
                            SetComposerFullScreen(false);
                        }
                        ClearReplyState();
                        RefreshForwardBannerUi();
                        // A count of 1 gives "Message forwarded"; 3 gives "Forwarded 3 messages".
                        var title = sentCount == 1 ? "Message forwarded" : $"Forwarded {sentCount} messages";
                        ShowChatToast(title);
                    }
                }
                catch (Exception ex)
                {
                    ShowChatToast(ex.Message, isError: true);
                }
                finally
                {
                    _isSendingForwardDraft = false;
                    if (BtnSendMessage != null) BtnSendMessage.IsEnabled = true;
                }
                return;
            }

            // The untrimmed text is what gets sent. Whitespace-only text does nothing: no draft is
            // cleared and no toast is shown.
            var text = TxtComposer.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (DiscussSlashCommandService.TryParseCommand(text, out var invocation) && invocation != null)
            {
                var cmdDialog = _session.SelectedDialog;
                // /progress needs a thread that is not a direct message and not saved messages.
                // From a task thread, it resolves and opens the project's General dialog.
                if (string.Equals(invocation.Command, "progress", StringComparison.OrdinalIgnoreCase))
                {
                    if (cmdDialog == null || cmdDialog.EffectiveIsDirectMessage
                        || DiscussDialogItem.IsSavedMessagesThreadKey(cmdDialog.ThreadId, cmdDialog.TaskId))
                    {
                        ShowChatToast("Run /progress inside a project chat thread.", isError: true);
                        return;
                    }

                    var generalDialog = cmdDialog.IsGeneralThread ? cmdDialog : ResolveGeneralDialogForActiveSelection();
                    if (generalDialog == null)
                    {
                        ShowChatToast("Could not resolve this project's General Project Discussion.", isError: true);
                        return;
                    }

                    ClearComposerStateAfterSlashDispatch(cmdDialog);
                    var (progressViewMode, progressViewValue) = DiscussSlashCommandService.ParseProgressViewArgs(invocation.RawArgs);
                    OpenWeeklyProgressDrawer(generalDialog, progressViewMode, progressViewValue);
                    return;
                }

                // /today and /plan also reject NON_PROJECT dialogs. /plan passes slashIsPlanAlias
                // to the argument parser, so the same parser serves both commands.
                if (string.Equals(invocation.Command, "today", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(invocation.Command, "plan", StringComparison.OrdinalIgnoreCase))
                {
                    if (cmdDialog == null || cmdDialog.EffectiveIsDirectMessage
                        || DiscussDialogItem.IsSavedMessagesThreadKey(cmdDialog.ThreadId, cmdDialog.TaskId)
                        || string.Equals(cmdDialog.ProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowChatToast("Run /today or /plan inside a project chat thread.", isError: true);
                        return;
                    }

                    var slashIsPlanAlias = string.Equals(
                        invocation.Command,
                        "plan",
                        StringComparison.OrdinalIgnoreCase);
                    ClearComposerStateAfterSlashDispatch(cmdDialog);
                    var (slashFilter, slashReportPhase) = DiscussSlashCommandService.ParseTodayCommandArgs(
                        invocation.RawArgs,
                        slashIsPlanAlias);
                    OpenTodayTasksDrawer(slashFilter, slashReportPhase);
                    return;
                }

                // /updateprogress opens the project's progress page in the browser. The task hint
                // and the to-today flag come from DiscussApiClient.ParseProgressCommandArgs.
                if (string.Equals(invocation.Command, "updateprogress", StringComparison.OrdinalIgnoreCase))
                {
                    if (cmdDialog == null || cmdDialog.IsDirectMessage
                        || DiscussDialogItem.IsSavedMessagesThreadKey(cmdDialog.ThreadId, cmdDialog.TaskId))
                    {
                        ShowChatToast("Open a project chat thread to launch Update Progress.", isError: true);
                        return;
                    }

                    ClearComposerStateAfterSlashDispatch(cmdDialog);
                    var (taskHintPrefill, progressToTodayFromSlash) = DiscussApiClient.ParseProgressCommandArgs(invocation.RawArgs);
                    OpenProjectUpdateProgressInBrowser(cmdDialog, taskHintPrefill, progressToTodayFromSlash);
                    return;
                }
                // Every other parsed command takes the export path. It does its own thread,
                // permission and lock checks, and clears the composer only after those pass.
                await ExecuteProjectExportSlashCommandAsync(cmdDialog, invocation, clearComposer: true);
                return;
            }

            // The reply target and text are captured first because ClearReplyState and the clear
            // below wipe them. Draft and composer are cleared before the network send is awaited.
            var replyTarget = _replyToMessage;
            var conversationThreadId = _session.SelectedDialog?.ThreadId ?? _activeDraftThreadId;
            if (!string.IsNullOrWhiteSpace(conversationThreadId))
            {
                _composerDrafts.Remove(conversationThreadId);
                _session.SetThreadDraft(conversationThreadId, string.Empty);
            }

            _suppressComposerDraftTyping = true;
            try
            {
                TxtComposer.Text = string.Empty;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            if (_isComposerFullScreen)
            {
                SetComposerFullScreen(false);
            }

            ClearReplyState(restorePreEditDraft: false);
            UpdateComposerPrimaryActionUi();
            await _session.SendTextMessageAsync(text, replyTarget, isSilent, scheduledAtMs);
            // The send cue plays only for immediate sends that are not silent.
            if (!isSilent && scheduledAtMs <= 0)
            {
                PlaySubtleAcousticCue(DiscussAcousticCue.Send);
            }

            // The scheduled toast appears only when the time is still in the future. A past
            // scheduledAtMs falls through to the silent check. The local time is shown as month
            // abbreviation, day, and 12-hour time. If the conversion throws, the generic "Message
            // scheduled" toast is shown.
            if (scheduledAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                try
                {
                    var localScheduled = DateTimeOffset.FromUnixTimeMilliseconds(scheduledAtMs).LocalDateTime;
                    ShowChatToast($"Scheduled for {localScheduled:MMM d, h:mm tt}");
                }
                catch
                {
                    ShowChatToast("Message scheduled");
                }
            }
            else if (isSilent)
            {
                ShowChatToast("Sent silently without notification sound");
            }
        }

        /// <summary>
        /// True only when the text is blank and no forward draft exists.
        /// </summary>
        internal static bool ShouldShowVoiceRecordButton(string? composerText, bool hasForwardDraft)
        {
            return string.IsNullOrWhiteSpace(composerText) && !hasForwardDraft;
        }

        /// <summary>
        /// Shows either the voice button or the send button, never both, judged by IsComposerEmpty
        /// and the forward draft. The voice button is enabled only while a dialog is selected.
        /// </summary>
        private void UpdateComposerPrimaryActionUi()
        {
            if (BtnVoiceRecord == null || BtnSendMessage == null || TxtComposer == null)
            {
                return;
            }

            var showVoiceButton = _session?.ActiveForwardDraft == null && TxtComposer.IsComposerEmpty;
            BtnVoiceRecord.Visibility = showVoiceButton ? Visibility.Visible : Visibility.Collapsed;
            BtnSendMessage.Visibility = showVoiceButton ? Visibility.Collapsed : Visibility.Visible;
            BtnVoiceRecord.IsEnabled = _session?.SelectedDialog != null;
        }

        /// <summary>
        /// Clears _forceFormatBarVisible as well as closing the popups, so the next selection
        /// change does not reopen the bar.
        /// </summary>
        private void HideComposerFormattingPopups()
        {
            _forceFormatBarVisible = false;
            if (PopupComposerFormatBar != null && PopupComposerFormatBar.IsOpen)
                PopupComposerFormatBar.IsOpen = false;
            if (PopupComposerLink != null && PopupComposerLink.IsOpen) PopupComposerLink.IsOpen = false;
            if (PopupComposerAutocomplete != null && PopupComposerAutocomplete.IsOpen) PopupComposerAutocomplete.IsOpen = false;
            CloseComposerAiAssist(restoreFocus: false);
        }

        /// <summary>
        /// Flips the forced-visible flag. When the flag turns on, the composer is focused first
        /// because UpdateComposerFormatBarPopup hides the bar unless keyboard focus is inside the
        /// composer.
        /// </summary>
        private void BtnComposerFormatToggle_Click(object sender, RoutedEventArgs e)
        {
            if (TxtComposer == null || _session.SelectedDialog == null) return;
            _forceFormatBarVisible = !_forceFormatBarVisible;
            if (!_forceFormatBarVisible)
            {
                if (PopupComposerFormatBar != null) PopupComposerFormatBar.IsOpen = false;
                return;
            }
            TxtComposer.Focus();
            UpdateComposerFormatBarPopup();
        }
        /// <summary>
        /// Selection changes always update the format bar. The autocomplete popup is recomputed
        /// only when DocumentVersion or CaretIndex differ from _lastAutocompleteDocVersion and
        /// _lastAutocompleteCaret.
        /// </summary>
        private void TxtComposer_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateComposerFormatBarPopup();
            if (TxtComposer != null
                && TxtComposer.DocumentVersion == _lastAutocompleteDocVersion
                && TxtComposer.CaretIndex == _lastAutocompleteCaret)
            {
                return;
            }

            UpdateComposerAutocompletePopup();
        }

        /// <summary>
        /// In full screen, the visibility checks are skipped and only the full-screen buttons are
        /// refreshed. Otherwise the bar needs a selection or the forced flag. It is hidden, with
        /// the flag cleared, while the window is inactive, focus is elsewhere, the recorder is
        /// busy, the link or autocomplete popup is open, or an overlay blocks the composer.
        /// </summary>
        private void UpdateComposerFormatBarPopup()
        {
            if (TxtComposer == null) return;

            if (!_isComposerFullScreen)
            {
                if (PopupComposerFormatBar == null) return;

                if (!TxtComposer.HasNonEmptySelection && !_forceFormatBarVisible)
                {
                    if (PopupComposerFormatBar.IsOpen) PopupComposerFormatBar.IsOpen = false;
                    return;
                }

                if (!IsActive
                    || !TxtComposer.IsKeyboardFocusWithin
                    || _voiceRecorderService.State != VoiceRecordingState.Idle
                    || (PopupComposerLink != null && PopupComposerLink.IsOpen)
                    || (PopupComposerAutocomplete != null && PopupComposerAutocomplete.IsOpen)
                    || !HasNoComposerBlockingOverlay())
                {
                    _forceFormatBarVisible = false;
                    if (PopupComposerFormatBar.IsOpen) PopupComposerFormatBar.IsOpen = false;
                    return;
                }
            }

            var st = TxtComposer.GetSelectionStyleState();
            if (_isComposerFullScreen) UpdateFullScreenFormatButtonsState(st);
            if (PopupComposerFormatBar == null || _isComposerFullScreen) return;
            SetFormatButtonActive(BtnFmtBold, st.IsBold);
            SetFormatButtonActive(BtnFmtItalic, st.IsItalic);
            SetFormatButtonActive(BtnFmtUnderline, st.IsUnderline);
            SetFormatButtonActive(BtnFmtStrike, st.IsStrikethrough);
            SetFormatButtonActive(BtnFmtCode, st.IsCode);
            SetFormatButtonActive(BtnFmtQuote, st.IsQuote);
            SetFormatButtonActive(BtnFmtSpoiler, st.IsSpoiler);
            SetFormatButtonActive(BtnFmtLink, !string.IsNullOrEmpty(st.LinkUrl));
            SetFormatButtonActive(BtnFmtNumberedList, st.IsNumberedList);
            SetFormatButtonActive(BtnFmtBulletList, st.IsBulletList);
            // Centres the bar over the selection anchor, or at min(140, width/2) when the anchor
            // is empty, then clamps the result. With width 400 and anchor 200–260: cx 230,
            // 230−148=82, upper bound 220, so xOff is 82. With width 400 and an empty anchor,
            // 140−148 gives −8.
            var ar = TxtComposer.GetSelectionAnchorRect();
            var cw = TxtComposer.ActualWidth > 0 ? TxtComposer.ActualWidth : 340;
            var cx = ar.IsEmpty ? Math.Min(140, cw * 0.5) : (ar.Left + ar.Right) / 2;
            const double barHalf = 148;
            var xOff = Math.Max(-12, Math.Min(Math.Max(0, cw - 180), cx - barHalf));
            // The bar sits 4 above the anchor's top; an empty anchor gives −4.
            var yOff = (ar.IsEmpty ? 0 : ar.Top) - 4;
            PopupComposerFormatBar.HorizontalOffset = xOff;
            PopupComposerFormatBar.VerticalOffset = yOff;
            if (!PopupComposerFormatBar.IsOpen) PopupComposerFormatBar.IsOpen = true;
        }
}
