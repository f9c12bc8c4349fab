/*
 * Creates panel controls on first use inside their host elements, shows them, and hides them
 * again, wiring each panel's completion events back to window-level toasts and follow-up actions.
 * Every Ensure method passes its backing field by ref, the host element and a setup callback to
 * EnsureLazyOverlay, then sets the host visible. Each matching Close method tolerates a panel that
 * was never created. ResetWorkspaceUiOnAuthTransition uses these Close methods, plus many others,
 * to tear down per-account state in one pass. The media viewer gets an AI progress-scan button and
 * context-menu item, added by name so repeated calls do not duplicate them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Event handlers are attached only inside the setup callback, next to the field and host
    /// handed to EnsureLazyOverlay; the host is made visible on every call, whether or not the
    /// control was just built.
    /// </summary>
    private LinkToDrawingOverlayControl EnsureLinkToDrawingOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _linkToDrawingOverlayControl,
            HostLinkToDrawingOverlay,
            c =>
            {
                c.CloseRequested += CloseLinkToDrawingOverlay;
                // The panel is closed before the toast appears, and the wording depends on whether
                // the link reused an existing drawing (Deduplicated).
                c.LinkCompleted += res =>
                {
                    CloseLinkToDrawingOverlay();
                    ShowChatToast(
                        res.Deduplicated
                            ? "Linked existing drawing to task & Drawings"
                            : "Linked to Drawings & Schedule task");
                };
            });

        HostLinkToDrawingOverlay.Visibility = Visibility.Visible;
        return control;
    }

    /// <summary>
    /// Null-conditional on the control, so calling this before the panel was ever opened only
    /// collapses the host; the host is null-checked as well, so this is harmless during teardown.
    /// </summary>
    internal void CloseLinkToDrawingOverlay()
    {
        _linkToDrawingOverlayControl?.CloseAndCancel();
        if (HostLinkToDrawingOverlay != null)
            HostLinkToDrawingOverlay.Visibility = Visibility.Collapsed;
    }

    private PinPhotoToDrawingOverlayControl EnsurePinPhotoToDrawingOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _pinPhotoToDrawingOverlayControl,
            HostPinPhotoToDrawingOverlay,
            c =>
            {
                c.CloseRequested += ClosePinPhotoToDrawingOverlay;
                c.PinCompleted += res =>
                {
                    ClosePinPhotoToDrawingOverlay();
                    // The sheet label falls back to the numeric drawing id when no code is set,
                    // e.g. a blank code with id 42 gives "Drawing #42 · p.3" for page 3.
                    var sheet = string.IsNullOrWhiteSpace(res.LinkedDrawingCode)
                        ? $"Drawing #{res.LinkedDrawingId}"
                        : res.LinkedDrawingCode;
                    ShowChatToast($"Pinned site photo to {sheet} · p.{res.PinnedDrawingPage}");
                };
            });

        HostPinPhotoToDrawingOverlay.Visibility = Visibility.Visible;
        return control;
    }

    internal void ClosePinPhotoToDrawingOverlay()
    {
        _pinPhotoToDrawingOverlayControl?.CloseAndCancel();
        if (HostPinPhotoToDrawingOverlay != null)
            HostPinPhotoToDrawingOverlay.Visibility = Visibility.Collapsed;
    }

    private RevokeDrawingOverlayControl EnsureRevokeDrawingOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _revokeDrawingOverlayControl,
            HostRevokeDrawingOverlay,
            c =>
            {
                c.CloseRequested += CloseRevokeDrawingOverlay;
                c.UnlinkCompleted += res =>
                {
                    CloseRevokeDrawingOverlay();
                    // Three outcomes: the drawing was deleted (report freed bytes), it was kept
                    // for a stated reason (show that reason), or it was only unlinked from this
                    // task.
                    if (res.DrawingDeleted)
                    {
                        var freed = DiscussMessageItem.FormatByteSize(res.FreedBytes);
                        // If FormatByteSize returns a blank string, the toast drops the size and
                        // uses the plain removal message instead.
                        ShowChatToast(!string.IsNullOrWhiteSpace(freed)
                            ? "Revoked & freed " + freed + " · Chat PDF kept"
                            : "Revoked & removed from Drawings · Chat PDF kept");
                    }
                    else if (!string.IsNullOrWhiteSpace(res.KeptReason))
                        ShowChatToast(res.KeptReason);
                    else
                        ShowChatToast("Revoked from this task · Kept in Drawings");
                };
            });

        HostRevokeDrawingOverlay.Visibility = Visibility.Visible;
        return control;
    }

    internal void CloseRevokeDrawingOverlay()
    {
        _revokeDrawingOverlayControl?.CloseAndCancel();
        if (HostRevokeDrawingOverlay != null)
            HostRevokeDrawingOverlay.Visibility = Visibility.Collapsed;
    }

    private WhoReactedOverlayControl EnsureWhoReactedOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _whoReactedOverlayControl,
            HostWhoReactedOverlay,
            c => c.CloseRequested += CloseWhoReactedOverlay);

        HostWhoReactedOverlay.Visibility = Visibility.Visible;
        return control;
    }

    /// <summary>
    /// Internal wrapper so callers outside this class can open the panel without the private method
    /// being exposed.
    /// </summary>
    internal WhoReactedOverlayControl EnsureWhoReactedOverlayInternal() => EnsureWhoReactedOverlay();

    internal void CloseWhoReactedOverlay()
    {
        // This panel is reset through ResetStateOnClose rather than CloseAndCancel like the
        // drawing panels; the host is collapsed either way.
        _whoReactedOverlayControl?.ResetStateOnClose();
        if (HostWhoReactedOverlay != null)
            HostWhoReactedOverlay.Visibility = Visibility.Collapsed;
    }

    private VideoRecorderOverlayControl EnsureVideoRecorderOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _videoRecorderOverlayControl,
            HostVideoRecorderOverlay,
            c =>
            {
                c.CloseRequested += CloseVideoRecorderOverlay;
                c.VideoConfirmed += path =>
                {
                    // Passes deleteUnconfirmed false because the confirmed file at this path is
                    // about to be handed to the send-files modal.
                    CloseVideoRecorderOverlay(deleteUnconfirmed: false);
                    // An empty or whitespace path closes the recorder without opening the send
                    // dialog.
                    if (!string.IsNullOrWhiteSpace(path))
                        OpenSendFilesModal(new[] { path }, initialCompressImages: false);
                };
            });

        HostVideoRecorderOverlay.Visibility = Visibility.Visible;
        return control;
    }

    /// <summary>
    /// The parameterless form, used by CloseRequested and the auth reset, always asks for
    /// unconfirmed recordings to be deleted.
    /// </summary>
    internal void CloseVideoRecorderOverlay() => CloseVideoRecorderOverlay(deleteUnconfirmed: true);

    internal void CloseVideoRecorderOverlay(bool deleteUnconfirmed)
    {
        // The cleanup call is not awaited, so the host collapses immediately while cleanup
        // continues in the background.
        _videoRecorderOverlayControl?.CloseAndCleanupAsync(deleteUnconfirmed);
        if (HostVideoRecorderOverlay != null)
            HostVideoRecorderOverlay.Visibility = Visibility.Collapsed;
    }

    private CommandPaletteOverlayControl EnsureCommandPaletteOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _commandPaletteOverlayControl,
            HostCommandPaletteOverlay,
            c =>
            {
                c.Host = this;
                // The palette list is bound to the window's own _commandPaletteItems collection,
                // so changes the window makes to that collection appear in the palette.
                c.LstCommandPaletteItems.ItemsSource = _commandPaletteItems;
            });

        HostCommandPaletteOverlay.Visibility = Visibility.Visible;
        return control;
    }

    internal CommandPaletteOverlayControl EnsureCommandPaletteOverlayInternal() => EnsureCommandPaletteOverlay();

    internal KeyboardShortcutsOverlayControl EnsureKeyboardShortcutsOverlayInternal() => EnsureKeyboardShortcutsOverlay();

    private KeyboardShortcutsOverlayControl EnsureKeyboardShortcutsOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _keyboardShortcutsOverlayControl,
            HostKeyboardShortcutsOverlay,
            c => c.Host = this);

        // Applied on every open, not only at creation, so the shortcut sheet matches the current
        // send-shortcut preference each time it is shown.
        control.ApplySendShortcutMode(_prefSendShortcutMode);

        HostKeyboardShortcutsOverlay.Visibility = Visibility.Visible;
        return control;
    }

    private LoginOverlayControl EnsureLoginOverlay()
    {
        // Captured before EnsureLazyOverlay runs, so the theme icon below is only set on the call
        // that created the control.
        bool first = _loginOverlayControl == null;
        var control = EnsureLazyOverlay(
            ref _loginOverlayControl,
            HostLoginOverlay,
            c => c.Host = this);

        if (first && control.PathLoginThemeIcon != null)
        {
            // The icon shows the target theme: in dark mode the sun geometry and the "Light Mode"
            // tooltip are used, otherwise the moon and "Night Mode".
            var geom = TryFindResource(
                ThemeManager.IsDark ? "GeoSun" : "GeoMoon") as Geometry;
            // If the geometry resource is missing, neither the icon nor the tooltip is changed.
            if (geom != null)
            {
                control.PathLoginThemeIcon.Data = geom;
                if (control.BtnLoginThemeToggle != null)
                {
                    control.BtnLoginThemeToggle.ToolTip = ThemeManager.IsDark
                        ? "Switch to Light Mode (Ctrl+Shift+N)"
                        : "Switch to Night Mode (Ctrl+Shift+N)";
                }
            }
        }

        // Both the inner overlay and its host must be visible; HideLoginOverlay collapses both, so
        // showing only the host would leave the login panel hidden.
        control.LoginOverlay.Visibility = Visibility.Visible;
        HostLoginOverlay.Visibility = Visibility.Visible;
        // Called after the visibility change so the title bar layout reflects whether the login
        // overlay is now showing.
        UpdateTitlebarSplitMode();
        return control;
    }

    private void HideLoginOverlay()
    {
        if (_loginOverlayControl != null)
        {
            // The re-auth cancel button is collapsed on hide, so a later plain login does not show
            // a cancel option left over from a re-auth prompt.
            if (_loginOverlayControl.BtnCancelReauthOverlay != null)
                _loginOverlayControl.BtnCancelReauthOverlay.Visibility = Visibility.Collapsed;
            _loginOverlayControl.LoginOverlay.Visibility = Visibility.Collapsed;
        }
        if (HostLoginOverlay != null)
            HostLoginOverlay.Visibility = Visibility.Collapsed;
        UpdateTitlebarSplitMode();
    }

    private AppLockOverlayControl EnsureAppLockOverlay()
    {
        var control = EnsureLazyOverlay(
            ref _appLockOverlayControl,
            HostAppLockOverlay,
            c => c.Host = this);

        // As with login, the inner overlay is re-shown along with the host in case it was
        // collapsed on the earlier unlock.
        control.AppLockOverlay.Visibility = Visibility.Visible;
        HostAppLockOverlay.Visibility = Visibility.Visible;
        return control;
    }

    internal AppLockOverlayControl EnsureAppLockOverlayInternal() => EnsureAppLockOverlay();

    /// <summary>
    /// Unlike most other Ensure methods, this one leaves host visibility to its callers and only
    /// creates and wires the control.
    /// </summary>
    private AiComposerAssistControl EnsureAiComposerAssistControl()
    {
        return EnsureLazyOverlay(
            ref _aiComposerAssistControl,
            HostAiComposerAssist,
            c =>
            {
                c.RequestAssistAsync += AiComposerAssistView_RequestAssistAsync;
                c.ApplyResultRequested += AiComposerAssistView_ApplyResultRequested;
                // Closing from the panel itself restores the draft, while the auth reset closes
                // with restoreDraft false so the previous account's text is not put back.
                c.CloseRequested += () => CloseComposerAiAssist(restoreFocus: true);
                c.UpgradeRequested += AiComposerAssistView_UpgradeRequested;
            });
    }

    internal AiComposerAssistControl EnsureAiComposerAssistControlInternal() => EnsureAiComposerAssistControl();

    private TelegramEmojiPicker EnsureComposerEmojiPicker()
    {
        return EnsureLazyOverlay(
            ref _composerEmojiPicker,
            HostComposerEmojiPicker,
            c => c.EmojiPicked += ComposerEmojiPicker_EmojiPicked);
    }

    private TelegramCalendarControl EnsureTelegramCalendarControl()
    {
        return EnsureLazyOverlay(
            ref _telegramCalendarControl,
            HostTelegramCalendar,
            c =>
            {
                c.DatePicked += TelegramCalendarCtrl_DatePicked;
                c.ClearFilterRequested += TelegramCalendarCtrl_ClearFilterRequested;
                // Closing the calendar closes its popup rather than collapsing a host element.
                c.CloseRequested += (_, _) =>
                {
                    if (PopupTelegramCalendar != null) PopupTelegramCalendar.IsOpen = false;
                };
            });
    }

    private void SetThreadShimmerVisible(bool visible)
    {
        if (HostThreadShimmer == null)
            return;

        // Hiding never creates the shimmer control; it is only built the first time it has to be
        // shown.
        if (!visible)
        {
            HostThreadShimmer.Visibility = Visibility.Collapsed;
            return;
        }

        EnsureLazyOverlay(
            ref _threadShimmerControl,
            HostThreadShimmer,
            _ => { });
        HostThreadShimmer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The shared host is collapsed when the control was never created; note
    /// HostConfirmationModalsOverlay itself is used without a null check.
    /// </summary>
    private void SyncConfirmationModalsHostVisibility()
    {
        var c = _confirmationModalsOverlayControl;
        if (c == null)
        {
            HostConfirmationModalsOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // The host stays visible while any of the eleven dialogs is showing, e.g. closing the
        // delete-message dialog while the sign-out dialog is open keeps the host visible.
        bool any =
            c.DeleteMessageOverlay.Visibility == Visibility.Visible
            || c.ClearHistoryOverlay.Visibility == Visibility.Visible
            || c.DeleteChatOverlay.Visibility == Visibility.Visible
            || c.PinnedMessagesOverlay.Visibility == Visibility.Visible
            || c.PinLimitOverlay.Visibility == Visibility.Visible
            || c.RiskyFileOpenOverlay.Visibility == Visibility.Visible
            || c.SignOutOverlay.Visibility == Visibility.Visible
            || c.GenericConfirmOverlay.Visibility == Visibility.Visible
            || c.DeleteTodoOverlay.Visibility == Visibility.Visible
            || c.ProgressRevisionOverlay.Visibility == Visibility.Visible
            || c.UpdateBlockedByMsProjectOverlay.Visibility == Visibility.Visible;

        HostConfirmationModalsOverlay.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each external call that could fail is wrapped so one failure does not stop the remaining
    /// resets. clearVoiceAndComposer decides whether voice drafts and composer text are also
    /// discarded.
    /// </summary>
    private void ResetWorkspaceUiOnAuthTransition(bool clearVoiceAndComposer, string? nextAccountKey = null)
    {
        if (PnlSoftReauthBanner != null)
        {
            PnlSoftReauthBanner.Visibility = Visibility.Collapsed;
        }

        HideComposerFormattingPopups();

        // The remembered context-menu target is cleared before the menu is closed, so a menu
        // command cannot act on the previous account's dialog.
        _contextMenuDialogItem = null;
        if (LstDialogs?.ContextMenu != null)
        {
            try { LstDialogs.ContextMenu.IsOpen = false; }
            catch { }
        }

        ClearIncomingCallAlerts();
        UpdateIncomingCallBanner(null);
        UpdateActiveCallBanner(new ActiveCallStatus { HasCall = false });
        UpdateGroupCallBanner(null);

        // Playback always stops; recording cancellation and draft-file purging only happen when
        // clearVoiceAndComposer is true.
        try { _voicePlayerService.Stop(); } catch { }
        if (clearVoiceAndComposer)
        {
            try { CancelVoiceRecordingUi(silent: true); } catch { }
            try { _voiceRecorderService.PurgeAllDraftFiles(); } catch { }
        }

        // A null account key maps the recorder to the "anon" scope, so drafts are never attributed
        // to the account that just left.
        try { _voiceRecorderService.SetAccountScope(nextAccountKey ?? "anon"); }
        catch { }

        try { _audioDeviceService.StopMicTest(); } catch { }
        try { VideoPipWindow.CloseActivePip(); } catch { }
        try
        {
            // The field is cleared only if ReleaseAndClose returns normally; if it throws, the
            // catch leaves the reference in place.
            _activeMediaOverlay?.ReleaseAndClose();
            _activeMediaOverlay = null;
        }
        catch { }

        // Reminders and the shown-toast keys are cleared before SyncReminderCheckTimerState, so
        // the timer state is decided from the emptied set.
        _activeReminders.Clear();
        _shownDueReminderToastKeys.Clear();
        ClearTodosOnAuthReset();
        SyncReminderCheckTimerState();
        try { DiscussNotificationService.DismissAllToasts(); } catch { }
        if (_remindersDrawerControl != null)
        {
            CloseRemindersDrawer();
        }

        if (clearVoiceAndComposer)
        {
            _composerDrafts.Clear();
            _activeDraftThreadId = string.Empty;
            ClearReplyState(restorePreEditDraft: false);
            _editingMessage = null;
            _preEditComposerDraft = string.Empty;
            // The suppress flag is raised while the text box is emptied and is lowered in finally,
            // so it cannot remain set if the assignment throws.
            _suppressComposerDraftTyping = true;
            try
            {
                if (TxtComposer != null)
                    TxtComposer.Text = string.Empty;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            RefreshForwardBannerUi();
        }

        // Pending OAuth, task-context and catch-up PDF work is cancelled so results for the old
        // account do not arrive after the switch.
        CancelAndDisposeOauthCts();

        try { _taskContextCts?.Cancel(); } catch { }
        try
        {
            // The catch-up export source is cancelled, disposed and nulled, while the task-context
            // source is only cancelled here.
            _catchUpPdfExportCts?.Cancel();
            _catchUpPdfExportCts?.Dispose();
            _catchUpPdfExportCts = null;
        }
        catch { }
        // Both debounce timers are stopped so pending translation or link-preview work does not
        // fire after the switch.
        _autoTranslateDebounceTimer.Stop();
        _linkPreviewDebounceTimer.Stop();
        CancelJumpHighlight();
        _activeTaskContext = null;
        _activeLiveMspTask = null;
        _activeTaskContextThreadId = string.Empty;
        if (PnlTaskContextCard != null)
            PnlTaskContextCard.Visibility = Visibility.Collapsed;
        _allTaskPickerTasks.Clear();
        _filteredTaskPickerTasks.Clear();
        _taskPickerProjectKey = string.Empty;
        _pendingRiskyOpenPath = null;

        HideStickyDatePill(preserveFade: true);

        // Dialogs that accept force are closed with it, so they close unconditionally during the
        // reset.
        CloseDeleteMessageModal(force: true);
        CloseClearHistoryModal(force: true);
        CloseDeleteChatModal(force: true);
        CloseDeleteTodoModal(force: true);
        CloseProgressRevisionModal();
        CloseUpdateBlockedByMsProjectModal();
        ClosePinnedMessagesModal();
        ClosePinLimitModal();
        CloseRiskyFileOpenModal();
        CloseSignOutModal();
        CloseTaskPickerModal();
        CloseGroupCallMemberPicker();
        CloseDownloadSettingsModal();
        CloseTranslateUpgradeModal();
        CloseTelegramSessionModal(force: true);
        CloseCommandPaletteModal();
        CloseKeyboardShortcutsModal();
        CloseChatInfoOverlay();
        CloseTodayTasksDrawer();
        CloseWeeklyProgressDrawer();
        CloseThreadCatchUpModal();
        CloseFieldProgressModal();
        CloseSubThreadDrawer();
        CloseCreateTodoModal();
        // clearDraft false closes the RFI poll composer without clearing its draft.
        CloseRfiPollComposerModal();
        CloseCreateTopicOverlay();
        CloseForwardMessageOverlay();
        CloseLinkToDrawingOverlay();
        ClosePinPhotoToDrawingOverlay();
        CloseRevokeDrawingOverlay();
        CloseWhoReactedOverlay();
        CloseVideoRecorderOverlay();
        CloseTodoWorkspace();
        CloseChecklistOverlay();
        ClosePhotoMarkupOverlay();
        // Pending composer attachments are discarded, while picker state is kept and the composer
        // text is not restored.
        CloseSendFilesModal(cleanupTempFiles: true, force: true, restoreCaptionToComposer: false);
        CloseGlobalSearchPanel();
        _globalRecentSearches.Clear();
        CloseThreadSearchPanel();
        CloseComposerAiAssist(restoreFocus: false);
        CloseComposerLinkPopover(restoreFocus: false);
        if (PopupTelegramCalendar != null) PopupTelegramCalendar.IsOpen = false;
        // The calendar's state is reset in addition to closing its popup, so its previous
        // selection is not carried over to the next account.
        if (_telegramCalendarControl != null)
            _telegramCalendarControl.ResetState();
        // Runs last, after the reset above has finished, with silent false.
        RefreshAutoTranslateBarUi();
    }

    /// <summary>
    /// Safe to call repeatedly: the button and menu item are found by name and added only when
    /// missing, so each media overlay gets at most one of each.
    /// </summary>
    internal void AttachPhotoScanTriggerToActiveMediaOverlay()
    {
        var ov = _activeMediaOverlay;
        if (ov is null)
            return;

        if (ov.PhotoToolBar is not null)
        {
            bool exists = ov.PhotoToolBar.Children.OfType<FrameworkElement>().Any(el =>
                string.Equals(el.Name, OverlayAiPhotoScanButtonName, StringComparison.Ordinal));
            if (!exists)
            {
                var btn = BuildAiPhotoScanCapsuleButton(ov);
                // The scan button goes directly after the markup button; e.g. markup at index 2
                // puts it at 3. With no markup button, or one not in this toolbar (IndexOf gives
                // -1), it is appended to the end.
                int idx = ov.BtnOverlayMarkup is not null
                    ? ov.PhotoToolBar.Children.IndexOf(ov.BtnOverlayMarkup)
                    : -1;
                if (idx >= 0)
                    ov.PhotoToolBar.Children.Insert(idx + 1, btn);
                else
                    ov.PhotoToolBar.Children.Add(btn);
            }
        }

        var menu = ov.ImageViewerGrid?.ContextMenu;
        if (menu is not null)
        {
            // The menu item is appended at the end of the image viewer's context menu, and only
            // when the viewer has a context menu.
            bool existsMenu = menu.Items.OfType<FrameworkElement>().Any(el =>
                string.Equals(el.Name, OverlayAiPhotoScanMenuItemName, StringComparison.Ordinal));
            if (!existsMenu)
            {
                var mi = BuildAiPhotoScanContextMenuItem(ov);
                menu.Items.Add(mi);
            }
        }
    }

    /// <summary>
    /// Builds the toolbar pill: a 14-pixel sparkle icon and a text label, styled from application
    /// resources when possible.
    /// </summary>
    private System.Windows.Controls.Button BuildAiPhotoScanCapsuleButton(MediaOverlayWindow overlay)
    {
        var btn = new System.Windows.Controls.Button
        {
            Name = OverlayAiPhotoScanButtonName,
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Analyze this site photo with AI to estimate active schedule task progress",
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(btn, System.Windows.Media.TextFormattingMode.Ideal);
        System.Windows.Media.TextOptions.SetTextRenderingMode(btn, System.Windows.Media.TextRenderingMode.ClearType);
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(btn, System.Windows.Media.BitmapScalingMode.HighQuality);
        System.Windows.Automation.AutomationProperties.SetName(btn, "AI Scan Progress");
        // Style lookup falls back from the application's BluePillButtonStyle to the overlay's
        // OverlayPillBtnStyle; if neither resolves, the default button style is kept.
        var appTheme = System.Windows.Application.Current?.TryFindResource("BluePillButtonStyle")
            as System.Windows.Style;
        if (appTheme is not null)
            btn.Style = appTheme;
        else
        {
            var overlayStyle = overlay.TryFindResource("OverlayPillBtnStyle")
                as System.Windows.Style;
            if (overlayStyle is not null)
                btn.Style = overlayStyle;
        }

        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        var sparklePath = new System.Windows.Shapes.Path
        {
            StrokeThickness = 1.9,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        // When GeoAiSparkle is missing, the path has no geometry and only the text label shows.
        if (System.Windows.Application.Current?.TryFindResource("GeoAiSparkle")
            is System.Windows.Media.Geometry sparkleGeo)
        {
            sparklePath.Data = sparkleGeo;
        }

        // A resource reference rather than a fixed brush, so the stroke follows theme changes
        // while the button is on screen.
        sparklePath.SetResourceReference(
            System.Windows.Shapes.Path.StrokeProperty,
            "Evtarel.Text.OnAccent");

        // The geometry is drawn on a 24 by 24 canvas that the Viewbox scales down to 14 by 14, so
        // the source geometry keeps its 24-unit coordinates.
        var iconCanvas = new System.Windows.Controls.Canvas
        {
            Width = 24,
            Height = 24,
        };
        iconCanvas.Children.Add(sparklePath);
        panel.Children.Add(new System.Windows.Controls.Viewbox
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = iconCanvas,
        });

        var text = new System.Windows.Controls.TextBlock
        {
            Text = "AI Scan Progress",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        text.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            "Evtarel.Text.OnAccent");
        panel.Children.Add(text);

        btn.Content = panel;
        if (overlay.BtnOverlayMarkup is not null)
        {
            // Visibility is bound to the markup button, so the scan button appears and disappears
            // together with it; without a markup button it stays visible.
            btn.SetBinding(
                FrameworkElement.VisibilityProperty,
                new System.Windows.Data.Binding(nameof(System.Windows.Controls.Button.Visibility))
                {
                    Source = overlay.BtnOverlayMarkup,
                });
        }

        btn.Click += (_, e) =>
        {
            // Marked handled so the click does not bubble further in the media overlay; the scan
            // runs through RunUiAsync and its task is discarded.
            e.Handled = true;
            _ = RunUiAsync(
                () => LaunchAiPhotoScanFromMediaOverlayAsync(overlay),
                nameof(LaunchAiPhotoScanFromMediaOverlayAsync));
        };

        return btn;
    }
}
