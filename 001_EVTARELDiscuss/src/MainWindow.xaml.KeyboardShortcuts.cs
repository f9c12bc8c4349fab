/*
 * Routes every key press the main window sees through one ordered chain of shortcut checks, before
 * the focused control receives it. The modifier state is reduced to exact chords first. After that
 * come, in order: quit, the app-lock gate, global drawer and window toggles, overlays that get
 * first pick of keys, composer autocomplete, and formatting, zoom, palette, search and navigation
 * shortcuts. Then come the sidebar keys, the Escape unwind and finally the voice-note and
 * message-selection keys. Every branch reads the shared overlay flags, the chat session and the
 * voice recorder. A branch that acts sets Handled and returns, so earlier checks win, and any key
 * left unhandled goes on to the focused control as usual.
 */
using System.Linq;
using System.Windows;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Because this is a Preview (tunneling) handler, it runs before the focused text box, list
        /// or overlay sees the key. Setting Handled here therefore stops the default behaviour of
        /// that control, such as typing, pasting or list movement. Moving a check up or down the
        /// chain changes which feature wins for a shared key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The raw modifiers are kept for checks that must see every held modifier, such as F1
            // needing none at all.
            var modifiers = System.Windows.Input.Keyboard.Modifiers;
            // Only Alt, Control and Shift are kept, so the Windows key never turns a chord into a
            // different shortcut. The flags below are exact matches: for Ctrl+Shift+L the chord is
            // Control|Shift, so ctrl is false and the lock shortcut does not fire.
            var chord = modifiers & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift);
            var ctrl = chord == System.Windows.Input.ModifierKeys.Control;
            var ctrlAlt = chord == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt);
            var alt = chord == System.Windows.Input.ModifierKeys.Alt;
            var altShift = chord == (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift);
            var ctrlShift = chord == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift);
            // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
            // Unwrapping it lets Alt chords such as Alt+F4 or Alt+Up compare against the real key.
            var effectiveKey = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

            // Alt+F4 → quit (kept ahead of overlay gating: useful even when a modal is open).
            if (alt && effectiveKey == System.Windows.Input.Key.F4)
            {
                // Close runs the window's normal closing path and does not end the process
                // directly.
                Close();
                e.Handled = true;
                return;
            }

            // While the lock screen is up, no shortcut below may run. Escape, F1 and every Ctrl or
            // Alt combination are swallowed, so nothing can close or open panels behind the lock.
            // Plain keys return unhandled and still reach the lock screen's own input controls.
            if (IsAppLockOverlayOpen)
            {
                if (effectiveKey == System.Windows.Input.Key.Escape || effectiveKey == System.Windows.Input.Key.F1 || (modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt)) != 0)
                {
                    e.Handled = true;
                }
                return;
            }

            // ── Lock app (Ctrl+L) ──
            if (effectiveKey == System.Windows.Input.Key.L && ctrl && !IsLoginOverlayOpen)
            {
                e.Handled = true;
                // Handled is set before the call, so the key is consumed even if the lock handler
                // changes focus or shows UI.
                HandleLockAppShortcut();
                return;
            }

            // Ctrl+Shift+O opens the pop-out chat window, or brings an existing one forward. Like
            // the lock shortcut, it is blocked only on the login screen.
            if (effectiveKey == System.Windows.Input.Key.O && ctrlShift && !IsLoginOverlayOpen)
            {
                e.Handled = true;
                OpenOrFocusPopOutChatWindow();
                return;
            }

            // ── Todo Workspace toggle (Ctrl+Shift+T) ──
            if (effectiveKey == System.Windows.Input.Key.T && ctrlShift && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                ToggleTodoWorkspaceFromUi();
                return;
            }

            // ── Todo Workspace via alternate binding (Ctrl+Alt+T) ──
            if (effectiveKey == System.Windows.Input.Key.T && ctrlAlt && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                ToggleTodoWorkspaceFromUi();
                return;
            }

            // ── Today Tasks drawer (Ctrl+Shift+Y) ──
            if (effectiveKey == System.Windows.Input.Key.Y && ctrlShift && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                ToggleTodayTasksDrawerFromUi();
                return;
            }

            // ── Weekly progress drawer (Ctrl+Shift+W) ──
            if (effectiveKey == System.Windows.Input.Key.W && ctrlShift && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                ToggleWeeklyProgressDrawerFromUi();
                return;
            }

            // ── Reminders drawer (Ctrl+Shift+R) ──
            if (effectiveKey == System.Windows.Input.Key.R && ctrlShift && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                ToggleRemindersDrawerFromUi();
                return;
            }

            // ── Quick-Create Todo (Ctrl+Alt+N) — lightweight create modal from anywhere ──
            if (effectiveKey == System.Windows.Input.Key.N && ctrlAlt && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                e.Handled = true;
                OpenQuickCreateTodoFromUi();
                return;
            }

            // Photo Markup gets first pick of keys while open; Escape closes it.
            if (IsPhotoMarkupOverlayOpen && _photoMarkupOverlayControl != null)
            {
                // This compares e.Key rather than effectiveKey, so only an Escape without Alt is
                // taken here.
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    _photoMarkupOverlayControl.HandleEscape();
                    e.Handled = true;
                    return;
                }
                if (_photoMarkupOverlayControl.HandleKeyDown(e))
                {
                    return;
                }
            }

            // Escape is left out on purpose, so it reaches the Escape chain below, where the
            // forward overlay is closed only when it is not submitting.
            if (IsForwardMessageOverlayOpen && _forwardMessageOverlayControl != null && e.Key != System.Windows.Input.Key.Escape)
            {
                if (_forwardMessageOverlayControl.HandleKeyDown(e))
                {
                    return;
                }
            }

            // Autocomplete runs before the formatting and navigation shortcuts, so a suggestion
            // list that takes a key (for example an arrow or Enter) is not overridden by them. It
            // is skipped on the login screen and whenever an overlay that blocks the composer is
            // open.
            if (!IsLoginOverlayOpen && HasNoComposerBlockingOverlay() && TryHandleComposerAutocompleteKeyDown(e))
            {
                return;
            }

            // Ctrl+Shift+N — clears formatting from the focused caption / composer selection;
            // otherwise toggles dark / light theme with a reveal from the visible theme control
            // (login theme chip, else the sidebar rail / hamburger button).
            if (e.Key == System.Windows.Input.Key.N && ctrlShift)
            {
                // The caption path needs the send-files overlay visible, keyboard focus inside the
                // caption box and a selection of at least one character.
                var sendFiles = _sendFilesOverlayControl;
                if (sendFiles != null &&
                    sendFiles.SendFilesOverlay.Visibility == Visibility.Visible &&
                    sendFiles.TxtSendFilesCaption != null &&
                    sendFiles.TxtSendFilesCaption.IsKeyboardFocusWithin &&
                    sendFiles.TxtSendFilesCaption.SelectionLength > 0)
                {
                    // The formatter returns the cleaned text together with a new selection range,
                    // because removing markdown markers shifts character positions. A null Text is
                    // treated as empty.
                    var (cleanedText, selectionStart, selectionLength) = Services.TelegramMessageFormatter.ClearMarkdownSelection(
                        sendFiles.TxtSendFilesCaption.Text ?? string.Empty,
                        sendFiles.TxtSendFilesCaption.SelectionStart,
                        sendFiles.TxtSendFilesCaption.SelectionLength);
                    // Text is assigned first because replacing the text resets the caret. The
                    // start and then the length are written back afterwards, so the selection
                    // covers the same cleaned span.
                    sendFiles.TxtSendFilesCaption.Text = cleanedText;
                    sendFiles.TxtSendFilesCaption.SelectionStart = selectionStart;
                    sendFiles.TxtSendFilesCaption.SelectionLength = selectionLength;
                    e.Handled = true;
                    return;
                }

                if (TxtComposer != null && TxtComposer.IsKeyboardFocusWithin && HasNoComposerBlockingOverlay())
                {
                    // The style flags describe the caret position as well as any selection.
                    // Clearing therefore also applies when the caret just sits inside bold, code,
                    // a quote or a link, with nothing selected.
                    var styleState = TxtComposer.GetSelectionStyleState();
                    if (styleState.HasSelection || styleState.IsBold || styleState.IsItalic || styleState.IsUnderline ||
                        styleState.IsStrikethrough || styleState.IsCode || styleState.IsSpoiler || styleState.IsQuote ||
                        !string.IsNullOrEmpty(styleState.LinkUrl))
                    {
                        // The format bar popup shows the current style, so it is refreshed right
                        // after clearing to avoid showing styles that were just removed.
                        TxtComposer.ClearFormatting();
                        UpdateComposerFormatBarPopup();
                        e.Handled = true;
                        return;
                    }
                }

                // The reveal animation starts from whichever theme control is visible. On the
                // login screen that is its theme chip; otherwise it is the expand button of the
                // compact rail when that is shown, else the hamburger button.
                var themeFrom = IsLoginOverlayOpen
                    ? _loginOverlayControl?.BtnLoginThemeToggle as System.Windows.FrameworkElement
                    : (IsCompactSidebarRail ? BtnExpandSidebarRail as System.Windows.FrameworkElement : BtnHamburgerMenu as System.Windows.FrameworkElement);
                Services.ThemeManager.ToggleLightNight(GetRevealOriginForElement(themeFrom));
                e.Handled = true;
                return;
            }

            // ── Paste clipboard attachments into the open send-files modal (Ctrl+V) ──
            if (ctrl && e.Key == System.Windows.Input.Key.V && IsSendFilesOverlayOpen && !IsLoginOverlayOpen)
            {
                // While staged files are being sent, Ctrl+V is swallowed so nothing new is
                // attached mid-send.
                if (_isSendingStagedFiles)
                {
                    e.Handled = true;
                    return;
                }

                // If nothing usable is on the clipboard, the method returns false and the key is
                // left unhandled. It then falls through the chain and reaches the caption box as
                // an ordinary text paste.
                if (TryStageClipboardAttachmentIntoModal(true))
                {
                    e.Handled = true;
                    return;
                }
            }

            // ── Text Zoom shortcuts (Ctrl+= / Ctrl+- / Ctrl+0) ──
            // Ctrl+0 resets the scale to 100%; when it is already at 100% it opens Saved Messages.
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && !IsLoginOverlayOpen)
            {
                if (e.Key == System.Windows.Input.Key.OemPlus || e.Key == System.Windows.Input.Key.Add)
                {
                    e.Handled = true;
                    StepScaleFromUi(1, true);
                    return;
                }
                if (e.Key == System.Windows.Input.Key.OemMinus || e.Key == System.Windows.Input.Key.Subtract)
                {
                    e.Handled = true;
                    StepScaleFromUi(-1, true);
                    return;
                }
                if (e.Key == System.Windows.Input.Key.D0 || e.Key == System.Windows.Input.Key.NumPad0)
                {
                    // Handled is set before branching, so Ctrl+0 is always consumed, even when an
                    // overlay keeps Saved Messages from opening.
                    e.Handled = true;
                    // For example, at 125% the first Ctrl+0 only resets to 100%, and a second
                    // press then opens Saved Messages.
                    if (Services.ThemeManager.CurrentScalePercent != 100)
                    {
                        SetExactScaleFromUi(100, true);
                        return;
                    }
                    if (HasNoBlockingOverlay())
                    {
                        // The call is not awaited, so the handler returns before Saved Messages
                        // has finished loading.
                        _session.OpenSavedMessagesAsync();
                    }
                    return;
                }
            }

            // ── Download settings (Ctrl+,) ──
            if (e.Key == System.Windows.Input.Key.OemComma && ctrl && !IsLoginOverlayOpen)
            {
                e.Handled = true;
                // The same chord opens and closes the download settings modal. Passing false on
                // close matches the Escape path further down.
                if (IsDownloadSettingsOverlayOpen)
                {
                    CloseDownloadSettingsModal(false);
                }
                else
                {
                    OpenDownloadSettingsModal();
                }
                return;
            }

            // Ctrl+K — link popover for a composer selection, otherwise toggles the command palette.
            if (e.Key == System.Windows.Input.Key.K && ctrl)
            {
                // The link popover needs all of the following: a focused composer with a non-empty
                // selection, no login or composer-blocking overlay, and a selected chat. If any is
                // missing, Ctrl+K falls to the command palette toggle.
                if (TxtComposer != null && TxtComposer.IsKeyboardFocusWithin &&
                    TxtComposer.HasNonEmptySelection &&
                    !IsLoginOverlayOpen && HasNoComposerBlockingOverlay() &&
                    _session.SelectedDialog != null)
                {
                    OpenComposerLinkPopover();
                    e.Handled = true;
                    return;
                }

                if (!IsLoginOverlayOpen && !IsAppLockOverlayOpen)
                {
                    // An already open palette is always closable. Opening it requires that no
                    // other blocking overlay is up, so the palette never stacks on another modal.
                    if (IsCommandPaletteOverlayOpen)
                    {
                        CloseCommandPaletteModal();
                        e.Handled = true;
                    }
                    else if (HasNoBlockingOverlay())
                    {
                        // This branch is the same as the Ctrl+P toggle below; both open the
                        // palette with no preset query on the "All" scope.
                        OpenCommandPaletteModal(null, "All");
                        e.Handled = true;
                    }
                }
                // The return sits outside every branch, so Ctrl+K never reaches later handlers,
                // even when nothing acted on it and Handled stays false.
                return;
            }

            if (e.Key == System.Windows.Input.Key.P && ctrl && !IsLoginOverlayOpen && !IsAppLockOverlayOpen)
            {
                if (IsCommandPaletteOverlayOpen)
                {
                    CloseCommandPaletteModal();
                    e.Handled = true;
                }
                else if (HasNoBlockingOverlay())
                {
                    OpenCommandPaletteModal(null, "All");
                    e.Handled = true;
                }
                return;
            }

            // Ctrl+Shift+K — Global chat & message finder
            if (e.Key == System.Windows.Input.Key.K && ctrlShift && !IsLoginOverlayOpen)
            {
                if (_isGlobalSearchOpen)
                {
                    // Close it when pressed again
                    CloseGlobalSearchPanel();
                }
                else
                {
                    OpenGlobalSearchPanel();
                }
                e.Handled = true;
                return;
            }

            // Ctrl+/ or F1 toggles the keyboard shortcuts reference.
            var isShortcutsChord = (effectiveKey == System.Windows.Input.Key.OemQuestion && ctrl)
                || (effectiveKey == System.Windows.Input.Key.F1 && modifiers == System.Windows.Input.ModifierKeys.None);
            if (isShortcutsChord && !IsLoginOverlayOpen)
            {
                if (IsKeyboardShortcutsOverlayOpen)
                {
                    CloseKeyboardShortcutsModal();
                }
                else
                {
                    OpenKeyboardShortcutsModal();
                }
                e.Handled = true;
                return;
            }

            // Ctrl+\ — toggle the compact sidebar rail.
            if ((effectiveKey == System.Windows.Input.Key.OemPipe || effectiveKey == System.Windows.Input.Key.Oem5) && ctrl && !IsLoginOverlayOpen)
            {
                ToggleCompactSidebarRailFromUi();
                e.Handled = true;
                return;
            }

            // Ctrl+Shift+D — focus mode
            if (effectiveKey == System.Windows.Input.Key.D && ctrlShift && !IsLoginOverlayOpen && HasNoBlockingOverlay())
            {
                e.Handled = true;
                ToggleFocusModeQuickFromUi();
                return;
            }

            // ── Chat navigation shortcuts ──
            // Alt+Shift+Up / Alt+Shift+Down — previous / next unread chat only
            if (altShift)
            {
                if (effectiveKey == System.Windows.Input.Key.Up || effectiveKey == System.Windows.Input.Key.Down)
                {
                    if (!IsLoginOverlayOpen && HasNoBlockingOverlay())
                    {
                        e.Handled = true;
                        // The search runs asynchronously under RunUiAsync with the given name.
                        // Handled is set first, because the handler returns before the jump
                        // finishes.
                        RunUiAsync(async () =>
                        {
                            // Down maps to +1 (next) and Up to -1 (previous). A null result means
                            // no unread chat lies in that direction, and the user is told so with
                            // a toast.
                            var dialogStrict = await _session.SelectStrictNextUnreadDialogAsync(effectiveKey == System.Windows.Input.Key.Down ? 1 : -1);
                            if (dialogStrict == null)
                            {
                                ShowChatToast("All caught up — no unread chats", false);
                            }
                            else
                            {
                                // After a successful jump, the visible list selection and the
                                // header are updated to match the session's new selected chat.
                                SyncDialogListSelection();
                                UpdateHeaderFromSession();
                            }
                        }, "JumpStrictNextUnread");
                        return;
                    }
                }
            }

            // Alt+Up / Alt+Down — next unread chat, or the adjacent chat
            if (alt)
            {
                if (effectiveKey == System.Windows.Input.Key.Up || effectiveKey == System.Windows.Input.Key.Down)
                {
                    if (!IsLoginOverlayOpen && HasNoBlockingOverlay())
                    {
                        e.Handled = true;
                        // Unlike the strict jump, this call is not awaited here. The key is
                        // consumed at once and the selection change happens later.
                        _session.SelectNextUnreadOrAdjacentDialogAsync(effectiveKey == System.Windows.Input.Key.Down ? 1 : -1);
                        return;
                    }
                }
            }

            // Ctrl+E — Instant translate
            if (e.Key == System.Windows.Input.Key.E && ctrl && !IsLoginOverlayOpen && HasNoBlockingOverlay())
            {
                e.Handled = true;
                TriggerKeyboardInstantTranslateAsync();
                return;
            }

            // Ctrl+Shift+E — Auto-translate toggle for the currently selected chat (same as the header context menu row).
            if (e.Key == System.Windows.Input.Key.E && ctrlShift && !IsLoginOverlayOpen && HasNoBlockingOverlay() && _session.SelectedDialog != null)
            {
                e.Handled = true;
                // The header context-menu click handler is called directly with fresh event args,
                // so the keyboard and the menu share one code path.
                HeaderCtxAutoTranslate_Click(this, new System.Windows.RoutedEventArgs());
                return;
            }

            // Ctrl+Shift+U — Thread catch-up modal.
            if (e.Key == System.Windows.Input.Key.U && ctrlShift && !IsLoginOverlayOpen && HasNoBlockingOverlay() && _session.SelectedDialog != null)
            {
                e.Handled = true;
                OpenThreadCatchUpModal();
                return;
            }

            // Ctrl+D — Instant Bookmark
            if (e.Key == System.Windows.Input.Key.D && ctrl && !IsLoginOverlayOpen && HasNoBlockingOverlay())
            {
                e.Handled = true;
                TriggerKeyboardInstantBookmarkAsync();
                return;
            }

            // Ctrl+M — Mute/unmute notifications for active chat thread.
            if (e.Key == System.Windows.Input.Key.M && ctrl && !IsLoginOverlayOpen && HasNoBlockingOverlay() && _session.SelectedDialog != null)
            {
                e.Handled = true;
                // The new state is the opposite of the current one. For a chat that is not muted,
                // nextMuted is true.
                var nextMuted = !_session.IsThreadMuted(_session.SelectedDialog!.ThreadId);
                // The save is not awaited. The toast shows the requested state right away, before
                // the session has confirmed the change.
                _ = _session.SetThreadMutedAsync(_session.SelectedDialog.ThreadId, nextMuted);
                ShowChatToast(nextMuted ? "Notifications muted for this chat" : "Notifications unmuted");
                return;
            }

            // Ctrl+F — Todo Workspace / Today Tasks inline search when those have focus, else the in-thread search panel.
            if (e.Key == System.Windows.Input.Key.F && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // The workspace search opens only when no create, delete or confirm modal sits on
                // top of the workspace, so the key does not act behind a dialog.
                if (IsTodoWorkspaceOverlayOpen && !IsCreateTodoOverlayOpen && !IsDeleteTodoOverlayOpen && !IsGenericConfirmOverlayOpen && _todoWorkspaceOverlayControl != null)
                {
                    _todoWorkspaceOverlayControl.OpenInlineSearch();
                    e.Handled = true;
                    return;
                }
                // Today Tasks takes Ctrl+F only while keyboard focus is inside the drawer;
                // otherwise the in-thread search opens.
                if (IsTodayTasksDrawerOpen && _todayTasksDrawerControl != null && _todayTasksDrawerControl.IsKeyboardFocusWithin)
                {
                    _todayTasksDrawerControl.OpenInlineSearchFocus();
                    e.Handled = true;
                    return;
                }
                if (!IsLoginOverlayOpen && !IsAppLockOverlayOpen && HasNoBlockingOverlay() && _session.SelectedDialog != null)
                {
                    OpenThreadSearchPanel();
                    e.Handled = true;
                }
                return;
            }

            // Todo Workspace overlay hotkeys are routed before the Escape chain below.
            if (IsTodoWorkspaceOverlayOpen
                && !IsCreateTodoOverlayOpen
                && !IsDeleteTodoOverlayOpen
                && !IsGenericConfirmOverlayOpen
                && _todoWorkspaceOverlayControl != null
                && _todoWorkspaceOverlayControl.HandleWorkspaceKeyDown(e))
            {
                return;
            }

            // Ctrl+G — Jump-to-date calendar popup for the message list
            if (e.Key == System.Windows.Input.Key.G && ctrl && !IsLoginOverlayOpen && HasNoBlockingOverlay() && _session.SelectedDialog != null)
            {
                e.Handled = true;
                // Ctrl+G toggles: it closes the calendar if it is open, and otherwise opens it
                // anchored to the message list.
                if (PopupTelegramCalendar.IsOpen)
                {
                    PopupTelegramCalendar.IsOpen = false;
                }
                else
                {
                    OpenTelegramCalendarPopup(LstMessages);
                }
                return;
            }

            // Ctrl+T — Task picker for the selected project
            if (e.Key == System.Windows.Input.Key.T && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // The picker needs a selected project that is a real project scope; a non-project
                // scope is skipped. Ctrl+T is still swallowed by the return below even when
                // nothing opens.
                if (!IsLoginOverlayOpen && !IsAppLockOverlayOpen && HasNoBlockingOverlay() && _session.SelectedProject != null && !_session.SelectedProject.IsNonProjectScope)
                {
                    OpenTaskPickerModal();
                    e.Handled = true;
                }
                return;
            }

            // ── sidebar keyboard navigation ──
            if (TryHandleSidebarNavigationKey(e)) return;

            // ── Escape closes the topmost open overlay, popup or state, in priority order ──
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // On the login screen, Escape is left unhandled so the login overlay's own
                // controls can deal with it.
                if (IsLoginOverlayOpen) return;
                // An open dropdown is searched for from the focused element and then from the
                // original event source. Closing only the dropdown keeps Escape from dismissing
                // the overlay that hosts it.
                var openCombo = FindOpenComboBox(System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject)
                             ?? FindOpenComboBox(e.OriginalSource as System.Windows.DependencyObject);
                if (openCombo != null)
                {
                    openCombo.IsDropDownOpen = false;
                    e.Handled = true;
                    return;
                }
                if (IsPhotoMarkupOverlayOpen && _photoMarkupOverlayControl != null)
                {
                    _photoMarkupOverlayControl.HandleEscape();
                    e.Handled = true;
                    return;
                }
                if (IsWeeklyProgressSCurveOverlayOpen)
                {
                    CloseWeeklyProgressSCurveModal();
                    e.Handled = true;
                    return;
                }
                if (IsThreadCatchUpOverlayOpen) { CloseThreadCatchUpModal(); e.Handled = true; return; }
                // The test `IsSubmitting != true` treats a missing control as not submitting.
                // While a submission is running, Escape is consumed but the modal stays open, so
                // it cannot be dismissed mid-submit.
                if (IsFieldProgressOverlayOpen) { if (_fieldProgressOverlayControl?.IsSubmitting != true) { CloseFieldProgressModal(); } e.Handled = true; return; }
                if (IsRemindersDrawerOpen) { CloseRemindersDrawer(); e.Handled = true; return; }
                if (IsCommandPaletteOverlayOpen) { CloseCommandPaletteModal(); e.Handled = true; return; }
                if (IsKeyboardShortcutsOverlayOpen) { CloseKeyboardShortcutsModal(); e.Handled = true; return; }
                { var _sfEmojiPopup = _sendFilesOverlayControl?.PopupSendFilesEmoji; if (_sfEmojiPopup != null && _sfEmojiPopup.IsOpen) { _sfEmojiPopup.IsOpen = false; e.Handled = true; return; } }
                // The arguments ask for the composer to get focus back and for a success toast.
                // Clipboard files are not consumed on this cancel path.
                if (IsSendFilesOverlayOpen) { CloseSendFilesModal(cleanupTempFiles: true); e.Handled = true; return; }
                if (IsPinLimitOverlayOpen) { ClosePinLimitModal(); e.Handled = true; return; }
                if (IsPinnedMessagesOverlayOpen) { ClosePinnedMessagesModal(); e.Handled = true; return; }
                if (IsDeleteMessageOverlayOpen) { CloseDeleteMessageModal(false); e.Handled = true; return; }
                if (IsTelegramSessionOverlayOpen) { CloseTelegramSessionModal(false); e.Handled = true; return; }
                if (IsTranslateUpgradeOverlayOpen) { CloseTranslateUpgradeModal(); e.Handled = true; return; }
                if (IsCreateTodoOverlayOpen)
                {
                    var luxuryCalendar = _createTodoOverlayControl?.PopLuxuryCalendar;
                    if (luxuryCalendar != null && luxuryCalendar.IsOpen)
                    {
                        luxuryCalendar.IsOpen = false;
                        e.Handled = true;
                        return;
                    }
                    CloseCreateTodoModal();
                    e.Handled = true;
                    return;
                }
                // The video recorder decides for itself what Escape means; the key is consumed
                // either way.
                if (IsVideoRecorderOverlayOpen) { _videoRecorderOverlayControl?.HandleEscape(); e.Handled = true; return; }
                if (IsWhoReactedOverlayOpen) { CloseWhoReactedOverlay(); e.Handled = true; return; }
                // The three drawing overlays and the forward overlay follow the same rule: Escape
                // is swallowed without closing while a submission is in flight.
                if (IsPinPhotoToDrawingOverlayOpen) { if (_pinPhotoToDrawingOverlayControl?.IsSubmitting != true) { ClosePinPhotoToDrawingOverlay(); } e.Handled = true; return; }
                if (IsLinkToDrawingOverlayOpen) { if (_linkToDrawingOverlayControl?.IsSubmitting != true) { CloseLinkToDrawingOverlay(); } e.Handled = true; return; }
                if (IsRevokeDrawingOverlayOpen) { if (_revokeDrawingOverlayControl?.IsSubmitting != true) { CloseRevokeDrawingOverlay(); } e.Handled = true; return; }
                if (IsForwardMessageOverlayOpen) { if (_forwardMessageOverlayControl?.IsSubmitting != true) { CloseForwardMessageOverlay(); } e.Handled = true; return; }
                if (IsCreateTopicOverlayOpen) { CloseCreateTopicOverlay(); e.Handled = true; return; }
                if (IsRfiPollOverlayOpen) { CloseRfiPollComposerModal(true); e.Handled = true; return; }
                if (IsProgressRevisionOverlayOpen) { CloseProgressRevisionModal(); e.Handled = true; return; }
                if (IsUpdateBlockedByMsProjectOverlayOpen) { CloseUpdateBlockedByMsProjectModal(); e.Handled = true; return; }
                if (IsDeleteTodoOverlayOpen) { CloseDeleteTodoModal(false); e.Handled = true; return; }
                if (IsGenericConfirmOverlayOpen) { CloseGenericConfirmModal(); e.Handled = true; return; }
                if (IsDownloadSettingsOverlayOpen) { CloseDownloadSettingsModal(false); e.Handled = true; return; }
                if (IsChecklistOverlayOpen) { CloseChecklistOverlay(); e.Handled = true; return; }
                // An expanded inline search collapses first, and the workspace closes only on a
                // later press.
                if (IsTodoWorkspaceOverlayOpen)
                {
                    if (_todoWorkspaceOverlayControl?.TryCollapseInlineSearch() == true)
                    {
                        e.Handled = true;
                        return;
                    }
                    CloseTodoWorkspace(); e.Handled = true; return;
                }
                if (IsSubThreadDrawerOpen) { CloseSubThreadDrawer(); e.Handled = true; return; }
                if (IsDeleteChatOverlayOpen) { CloseDeleteChatModal(false); e.Handled = true; return; }
                if (IsSignOutOverlayOpen) { CloseSignOutModal(); e.Handled = true; return; }
                // A call is minimized instead of closed, so Escape never ends an active call.
                if (IsCallModalOverlayOpen)
                {
                    MinimizeCallModal();
                    e.Handled = true;
                    return;
                }
                if (IsClearHistoryOverlayOpen) { CloseClearHistoryModal(false); e.Handled = true; return; }
                if (IsGroupCallPickerOverlayOpen)
                {
                    CloseGroupCallMemberPicker();
                    e.Handled = true;
                    return;
                }
                if (IsTaskPickerOverlayOpen) { CloseTaskPickerModal(); e.Handled = true; return; }
                if (IsChatInfoOverlayOpen) { CloseChatInfoOverlay(); e.Handled = true; return; }
                if (IsTodayTasksDrawerOpen)
                {
                    // If a dropdown in the drawer is open, the handler returns unhandled so that
                    // dropdown can close itself on Escape. The drawer is not closed.
                    if (_todayTasksDrawerControl?.IsAnyComboDropDownOpen == true) return;
                    // Within the drawer, an expanded inline editor is dismissed first, then a
                    // transient peek, and only then the drawer itself.
                    if (_todayTasksDrawerControl?.TryDismissExpandedInlineEditor() == true) { e.Handled = true; return; }
                    if (_todayTasksDrawerControl?.DismissTransientPeekIfOpen() == true) { e.Handled = true; return; }
                    CloseTodayTasksDrawer();
                    e.Handled = true;
                    return;
                }
                if (IsWeeklyProgressDrawerOpen) { CloseWeeklyProgressDrawer(); e.Handled = true; return; }
                if (BtnHamburgerMenu.ContextMenu?.IsOpen == true) { BtnHamburgerMenu.ContextMenu.IsOpen = false; e.Handled = true; return; }
                if (CmbProjects.IsDropDownOpen) { CmbProjects.IsDropDownOpen = false; e.Handled = true; return; }
                // These popups are found by name at run time. If a name does not resolve to a
                // Popup, the pattern fails and that step is skipped.
                if (FindName("PopupComposerAutocomplete") is System.Windows.Controls.Primitives.Popup _popAc && _popAc.IsOpen) { _popAc.IsOpen = false; e.Handled = true; return; }
                if (FindName("PopupThreadSearchMembers") is System.Windows.Controls.Primitives.Popup miniPop && miniPop.IsOpen) { miniPop.IsOpen = false; e.Handled = true; return; }
                // The link popover goes through its own close method instead of setting IsOpen, so
                // composer focus is restored.
                if (FindName("PopupComposerLink") is System.Windows.Controls.Primitives.Popup linkPop && linkPop.IsOpen) { CloseComposerLinkPopover(restoreFocus: true); e.Handled = true; return; }
                if (FindName("PopupComposerFormatBar") is System.Windows.Controls.Primitives.Popup fmtPop && fmtPop.IsOpen) { fmtPop.IsOpen = false; e.Handled = true; return; }
                if (FindName("PopupComposerEmoji") is System.Windows.Controls.Primitives.Popup emojiPop && emojiPop.IsOpen) { emojiPop.IsOpen = false; e.Handled = true; return; }
                if (FindName("PopupComposerAiAssist") is System.Windows.Controls.Primitives.Popup aiPop && aiPop.IsOpen) { aiPop.IsOpen = false; e.Handled = true; return; }
                if (PopupTelegramCalendar.IsOpen) { PopupTelegramCalendar.IsOpen = false; e.Handled = true; return; }
                if (PnlThreadSearch.Visibility == Visibility.Visible) { CloseThreadSearchPanel(); e.Handled = true; return; }
                // Any voice recorder state other than Idle is treated as an active recording and
                // discarded. The false argument and the message are passed on to the cancel
                // routine.
                if (_voiceRecorderService.State != Services.VoiceRecordingState.Idle) { CancelVoiceRecordingUi(false, "Voice recording discarded"); e.Handled = true; return; }
                if (_replyToMessage != null) { ClearReplyState(true); e.Handled = true; return; }
                if (_session.IsMessageSelectionMode) { _session.ClearMessageSelection(); e.Handled = true; return; }
                if (_isGlobalSearchOpen) { CloseGlobalSearchPanel(); e.Handled = true; return; }
                // Once every overlay, popup and transient state has been cleared, Escape leaves
                // the open chat. Only after that does it fall back to sidebar navigation.
                if (_session.SelectedDialog != null) { ExitActiveChatScreen(); e.Handled = true; return; }
                if (TryHandleSidebarEscapeNavigation()) { e.Handled = true; return; }
            }

            // Alt and Shift must be up, but Ctrl is not tested, so both Enter and Ctrl+Enter send
            // the voice note. Shift+Enter is left to the composer.
            if (e.Key == System.Windows.Input.Key.Enter &&
                (System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift)) == 0 &&
                !IsLoginOverlayOpen && HasNoComposerBlockingOverlay())
            {
                if (_voiceRecorderService.State == Services.VoiceRecordingState.Recording ||
                    _voiceRecorderService.State == Services.VoiceRecordingState.PausedPreview)
                {
                    // Enter in a text box or on a focused button keeps its normal meaning, so a
                    // voice note is sent only when focus is elsewhere.
                    if (System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase &&
                        System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.ButtonBase)
                    {
                        e.Handled = true;
                        _ = SendActiveVoiceRecordingAsync(true);
                        return;
                    }
                }
            }

            // Space toggles preview playback only in the paused-preview state. The same focus rule
            // keeps typing and button presses working.
            if (e.Key == System.Windows.Input.Key.Space && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None &&
                !IsLoginOverlayOpen && HasNoBlockingOverlay() &&
                _voiceRecorderService.State == Services.VoiceRecordingState.PausedPreview &&
                System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase &&
                System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.ButtonBase)
            {
                e.Handled = true;
                _voiceRecorderService.TogglePreviewPlayback();
                return;
            }
            // Control is tested with a mask. In message-selection mode, Ctrl+C copies whole
            // messages only when no text selection exists anywhere else.
            if (e.Key == System.Windows.Input.Key.C &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control &&
                _session.IsMessageSelectionMode && !IsLoginOverlayOpen && HasNoBlockingOverlay())
            {
                var focused = System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.TextBox;
                // The nested checks give precedence, in order, to a text box, the rich composer,
                // selectable message text and color-emoji text. If any of them holds a selection,
                // the key is left unhandled so that control does its own copy.
                if (focused == null || string.IsNullOrEmpty(focused.SelectedText))
                {
                    var composerField = System.Windows.Input.Keyboard.FocusedElement as Controls.TelegramRichComposer;
                    if (composerField == null || !composerField.HasNonEmptySelection)
                    {
                        var selectableText = System.Windows.Input.Keyboard.FocusedElement as Controls.ISelectableMessageText;
                        if (selectableText == null || !selectableText.HasSelection)
                        {
                            var colorEmojiText = System.Windows.Input.Keyboard.FocusedElement as Controls.ColorEmojiSelectableText;
                            if (colorEmojiText == null || !colorEmojiText.HasSelection)
                            {
                                var selected = _session.GetSelectedMessages();
                                // If the selected messages cannot be copied, the key is left
                                // unhandled and continues to the focused control.
                                if (CanCopySelectedMessages(selected))
                                {
                                    e.Handled = true;
                                    CopySelectedMessagesAsync(selected, true);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // Delete needs no modifiers and focus outside any text editor, so it never steals
            // character deletion from a text field.
            if (e.Key == System.Windows.Input.Key.Delete && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None &&
                _session.IsMessageSelectionMode && !IsLoginOverlayOpen && HasNoBlockingOverlay() &&
                System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase)
            {
                // Only messages the session allows to be deleted are kept. For example, with three
                // selected and one deletable, the modal opens with that single message.
                var deletable = _session.GetSelectedMessages()
                    .Where(m => _session.CanDeleteMessage(m))
                    .ToList();
                // If none of the selected messages can be deleted, the key stays unhandled and no
                // modal appears.
                if (deletable.Count > 0)
                {
                    e.Handled = true;
                    OpenDeleteMessagesModal(deletable);
                    return;
                }
            }
        }
    }
}
