/*
 * Routes session and service events into the chat window's UI and keeps per-conversation state
 * consistent as the user moves between conversations. Most handlers re-post their work through
 * Dispatcher.InvokeAsync, so UI updates run on the window's thread whichever thread raised the
 * event. On a thread switch, the outgoing composer text is saved as a draft or forward comment,
 * the incoming draft is restored, and popups, modals and recordings tied to the old thread are
 * closed. Scroll requests are filtered against the shared scroll tracker and the jump/loading
 * flags. Minimising starts an idle timer that trims memory, and restoring the window rehydrates
 * thumbnails if a trim ran.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Hands only the title and body to the supplied callback; a null callback makes the call
        /// do nothing.
        /// </summary>
        private static void ForwardNotificationToast(Action<string, string>? onNotificationToast, string title, string body, Action? onActivated)
        {
            onNotificationToast?.Invoke(title, body);
        }

        /// <summary>
        /// Runs once the host element has loaded, so the window already has its native handle when
        /// the message hook and capture protection are applied.
        /// </summary>
        private void ChatStreamHost_Loaded(object? sender, EventArgs e)
        {
            UpdateWindowChromeState();
            AttachInteractiveResizeWndProcHook();
            ApplyWindowCaptureProtection();
        }

        private void ComposerFormattingPopup_Opened(object sender, EventArgs e)
        {
            SyncFocusModeUi();
        }

        /// <summary>
        /// Closing this popup goes through the shared hide routine, so any other composer
        /// formatting popups close with it.
        /// </summary>
        private void ComposerFormattingPopup_Closed(object sender, EventArgs e)
        {
            HideComposerFormattingPopups();
        }

        /// <summary>
        /// The result depends only on whether the window is in front; every thread id gets the same
        /// answer.
        /// </summary>
        private bool IsMessageStreamScrollActive(string threadId)
        {
            return _isWindowForegroundActive;
        }

        /// <summary>
        /// Messages count as read only when both conditions hold. For example, if the window is in
        /// front but the user has scrolled up away from the bottom, this returns false.
        /// </summary>
        private bool IsInboxForegroundForReadReceipts(string threadId)
        {
            return _scrollTracker.IsPinnedToBottom && _isWindowForegroundActive;
        }

        private void VoiceListenUi_VoiceMessageTransportListened(DiscussMessageItem? msg)
        {
            // The returned task is discarded and no cancellation token is used, so the handler
            // returns immediately.
            _ = _session.MarkVoiceMessageListenedAsync(msg, CancellationToken.None);
        }

        /// <summary>
        /// Subscribes with +=, so each call adds another full set of handlers; it is meant to run
        /// once per window. Every service event is re-posted to the dispatcher before touching
        /// controls.
        /// </summary>
        private void InitializeVoiceUi()
        {
            _voiceRecorderService.StateChanged += (_, _) => _ = Dispatcher.InvokeAsync(SyncVoiceComposerRowUi);
            _voiceRecorderService.LiveWaveformTick += (_, _) => _ = Dispatcher.InvokeAsync(UpdateLiveVoiceMeterUi);
            _voiceRecorderService.PreviewPlaybackChanged += (_, _) => _ = Dispatcher.InvokeAsync(SyncVoicePreviewPlaybackUi);
            // Hitting the recorder's maximum length pauses into preview instead of discarding the
            // recording, so the user can still review and send it.
            _voiceRecorderService.MaxDurationReached += (_, _) => _ = Dispatcher.InvokeAsync(() =>
                PauseVoiceRecordingToPreviewUi("Maximum 10-minute voice note reached — preview before sending"));
            _audioDeviceService.MicLevelChanged += (_, level) =>
                _ = Dispatcher.InvokeAsync(() => UpdateAudioMicTestMeterUi(level));
            _audioDeviceService.MicTestStateChanged += (_, isActive) =>
                _ = Dispatcher.InvokeAsync(() => UpdateAudioMicTestStateUi(isActive));
            _voiceRecordingDurationTimer.Tick += OnVoiceRecordingDurationTick;
            _voiceRecordingPulseTimer.Tick += (_, _) => ToggleVoiceRecordingPulseUi();
            // Ticks are ignored unless a recording is in progress and a target dialog is set, so
            // the timer may keep running in other states without sending activity.
            _voiceRecordingActivityNotifyTimer.Tick += (_, _) =>
            {
                if (_voiceRecorderService.State == VoiceRecordingState.Recording && _voiceRecordingDialog != null)
                    _session.NotifyVoiceRecordingActivity(true, _voiceRecordingDialog);
            };
            // The timer is stopped first, so it fires at most once per press. If the pointer is
            // still down and recording is still running, the recording becomes a hold recording
            // and slide-to-cancel is disarmed. If the button was released before the tick, nothing
            // changes and the recording stays in its normal mode.
            _voiceHoldThresholdTimer.Tick += (_, _) =>
            {
                _voiceHoldThresholdTimer.Stop();
                if (_isPointerHoldingVoiceBtn && _voiceRecorderService.State == VoiceRecordingState.Recording)
                {
                    _isHoldVoiceRecording = true;
                    _isSlideCancelArmed = false;
                    SyncVoiceComposerRowUi();
                }
            };
            _session.ActiveThreadLoadingChanged += (_, _) =>
                _ = Dispatcher.InvokeAsync(UpdateThreadEmptyAndLoadingUi);
        }

        private void ComposerFormatBar_KeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Any keyboard focus change on the format bar closes its popup if it is open.
            if (PopupComposerFormatBar != null && PopupComposerFormatBar.IsOpen)
                PopupComposerFormatBar.IsOpen = false;
        }

        private void OnFormClosed(object? sender, EventArgs e)
        {
            SyncWindowPresenceState(false);
        }

        private void OnFormDeactivated(object? sender, EventArgs e)
        {
            // The sticky date pill is hidden whenever the window loses activation.
            HideStickyDatePill(false);
        }

        private void AutoTranslateDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first turns the timer into a one-shot debounce. A burst of scheduling calls
            // leads to a single translation pass.
            _autoTranslateDebounceTimer.Stop();
            RunViewportAutoTranslateForSelectedDialog();
        }

        private void LinkPreviewDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // Same one-shot debounce pattern as the translation timer: one link-preview pass per
            // burst of scheduling.
            _linkPreviewDebounceTimer.Stop();
            RunViewportLinkPreviewsForSelectedDialog();
        }

        private void BackdropScrollSettleTimer_Tick(object? sender, EventArgs e)
        {
            // Re-enable backdrop-blur updates once scrolling has settled.
            _backdropScrollSettleTimer.Stop();
            SetChatStreamBackdropsScrollSuspended(false);
            // The pill is recomputed with a zero delta in forced mode, so it shows the date at the
            // settled position rather than reacting to movement.
            if (PnlStickyDatePill != null && PnlStickyDatePill.Visibility == Visibility.Visible
                && EnsureMessagesScrollViewer() is { } stickyHost)
                UpdateStickyDatePillOnScroll(stickyHost, 0d, true);
            HydrateViewportThumbnailsOnScrollSettle();
            if (_session.SelectedDialog != null)
            {
                // Link previews always get rescheduled for the selected dialog. Translation uses a
                // longer delay and runs only when auto-translate is enabled for that thread.
                ScheduleViewportLinkPreviews(80);
                if (_session.IsThreadAutoTranslateEnabled(_session.SelectedDialog.ThreadId))
                    ScheduleViewportAutoTranslate(120);
            }
        }

        /// <summary>
        /// As an async void handler, any exception would escape to the dispatcher; the catch below
        /// absorbs every failure from the trim steps.
        /// </summary>
        private async void BackgroundIdleTrimTimer_Tick(object? sender, EventArgs e)
        {
            _backgroundIdleTrimTimer.Stop();
            // The timer is stopped before this check, so a tick that finds trimming disallowed
            // simply ends; it is not retried until the next minimise restarts the timer.
            if (!CanRunBackgroundIdleMemoryTrim())
                return;
            try
            {
                // The flag is set before any trimming, so a later restore rehydrates thumbnails
                // even if a step below throws partway.
                _didBackgroundIdleMemoryTrim = true;
                await _session.TrimMemoryForBackgroundIdleAsync();
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
                // After yielding to idle priority the window may have been restored, so the
                // condition is checked again before the working-set trim.
                if (!CanRunBackgroundIdleMemoryTrim())
                    return;
                // The working-set trim runs on the thread pool, so the UI thread is not blocked
                // while it works.
                await Task.Run(() => ProcessMemoryTrimmer.TryTrimBackgroundWorkingSet(false, null, null, null));
            }
            catch
            {
                /* ignore */
            }
        }

        private void WindowRoot_StateChanged(object? sender, EventArgs e)
        {
            RefreshWindowForegroundActiveFlag();

            // Minimising while the window is not closing stops the smooth scrollers and starts the
            // idle-trim countdown. The Stop before Start resets the countdown if the window is
            // minimised again.
            if (WindowState == WindowState.Minimized && !_allowClose)
            {
                StopAllMainSmoothScrollers();
                _backgroundIdleTrimTimer.Stop();
                _backgroundIdleTrimTimer.Start();
                return;
            }

            // Any non-minimised state cancels a pending trim. Thumbnails are rehydrated only when
            // a trim actually ran and the window is visible, and the flag is cleared so this
            // happens once per trim.
            if (WindowState != WindowState.Minimized)
            {
                _backgroundIdleTrimTimer.Stop();
                if (_didBackgroundIdleMemoryTrim && IsVisible)
                {
                    _didBackgroundIdleMemoryTrim = false;
                    HydrateViewportThumbnailsOnScrollSettle();
                    _session.HydrateVisibleDialogThumbnails();
                }
            }
        }

        private bool IsForegroundViewingThread(string threadId)
        {
            if (!_isWindowForegroundActive)
                return false;
            // Thread ids are compared case-insensitively, matching every other thread comparison
            // in this handler set.
            return string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.OrdinalIgnoreCase);
        }

        private void Members_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateMembersEmptyUi();
            // While the chat info overlay is open, membership changes also queue a refresh of its
            // content.
            if (IsChatInfoOverlayOpen)
                ScheduleChatInfoRefresh(120);
        }

        private void SessionOnThreadSelectionChanged(object? sender, EventArgs e)
        {
            // The whole switch runs on the dispatcher. Steps outside the thread-changed block run
            // on every selection event, including re-raises for the same thread.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Guaranteed popup cleanup on any thread switch
                _contextMenuDialogItem = null;

                // With no selection, the incoming id becomes the empty string, so the
                // ordinal-ignore-case comparisons below treat "no thread" as its own value.
                var incomingTid = _session.SelectedDialog?.ThreadId ?? string.Empty;
                // Draft save/restore and per-thread teardown run only when the draft owner
                // actually changes. Re-selecting the same thread leaves the composer untouched.
                if (!string.Equals(_activeDraftThreadId, incomingTid, StringComparison.OrdinalIgnoreCase))
                {
                    // Stop any in-flight jump animation and close slide-over drawers from the
                    // previous conversation.
                    _messagesSmoothScroller?.Stop();
                    CloseSubThreadDrawer();
                    if (PopupTelegramCalendar != null && PopupTelegramCalendar.IsOpen)
                        PopupTelegramCalendar.IsOpen = false;
                    _stickyDateCurrentLocalDate = null;
                    HideStickyDatePill(resetTelegramHysteresis: true);

                    // Saving the outgoing text: a pending forward absorbs it as its comment;
                    // otherwise non-blank text is stored in both the local cache and the session,
                    // and blank text removes both. For example, text of only spaces clears the
                    // saved draft.
                    if (!string.IsNullOrWhiteSpace(_activeDraftThreadId))
                    {
                        var priorForward = _session.GetForwardDraft(_activeDraftThreadId);
                        var typed = TxtComposer?.Text ?? string.Empty;
                        if (priorForward != null)
                            priorForward.PendingComment = typed;
                        else if (!string.IsNullOrWhiteSpace(typed))
                        {
                            _composerDrafts[_activeDraftThreadId] = typed;
                            _session.SetThreadDraft(_activeDraftThreadId, typed);
                        }
                        else
                        {
                            _composerDrafts.Remove(_activeDraftThreadId);
                            _session.SetThreadDraft(_activeDraftThreadId, string.Empty);
                        }
                    }

                    // The active id is switched before loading, so the next switch saves into the
                    // new thread rather than the old one.
                    _activeDraftThreadId = incomingTid;
                    // While this flag is set, assigning the composer text is not treated as user
                    // typing; the finally block clears it even if restoring throws.
                    _suppressComposerDraftTyping = true;
                    try
                    {
                        var incomingForward = !string.IsNullOrWhiteSpace(incomingTid)
                            ? _session.GetForwardDraft(incomingTid)
                            : null;
                        string txt;
                        if (incomingForward != null)
                        {
                            txt = incomingForward.PendingComment ?? string.Empty;
                        }
                        else if (!string.IsNullOrWhiteSpace(incomingTid))
                        {
                            // The local cache wins when it holds non-blank text. Otherwise the
                            // session's stored draft is used, and a non-blank result is cached for
                            // next time.
                            if (!_composerDrafts.TryGetValue(incomingTid, out txt) || string.IsNullOrWhiteSpace(txt))
                            {
                                txt = _session.GetThreadDraft(incomingTid);
                                if (!string.IsNullOrWhiteSpace(txt))
                                    _composerDrafts[incomingTid] = txt;
                            }
                            // Covers a null draft returned from either source, so txt is never
                            // null below.
                            txt ??= string.Empty;
                        }
                        else
                            txt = string.Empty;

                        // Text is assigned only when it differs, so switching to a thread with
                        // identical text keeps the caret where it is. A new value puts the caret
                        // at the end.
                        if (TxtComposer != null && !string.Equals(TxtComposer.Text, txt, StringComparison.Ordinal))
                        {
                            TxtComposer.Text = txt;
                            TxtComposer.CaretIndex = txt.Length;
                        }
                        else if (TxtComposer != null && string.IsNullOrEmpty(txt))
                            TxtComposer.ResetEmptyTypingFormattingIfNeeded();
                    }
                    finally
                    {
                        _suppressComposerDraftTyping = false;
                    }

                    // Cancel any in-progress voice recording if the user jumped to a different dialog
                    if (!string.Equals(_voiceRecordingThreadId, incomingTid, StringComparison.OrdinalIgnoreCase)
                        && _voiceRecorderService.State != VoiceRecordingState.Idle)
                        CancelVoiceRecordingUi(silent: true);

                    // Clear jump highlight on a thread switch unless a jump is in progress.
                    if (_activeMessageJumpDepth == 0)
                        CancelJumpHighlight();

                    HideComposerFormattingPopups();
                    if (FindName("PopupComposerEmoji") is Popup epThreadEmoji)
                        epThreadEmoji.IsOpen = false;
                }

                // Close forward-options popup regardless of thread
                if (FindName("PopupForwardOptions") is Popup fwdPopup)
                    fwdPopup.IsOpen = false;
                // These refreshes run for every selection event, so banners and the primary action
                // button follow the current thread even without a switch.
                RefreshForwardBannerUi();
                RefreshPinnedMessageBarUi();
                UpdateComposerPrimaryActionUi();

                // Clear pending reply target when thread changes to prevent cross-thread Reply IDs
                if (_replyToMessage != null
                    && !string.Equals(_replyToMessage.ThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
                    ClearReplyState(restorePreEditDraft: true);

                // Close delete-message modal if thread changes
                if (_pendingDeleteMessages.Count > 0
                    && !string.Equals(_pendingDeleteMessages[0].ThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
                    CloseDeleteMessageModal(force: true);
                // The clear-history and delete-chat modals close only when their dialog can no
                // longer stay open in the selected project's scope, not on every thread change.
                if (_pendingClearDialog != null
                    && !_session.CanKeepDialogOpenInScope(_pendingClearDialog, _session.SelectedProject))
                    CloseClearHistoryModal(force: true);
                if (_pendingDeleteChatDialog != null
                    && !_session.CanKeepDialogOpenInScope(_pendingDeleteChatDialog, _session.SelectedProject))
                    CloseDeleteChatModal(force: true);

                // Pinned-message modals close when the pinned bar was last built for a different
                // thread than the incoming one.
                if (!string.Equals(_activePinnedBarThreadId, incomingTid, StringComparison.OrdinalIgnoreCase))
                {
                    ClosePinnedMessagesModal();
                    ClosePinLimitModal();
                }
                // The field-progress modal closes only when it is open for a task whose thread
                // differs from the incoming one.
                if (IsFieldProgressOverlayOpen
                    && _activeTaskContext != null
                    && !string.Equals(_activeTaskContext.ThreadId, incomingTid, StringComparison.OrdinalIgnoreCase))
                    CloseFieldProgressModal();

                // The send-files modal closes on any selection event unless staged files are
                // currently being sent, so an upload in progress keeps its modal.
                if (_sendFilesState != null && !_isSendingStagedFiles)
                    CloseSendFilesModal(cleanupTempFiles: true, force: true);

                // Tear down lingering drag overlay on thread change
                HideDragOverlay(clearCache: true);
                HideStickyDatePill(resetTelegramHysteresis: true);

                // The scroll tracker keeps its own active thread, so it is reset when that differs
                // from the selection or when nothing is selected.
                var incomingThreadScroll = _session.SelectedDialog?.ThreadId ?? string.Empty;
                bool threadChanged = !string.Equals(_scrollTracker.ActiveThreadId, incomingThreadScroll, StringComparison.OrdinalIgnoreCase);
                if (threadChanged || string.IsNullOrWhiteSpace(incomingThreadScroll))
                {
                    _scrollTracker.ResetForThread(incomingThreadScroll);
                    // During a message jump, the freshly reset tracker is marked unpinned, so it
                    // does not treat the view as following the bottom while the jump is underway.
                    if (_activeMessageJumpDepth > 0)
                        _scrollTracker.MarkUnpinnedForHistoryNavigation();
                }

                UpdateFloatingScrollButtonUi();

                SyncDialogListSelection();
                UpdateHeaderFromSession();
                // An open search panel closes on a real thread change or when nothing is selected.
                // Otherwise its results are refreshed from the first result.
                if (PnlThreadSearch.Visibility == Visibility.Visible)
                {
                    if (_session.SelectedDialog is null || threadChanged)
                        CloseThreadSearchPanel();
                    else
                        RefreshThreadSearchResults(0);
                }

                if (IsChatInfoOverlayOpen)
                {
                    if (_session.SelectedDialog is null)
                        CloseChatInfoOverlay();
                    else
                        RefreshChatInfoOverlayContent();
                }

                RefreshAutoTranslateBarUi();

                if (_session.SelectedDialog != null)
                    ScheduleViewportLinkPreviews(140);

                // Translation scheduling is queued at Loaded priority, so it runs after the new
                // thread's layout. It is skipped if the window has begun closing by then.
                if (_session.SelectedDialog != null && _session.IsThreadAutoTranslateEnabled(_session.SelectedDialog.ThreadId))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_allowClose) return;
                        ScheduleViewportAutoTranslate(180);
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            });
        }

        private void SessionOnRootDialogsChanged(object? sender, EventArgs e)
        {
            // Rebuilding the root dialog list can change selection, scroll offset, empty states
            // and badges, so all of them are refreshed together on the dispatcher.
            _ = Dispatcher.InvokeAsync(() =>
            {
                SyncDialogListSelection();
                RestorePendingRootScrollOffsetIfReady();
                UpdateTasksEmptyUi();
                UpdateDialogsEmptyUi();
                UpdateUnifiedInboxHeaderBadgeUi();
                ScheduleMessageTemplatePreload();
            });
        }

        private void SessionOnInboxBadgeTotalsChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(UpdateUnifiedInboxHeaderBadgeUi);
        }

        private void OnMessageSelectionChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(UpdateFloatingMentionButtonUi);
        }

        private void SessionOnMessagePresenceChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(UpdateHeaderStatusOnly);
        }

        private void SessionOnRedmineContextChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
            });
        }

        private void OnPinnedMessagesChanged(object? sender, string? threadId)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                // A blank thread id means the change may affect any thread, so the bar refreshes.
                // Otherwise it refreshes only for the selected thread.
                if (string.IsNullOrWhiteSpace(threadId) ||
                    string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.OrdinalIgnoreCase))
                {
                    RefreshPinnedMessageBarUi();
                }
            });
        }

        private void SessionOnDailyPlanSynced(object? sender, RealtimeDailyPlanSyncEventArgs ev)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                OnSessionDailyPlanSynced(ev);
            });
        }

        private void OnSessionHasMoreOlderMessagesChanged(object? sender, bool hasMore)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                _hasMoreOlderMessages = hasMore;
                UpdateLoadOlderButtonVisibility();
                UpdateChatInfoLoadOlderVisibility();
            });
        }

        private void OnSessionHistoricalSliceDetachedChanged(object? sender, bool detached)
        {
            // Records on the scroll tracker whether the view shows a detached historical slice,
            // then refreshes the floating scroll button that depends on it.
            static void ApplyStickyDetachUi(MainWindow mw, bool detached)
            {
                mw._scrollTracker.IsViewingHistoricalSlice = detached;
                mw.UpdateFloatingScrollButtonUi();
            }

            _ = Dispatcher.InvokeAsync(() => ApplyStickyDetachUi(this, detached));
        }

        private void OnSessionActiveGroupCallChanged(object? sender, ActiveGroupCallInfo? gc)
        {
            _ = Dispatcher.InvokeAsync(() => UpdateGroupCallBanner(gc));
        }

        private void OnSessionStatusChanged(object? sender, string? text)
        {
            _ = Dispatcher.InvokeAsync(() => UpdateStatusIndicator(text));
        }

        private void OnSessionRequiresReAuthentication(object? sender, string reason)
        {
            _ = Dispatcher.InvokeAsync(() => ResetUiForUnauthenticatedState(reason));
        }

        private void OnSessionSoftReauthChanged(object? sender, SoftReauthState state)
        {
            _ = Dispatcher.InvokeAsync(() => UpdateSoftReauthBanner(state));
        }

        private void OnSessionRequestScroll(object? sender, DiscussScrollRequest req)
        {
            // The programmatic-scroll version is captured on the raising thread, before dispatch,
            // so the check below can tell whether another programmatic scroll ran in between.
            var capturedScrollVersion = _programmaticScrollVersion;
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Jumps, older-page loads and a live jump highlight override every request, even
                // forced ones; only the floating button is refreshed.
                if (_activeMessageJumpDepth > 0 || _isLoadingMoreForJump || _isLoadingOlderMessages || _highlightedJumpMessage != null)
                {
                    UpdateFloatingScrollButtonUi();
                    return;
                }

                // Skip non-forced scrolls when another programmatic scroll happened meanwhile
                // and the user is not pinned to the bottom.
                if (!req.ForceScroll && capturedScrollVersion != _programmaticScrollVersion && !_scrollTracker.IsPinnedToBottom)
                {
                    UpdateFloatingScrollButtonUi();
                    return;
                }

                // An unread-divider request is ignored when the user has manually scrolled into
                // history and is not pinned, so their reading position is kept.
                if (req.TargetKind == DiscussScrollTargetKind.UnreadDivider && req.Message != null)
                {
                    if (_scrollTracker.HasManualHistoryScroll && !_scrollTracker.IsPinnedToBottom)
                    {
                        UpdateFloatingScrollButtonUi();
                        return;
                    }
                    ScrollMessagesToUnreadAnchor(req.Message);
                    return;
                }

                // Scrolls to the bottom when forced, or when the user is pinned at the bottom with
                // no manual history scroll and the session is not suppressing auto-scroll.
                if (req.ForceScroll || (_scrollTracker.IsPinnedToBottom && !_scrollTracker.HasManualHistoryScroll && !_session.ShouldSuppressAutoScrollToBottom))
                    ScrollMessagesToBottom(req.Message);
                else
                    UpdateFloatingScrollButtonUi();
            });
        }

        private void OnSessionDialogUnreadChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(() => UpdateFloatingScrollButtonUi());
        }

        private void OnSessionUnreadCountsCleared(object? sender, string threadId)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.OrdinalIgnoreCase))
                {
                    var viewer = EnsureMessagesScrollViewer();
                    // The view counts as at the bottom when it barely scrolls, or when the
                    // remaining distance is at most 36. For example, with ScrollableHeight 500 and
                    // VerticalOffset 470 the gap is 30, so the tracker is marked as scrolled to
                    // the bottom.
                    if (viewer != null && (viewer.ScrollableHeight <= 1.0 || viewer.ScrollableHeight - viewer.VerticalOffset <= 36.0))
                        _scrollTracker.MarkScrolledToBottom();

                    UpdateFloatingScrollButtonUi();
                }
            });
        }

        private void OnSessionMessagesRemovedFromStore(object? sender, IReadOnlyList<long> removedMessageIds)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Deleted ids are dropped from the tracker, so the floating button's state no
                // longer counts removed messages.
                _scrollTracker.RemoveDeletedMessageIds(removedMessageIds);
                UpdateFloatingScrollButtonUi();
                if (IsChatInfoOverlayOpen)
                    RefreshChatInfoOverlayContent();
            });
        }

        private void OnMessageSelectionUiChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(UpdateMessageSelectionUi);
        }

        private void OnForwardDraftStateChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(RefreshForwardBannerUi);
        }

        private void SessionOnSelectedThreadMuteChanged(object? sender, EventArgs e)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                // The selected dialog is read again on the dispatcher, so the badge reflects
                // whichever thread is selected when this runs, not when the event fired.
                var d = _session?.SelectedDialog;
                if (d != null)
                {
                    var muted = _session!.IsThreadMuted(d.ThreadId);
                    BadgeHeaderMuted.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
                    SyncChatInfoMuteUi(muted);
                }
            });
        }

        private void OnSessionIncomingCallChanged(object? sender, IncomingCallState? inc)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                UpdateIncomingCallBanner(inc);
                // A change in incoming call state gives a deferred update prompt another chance to
                // be shown.
                TryFlushDeferredUpdatePrompt();
            });
        }

        private void OnSessionActiveCallServiceChanged(object? sender, ActiveCallStatus status)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Any active call stops the mic test.
                if (status.HasCall)
                {
                    _audioDeviceService.StopMicTest();
                }

                // A recording interrupted by a call is discarded if it is under 250 ms and paused
                // to preview otherwise. For example, 120 ms is cancelled, while 4000 ms becomes a
                // preview the user can still send.
                if (status.HasCall && _voiceRecorderService.State == VoiceRecordingState.Recording)
                {
                    if (_voiceRecorderService.ElapsedMilliseconds < 250)
                    {
                        CancelVoiceRecordingUi(silent: true);
                    }
                    else
                    {
                        PauseVoiceRecordingToPreviewUi("Voice recording paused for active call");
                    }
                }

                UpdateActiveCallBanner(status);
                TryFlushDeferredUpdatePrompt();
            });
        }

        private void OnSessionActiveCallDurationTick(object? sender, string durationLabel)
        {
            _ = Dispatcher.InvokeAsync(() => UpdateActiveCallDurationOnly(durationLabel));
        }

        private void OnSessionRuntimeErrorToast(object? sender, string message)
        {
            _ = Dispatcher.InvokeAsync(() => ShowChatToast(message, isError: false));
        }

        private string? OnSessionDownloadRequested()
        {
            // Answers the session's download request with the server URL held by its
            // authentication state.
            return _session.Auth.ServerUrl;
        }


        private void UpdateServiceOnStateChanged(object? sender, DesktopUpdateStatusEventArgs ev)
        {
            // Update-service state changes are re-posted to the dispatcher before the window
            // reacts.
            _ = Dispatcher.InvokeAsync(() => OnUpdateStateChanged(ev));
        }

        private void OnDesktopUpdateReadyForPrompt(object? sender, DesktopUpdateManifest manifest)
        {
            _ = Dispatcher.InvokeAsync(() => OnUpdateReadyForPrompt(manifest));
        }

        private void OnCannedRepliesChanged(object? sender, EventArgs e)
        {
            // Any change to canned replies queues a new template preload.
            ScheduleMessageTemplatePreload();
        }
    }

}
