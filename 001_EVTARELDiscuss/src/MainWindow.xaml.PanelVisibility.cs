/*
 * Reports which pop-up panels and side drawers are showing, hides the message stream while certain
 * panels are open, and builds panels the first time they are needed. Each open-check requires two
 * things to be Visible: the host ContentControl, and the inner panel element of the control placed
 * in it. The control's backing field stays null until an Ensure method creates it, so every check
 * reads false before first use, and asking never creates anything. EnsureLazyOverlay builds a
 * control once, wires its events, stores it in that backing field and puts it into the host. The
 * specific Ensure methods then make the host visible, which the checks and the stream sync rely
 * on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The field pattern is false while the control is still null. The inner element is tested
        /// as well as the host because the host can be Visible while the control's own panel is
        /// collapsed. In that case the check correctly reports closed.
        /// </summary>
        internal bool IsKeyboardShortcutsOverlayOpen =>
            HostKeyboardShortcutsOverlay is { Visibility: Visibility.Visible }
            && _keyboardShortcutsOverlayControl is { KeyboardShortcutsOverlay.Visibility: Visibility.Visible };

        internal bool IsCommandPaletteOverlayOpen =>
            HostCommandPaletteOverlay is { Visibility: Visibility.Visible }
            && _commandPaletteOverlayControl is { CommandPaletteOverlay.Visibility: Visibility.Visible };

        internal bool IsChatInfoOverlayOpen =>
            HostChatInfoOverlay is { Visibility: Visibility.Visible }
            && _chatInfoOverlayControl is { ChatInfoOverlay.Visibility: Visibility.Visible };

        /// <summary>
        /// Drawers follow the same two-layer rule as overlays, but test the control's root element
        /// rather than a named overlay panel.
        /// </summary>
        internal bool IsTodayTasksDrawerOpen =>
            HostTodayTasksDrawer is { Visibility: Visibility.Visible }
            && _todayTasksDrawerControl is { TodayTasksDrawerRoot.Visibility: Visibility.Visible };

        internal bool IsWeeklyProgressDrawerOpen =>
            HostWeeklyProgressDrawer is { Visibility: Visibility.Visible }
            && _weeklyProgressDrawerControl is { WeeklyProgressDrawerRoot.Visibility: Visibility.Visible };
        /// <summary>
        /// True when any of the three right-side panels is open. It only combines the three checks;
        /// it does not stop more than one of them from being open at once.
        /// </summary>
        internal bool IsRightInspectorDrawerOpen =>
            IsChatInfoOverlayOpen || IsTodayTasksDrawerOpen || IsWeeklyProgressDrawerOpen;

        internal bool IsGroupCallPickerOverlayOpen =>
            HostGroupCallPickerOverlay is { Visibility: Visibility.Visible }
            && _groupCallPickerOverlayControl is { GroupCallPickerOverlay.Visibility: Visibility.Visible };

        internal bool IsCallModalOverlayOpen =>
            HostCallModalOverlay is { Visibility: Visibility.Visible }
            && _callModalOverlayControl is { CallModalOverlay.Visibility: Visibility.Visible };

        internal bool IsTaskPickerOverlayOpen =>
            HostTaskPickerOverlay is { Visibility: Visibility.Visible }
            && _taskPickerOverlayControl is { TaskPickerOverlay.Visibility: Visibility.Visible };

        /// <summary>
        /// Every confirmation dialog shares one host and one control, so host visibility alone
        /// cannot tell which dialog is up. Each of these checks differs only in which inner element
        /// it tests, and the host must still be Visible for any of them to be true.
        /// </summary>
        internal bool IsDeleteMessageOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { DeleteMessageOverlay.Visibility: Visibility.Visible };

        internal bool IsClearHistoryOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { ClearHistoryOverlay.Visibility: Visibility.Visible };

        internal bool IsDeleteChatOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { DeleteChatOverlay.Visibility: Visibility.Visible };

        internal bool IsPinnedMessagesOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { PinnedMessagesOverlay.Visibility: Visibility.Visible };

        internal bool IsPinLimitOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { PinLimitOverlay.Visibility: Visibility.Visible };

        internal bool IsRiskyFileOpenOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { RiskyFileOpenOverlay.Visibility: Visibility.Visible };

        internal bool IsSignOutOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { SignOutOverlay.Visibility: Visibility.Visible };

        internal bool IsGenericConfirmOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { GenericConfirmOverlay.Visibility: Visibility.Visible };

        internal bool IsDeleteTodoOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { DeleteTodoOverlay.Visibility: Visibility.Visible };

        internal bool IsUpdateBlockedByMsProjectOverlayOpen =>
            HostConfirmationModalsOverlay is { Visibility: Visibility.Visible }
            && _confirmationModalsOverlayControl is { UpdateBlockedByMsProjectOverlay.Visibility: Visibility.Visible };

        /// <summary>
        /// One of the two checks that SyncRightStageStreamVisibility uses to decide whether the
        /// stream is hidden.
        /// </summary>
        internal bool IsDownloadSettingsOverlayOpen =>
            HostDownloadSettingsOverlay is { Visibility: Visibility.Visible }
            && _downloadSettingsOverlayControl is { DownloadSettingsOverlay.Visibility: Visibility.Visible };

        internal bool IsTranslateUpgradeOverlayOpen =>
            HostTranslateUpgradeOverlay is { Visibility: Visibility.Visible }
            && _translateUpgradeOverlayControl is { TranslateUpgradeOverlay.Visibility: Visibility.Visible };

        internal bool IsTelegramSessionOverlayOpen =>
            HostTelegramSessionOverlay is { Visibility: Visibility.Visible }
            && _telegramSessionOverlayControl is { TelegramSessionOverlay.Visibility: Visibility.Visible };

        internal bool IsSendFilesOverlayOpen =>
            HostSendFilesOverlay is { Visibility: Visibility.Visible }
            && _sendFilesOverlayControl is { SendFilesOverlay.Visibility: Visibility.Visible };

        internal bool IsPhotoMarkupOverlayOpen =>
            HostPhotoMarkupOverlay is { Visibility: Visibility.Visible }
            && _photoMarkupOverlayControl is { PhotoMarkupOverlay.Visibility: Visibility.Visible };

        internal bool IsThreadCatchUpOverlayOpen =>
            HostThreadCatchUpOverlay is { Visibility: Visibility.Visible }
            && _threadCatchUpOverlayControl is { ThreadCatchUpOverlay.Visibility: Visibility.Visible };

        internal bool IsWeeklyProgressSCurveOverlayOpen =>
            HostWeeklyProgressSCurveOverlay is { Visibility: Visibility.Visible }
            && _weeklyProgressSCurveOverlayControl is { SCurveOverlay.Visibility: Visibility.Visible };

        internal bool IsFieldProgressOverlayOpen =>
            HostFieldProgressOverlay is { Visibility: Visibility.Visible }
            && _fieldProgressOverlayControl is { FieldProgressOverlay.Visibility: Visibility.Visible };

        internal bool IsRemindersDrawerOpen =>
            HostRemindersDrawer is { Visibility: Visibility.Visible }
            && _remindersDrawerControl is { RemindersDrawerRoot.Visibility: Visibility.Visible };

        internal bool IsSubThreadDrawerOpen =>
            HostSubThreadDrawer is { Visibility: Visibility.Visible }
            && _subThreadDrawerControl is { SubThreadDrawerRoot.Visibility: Visibility.Visible };

        /// <summary>
        /// The other check SyncRightStageStreamVisibility depends on. Until this control has been
        /// created, it never collapses the stream.
        /// </summary>
        internal bool IsTodoWorkspaceOverlayOpen =>
            HostTodoWorkspaceOverlay is { Visibility: Visibility.Visible }
            && _todoWorkspaceOverlayControl is { TodoWorkspaceOverlay.Visibility: Visibility.Visible };

        /// <summary>
        /// Whenever the Todo workspace or the download settings surface is open, keeps the
        /// stream chrome collapsed; restores the normal visibility as soon as both close.
        /// </summary>
        internal void SyncRightStageStreamVisibility()
        {
            // The value is worked out from the state at the moment of the call. For example,
            // workspace open and download settings closed gives Collapsed, while both closed gives
            // Visible. Nothing re-runs this automatically, so it has to be called again after
            // either panel opens or closes.
            var streamVis = IsTodoWorkspaceOverlayOpen || IsDownloadSettingsOverlayOpen
                ? Visibility.Collapsed
                : Visibility.Visible;
            // A null element is skipped without throwing. Comparing with the current value first
            // means a call that changes nothing writes nothing.
            if (TopChatFloatingChromeStack is not null && TopChatFloatingChromeStack.Visibility != streamVis)
                TopChatFloatingChromeStack.Visibility = streamVis;
            // The message stream grid itself follows the same value as the floating chrome above
            // it, so the two always show or hide together.
            if (ChatStreamHostGrid is not null && ChatStreamHostGrid.Visibility != streamVis)
                ChatStreamHostGrid.Visibility = streamVis;
            // The floating action stack is kept in step too. Leaving it out would show the buttons
            // over a collapsed stream.
            if (PnlFloatingActionStack is not null && PnlFloatingActionStack.Visibility != streamVis)
                PnlFloatingActionStack.Visibility = streamVis;
        }

        internal bool IsCreateTodoOverlayOpen =>
            HostCreateTodoOverlay is { Visibility: Visibility.Visible }
            && _createTodoOverlayControl is { CreateTodoOverlay.Visibility: Visibility.Visible };

        internal bool IsRfiPollOverlayOpen =>
            HostRfiPollOverlay is { Visibility: Visibility.Visible }
            && _rfiPollOverlayControl is { RfiPollOverlay.Visibility: Visibility.Visible };

        internal bool IsCreateTopicOverlayOpen =>
            HostCreateTopicOverlay is { Visibility: Visibility.Visible }
            && _createTopicOverlayControl is { CreateTopicOverlay.Visibility: Visibility.Visible };

        internal bool IsForwardMessageOverlayOpen =>
            HostForwardMessageOverlay is { Visibility: Visibility.Visible }
            && _forwardMessageOverlayControl is { ForwardMessageOverlay.Visibility: Visibility.Visible };

        internal bool IsLinkToDrawingOverlayOpen =>
            HostLinkToDrawingOverlay is { Visibility: Visibility.Visible }
            && _linkToDrawingOverlayControl is { LinkToDrawingOverlay.Visibility: Visibility.Visible };

        internal bool IsPinPhotoToDrawingOverlayOpen =>
            HostPinPhotoToDrawingOverlay is { Visibility: Visibility.Visible }
            && _pinPhotoToDrawingOverlayControl is { PinPhotoToDrawingOverlay.Visibility: Visibility.Visible };

        internal bool IsRevokeDrawingOverlayOpen =>
            HostRevokeDrawingOverlay is { Visibility: Visibility.Visible }
            && _revokeDrawingOverlayControl is { RevokeDrawingOverlay.Visibility: Visibility.Visible };

        internal bool IsWhoReactedOverlayOpen =>
            HostWhoReactedOverlay is { Visibility: Visibility.Visible }
            && _whoReactedOverlayControl is { WhoReactedOverlay.Visibility: Visibility.Visible };

        internal bool IsVideoRecorderOverlayOpen =>
            HostVideoRecorderOverlay is { Visibility: Visibility.Visible }
            && _videoRecorderOverlayControl is { VideoRecorderOverlay.Visibility: Visibility.Visible };

        #region Lazy Overlay Helpers

        /// <summary>
        /// Lazy-creates an overlay UserControl into a host ContentControl on first use.
        /// If already created, just re-parents it into the current host.
        /// Applies the shared onCreated callback for event wiring on first creation.
        /// </summary>
        private static T EnsureLazyOverlay<T>(ref T? field, ContentControl host, Action<T> onCreated)
            where T : UserControl, new()
        {
            // This branch runs only on the first call for a given field. The control is built and
            // onCreated runs before the field is assigned. If onCreated throws, the field stays
            // null and the next call builds a new instance. While onCreated runs, the matching
            // open-check still reads false.
            if (field is null)
            {
                // A breadcrumb is recorded only when a control is actually built, not when an
                // existing one is re-attached.
                DiscussSentinelService.Shared.RecordBreadcrumb("overlay", $"Instantiate {typeof(T).Name}");
                var created = new T();
                onCreated(created);
                field = created;
                // The host shows the control only after its events are wired, so it cannot raise
                // events before its handlers are attached.
                host.Content = created;
            }
            else if (!ReferenceEquals(host.Content, field))
            {
                // If the host's Content no longer refers to the stored control, the same instance
                // is put back rather than a new one being made. Its wiring and internal state
                // carry over.
                host.Content = field;
            }

            // Non-null at this point: either it was just assigned, or it was already non-null on
            // entry.
            return field!;
        }

        /// <summary>
        /// The Host back-reference is set only on first creation. The host is made Visible on every
        /// call, but the inner ChatInfoOverlay element is left alone, so IsChatInfoOverlayOpen also
        /// needs that element to be visible.
        /// </summary>
        private ChatInfoOverlayControl EnsureChatInfoOverlay()
        {
            var overlay = EnsureLazyOverlay(ref _chatInfoOverlayControl, HostChatInfoOverlay,
                c => { c.Host = this; });
            HostChatInfoOverlay.Visibility = Visibility.Visible;
            return overlay;
        }

        /// <summary>
        /// Gives other code in the assembly the same behaviour, including making the host Visible
        /// as a side effect.
        /// </summary>
        internal ChatInfoOverlayControl EnsureChatInfoOverlayInternal() => EnsureChatInfoOverlay();

        /// <summary>
        /// The drawer's events are subscribed inside onCreated, so they are attached exactly once.
        /// Calling this again returns the same drawer without subscribing the handlers twice.
        /// </summary>
        private TodayTasksDrawerControl EnsureTodayTasksDrawer()
        {
            var drawer = EnsureLazyOverlay(ref _todayTasksDrawerControl, HostTodayTasksDrawer, c =>
            {
                c.CloseRequested += CloseTodayTasksDrawer;
                // A refresh always forces reloading for the current selection. It goes through
                // RunUiAsync with this method's name as the label, rather than being awaited
                // directly in the event.
                c.RefreshRequested += () => RunUiAsync(() => LoadTodayTasksForCurrentSelectionAsync(forceRefresh: true), nameof(EnsureTodayTasksDrawer));
                // Project and date changes go to their own handlers, separate from the forced
                // refresh above.
                c.ProjectChanged += TodayTasks_ProjectChanged;
                c.DateChanged += TodayTasks_DateChanged;
                c.OpenWeeklySheetRequested += TodayTasks_OpenWeeklySheetRequested;
                c.OpenWeeklyBrowserSheetRequested += TodayTasks_OpenWeeklyBrowserSheetRequested;
                c.OpenTaskThreadRequested += TodayTasks_OpenTaskThreadRequested;
                c.OpenFullFieldProgressRequested += TodayTasks_OpenFullFieldProgressRequested;
                c.FocusTaskInMsProjectRequested += TodayTasks_FocusTaskInMsProjectRequested;
                // Quick progress, approval and the plan edits below only raise events here. The
                // work itself is done by the MainWindow handlers they are attached to.
                c.QuickProgressSubmitRequested += TodayTasks_QuickProgressSubmitRequested;
                c.QuickApproveRequested += TodayTasks_QuickApproveRequested;
                c.ToggleTaskPlanRequested += TodayTasks_ToggleTaskPlanRequested;
                c.SaveTaskPlanDetailsRequested += TodayTasks_SaveTaskPlanDetailsRequested;
                c.BatchPlanTasksRequested += TodayTasks_BatchPlanTasksRequested;
                c.SaveBriefingNotesRequested += TodayTasks_SaveBriefingNotesRequested;
                c.CarryOverYesterdayRequested += TodayTasks_CarryOverYesterdayRequested;
                c.ReportPhaseChanged += TodayTasks_ReportPhaseChanged;
                c.ShareDailyPlanToChatRequested += TodayTasks_ShareDailyPlanToChatRequested;
                c.ExportDailyPlanRequested += TodayTasks_ExportDailyPlanRequested;
            });
            // Runs on every call, including reuse. Only the host is made visible;
            // IsTodayTasksDrawerOpen also needs the drawer's root element to be Visible.
            HostTodayTasksDrawer.Visibility = Visibility.Visible;
            return drawer;
        }

        #endregion
    }
}
