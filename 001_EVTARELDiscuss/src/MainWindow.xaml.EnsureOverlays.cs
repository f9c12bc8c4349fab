/*
 * Creates the window's drawers, overlays and modals on first request and shows them by making
 * their host element visible. Each Ensure method passes its backing field by ref, together with
 * its host, to EnsureLazyOverlay. It also passes a setup callback that attaches event handlers,
 * sets Host to the window, or binds list ItemsSource to collections the window owns. Most Ensure
 * methods then set the host Visible, so one call both gets and shows the panel. Internal wrappers
 * expose the private methods to other types in the assembly. Close methods reset the control only
 * if it exists, then collapse the host.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Internal pass-through so other types in the assembly can reach the private
    /// EnsureTodayTasksDrawer without widening its access.
    /// </summary>
    internal TodayTasksDrawerControl EnsureTodayTasksDrawerInternal() => EnsureTodayTasksDrawer();

    /// <summary>
    /// Each call ends by making the host Visible, even when the control already exists, so opening
    /// the drawer again only needs another call to this method.
    /// </summary>
    private WeeklyProgressDrawerControl EnsureWeeklyProgressDrawer()
    {
        // All drawer buttons report back through events, so every user action on this drawer ends
        // up in a WeeklyProgress_ handler on the window.
        var c = EnsureLazyOverlay(ref _weeklyProgressDrawerControl, HostWeeklyProgressDrawer, ctl =>
        {
            ctl.CloseRequested += CloseWeeklyProgressDrawer;
            ctl.RefreshRequested += WeeklyProgress_RefreshRequested;
            ctl.ShareToChatRequested += WeeklyProgress_ShareToChatRequested;
            ctl.ExportCommandRequested += WeeklyProgress_ExportCommandRequested;
            ctl.RevisionSelected += WeeklyProgress_RevisionSelected;
            ctl.HistoryDateSelected += WeeklyProgress_HistoryDateSelected;
            ctl.ResetToLatestRequested += WeeklyProgress_ResetToLatestRequested;
            ctl.ExpandSCurveRequested += WeeklyProgress_ExpandSCurveRequested;
            ctl.ScopeSCurveRequested += WeeklyProgress_ScopeSCurveRequested;
            ctl.OpenTodayOverdueRequested += WeeklyProgress_OpenTodayOverdueRequested;
        });
        // Set after the control is ensured, so the host never shows empty.
        HostWeeklyProgressDrawer.Visibility = Visibility.Visible;
        return c;
    }

    internal WeeklyProgressDrawerControl EnsureWeeklyProgressDrawerInternal() => EnsureWeeklyProgressDrawer();

    private WeeklyProgressSCurveOverlayControl EnsureWeeklyProgressSCurveOverlay()
    {
        var c = EnsureLazyOverlay(ref _weeklyProgressSCurveOverlayControl, HostWeeklyProgressSCurveOverlay, ctl =>
        {
            // HistoryDateSelected and ExportCommandRequested use the same handlers as the drawer
            // above, so a date picked or an export asked for in either place follows one path.
            ctl.CloseRequested += CloseWeeklyProgressSCurveModal;
            ctl.HistoryDateSelected += WeeklyProgress_HistoryDateSelected;
            ctl.ShareChartImageRequested += WeeklyProgress_ShareChartImageRequested;
            ctl.ExportCommandRequested += WeeklyProgress_ExportCommandRequested;
            // The overlay's toast requests go straight to the chat toast, keeping its message and
            // warning flag.
            ctl.ToastRequested += (msg, warn) => ShowChatToast(msg, warn);
        });
        HostWeeklyProgressSCurveOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal WeeklyProgressSCurveOverlayControl EnsureWeeklyProgressSCurveOverlayInternal() => EnsureWeeklyProgressSCurveOverlay();

    private GroupCallPickerOverlayControl EnsureGroupCallPickerOverlay()
    {
        var c = EnsureLazyOverlay(ref _groupCallPickerOverlayControl, HostGroupCallPickerOverlay, ctl =>
        {
            // Setting Host to the window gives the overlay a reference back to this MainWindow.
            ctl.Host = this;
            // Bound to the window's own filtered collection, so the list shows whatever the window
            // places in _filteredGroupPickerMembers.
            ctl.LstGroupPickerMembers.ItemsSource = _filteredGroupPickerMembers;
        });
        HostGroupCallPickerOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private CallModalOverlayControl EnsureCallModalOverlay()
    {
        // Needs no event wiring here, only the Host reference.
        var c = EnsureLazyOverlay(ref _callModalOverlayControl, HostCallModalOverlay, ctl => ctl.Host = this);
        HostCallModalOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private TaskPickerOverlayControl EnsureTaskPickerOverlay()
    {
        var c = EnsureLazyOverlay(ref _taskPickerOverlayControl, HostTaskPickerOverlay, ctl =>
        {
            ctl.Host = this;
            // Same pattern as the group picker: the list shows the window's
            // _filteredTaskPickerTasks collection.
            ctl.LstTaskPickerItems.ItemsSource = _filteredTaskPickerTasks;
        });
        HostTaskPickerOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private ConfirmationModalsOverlayControl EnsureConfirmationModalsOverlay()
    {
        var c = EnsureLazyOverlay(ref _confirmationModalsOverlayControl, HostConfirmationModalsOverlay, ctl => ctl.Host = this);
        HostConfirmationModalsOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal ConfirmationModalsOverlayControl EnsureConfirmationModalsOverlayInternal() => EnsureConfirmationModalsOverlay();

    internal ChatDragOverlayControl EnsureChatDragOverlay()
    {
        // The drag overlay gets an empty setup callback: no handlers and no Host reference.
        var c = EnsureLazyOverlay(ref _chatDragOverlayControl, HostChatDragOverlay, _ => { });
        HostChatDragOverlay.Visibility = Visibility.Visible;
        return c;
    }

    /// <summary>
    /// Unlike most Ensure methods, this one does not change HostCallBanners visibility. The shared
    /// host is shown or hidden only by SyncCallBannersHostVisibility.
    /// </summary>
    internal CallBannersControl EnsureCallBannersControl() =>
        EnsureLazyOverlay(ref _callBannersControl, HostCallBanners, ctl => ctl.Host = this);

    /// <summary>僅在有任一來電／通話／群聊橫幅可見時顯示共用宿主。</summary>
    private void SyncCallBannersHostVisibility()
    {
        // Returns without change while the host element is null.
        if (HostCallBanners == null) return;
        var ctl = _callBannersControl;
        // With no banner control yet, nothing can be showing, so the host is collapsed.
        if (ctl == null)
        {
            HostCallBanners.Visibility = Visibility.Collapsed;
            return;
        }

        // Example: incoming banner Collapsed, active-call banner Visible, group banner Collapsed
        // gives show true, so the host becomes Visible. All three Collapsed gives Collapsed.
        var show =
            ctl.PnlIncomingCallBanner.Visibility == Visibility.Visible ||
            ctl.PnlActiveCallBanner.Visibility == Visibility.Visible ||
            ctl.PnlGroupCallBanner.Visibility == Visibility.Visible;

        HostCallBanners.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Like the call banners, the voice player dock content is ensured without its host being made
    /// visible here.
    /// </summary>
    private VoicePlayerDockContentControl EnsureVoicePlayerDockContent() =>
        EnsureLazyOverlay(ref _voicePlayerDockContentControl, HostVoicePlayerDockContent, ctl => ctl.Host = this);

    /// <summary>
    /// The forward options popup is also ensured without its host visibility being set here.
    /// </summary>
    internal ForwardOptionsPopupControl EnsureForwardOptionsPopup() =>
        EnsureLazyOverlay(ref _forwardOptionsPopupControl, HostForwardOptionsPopup, ctl => ctl.Host = this);

    private DownloadSettingsOverlayControl EnsureDownloadSettingsOverlay()
    {
        // Runs before the overlay is ensured, so whatever it prepares is in place before the four
        // ItemsSource assignments below read those fields.
        EnsurePreferencesOptionCollectionsInitialized();
        var c = EnsureLazyOverlay(ref _downloadSettingsOverlayControl, HostDownloadSettingsOverlay, ctl =>
        {
            ctl.Host = this;
            // The four lists show the window's preference option collections.
            ctl.LstAppearancePresets.ItemsSource = _appearancePresetOptions;
            ctl.LstCustomTintSwatches.ItemsSource = _customTintSwatches;
            ctl.LstPrefTranslateTargets.ItemsSource = _prefTranslateTargetOptions;
            ctl.LstPrefDoNotTranslateLangs.ItemsSource = _prefDoNotTranslateOptions;
        });
        HostDownloadSettingsOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal DownloadSettingsOverlayControl EnsureDownloadSettingsOverlayInternal() => EnsureDownloadSettingsOverlay();

    internal SubThreadDrawerControl EnsureSubThreadDrawerInternal() => EnsureSubThreadDrawer();

    private SubThreadDrawerControl EnsureSubThreadDrawer()
    {
        var c = EnsureLazyOverlay(ref _subThreadDrawerControl, HostSubThreadDrawer, ctl =>
        {
            ctl.CloseRequested += CloseSubThreadDrawer;
            ctl.JumpToMessageRequested += SubThreadDrawer_JumpToMessageRequested;
            ctl.SendReplyRequested += SubThreadDrawer_SendReplyRequested;
            // The drawer is closed before the field progress overlay opens for the same message,
            // so the two panels are not shown together.
            ctl.LogFieldProgressRequested += msg =>
            {
                CloseSubThreadDrawer();
                OpenFieldProgressForMessage(msg);
            };
            // A preset reminder is scheduled directly and leaves the drawer open, unlike the
            // custom reminder below, which closes it to open its own editor.
            ctl.RemindPresetRequested += (msg, preset) => ScheduleReminderPresetForMessage(msg, preset);
            ctl.RemindCustomRequested += msg =>
            {
                CloseSubThreadDrawer();
                OpenCustomReminderForMessage(msg);
            };
            // Status messages from the drawer are always shown as non-warning toasts.
            ctl.StatusToastRequested += msg => ShowChatToast(msg, false);
        });
        // Called outside the setup callback, so it runs on every Ensure call and applies the
        // current _prefSendShortcutMode each time the drawer is opened.
        c.ApplySendShortcutMode(_prefSendShortcutMode);
        HostSubThreadDrawer.Visibility = Visibility.Visible;
        return c;
    }

    private TranslateUpgradeOverlayControl EnsureTranslateUpgradeOverlay()
    {
        var c = EnsureLazyOverlay(ref _translateUpgradeOverlayControl, HostTranslateUpgradeOverlay, ctl => ctl.Host = this);
        HostTranslateUpgradeOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private TelegramSessionOverlayControl EnsureTelegramSessionOverlay()
    {
        var c = EnsureLazyOverlay(ref _telegramSessionOverlayControl, HostTelegramSessionOverlay, ctl => ctl.Host = this);
        HostTelegramSessionOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private SendFilesOverlayControl EnsureSendFilesOverlay()
    {
        var c = EnsureLazyOverlay(ref _sendFilesOverlayControl, HostSendFilesOverlay, ctl => ctl.Host = this);
        HostSendFilesOverlay.Visibility = Visibility.Visible;
        return c;
    }

    private PhotoMarkupOverlayControl EnsurePhotoMarkupOverlay()
    {
        var c = EnsureLazyOverlay(ref _photoMarkupOverlayControl, HostPhotoMarkupOverlay, ctl =>
        {
            ctl.ApplyRequested += PhotoMarkupOverlay_ApplyRequested;
            // The cancel event takes no arguments and simply closes the overlay.
            ctl.CancelRequested += () => ClosePhotoMarkupOverlay();
        });
        HostPhotoMarkupOverlay.Visibility = Visibility.Visible;
        return c;
    }
    private void ClosePhotoMarkupOverlay()
    {
        // Incremented on every close, so its value differs from any a load captured while the
        // overlay was open.
        _photoMarkupLoadGen++;
        // Clears the received message that served as the markup source.
        _receivedPhotoMarkupSourceMsg = null;
        // The pattern match skips this block when the overlay was never created. In that case only
        // the host is collapsed.
        if (_photoMarkupOverlayControl is { } c)
        {
            // Releases the working bitmap before the inner overlay is collapsed.
            c.ReleaseWorkingBitmap();
            c.PhotoMarkupOverlay.Visibility = Visibility.Collapsed;
        }
        if (HostPhotoMarkupOverlay != null) HostPhotoMarkupOverlay.Visibility = Visibility.Collapsed;
    }

    private ThreadCatchUpOverlayControl EnsureThreadCatchUpOverlay()
    {
        // Two of these events are async requests (catch-up and daily brief preview), and the rest
        // are user actions on catch-up items or on the brief.
        var c = EnsureLazyOverlay(ref _threadCatchUpOverlayControl, HostThreadCatchUpOverlay, ctl =>
        {
            ctl.RequestCatchUpAsync += ThreadCatchUpOverlay_RequestAsync;
            ctl.JumpToMessageIdRequested += ThreadCatchUpOverlay_JumpToMessageIdRequested;
            ctl.RemindFromItemRequested += ThreadCatchUpOverlay_RemindFromItemRequested;
            ctl.LogProgressFromItemRequested += ThreadCatchUpOverlay_LogProgressFromItemRequested;
            ctl.CopyBriefRequested += ThreadCatchUpOverlay_CopyBriefRequested;
            ctl.InsertBriefRequested += ThreadCatchUpOverlay_InsertBriefRequested;
            ctl.RequestDailySiteBriefPreviewAsync += ThreadCatchUpOverlay_RequestDailyBriefPreviewAsync;
            ctl.ExportDailyBriefPdfRequested += ThreadCatchUpOverlay_ExportDailyBriefPdfRequested;
            ctl.UpgradeRequested += ThreadCatchUpOverlay_UpgradeRequested;
            ctl.CloseRequested += CloseThreadCatchUpModal;
        });
        HostThreadCatchUpOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal ThreadCatchUpOverlayControl EnsureThreadCatchUpOverlayInternal() => EnsureThreadCatchUpOverlay();

    private FieldProgressOverlayControl EnsureFieldProgressOverlay()
    {
        var c = EnsureLazyOverlay(ref _fieldProgressOverlayControl, HostFieldProgressOverlay, ctl =>
        {
            // Submission goes to an async handler on the window, and warnings or notices come back
            // through ToastRequested.
            ctl.SubmitRequested += FieldProgressOverlay_SubmitRequestedAsync;
            ctl.OpenPullProgressRequested += FieldProgressOverlay_OpenPullProgressRequested;
            ctl.ToastRequested += (msg, isWarn) => ShowChatToast(msg, isWarn);
            ctl.CloseRequested += CloseFieldProgressModal;
        });
        HostFieldProgressOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal FieldProgressOverlayControl EnsureFieldProgressOverlayInternal() => EnsureFieldProgressOverlay();

    private RemindersDrawerControl EnsureRemindersDrawer()
    {
        var c = EnsureLazyOverlay(ref _remindersDrawerControl, HostRemindersDrawer, ctl =>
        {
            // The reminder list's actions (open, snooze, complete, delete) and saving a custom
            // reminder are all handled by RemindersDrawer_ methods on the window.
            ctl.CloseRequested += CloseRemindersDrawer;
            ctl.CustomReminderSaveRequested += RemindersDrawer_CustomReminderSaveRequested;
            ctl.OpenReminderRequested += RemindersDrawer_OpenReminderRequested;
            ctl.SnoozeReminderRequested += RemindersDrawer_SnoozeReminderRequested;
            ctl.CompleteReminderRequested += RemindersDrawer_CompleteReminderRequested;
            ctl.DeleteReminderRequested += RemindersDrawer_DeleteReminderRequested;
        });
        HostRemindersDrawer.Visibility = Visibility.Visible;
        return c;
    }

    internal RemindersDrawerControl EnsureRemindersDrawerInternal() => EnsureRemindersDrawer();

    private TodoWorkspaceOverlayControl EnsureTodoWorkspaceOverlay()
    {
        var c = EnsureLazyOverlay(ref _todoWorkspaceOverlayControl, HostTodoWorkspaceOverlay, ctl =>
        {
            ctl.CloseRequested += CloseTodoWorkspace;
            ctl.SyncRequested += TodoWorkspace_SyncRequested;
            ctl.NewTodoRequested += TodoWorkspace_NewTodoRequested;
            ctl.ToggleCompleteRequested += TodoWorkspace_ToggleCompleteRequested;
            ctl.EditRequested += TodoWorkspace_EditRequested;
            ctl.DeleteConfirmRequested += TodoWorkspace_DeleteConfirmRequested;
            ctl.DeleteRequested += TodoWorkspace_DeleteRequested;
            ctl.ClearCompletedRequested += TodoWorkspace_ClearCompletedRequested;
            ctl.SetSortMode(DiscussAuthService.LoadTodoSortMode(), applyFilters: false, raiseChanged: false);
            ctl.SortModeChanged += TodoWorkspace_SortModeChanged;
        });
        HostTodoWorkspaceOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal TodoWorkspaceOverlayControl EnsureTodoWorkspaceOverlayInternal() => EnsureTodoWorkspaceOverlay();

    private CreateTodoOverlayControl EnsureCreateTodoOverlay()
    {
        var c = EnsureLazyOverlay(ref _createTodoOverlayControl, HostCreateTodoOverlay, ctl =>
        {
            // Closing and saving are the only two events this modal raises to the window.
            ctl.CloseRequested += CloseCreateTodoModal;
            ctl.SaveRequested += CreateTodoOverlay_SaveRequested;
        });
        HostCreateTodoOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal CreateTodoOverlayControl EnsureCreateTodoOverlayInternal() => EnsureCreateTodoOverlay();

    private RfiPollComposerOverlayControl EnsureRfiPollOverlay()
    {
        var c = EnsureLazyOverlay(ref _rfiPollOverlayControl, HostRfiPollOverlay, ctl =>
        {
            // Closing from the overlay always asks for compose focus to be restored.
            ctl.CloseRequested += () => CloseRfiPollComposerModal(restoreFocus: true);
            ctl.SubmitMarkdownRequested += RfiPollOverlay_SubmitMarkdownRequested;
        });
        HostRfiPollOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal RfiPollComposerOverlayControl EnsureRfiPollOverlayInternal() => EnsureRfiPollOverlay();

    private CreateTopicOverlayControl EnsureCreateTopicOverlay()
    {
        var c = EnsureLazyOverlay(ref _createTopicOverlayControl, HostCreateTopicOverlay, ctl =>
        {
            ctl.CloseRequested += CloseCreateTopicOverlay;
            // The overlay is closed and reset first. Project, emoji and title arrive as
            // parameters, so the reset cannot change what is passed to CreateCustomTopicAsync.
            ctl.TopicConfirmed += (proj, emoji, title) =>
            {
                CloseCreateTopicOverlay();
                // Creation runs through RunUiAsync, tagged with the button-click name.
                RunUiAsync(() => _session.CreateCustomTopicAsync(proj, emoji, title), "BtnCreateTopic_Click");
            };
        });
        HostCreateTopicOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal void CloseCreateTopicOverlay()
    {
        // Works whether or not the control was ever created. The host is collapsed either way.
        _createTopicOverlayControl?.ResetStateOnClose();
        if (HostCreateTopicOverlay != null) HostCreateTopicOverlay.Visibility = Visibility.Collapsed;
    }

    private ForwardMessageOverlayControl EnsureForwardMessageOverlay()
    {
        var c = EnsureLazyOverlay(ref _forwardMessageOverlayControl, HostForwardMessageOverlay, ctl =>
        {
            ctl.CloseRequested += () => CloseForwardMessageOverlay();
            // The overlay is closed before the completion is handled, so its reset and the flag
            // clearing in CloseForwardMessageOverlay happen before HandleForwardOverlayCompleted
            // receives the arguments.
            ctl.ForwardCompleted += args =>
            {
                CloseForwardMessageOverlay();
                HandleForwardOverlayCompleted(args);
            };
        });
        HostForwardMessageOverlay.Visibility = Visibility.Visible;
        return c;
    }

    internal ForwardMessageOverlayControl EnsureForwardMessageOverlayInternal() => EnsureForwardMessageOverlay();

    internal void CloseForwardMessageOverlay()
    {
        // CloseAndReset runs only when the control exists.
        _forwardMessageOverlayControl?.CloseAndReset();
        if (HostForwardMessageOverlay != null) HostForwardMessageOverlay.Visibility = Visibility.Collapsed;
        // Cleared on every close, whether the overlay was cancelled or completed.
        _clearSelectionOnForwardSuccess = false;
    }
}
