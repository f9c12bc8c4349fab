/*
 * Drives the main chat window's reactions to session state and user commands. Header status
 * updates compare a tuple of status fields against the last one applied, and only touch the
 * subtitle, the DM dot and the tooltip when something differed. Message collection changes feed
 * the scroll tracker, the voice player, the chat info overlay and the link preview and translate
 * schedulers. A single media overlay is reused across opens. Toasts cancel any earlier toast timer
 * through a shared CancellationTokenSource before starting their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Threading.Tasks;
using EVTAREL.Discuss.Themes;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        private static SolidColorBrush GetCachedHeaderStatusBrush(string? colorHex)
        {
            // Blank input falls back to the muted theme brush without caching it.
            if (string.IsNullOrWhiteSpace(colorHex)) return ThemePalette.CreateBrush("Evtarel.Text.Muted");
            // The cache is keyed by the exact string, so "#FF0000" and "#ff0000" get separate
            // entries.
            if (HeaderStatusBrushCache.TryGetValue(colorHex, out var cached)) return cached;
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
                // Frozen brushes are immutable and can be shared across every header update.
                if (brush.CanFreeze) brush.Freeze();
                HeaderStatusBrushCache[colorHex] = brush;
                return brush;
            }
            catch { return ThemePalette.CreateBrush("Evtarel.Text.Muted"); }
        }

        private void UpdateHeaderStatusOnly()
        {
            // Tiny friendly helper wrapper to update ONLY the header online status text and dot without
            // forcing a full rebuild of the messages collection (which causes screen flickering & scroll reset every 8s).
            var (subtitle, color, isTyping, isOnline, _) = _session.GetSelectedThreadHeaderStatus();
            // The thread id is part of the key, so switching to another thread with identical
            // status text still reapplies the tooltip and the dot.
            var dlg = _session.SelectedDialog;
            var threadKey = dlg?.ThreadId ?? string.Empty;
            var key = (subtitle ?? string.Empty, color ?? string.Empty, isTyping, isOnline, threadKey);
            var unchanged = _lastHeaderStatusKey.HasValue
                && _lastHeaderStatusKey.Value.Item1 == key.Item1
                && _lastHeaderStatusKey.Value.Item2 == key.Item2
                && _lastHeaderStatusKey.Value.Item3 == key.Item3
                && _lastHeaderStatusKey.Value.Item4 == key.Item4
                && _lastHeaderStatusKey.Value.Item5 == key.Item5;
            // When nothing changed, the subtitle properties are left alone, but the overlay and
            // reaction button steps below still run.
            if (!unchanged)
            {
                _lastHeaderStatusKey = key;

                TxtHeaderSubtitle.Text = subtitle;
                TxtHeaderSubtitle.FontWeight = isTyping || isOnline ? FontWeights.SemiBold : FontWeights.Normal;
                TxtHeaderSubtitle.Foreground = GetCachedHeaderStatusBrush(color);

                // The dot is only set for direct messages; for other dialogs its visibility is
                // left as it was.
                if (dlg?.IsDirectMessage == true)
                {
                    var shouldShowDot = !dlg.EffectiveIsSavedMessages && isOnline;
                    HeaderDmOnlineDot.Visibility = shouldShowDot ? Visibility.Visible : Visibility.Collapsed;
                }

                if (TxtHeaderSubtitle != null)
                {
                    // The project file is shown as a tooltip only for project threads, not for DMs
                    // or saved messages.
                    TxtHeaderSubtitle.ToolTip = dlg != null && !dlg.IsDirectMessage && !dlg.EffectiveIsSavedMessages && !string.IsNullOrWhiteSpace(dlg.ProjectFile)
                        ? dlg.ProjectFile
                        : null;
                }
            }

            if (IsChatInfoOverlayOpen)
            {
                // A different thread needs a full overlay rebuild; the same thread only needs its
                // header status refreshed.
                if (!string.Equals(_lastChatInfoThreadId, threadKey, StringComparison.OrdinalIgnoreCase))
                {
                    RefreshChatInfoOverlayContent();
                }
                else
                {
                    UpdateChatInfoHeaderStatusOnly();
                }
            }
            UpdateFloatingUnreadReactionButtonUi();
        }

        private void BtnCreateTopic_Click(object sender, RoutedEventArgs e)
        {
            var project = _session.SelectedProject;
            // Non-project scopes cannot hold topics, so the button does nothing there.
            if (project == null || project.IsNonProjectScope) return;
            EnsureCreateTopicOverlay().OpenForProject(project);
        }

        private void ActiveMessages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateThreadEmptyAndLoadingUi();
            // Runs on every change kind, so the voice player always sees the current visible
            // message list.
            _voicePlayerService.SyncVisibleMessages(_session.ActiveMessages);
            if (IsChatInfoOverlayOpen)
            {
                ScheduleChatInfoRefresh(120);
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var activeThreadId = _session.SelectedDialog?.ThreadId;
                // True when the tracker already follows the selected thread; in that case its
                // scroll state is kept.
                bool isJumping = !string.IsNullOrWhiteSpace(activeThreadId) && string.Equals(_scrollTracker.ActiveThreadId, activeThreadId, StringComparison.OrdinalIgnoreCase);
                // The tracker is reset only for a genuine thread change, not while the session
                // swaps messages in bulk, loads older pages or loads more for a jump.
                if (!_session.IsBulkReplacingMessages && !_isLoadingOlderMessages && !_isLoadingMoreForJump && !isJumping)
                {
                    _scrollTracker.ResetForThread(activeThreadId);
                }
                UpdateFloatingScrollButtonUi();
                ScheduleCoalescedAutoTranslateBarRefresh(scheduleAutoTranslate: true);
                ScheduleViewportLinkPreviews(160);
                // Reset handling ends here; the append logic below does not apply to a reset.
                return;
            }

            // Only appends at the tail qualify. Example: three items added at index 47 of a now
            // 50-item list give 47 + 3 == 50; an older page inserted at index 0 fails the check.
            if (!_session.IsBulkReplacingMessages
                && e.Action == NotifyCollectionChangedAction.Add
                && e.NewItems != null
                && !_isLoadingOlderMessages
                && e.NewStartingIndex + e.NewItems.Count == _session.ActiveMessages.Count)
            {
                var additions = e.NewItems.OfType<DiscussMessageItem>().ToList();
                if (additions.Count > 0)
                {
                    // Sub-thread counts are recomputed over the whole list because new replies can
                    // change counts on earlier messages.
                    DiscussSession.RecomputeLocalSubThreadCounts(_session.ActiveMessages);
                    HandleActiveMessagesChangedForSubThreadDrawer(additions);
                    var windowHidden = !IsVisible || WindowState == WindowState.Minimized || !IsActive;
                    // Auto-scroll is suppressed when the session asks for it, or when the window
                    // is hidden, minimized or inactive and at least one addition came from someone
                    // else.
                    var suppressAutoScroll = _session.ShouldSuppressAutoScrollToBottom || (windowHidden && additions.Any(m => !m.IsOwnMessage));
                    var shouldScroll = _scrollTracker.OnIncomingMessages(additions, suppressAutoScroll);
                    if (shouldScroll && !_session.ShouldSuppressAutoScrollToBottom)
                    {
                        // Scrolls to the last appended item; otherwise the floating scroll button
                        // is updated to reflect the unseen messages.
                        ScrollMessagesToBottom(additions[^1]);
                    }
                    else
                    {
                        UpdateFloatingScrollButtonUi();
                    }
                }
            }
            ScheduleCoalescedAutoTranslateBarRefresh(scheduleAutoTranslate: true);
            ScheduleViewportLinkPreviews(180);
        }


        private void CmbProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While the flag is set, the change is ignored entirely: no modals close and no switch
            // happens.
            if (_suppressProjectSelectionEvent) return;
            _contextMenuDialogItem = null;
            CloseTaskPickerModal();
            CloseSubThreadDrawer();

            var value = CmbProjects.SelectedItem;
            if (value is DiscussProjectItem proj)
            {
                RunUiAsync(async () =>
                {
                    // The header is updated only after the switch completes, so it reads the new
                    // project's state.
                    await _session.SwitchProjectAsync(proj);
                    UpdateHeaderFromSession();
                }, nameof(CmbProjects_SelectionChanged));
            }
        }

        private void BtnSyncNow_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(async () =>
            {
                // Disabling the button stops overlapping syncs; the finally block re-enables it
                // even if the sync throws, in which case the combo and header are not refreshed.
                BtnSyncNow.IsEnabled = false;
                try { await _session.SyncAllAsync(); SyncSelectedProjectCombo(); UpdateHeaderFromSession(); }
                finally { BtnSyncNow.IsEnabled = true; }
            }, nameof(BtnSyncNow_Click));
        }

        internal void BtnRetryMessage_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from anything other than a Button tagged with a message item are ignored.
            if (sender is Button btn && btn.Tag is DiscussMessageItem msg) RunUiAsync(() => _session.RetryFailedMessageAsync(msg), nameof(BtnRetryMessage_Click));
        }

        /// <summary>PiP 复原到主窗口，优先回到原大图对象内存，而非重新搜索消息。</summary>
        public void OpenMediaOverlayFromPip(
            IReadOnlyList<DiscussMessageItem> items,
            int index,
            VideoPlaybackResumeState? resumeState)
        {
            // Restoring is refused while the app is closing, signed out or locked; the caller is
            // told through NotifyVideoPipBlocked instead.
            if (_allowClose || !_session.Auth.HasAnyToken || IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService.IsLocked)
            {
                NotifyVideoPipBlocked();
                return;
            }

            // An empty list returns silently, without the blocked notice.
            if (items == null || items.Count == 0) return;

            // The window is shown, un-minimized and activated before the overlay opens, so the
            // overlay's owner is on screen.
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            OpenOrFocusMediaOverlay(items, index, resumeState);
        }

        private void OpenOrFocusMediaOverlay(
            IReadOnlyList<DiscussMessageItem> items,
            int index,
            VideoPlaybackResumeState? resumeState = null)
        {
            if (items == null || items.Count == 0) return;

            // Only one media overlay exists at a time; new requests replace its content.
            if (_activeMediaOverlay is not null)
            {
                try
                {
                    _activeMediaOverlay.ReplaceMedia(items, index, resumeState);
                    return;
                }
                catch
                {
                    // If the existing overlay fails to take the new media, its reference is
                    // dropped and a fresh overlay is created below.
                    _activeMediaOverlay = null;
                }
            }

            var overlay = new MediaOverlayWindow(this, items, index, _session.Media, _session.Api, resumeState, _session);
            overlay.GoToMessageRequested += (_, msg) => RunUiAsync(() => JumpToMessageAsync(msg), "MediaGoToMessage");
            overlay.ReplyMediaRequested += (_, msg) => StartReplyToMessage(msg);
            overlay.ForwardMediaRequested += (_, msg) => OpenForwardWindowForMessage(msg);
            overlay.StageForwardToMainRequested += (_, args) => HandleForwardOverlayCompleted(args);
            overlay.MarkupMediaRequested += (_, pair) => OpenReceivedPhotoMarkupModal(pair.Item1, pair.Item2);
            overlay.Closed += (_, _) =>
            {
                // The reference check keeps a discarded overlay's late Closed event from clearing
                // a newer one.
                if (ReferenceEquals(_activeMediaOverlay, overlay)) _activeMediaOverlay = null;
            };

            _activeMediaOverlay = overlay;
            overlay.Show();
            overlay.Activate();
        }

        internal void SendBtnCtxSilent_Click(object sender, RoutedEventArgs e) =>
            RunUiAsync(() => SendComposerTextAsync(isSilent: true, scheduledAtMs: 0), nameof(SendBtnCtxSilent_Click));

        internal void SendBtnCtxSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi)
                return;
            // A missing or non-string tag becomes empty, which ComputeScheduledSendUnixMs treats
            // as the 30-minute default.
            var tag = (mi.Tag as string ?? string.Empty).Trim();
            long whenMs = ComputeScheduledSendUnixMs(tag, DateTimeOffset.Now);
            // Scheduled sends are never silent.
            RunUiAsync(() => SendComposerTextAsync(isSilent: false, scheduledAtMs: whenMs), nameof(SendBtnCtxSchedule_Click));
        }

        internal static long ComputeScheduledSendUnixMs(string presetTag, DateTimeOffset nowLocal)
        {
            var t = (presetTag ?? string.Empty).Trim().ToLowerInvariant();
            // A positive number is a minute offset: "15" at 10:00 gives 10:15. Zero or negative
            // numbers fall through to the default.
            if (int.TryParse(t, out int mins) && mins > 0)
                return nowLocal.AddMinutes(mins).ToUnixTimeMilliseconds();
            if (string.Equals(t, "tonight_18", StringComparison.Ordinal))
            {
                var dt = new DateTimeOffset(nowLocal.Year, nowLocal.Month, nowLocal.Day, 18, 0, 0, nowLocal.Offset);
                // A slot within five minutes moves to the next day: at 17:57, 18:00 is not after
                // 18:02, so tomorrow 18:00 is used; at 17:00, today 18:00 is used.
                if (dt <= nowLocal.AddMinutes(5))
                    dt = dt.AddDays(1);
                return dt.ToUnixTimeMilliseconds();
            }
            if (string.Equals(t, "tomorrow_8", StringComparison.Ordinal))
            {
                var tomorrow = nowLocal.AddDays(1);
                // Uses the next calendar day at 08:00 in the current offset, whatever the time
                // now.
                var dt = new DateTimeOffset(tomorrow.Year, tomorrow.Month, tomorrow.Day, 8, 0, 0, nowLocal.Offset);
                return dt.ToUnixTimeMilliseconds();
            }
            // Any unrecognised tag schedules 30 minutes from now.
            return nowLocal.AddMinutes(30).ToUnixTimeMilliseconds();
        }

        internal void HamburgerCtxSavedMessages_Click(object sender, RoutedEventArgs e)
        {
            // The download settings modal is closed first so it does not stay over the saved
            // messages view.
            if (IsDownloadSettingsOverlayOpen)
            {
                CloseDownloadSettingsModal();
            }
            RunUiAsync(() => _session.OpenSavedMessagesAsync(), nameof(HamburgerCtxSavedMessages_Click));
        }

        internal void HamburgerCtxCommandPalette_Click(object sender, RoutedEventArgs e)
        {
            OpenCommandPaletteModal();
        }

        /// <summary>
        /// Null when the session or its auth object is null.
        /// </summary>
        private string? _authUsername => _session?.Auth?.Username;

        internal void PlaySubtleAcousticCue(DiscussAcousticCue cue, bool isSilentAction = false, bool forcePreview = false)
        {
            // Gathers the window and audio context that TryPlay uses to decide whether the cue
            // plays.
            bool isForeground = _notifications.CanShowDesktopAlerts();
            // An active call or a pending incoming call counts as ringing, as well as the ringtone
            // itself.
            bool isIncomingCallRinging = _ringtoneService.IsRinging ||
                                         _session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall != null;
            // Any recorder state other than Idle counts, as well as playback.
            bool isVoicePlaying = _voicePlayerService.IsPlaying ||
                                 _voiceRecorderService.State != VoiceRecordingState.Idle;

            _soundscape.TryPlay(cue, isForeground, isIncomingCallRinging, isVoicePlaying, isSilentAction, forcePreview);
        }

        private void ShowChatToast(string msg, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return;
            }

            // Map toast message or warning flag into cute musical cue
            var cue = DiscussSoundscapeService.InferCueForToast(msg, isError);
            if (cue.HasValue)
            {
                PlaySubtleAcousticCue(cue.Value);
            }

            // Cancelling the previous token stops the older toast's timer from fading out this
            // newer toast early.
            _chatToastCts?.Cancel();
            _chatToastCts?.Dispose();
            var cts = new CancellationTokenSource();
            _chatToastCts = cts;

            try
            {
                HideStickyDatePill();
                ChatToastDot.Fill = ThemePalette.CreateBrush(isError ? "Evtarel.Accent.Amber" : "Evtarel.Accent.Green");
                TxtChatToast.Text = msg;
                PnlChatToastBanner.Visibility = Visibility.Visible;
                DiscussMotionHelper.AnimateRevealDown(PnlChatToastBanner, offsetY: -6);
            }
            catch
            {
                // If the banner cannot be shown, no fade-out timer is started.
                return;
            }

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Warnings stay for 2200 ms, other toasts for 1400 ms; the delay continues on
                    // the dispatcher because it is started through Dispatcher.InvokeAsync.
                    await Task.Delay(isError ? 2200 : 1400, cts.Token);
                    if (!cts.IsCancellationRequested)
                    {
                        DiscussMotionHelper.AnimateToastFadeOut(PnlChatToastBanner);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Always uses warning styling: amber dot and the longer 2200 ms display.
        /// </summary>
        private void ShowTransientStatusOrError(string msg) => ShowChatToast(msg, true);

        private void ShowLoginError(string msg)
        {
            // The login overlay is created on demand if it does not exist yet.
            var overlay = EnsureLoginOverlay();
            overlay.TxtLoginError.Text = msg;
            overlay.TxtLoginError.Visibility = Visibility.Visible;
        }

        private static string ComputeInitials(string? name)
        {
            // Null or blank names fall back to "PM".
            if (string.IsNullOrWhiteSpace(name)) return "PM";
            var parts = name.Trim().Split(new[] { ' ', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Multi-part names use the first letter of the first two parts: "mary_ann.lee" gives
            // "MA", "john doe" gives "JD".
            if (parts.Length >= 2) return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
            // Single-part names use their first two characters ("alice" gives "AL"); a
            // one-character name is returned uppercased ("a" gives "A").
            var single = parts.Length == 1 ? parts[0] : name.Trim();
            return single.Length < 2 ? single.ToUpperInvariant() : single[..2].ToUpperInvariant();
        }
    }
}
