/*
 * Drives the chat info side panel in the main window: opening and closing it, switching its
 * shared-content tabs, debouncing filter refreshes, and fetching each tab's attachment pages from
 * the server search API. It also backs the panel's mute, copy-handle and call actions. Server
 * pages are kept in a per-tab cache that belongs to one thread id, and switching chats resets the
 * whole cache. One shared CancellationTokenSource lets a close or reset cancel every in-flight tab
 * load at once. On open, the panel sets the active tab, refreshes its content and calls
 * SwitchChatInfoTab, then starts the server load; each page that arrives triggers another refresh
 * if the panel is still open.
 */
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        internal void BtnEndCall_Click(object sender, RoutedEventArgs e)
        {
            // The hang-up is handed to RunUiAsync with the handler name as a label, so the click
            // handler itself stays synchronous.
            RunUiAsync(() => _session.Calls.EndActiveCallAsync("hangup"), "BtnEndCall_Click");
        }

        /// <summary>
        /// Debounces refreshes: every call restarts one shared timer, so a burst of calls produces
        /// a single refresh delayMs after the last one. The interval is floored at 16 ms, so
        /// delayMs 0 becomes 16. While the panel is closed nothing is scheduled and no timer is
        /// created.
        /// </summary>
        internal void ScheduleChatInfoRefresh(int delayMs = 120)
        {
            if (!IsChatInfoOverlayOpen)
                return;
            if (_chatInfoRefreshDebounceTimer == null)
            {
                // Created lazily on first use and reused afterwards, running at Background
                // priority on this window's dispatcher.
                _chatInfoRefreshDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(Math.Max(16, delayMs))
                };
                _chatInfoRefreshDebounceTimer.Tick += (_, _) =>
                {
                    // Stopping on the first tick makes the timer one-shot; without it the refresh
                    // would repeat every interval.
                    _chatInfoRefreshDebounceTimer?.Stop();
                    // Checked again because the panel may have closed between scheduling and the
                    // tick.
                    if (IsChatInfoOverlayOpen)
                        RefreshChatInfoOverlayContent();
                };
            }
            else
            {
                // Stopping before Start restarts the countdown, which is what turns repeated calls
                // into one delayed refresh.
                _chatInfoRefreshDebounceTimer.Stop();
                _chatInfoRefreshDebounceTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(16, delayMs));
            }
            _chatInfoRefreshDebounceTimer.Start();
        }

        /// <summary>
        /// Cancels and disposes any in-flight server load, drops every per-tab cache and all
        /// pending data, and binds the cache to newThreadId. It also increments
        /// _chatInfoTabDataVersion so anything comparing against that version sees the data as
        /// changed.
        /// </summary>
        private void ResetChatInfoServerCache(string? newThreadId)
        {
            // Cancel and Dispose errors, such as on an already disposed source, are swallowed so
            // the reset always finishes.
            try { _chatInfoServerLoadCts?.Cancel(); }
            catch { /* ignore */ }
            try { _chatInfoServerLoadCts?.Dispose(); }
            catch { /* ignore */ }
            _chatInfoServerLoadCts = null;
            _chatInfoServerTabs.Clear();
            // Null becomes empty so the ordinal comparison in EnsureChatInfoServerTabLoadedAsync
            // never compares against null.
            _chatInfoServerCacheThreadId = newThreadId ?? string.Empty;
            _pendingChatInfoSnapshot = null;
            _pendingChatInfoMergedMessages = null;
            _pendingChatInfoDrawings.Clear();
            _pendingChatInfoMembers.Clear();
            _chatInfoTabDataVersion++;
        }

        /// <summary>
        /// Pools the messages from every tab's server cache, skipping empty lists, and merges the
        /// pool with the session's active messages through MergeChatInfoMessages. The capacity of
        /// 512 only presizes the list.
        /// </summary>
        private IReadOnlyList<DiscussMessageItem> GetMergedChatInfoMessages()
        {
            var serverPool = new List<DiscussMessageItem>(512);
            foreach (var entry in _chatInfoServerTabs.Values)
            {
                if (entry.Messages.Count > 0)
                    serverPool.AddRange(entry.Messages);
            }

            return DiscussSession.MergeChatInfoMessages(_session.ActiveMessages, serverPool);
        }

        /// <summary>
        /// Loads one page of a tab's attachments. With loadMore false it fetches the first page
        /// only if the tab is not yet Loaded; with loadMore true it fetches the next page only if
        /// HasMore, using the NextBeforeMs/NextBeforeId cursor. Blank thread ids and tabs with no
        /// server category do nothing.
        /// </summary>
        private async Task EnsureChatInfoServerTabLoadedAsync(string threadId, ChatInfoSharedTab tab, bool loadMore = false)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;

            var category = DiscussSession.MapChatInfoTabToServerCategory(tab);
            if (string.IsNullOrEmpty(category))
                return;

            // When the cache belongs to a different chat it is wiped first, so pages from two
            // threads never mix.
            if (!string.Equals(_chatInfoServerCacheThreadId, threadId, StringComparison.Ordinal))
                ResetChatInfoServerCache(threadId);

            // One cache entry per tab, created on first request.
            if (!_chatInfoServerTabs.TryGetValue(tab, out var cache))
            {
                cache = new ChatInfoServerTabCache();
                _chatInfoServerTabs[tab] = cache;
            }

            // For example, Loaded true with loadMore false returns here; Loaded true with HasMore
            // false and loadMore true also returns.
            if (cache.IsLoading)
                return;
            if (!loadMore && cache.Loaded)
                return;
            if (loadMore && !cache.HasMore)
                return;

            // Set before the await so a second call for the same tab during the request returns
            // early; the finally block always clears it.
            cache.IsLoading = true;
            UpdateChatInfoLoadOlderVisibility();

            // All tab loads share one source so a close or reset cancels them together; a new one
            // is made only when none exists or the current one is already cancelled.
            // Interlocked.Exchange swaps it in and the prior source is disposed.
            var cts = _chatInfoServerLoadCts;
            if (cts == null || cts.IsCancellationRequested)
            {
                cts = new CancellationTokenSource();
                var prior = Interlocked.Exchange(ref _chatInfoServerLoadCts, cts);
                try { prior?.Dispose(); }
                catch { /* ignore */ }
            }
            var ct = cts.Token;
            try
            {
                // Empty query filtered by thread and attachment category, 80 results per page; the
                // cursor is only sent when paging further back.
                var response = await _session.Api.SearchDiscussionAsync(
                    query: string.Empty,
                    threadId: threadId,
                    category: category,
                    beforeMs: loadMore ? cache.NextBeforeMs : null,
                    afterMs: null,
                    limit: 80,
                    ct: ct,
                    beforeId: loadMore ? cache.NextBeforeId : null);

                // Checked after the await: if cancelled or the user moved to another chat, the
                // results are dropped and the cache stays as it was.
                if (ct.IsCancellationRequested ||
                    !string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.Ordinal))
                    return;

                if (response.Success)
                {
                    foreach (var hit in response.Messages)
                    {
                        var message = hit?.Message;
                        if (message == null)
                            continue;
                        // Ids of zero or below are always kept because they cannot be
                        // deduplicated; positive ids are kept only when SeenIds.Add reports true,
                        // so a message returned by two overlapping pages is stored once.
                        if (message.Id <= 0 || cache.SeenIds.Add(message.Id))
                            cache.Messages.Add(message);
                    }

                    // Loaded is set even when the page was empty, so the first-page request is not
                    // repeated; the cursor is stored for the next loadMore call.
                    cache.Loaded = true;
                    cache.HasMore = response.HasMore;
                    cache.NextBeforeMs = response.NextBeforeMs;
                    cache.NextBeforeId = response.NextBeforeId;

                    // Only a successful response refreshes the panel. A failed or thrown request
                    // leaves Loaded unchanged, so the next visit to the tab tries again.
                    if (IsChatInfoOverlayOpen)
                        RefreshChatInfoOverlayContent();
                }
            }
            catch (OperationCanceledException)
            {
                // search cancelled
            }
            catch (Exception)
            {
                // ignore
            }
            finally
            {
                // Always cleared, including on cancel and thread change; the load-older control is
                // only updated if the same chat is still selected and the panel is open.
                cache.IsLoading = false;
                if (string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.Ordinal) &&
                    IsChatInfoOverlayOpen)
                    UpdateChatInfoLoadOlderVisibility();
            }
        }

        /// <summary>
        /// Toggles the panel from the header; it does nothing when no chat is selected, and Handled
        /// stops the click from routing further.
        /// </summary>
        private void HeaderChatInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_session.SelectedDialog == null) return;

            if (IsChatInfoOverlayOpen)
                CloseChatInfoOverlay();
            else
                OpenChatInfoOverlay();
            e.Handled = true;
        }

        /// <summary>
        /// Returns null without a selected chat, otherwise the snapshot from
        /// RefreshChatInfoOverlayContent. The other right-side drawers are closed first, then the
        /// filter and search row are reset, the panel is shown and the layout is adjusted. After
        /// that, content is refreshed, the tab is switched and scrolled to top, and the server load
        /// starts.
        /// </summary>
        internal ChatInfoSharedSnapshot? OpenChatInfoOverlay(ChatInfoSharedTab? initialTab = null)
        {
            if (_session.SelectedDialog == null) return null;

            // The trace may be null, which is why the later marks use null-conditional calls.
            var openTrace = DiscussPerfTracer.BeginNavigation("open_chat_info", Dispatcher);

            if (IsSubThreadDrawerOpen)
                CloseSubThreadDrawer();
            if (IsRemindersDrawerOpen)
                CloseRemindersDrawer();
            if (IsTodayTasksDrawerOpen)
                CloseTodayTasksDrawer();
            if (IsWeeklyProgressDrawerOpen)
                CloseWeeklyProgressDrawer();

            // Captured before the panel is made visible, so the slide-in only plays on a real open
            // and not when it is reopened with a different tab.
            var isOverlayCurrentlyClosed = !IsChatInfoOverlayOpen;
            var ov = EnsureChatInfoOverlay();
            // Media is the default when no tab is requested.
            _activeChatInfoTab = initialTab ?? ChatInfoSharedTab.Media;

            // Every open starts with an empty filter, a hidden search row and the secondary icon
            // color.
            if (ov.TxtChatInfoTabFilter != null)
                ov.TxtChatInfoTabFilter.Text = string.Empty;

            if (ov.BtnClearChatInfoTabFilter != null)
                ov.BtnClearChatInfoTabFilter.Visibility = Visibility.Collapsed;

            if (ov.PnlChatInfoTabSearch != null)
            {
                DiscussMotionHelper.ResetMotionState(ov.PnlChatInfoTabSearch);
                ov.PnlChatInfoTabSearch.Visibility = Visibility.Collapsed;
            }

            // Reset search icon color on re-open
            ov.PathChatInfoSearchIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Text.Secondary");

            // Both the overlay itself and its host must be visible for the panel to show.
            ov.ChatInfoOverlay.Visibility = Visibility.Visible;
            HostChatInfoOverlay.Visibility = Visibility.Visible;

            if (PnlTaskContextCard is { Visibility: Visibility.Visible })
                UpdateTaskContextCardResponsiveMode(force: true);

            if (ChatInfoSplitter != null)
                ChatInfoSplitter.Visibility = Visibility.Visible;

            // The right margin is 5 while the panel is open; CloseChatInfoOverlay puts it back to
            // 10.
            if (RightChatStageHost != null)
                RightChatStageHost.Margin = new Thickness(3, 2, 5, 10);

            SyncChatInfoDrawerResponsiveWidth();
            RefreshWorkspaceSplitConstraints();

            var snapshot = RefreshChatInfoOverlayContent();

            // Because _activeChatInfoTab is already set to this tab, SwitchChatInfoTab sees no
            // change and skips its fade, unless it falls back from a hidden Members tab to Media.
            SwitchChatInfoTab(_activeChatInfoTab);
            ov.ScrollActiveTabToTop();

            if (isOverlayCurrentlyClosed)
                DiscussMotionHelper.AnimateSlideInFromRight(ov.ChatInfoOverlay, 24);

            openTrace?.MarkSyncWorkComplete();
            // Reports the media count, or -1 when no snapshot was produced.
            openTrace?.MarkSettled(snapshot?.MediaCount ?? -1);

            // The thread id is captured now so the load targets the chat that was open at this
            // moment, even if the lambda runs later.
            var openTid = _session.SelectedDialog?.ThreadId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(openTid))
            {
                RunUiAsync(() => EnsureChatInfoServerTabLoadedAsync(openTid, _activeChatInfoTab),
                    "OpenChatInfoOverlay");
            }

            return snapshot;
        }

        /// <summary>
        /// An empty filter cancels any pending debounce and refreshes at once; any other text waits
        /// 140 ms after the last keystroke before refreshing.
        /// </summary>
        internal void TxtChatInfoTabFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsChatInfoOverlayOpen)
                return;
            var txt = _chatInfoOverlayControl?.TxtChatInfoTabFilter?.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(txt))
            {
                // Immediately restore the tab when the user clears the filter —
                // no debounce needed since removing a filter is always safe.
                _chatInfoRefreshDebounceTimer?.Stop();
                RefreshChatInfoOverlayContent();
            }
            else
            {
                ScheduleChatInfoRefresh(140);
            }
        }

        internal void BtnClearChatInfoTabFilter_Click(object sender, RoutedEventArgs e)
        {
            var ov = _chatInfoOverlayControl;
            if (ov == null) return;
            // Clearing the text raises TextChanged, which performs the immediate refresh; focus
            // then returns to the box.
            ov.TxtChatInfoTabFilter.Text = string.Empty;
            ov.TxtChatInfoTabFilter.Focus();
        }

        /// <summary>
        /// Stops any pending refresh, hides the panel and cancels server loads. The splitter,
        /// column and margin are only restored when the right inspector drawer is not open, and are
        /// otherwise left as they are. The per-tab server cache is not cleared, so reopening the
        /// same chat reuses pages already loaded.
        /// </summary>
        private void CloseChatInfoOverlay()
        {
            _chatInfoRefreshDebounceTimer?.Stop();
            var co = _chatInfoOverlayControl;
            if (co != null && co.ChatInfoOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(co.ChatInfoOverlay);
                co.ChatInfoOverlay.Visibility = Visibility.Collapsed;
            }

            if (HostChatInfoOverlay != null)
                HostChatInfoOverlay.Visibility = Visibility.Collapsed;
            if (PnlTaskContextCard is { Visibility: Visibility.Visible })
                UpdateTaskContextCardResponsiveMode(force: true);

            if (!IsRightInspectorDrawerOpen)
            {
                if (ChatInfoSplitter != null)
                    ChatInfoSplitter.Visibility = Visibility.Collapsed;

                if (ColRightChatInfo != null)
                {
                    // The column goes back to Auto with no min or max, so it sizes to its content
                    // again.
                    ColRightChatInfo.MinWidth = 0;
                    ColRightChatInfo.MaxWidth = double.PositiveInfinity;
                    ColRightChatInfo.Width = GridLength.Auto;
                }

                if (RightChatStageHost != null)
                    RightChatStageHost.Margin = new Thickness(3, 2, 10, 10);
            }

            _lastChatInfoThreadId = string.Empty;

            // Exchange takes the source and nulls the field in one step, so a later load creates a
            // fresh source instead of reusing a cancelled one.
            var cts = Interlocked.Exchange(ref _chatInfoServerLoadCts, null);
            if (cts != null)
            {
                try { cts.Cancel(); }
                catch { /* ignore */ }
                try { cts.Dispose(); }
                catch { /* ignore */ }
            }

            RefreshWorkspaceSplitConstraints();
        }

        internal void ChatInfoBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseChatInfoOverlay();
        }

        internal void ChatInfoCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps clicks inside the card from routing further up.
            e.Handled = true;
        }

        internal void BtnCloseChatInfo_Click(object sender, RoutedEventArgs e)
        {
            CloseChatInfoOverlay();
        }

        /// <summary>
        /// Toggles the search row. Opening shows and animates it, turns the icon accent blue and
        /// queues focus at Input priority so the box is focused after it becomes visible. Closing
        /// clears the text, which triggers the immediate refresh, then hides the row and restores
        /// the icon color.
        /// </summary>
        internal void BtnChatInfoSearch_Click(object sender, RoutedEventArgs e)
        {
            var ov = _chatInfoOverlayControl;
            if (ov?.PnlChatInfoTabSearch == null)
                return;
            if (ov.PnlChatInfoTabSearch.Visibility != Visibility.Visible)
            {
                ov.PnlChatInfoTabSearch.Visibility = Visibility.Visible;
                DiscussMotionHelper.AnimateRevealDown(ov.PnlChatInfoTabSearch, -4);
                ov.PathChatInfoSearchIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
                _ = Dispatcher.InvokeAsync(() => ov.TxtChatInfoTabFilter?.Focus(), DispatcherPriority.Input);
            }
            else
            {
                // The text is only cleared when non-empty, avoiding a TextChanged event with
                // nothing to undo.
                if (ov.TxtChatInfoTabFilter != null && !string.IsNullOrEmpty(ov.TxtChatInfoTabFilter.Text))
                    ov.TxtChatInfoTabFilter.Text = string.Empty;

                DiscussMotionHelper.ResetMotionState(ov.PnlChatInfoTabSearch);
                ov.PnlChatInfoTabSearch.Visibility = Visibility.Collapsed;
                ov.PathChatInfoSearchIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Text.Secondary");
            }
        }

        internal void BtnChatInfoActionMessage_Click(object sender, RoutedEventArgs e)
        {
            // Closes the panel and moves focus to the message composer.
            CloseChatInfoOverlay();
            TxtComposer.Focus();
        }

        internal void BtnChatInfoActionMute_Click(object sender, RoutedEventArgs e)
        {
            var targetDialog = _session.SelectedDialog;
            if (targetDialog == null)
                return;
            // The menu is anchored to the clicked element if it is a FrameworkElement, else to the
            // panel's mute button.
            var anchor = sender as FrameworkElement ?? _chatInfoOverlayControl?.BtnChatInfoActionMute;

            OpenTimedMuteMenu(anchor, targetDialog);
        }

        /// <summary>
        /// Sets or clears the mute for chat d, with an expiry only for a positive duration when
        /// muting. For example, 8 hours becomes now plus 28,800,000 ms in Unix milliseconds; a null
        /// or zero duration, or an unmute, sends no expiry. _isChatInfoMuteBusy rejects overlapping
        /// calls while the mute button is disabled.
        /// </summary>
        private async Task ApplyTimedMuteAsync(
            DiscussDialogItem? d,
            bool muted,
            TimeSpan? duration,
            string? label = null)
        {
            if (d == null || string.IsNullOrWhiteSpace(d.ThreadId) || _isChatInfoMuteBusy)
                return;

            _isChatInfoMuteBusy = true;
            var ov = _chatInfoOverlayControl;
            if (ov != null)
                ov.BtnChatInfoActionMute.IsEnabled = false;
            try
            {
                long? expiresAtMs = null;
                if (muted && duration.HasValue && duration.Value > TimeSpan.Zero)
                {
                    var target = DateTimeOffset.UtcNow.Add(duration.Value);
                    expiresAtMs = target.ToUnixTimeMilliseconds();
                }

                // If this throws, the finally block still clears the busy flag and re-enables the
                // button, no toast is shown, and the exception reaches the caller.
                await _session.SetThreadMutedAsync(d.ThreadId, muted, mutedUntilMs: expiresAtMs);

                // The mute is applied to d regardless, but the panel and header badge only change
                // if d is still the selected chat, compared by reference.
                if (ReferenceEquals(d, _session.SelectedDialog))
                {
                    SyncChatInfoMuteUi(muted);
                    BadgeHeaderMuted.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
                }

                // For example, muting with label "8 hours" gives "Muted {title} (8 hours)"; muting
                // without a label gives the generic text.
                var message = muted
                    ? (string.IsNullOrWhiteSpace(label)
                        ? $"Notifications muted for {d.DisplayTitle}"
                        : $"Muted {d.DisplayTitle} ({label})")
                    : $"Notifications enabled for {d.DisplayTitle}";

                ShowChatToast(message);
            }
            finally
            {
                _isChatInfoMuteBusy = false;
                // The control is read again after the await rather than reusing ov.
                var ovAfter = _chatInfoOverlayControl;
                if (ovAfter != null)
                    ovAfter.BtnChatInfoActionMute.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a fresh menu on every call and opens it immediately. An unmute item, followed by
        /// a separator, comes first only when the chat is already muted. Four duration items always
        /// follow. It does nothing while a mute is in progress.
        /// </summary>
        private void OpenTimedMuteMenu(FrameworkElement? anchor, DiscussDialogItem? d)
        {
            if (d == null || string.IsNullOrWhiteSpace(d.ThreadId) || _isChatInfoMuteBusy)
                return;

            var currentlyMuted = _session.IsThreadMuted(d.ThreadId);
            var menu = new ContextMenu
            {
                HasDropShadow = false
            };
            menu.UseLayoutRounding = true;
            menu.SnapsToDevicePixels = true;
            if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
                menu.Style = menuStyle;

            RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
            TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);

            // With an anchor the menu opens below it; without one it opens at the mouse pointer
            // over the window.
            if (anchor != null)
            {
                menu.PlacementTarget = anchor;
                menu.Placement = PlacementMode.Bottom;
            }
            else
            {
                menu.PlacementTarget = this;
                menu.Placement = PlacementMode.MousePoint;
            }

            var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

            if (currentlyMuted)
            {
                var untilMs = _session.GetThreadMuteExpiryMs(d.ThreadId);
                // A positive expiry is shown in local time as HH:mm, for example "(muted until
                // 14:30)"; no expiry or one of zero or below gives the plain header.
                var unmuteHeader = untilMs is > 0
                    ? $"Unmute notifications (muted until {DateTimeOffset.FromUnixTimeMilliseconds(untilMs.Value).ToLocalTime():HH:mm})"
                    : "Unmute notifications";
                menu.Items.Add(CreateMuteMenuItem(unmuteHeader, false, null));
                menu.Items.Add(new Separator());
            }

            menu.Items.Add(CreateMuteMenuItem("Mute for 1 hour", true, TimeSpan.FromHours(1), "1 hour"));
            menu.Items.Add(CreateMuteMenuItem("Mute for 8 hours", true, TimeSpan.FromHours(8), "8 hours"));
            menu.Items.Add(CreateMuteMenuItem("Mute for 24 hours", true, TimeSpan.FromHours(24), "24 hours"));
            menu.Items.Add(CreateMuteMenuItem("Mute forever", true, null, "Forever"));
            menu.IsOpen = true;
        }

        internal void BtnChatInfoActionCall_Click(object sender, RoutedEventArgs e)
        {
            // Passes the panel's own call button, not sender, to StartCallFromHeaderAsync.
            RunUiAsync(() => StartCallFromHeaderAsync(isVideo: false,
                    _chatInfoOverlayControl?.BtnChatInfoActionCall),
                "BtnChatInfoActionCall_Click");
        }

        internal void BtnChatInfoActionVideo_Click(object sender, RoutedEventArgs e)
        {
            // Same as the voice call, but with isVideoCall set and the panel's video button.
            RunUiAsync(() => StartCallFromHeaderAsync(isVideo: true,
                    _chatInfoOverlayControl?.BtnChatInfoActionVideo),
                "BtnChatInfoActionVideo_Click");
        }

        internal void BtnChatInfoCopyHandle_Click(object sender, RoutedEventArgs e)
        {
            var d = _session.SelectedDialog;
            // Uses the peer username with any leading @ characters stripped and exactly one added
            // back, so "@@ann" becomes "@ann". Without a username it falls back to the panel's
            // primary meta text.
            var value = string.IsNullOrWhiteSpace(d?.PeerUsername)
                ? (_chatInfoOverlayControl?.TxtChatInfoMetaPrimary.Text ?? string.Empty)
                : $"@{d.PeerUsername.TrimStart('@')}";
            if (string.IsNullOrWhiteSpace(value))
                return;

            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard; the error is swallowed and no toast appears.
                Clipboard.SetText(value);
                ShowChatToast($"Copied {value}");
            }
            catch
            {
                // ignore
            }
        }

        internal void BtnChatInfoGroupCall_Click(object sender, RoutedEventArgs e)
        {
            // The panel is closed before the group call picker opens.
            CloseChatInfoOverlay();
            OpenProjectGroupCallPicker();
        }

        internal void BtnChatInfoTabMedia_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Media);

        internal void BtnChatInfoTabFiles_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Files);

        internal void BtnChatInfoTabDrawings_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Drawings);

        internal void BtnChatInfoTabVoice_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Voice);

        internal void BtnChatInfoTabLinks_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Links);

        internal void BtnChatInfoTabMembers_Click(object sender, RoutedEventArgs e)
            => SwitchChatInfoTab(ChatInfoSharedTab.Members);

        /// <summary>
        /// Shows one tab and hides the rest, updates button styles and the filter placeholder,
        /// scrolls to top, re-applies items if stale, and starts the server load for that tab.
        /// Members falls back to Media when the overlay does not exist or its Members button is
        /// hidden. The active tab is recorded even when the overlay is missing.
        /// </summary>
        internal void SwitchChatInfoTab(ChatInfoSharedTab tab)
        {
            if (tab == ChatInfoSharedTab.Members)
            {
                var mb = _chatInfoOverlayControl;
                if (mb == null || mb.BtnChatInfoTabMembers.Visibility != Visibility.Visible)
                    tab = ChatInfoSharedTab.Media;
            }

            var tabChanged = _activeChatInfoTab != tab;
            _activeChatInfoTab = tab;

            var ov = _chatInfoOverlayControl;
            if (ov == null)
                return;

            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabMedia, tab == ChatInfoSharedTab.Media);
            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabFiles, tab == ChatInfoSharedTab.Files);
            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabDrawings, tab == ChatInfoSharedTab.Drawings);
            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabVoice, tab == ChatInfoSharedTab.Voice);
            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabLinks, tab == ChatInfoSharedTab.Links);
            ApplyChatInfoTabButtonStyle(ov.BtnChatInfoTabMembers, tab == ChatInfoSharedTab.Members);

            ov.PnlChatInfoMediaTab.Visibility = tab == ChatInfoSharedTab.Media ? Visibility.Visible : Visibility.Collapsed;
            ov.PnlChatInfoFilesTab.Visibility = tab == ChatInfoSharedTab.Files ? Visibility.Visible : Visibility.Collapsed;
            ov.PnlChatInfoDrawingsTab.Visibility = tab == ChatInfoSharedTab.Drawings ? Visibility.Visible : Visibility.Collapsed;
            ov.PnlChatInfoVoiceTab.Visibility = tab == ChatInfoSharedTab.Voice ? Visibility.Visible : Visibility.Collapsed;
            ov.PnlChatInfoLinksTab.Visibility = tab == ChatInfoSharedTab.Links ? Visibility.Visible : Visibility.Collapsed;
            ov.PnlChatInfoMembersTab.Visibility = tab == ChatInfoSharedTab.Members ? Visibility.Visible : Visibility.Collapsed;

            if (ov.TxtChatInfoTabFilterPlaceholder != null)
            {
                ov.TxtChatInfoTabFilterPlaceholder.Text = tab switch
                {
                    ChatInfoSharedTab.Files => "Filter files...",
                    ChatInfoSharedTab.Drawings => "Filter drawings...",
                    ChatInfoSharedTab.Voice => "Filter voice notes...",
                    ChatInfoSharedTab.Links => "Filter links...",
                    ChatInfoSharedTab.Members => "Filter members...",
                    _ => "Filter media..."
                };
            }

            // Fades only on a real tab change while the panel is open, so the initial switch
            // during open relies on the slide-in instead.
            if (tabChanged && IsChatInfoOverlayOpen)
            {
                FrameworkElement fadeTarget = tab switch
                {
                    ChatInfoSharedTab.Files => ov.PnlChatInfoFilesTab,
                    ChatInfoSharedTab.Drawings => ov.PnlChatInfoDrawingsTab,
                    ChatInfoSharedTab.Voice => ov.PnlChatInfoVoiceTab,
                    ChatInfoSharedTab.Links => ov.PnlChatInfoLinksTab,
                    ChatInfoSharedTab.Members => ov.PnlChatInfoMembersTab,
                    _ => ov.PnlChatInfoMediaTab
                };
                DiscussMotionHelper.AnimateSubtleTabFadeIn(fadeTarget, 4);
            }

            // Reset scroll position to top of the newly selected tab
            ov.ScrollActiveTabToTop();

            // Only re-apply when the version is stale (data changed since last apply).
            ApplyChatInfoTabItemsIfStale(tab);
            // Called after the items are applied so the load-older control reflects the new tab.
            UpdateChatInfoLoadOlderVisibility();

            // Loads only while the panel is open; EnsureChatInfoServerTabLoadedAsync returns early
            // when the tab is already loaded or loading, so switching back and forth does not
            // refetch.
            var curTid = _session.SelectedDialog?.ThreadId;
            if (IsChatInfoOverlayOpen && !string.IsNullOrWhiteSpace(curTid))
            {
                RunUiAsync(() => EnsureChatInfoServerTabLoadedAsync(curTid, tab),
                    "SwitchChatInfoTab");
            }
        }
    }
}
