/*
 * Fills and drives the details overlay for the selected conversation.
 * RefreshChatInfoOverlayContent rebuilds the header and tab labels and builds a text-filtered
 * snapshot. It stores the snapshot, merged messages, drawings and members in pending fields, bumps
 * a data version, and then copies items only into the active tab through
 * ApplyChatInfoTabItemsIfStale. Each tab records the version it last applied, so a tab that is
 * already current is skipped. Voice cards follow the shared player through its property-change
 * events. The click handlers open media, files and links, copy links or jump to messages, and they
 * run async work through RunUiAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        /// <summary>
        /// Copies the pending refresh data into one tab's list only when that tab has not yet
        /// applied the current data version. For example, after a refresh sets the version to 7 and
        /// applies Media, a second call for Media returns early, while a call for Files still
        /// copies the files. Nothing happens until both the overlay and a pending snapshot exist.
        /// </summary>
        private void ApplyChatInfoTabItemsIfStale(ChatInfoSharedTab tab)
        {
            if (_chatInfoOverlayControl is not { } overlay || _pendingChatInfoSnapshot is not { } snap)
            {
                return;
            }

            // The enum value doubles as the index into the per-tab applied-version array; a tab
            // outside the array fails both bounds checks and is therefore applied on every call.
            var idx = (int)tab;
            if (idx >= 0 && idx < _chatInfoTabAppliedVersion.Length && _chatInfoTabAppliedVersion[idx] == _chatInfoTabDataVersion)
            {
                return;
            }

            if (idx >= 0 && idx < _chatInfoTabAppliedVersion.Length)
            {
                // The version is marked before the items are copied, so a tab whose copy throws
                // part way is still treated as current on the next call.
                _chatInfoTabAppliedVersion[idx] = _chatInfoTabDataVersion;
            }

            switch (tab)
            {
                case ChatInfoSharedTab.Media:
                    // Thumbnails are requested for the full merged message list from the last
                    // refresh, not just the filtered groups, each time the Media tab is applied.
                    if (_pendingChatInfoMergedMessages != null)
                    {
                        _session.HydrateSharedMediaThumbnails(_pendingChatInfoMergedMessages, 36);
                    }

                    overlay.SetMediaGroups(snap.MediaGroups);
                    overlay.PnlChatInfoMediaEmpty.Visibility = snap.MediaCount == 0 ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case ChatInfoSharedTab.Files:
                    // ItemsSource is assigned only when it differs, so the list stays bound to the
                    // same collection object and later refreshes only refill it through
                    // ReplaceRange.
                    if (!ReferenceEquals(overlay.LstChatInfoFiles.ItemsSource, _chatInfoFiles))
                    {
                        overlay.LstChatInfoFiles.ItemsSource = _chatInfoFiles;
                    }

                    _chatInfoFiles.ReplaceRange(snap.Files);
                    overlay.PnlChatInfoFilesEmpty.Visibility = snap.Files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case ChatInfoSharedTab.Drawings:
                    if (!ReferenceEquals(overlay.LstChatInfoDrawings.ItemsSource, _chatInfoDrawings))
                    {
                        overlay.LstChatInfoDrawings.ItemsSource = _chatInfoDrawings;
                    }

                    // Drawings and members come from the pending lists built by the refresh, not
                    // from the snapshot, and drawings may include an injected task-context row;
                    // the null-forgiving operator relies on the refresh setting these lists
                    // together with the snapshot.
                    _chatInfoDrawings.ReplaceRange(_pendingChatInfoDrawings!);
                    overlay.PnlChatInfoDrawingsEmpty.Visibility = _pendingChatInfoDrawings!.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case ChatInfoSharedTab.Voice:
                    if (!ReferenceEquals(overlay.LstChatInfoVoice.ItemsSource, _chatInfoVoices))
                    {
                        overlay.LstChatInfoVoice.ItemsSource = _chatInfoVoices;
                    }

                    _chatInfoVoices.ReplaceRange(snap.Voices);
                    overlay.PnlChatInfoVoiceEmpty.Visibility = snap.Voices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Newly bound voice items are marked against the player so that the card for a
                    // track already playing shows as playing.
                    SyncChatInfoVoicePlaybackStates();
                    break;
                case ChatInfoSharedTab.Links:
                    if (!ReferenceEquals(overlay.LstChatInfoLinks.ItemsSource, _chatInfoLinks))
                    {
                        overlay.LstChatInfoLinks.ItemsSource = _chatInfoLinks;
                    }

                    _chatInfoLinks.ReplaceRange(snap.Links);
                    overlay.PnlChatInfoLinksEmpty.Visibility = snap.Links.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case ChatInfoSharedTab.Members:
                    if (!ReferenceEquals(overlay.LstChatInfoMembers.ItemsSource, _chatInfoMembers))
                    {
                        overlay.LstChatInfoMembers.ItemsSource = _chatInfoMembers;
                    }

                    _chatInfoMembers.ReplaceRange(_pendingChatInfoMembers!);
                    overlay.PnlChatInfoMembersEmpty.Visibility = _pendingChatInfoMembers!.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Prefers the chat-info-specific tab styles and falls back to the generic pill styles; if
        /// neither resource is found, the button keeps its current style.
        /// </summary>
        private void ApplyChatInfoTabButtonStyle(Button btn, bool isActive)
        {
            if (TryFindResource(isActive ? "ChatInfoTabActiveButtonStyle" : "ChatInfoTabButtonStyle") is Style pillStyle)
            {
                btn.Style = pillStyle;
                return;
            }

            if (TryFindResource(isActive ? "BluePillButtonStyle" : "PillButtonStyle") is Style fallback)
            {
                btn.Style = fallback;
            }
        }

        /// <summary>
        /// Rebuilds the overlay for the selected dialog and returns the filtered snapshot. Returns
        /// null when no dialog is selected, which also closes the overlay, or when the overlay
        /// control does not exist yet.
        /// </summary>
        internal ChatInfoSharedSnapshot? RefreshChatInfoOverlayContent()
        {
            if (_session.SelectedDialog is not { } thread)
            {
                CloseChatInfoOverlay();
                return null;
            }

            if (_chatInfoOverlayControl is not { } overlay)
            {
                return null;
            }

            // A null thread id becomes the empty string so the ordinal comparison with the cached
            // id stays consistent; switching to a different thread resets the server-side tab
            // cache.
            _lastChatInfoThreadId = thread.ThreadId ?? string.Empty;
            if (!string.Equals(_chatInfoServerCacheThreadId, _lastChatInfoThreadId, StringComparison.Ordinal))
            {
                ResetChatInfoServerCache(_lastChatInfoThreadId);
            }

            overlay.TxtChatInfoTitle.Text = thread.DisplayTitle;
            UpdateChatInfoHeaderStatusOnly();
            if (thread.IsDirectMessage)
            {
                overlay.ChatInfoDmAvatarGrid.Visibility = Visibility.Visible;
                overlay.ChatInfoGroupAvatarGrid.Visibility = Visibility.Collapsed;
                overlay.EllipseChatInfoDmAvatar.Fill = thread.AvatarBackgroundBrush;
                overlay.TxtChatInfoInitials.Text = thread.AvatarInitials;
                // A username of "builder" or "@builder" both give "@builder", because leading at
                // signs are trimmed before one is added back; without a username the title is
                // shown and the copy button is hidden.
                var handle = !string.IsNullOrWhiteSpace(thread.PeerUsername)
                    ? "@" + thread.PeerUsername!.TrimStart('@')
                    : thread.DisplayTitle;
                overlay.TxtChatInfoMetaPrimary.Text = handle;
                overlay.TxtChatInfoMetaSecondary.Text = string.IsNullOrWhiteSpace(thread.PeerUsername)
                    ? "Direct Message"
                    : "Username · Click copy icon to share";
                overlay.BtnChatInfoCopyHandle.Visibility = string.IsNullOrWhiteSpace(thread.PeerUsername)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                overlay.BtnChatInfoGroupCall.Visibility = Visibility.Collapsed;
            }
            else
            {
                overlay.ChatInfoDmAvatarGrid.Visibility = Visibility.Collapsed;
                overlay.ChatInfoGroupAvatarGrid.Visibility = Visibility.Visible;
                // Badge text prefers the WBS code, so Wbs "1.2.3" gives "WBS 1.2.3"; it then falls
                // back to the badge title, and finally to "GENERAL" when both are blank.
                var badge = string.IsNullOrWhiteSpace(thread.Wbs) ? thread.BadgeTitle : $"WBS {thread.Wbs}";
                overlay.TxtChatInfoMetaPrimary.Text = string.IsNullOrWhiteSpace(badge) ? "GENERAL" : badge;
                overlay.TxtChatInfoMetaSecondary.Text = string.IsNullOrWhiteSpace(thread.TaskName)
                    ? "Project Task Discussion"
                    : thread.TaskName;
                overlay.BtnChatInfoCopyHandle.Visibility = Visibility.Collapsed;
                // The selected project is used unless it is the non-project scope, in which case
                // the project is resolved from the dialog; the group call button shows only when
                // this yields a real project.
                var chatInfoProject = _session.SelectedProject is { IsNonProjectScope: false }
                    ? _session.SelectedProject
                    : _session.ResolveProjectForDialog(thread);
                var chatInfoHasRealProject = chatInfoProject != null && !chatInfoProject.IsNonProjectScope;
                overlay.BtnChatInfoGroupCall.Visibility = chatInfoHasRealProject ? Visibility.Visible : Visibility.Collapsed;
            }

            // Saved-messages threads hide both the call and the video actions.
            overlay.BtnChatInfoActionCall.Visibility = thread.EffectiveIsSavedMessages ? Visibility.Collapsed : Visibility.Visible;
            overlay.BtnChatInfoActionVideo.Visibility = thread.EffectiveIsSavedMessages ? Visibility.Collapsed : Visibility.Visible;
            SyncChatInfoMuteUi(_session.IsThreadMuted(thread.ThreadId));

            var merged = GetMergedChatInfoMessages();
            // One filter string serves every tab, so the same text narrows media, files, voice,
            // links, drawings and members at once.
            var filter = overlay.TxtChatInfoTabFilter?.Text ?? string.Empty;
            if (overlay.BtnClearChatInfoTabFilter != null)
            {
                overlay.BtnClearChatInfoTabFilter.Visibility =
                    string.IsNullOrWhiteSpace(filter) ? Visibility.Collapsed : Visibility.Visible;
            }

            var snapshot = DiscussSession.BuildChatInfoSnapshot(merged, filter);

            // The drawings are copied into a list so that a task-context drawing can be inserted
            // without changing the snapshot.
            var drawings = snapshot.Drawings.ToList();
            // T_DISC_056: only a real task context endpoint may pin a drawing row into this thread shortcut.
            if (_activeTaskContext?.LinkedDrawingId is { } ctxDrawingId and > 0
                && !drawings.Any(x => x.LinkedDrawingId == ctxDrawingId))
            {
                // A context drawing is added only when the active task context links a drawing id
                // above zero that no listed drawing already has. It must also pass the same
                // trimmed, case-insensitive filter on its title or subtitle, and it is inserted
                // first.
                var contextDrawing = SharedDrawingItem.FromTaskContext(
                    ctxDrawingId,
                    _activeTaskContext.LinkedDrawingCode,
                    _activeTaskContext.TaskName,
                    null,
                    null,
                    _activeTaskContext.LinkedDrawingPinId,
                    _activeTaskContext.LinkedDrawingPage,
                    _activeTaskContext.LinkedDrawingZone);
                var filterTrim = filter.Trim();
                if (string.IsNullOrEmpty(filterTrim)
                    || contextDrawing.PrimaryTitle.Contains(filterTrim, StringComparison.OrdinalIgnoreCase)
                    || contextDrawing.SecondarySubtitle.Contains(filterTrim, StringComparison.OrdinalIgnoreCase))
                {
                    drawings.Insert(0, contextDrawing);
                }
            }

            // A count of zero leaves the bare label: ("Files", 0) gives "Files" and ("Files", 3)
            // gives "Files 3".
            static string FormatTabLabel(string label, int count) =>
                count > 0 ? $"{label} {count}" : label;

            // Members apply only to task conversations; direct and saved-messages threads keep an
            // empty list and a hidden tab.
            var membersTabVisible = !thread.IsDirectMessage && !thread.EffectiveIsSavedMessages;
            var members = new List<DiscussTeamMember>();
            if (membersTabVisible && _session.ProjectMembers != null)
            {
                var memberFilter = filter.Trim();
                // Online members sort first, then by display label ignoring case in the current
                // culture; null entries are skipped, and the filter may match the label, the
                // username or the subtitle.
                foreach (var member in _session.ProjectMembers
                    .OrderByDescending(m => m?.IsOnlineNow)
                    .ThenBy(m => m?.DisplayLabel, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (member == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(memberFilter)
                        || member.DisplayLabel.Contains(memberFilter, StringComparison.OrdinalIgnoreCase)
                        || member.Username.Contains(memberFilter, StringComparison.OrdinalIgnoreCase)
                        || member.SubtitleText.Contains(memberFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        members.Add(member);
                    }
                }
            }

            overlay.BtnChatInfoTabMembers.Visibility = membersTabVisible ? Visibility.Visible : Visibility.Collapsed;
            // If the Members tab becomes hidden while it is active, the view switches to Media
            // before items are applied below.
            if (!membersTabVisible && _activeChatInfoTab == ChatInfoSharedTab.Members)
            {
                SwitchChatInfoTab(ChatInfoSharedTab.Media);
            }

            overlay.BtnChatInfoTabMedia.Content = FormatTabLabel("Media", snapshot.MediaCount);
            overlay.BtnChatInfoTabFiles.Content = FormatTabLabel("Files", snapshot.Files.Count);
            overlay.BtnChatInfoTabDrawings.Content = FormatTabLabel("Drawings", drawings.Count);
            overlay.BtnChatInfoTabVoice.Content = FormatTabLabel("Voice", snapshot.Voices.Count);
            overlay.BtnChatInfoTabLinks.Content = FormatTabLabel("Links", snapshot.Links.Count);
            overlay.BtnChatInfoTabMembers.Content = FormatTabLabel("Members", members.Count);

            // The pending fields and the version bump must come before the active tab is applied;
            // otherwise that tab would find its old version still matching and keep stale items.
            _pendingChatInfoSnapshot = snapshot;
            _pendingChatInfoMergedMessages = merged;
            _pendingChatInfoDrawings = drawings;
            _pendingChatInfoMembers = members;
            _chatInfoTabDataVersion++;
            ApplyChatInfoTabItemsIfStale(_activeChatInfoTab);
            // Runs after the active tab is settled, because the load button depends on which tab
            // is active.
            UpdateChatInfoLoadOlderVisibility();

            return snapshot;
        }

        /// <summary>
        /// Collects media messages that lack thumbnails in the rows that are currently realized and
        /// visible, and asks the session to load them; header rows are skipped.
        /// </summary>
        internal void HydrateVisibleChatInfoMedia(ListBox mediaList)
        {
            if (mediaList == null || !IsChatInfoOverlayOpen)
            {
                return;
            }

            var visibleMessages = new List<DiscussMessageItem>();
            // With a virtualizing panel only realized row containers exist, so its children are
            // scanned; otherwise each item index is mapped to its container, and indexes without a
            // container are skipped.
            var itemsPresenter = FindVisualChild<VirtualizingStackPanel>(mediaList);
            if (itemsPresenter != null)
            {
                var panel = itemsPresenter;
                for (var i = 0; i < panel.Children.Count; i++)
                {
                    if (panel.Children[i] is not FrameworkElement c
                        || !c.IsVisible
                        || c.DataContext is not ChatInfoMediaVirtualRow row
                        || row.IsHeader)
                    {
                        continue;
                    }

                    for (var j = 0; j < row.RowItems.Count; j++)
                    {
                        var msg = row.RowItems[j].Message;
                        if (msg.ThumbnailSource == null)
                        {
                            visibleMessages.Add(msg);
                        }
                    }
                }
            }
            else
            {
                var gen = mediaList.ItemContainerGenerator;
                var rowCount = mediaList.Items.Count;
                for (var i = 0; i < rowCount; i++)
                {
                    if (gen.ContainerFromIndex(i) is not FrameworkElement c
                        || !c.IsVisible
                        || mediaList.Items[i] is not ChatInfoMediaVirtualRow row
                        || row.IsHeader)
                    {
                        continue;
                    }

                    for (var j = 0; j < row.RowItems.Count; j++)
                    {
                        var msg = row.RowItems[j].Message;
                        if (msg.ThumbnailSource == null)
                        {
                            visibleMessages.Add(msg);
                        }
                    }
                }
            }

            // No request is made when every visible tile already has a thumbnail.
            if (visibleMessages.Count > 0)
            {
                _session.HydrateVisibleThumbnails(visibleMessages, 200);
            }
        }

        /// <summary>
        /// Updates only the subtitle and the online dot from the session's header status, so it can
        /// run without rebuilding the tabs.
        /// </summary>
        private void UpdateChatInfoHeaderStatusOnly()
        {
            if (_session.SelectedDialog is not { } dialog || _chatInfoOverlayControl is not { } overlay)
            {
                return;
            }

            var status = _session.GetSelectedThreadHeaderStatus();
            overlay.TxtChatInfoSubtitle.Text = status.Text;
            // Semi-bold marks a status that is active or online.
            overlay.TxtChatInfoSubtitle.FontWeight = status.IsActivity || status.IsOnline ? FontWeights.SemiBold : FontWeights.Normal;
            // The status names a palette brush key, so the colour follows theme changes.
            overlay.TxtChatInfoSubtitle.SetResourceReference(TextBlock.ForegroundProperty, status.BrushKey);

            // The online dot is changed only for direct messages; for task threads its visibility
            // is left as it is.
            if (dialog.IsDirectMessage)
            {
                overlay.ChatInfoDmOnlineDot.Visibility = status.IsOnline ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SyncChatInfoMuteUi(bool isMuted)
        {
            if (_chatInfoOverlayControl is not { } overlay)
            {
                return;
            }

            // If the icon geometry is missing, the current icon stays while the colors and the
            // label still change.
            var geom = TryFindResource(isMuted ? "GeoVolumeOff" : "GeoVolumeUp") as Geometry;
            if (geom != null)
            {
                overlay.PathChatInfoMuteIcon.Data = geom;
            }

            overlay.PathChatInfoMuteIcon.Stroke = ThemePalette.CreateBrush(
                isMuted ? "Evtarel.Accent.Red" : "Evtarel.Text.Secondary");
            overlay.TxtChatInfoMuteLabel.Text = isMuted ? "Unmute" : "Mute";
            overlay.TxtChatInfoMuteLabel.Foreground = ThemePalette.CreateBrush(
                isMuted ? "Evtarel.Accent.Red" : "Evtarel.Text.Primary");
        }

        /// <summary>
        /// Chooses between the server-backed load button and the local history button for the
        /// active tab; a call from another thread is re-posted to the dispatcher and returns at
        /// once.
        /// </summary>
        private void UpdateChatInfoLoadOlderVisibility()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => UpdateChatInfoLoadOlderVisibility());
                return;
            }

            if (_chatInfoOverlayControl is not { } overlay)
            {
                return;
            }

            // Server state is used only when the tab maps to a server category and has a cache
            // entry. A loaded tab shows the button while more items remain, and a tab still on its
            // first load shows a disabled loading button.
            if (!string.IsNullOrEmpty(DiscussSession.MapChatInfoTabToServerCategory(_activeChatInfoTab))
                && _chatInfoServerTabs.TryGetValue(_activeChatInfoTab, out var serverTab))
            {
                if (serverTab.Loaded)
                {
                    overlay.PnlChatInfoLoadOlder.Visibility = serverTab.HasMore ? Visibility.Visible : Visibility.Collapsed;
                    overlay.BtnChatInfoLoadOlder.IsEnabled = !serverTab.IsLoading;
                    overlay.BtnChatInfoLoadOlder.Content = serverTab.IsLoading ? "Loading earlier..." : "Load older items";
                    return;
                }

                if (serverTab.IsLoading)
                {
                    overlay.PnlChatInfoLoadOlder.Visibility = Visibility.Visible;
                    overlay.BtnChatInfoLoadOlder.IsEnabled = false;
                    overlay.BtnChatInfoLoadOlder.Content = "Loading from server...";
                    return;
                }
            }

            // Every other case, including a server tab that is neither loaded nor loading, offers
            // local older history when more older messages exist and a dialog is selected.
            var showLocalHistory = _hasMoreOlderMessages && _session.SelectedDialog != null;
            overlay.PnlChatInfoLoadOlder.Visibility = showLocalHistory ? Visibility.Visible : Visibility.Collapsed;
            overlay.BtnChatInfoLoadOlder.IsEnabled = true;
            overlay.BtnChatInfoLoadOlder.Content = "Load older history";
        }

        private void VoicePlayerService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means that all properties changed, so both branches
            // run in that case.
            if (e.PropertyName is null or "" or nameof(DiscussVoicePlayerService.HasActiveTrack))
            {
                if (_voicePlayerService.HasActiveTrack)
                {
                    EnsureVoicePlayerDockContent();
                }

                // The dock shows while a track is active.
                PnlVoicePlayerDock.Visibility = _voicePlayerService.HasActiveTrack ? Visibility.Visible : Visibility.Collapsed;
            }

            if (e.PropertyName is null or "" or nameof(DiscussVoicePlayerService.ActiveMessage) or nameof(DiscussVoicePlayerService.IsPlaying))
            {
                SyncChatInfoVoicePlaybackStates();
            }
        }

        /// <summary>T_DISC_028: keep Chat Info voice cards aligned with the global play bar.</summary>
        private void SyncChatInfoVoicePlaybackStates()
        {
            if (_chatInfoVoices.Count == 0)
            {
                return;
            }

            var active = _voicePlayerService.ActiveMessage;
            var playing = _voicePlayerService.IsPlaying;
            foreach (var item in _chatInfoVoices)
            {
                // A card counts as playing only while the player is playing and its message is the
                // active one, matched by reference, by a positive server id, or by a non-blank
                // local temporary id. For example, an unsent message with id 0 can match only
                // through its temporary id.
                item.IsPlaying = playing
                    && active != null
                    && (ReferenceEquals(item.Message, active)
                        || (item.Message.Id > 0 && item.Message.Id == active.Id)
                        || (!string.IsNullOrWhiteSpace(item.Message.LocalTempId)
                            && string.Equals(item.Message.LocalTempId, active.LocalTempId, StringComparison.Ordinal)));
            }
        }

        internal void ChatInfoMediaTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click that lands on a button inside the tile is left to that button.
            if (IsClickInsideButton(e.OriginalSource))
            {
                return;
            }

            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            // The gallery is built from the merged chat info messages, and the event is marked
            // handled only when the clicked message is found in it.
            var (items, index) = BuildVisualMediaGallery(msg, GetMergedChatInfoMessages());
            if (items.Count > 0 && index >= 0)
            {
                OpenOrFocusMediaOverlay(items, index, null);
                e.Handled = true;
            }
        }

        internal void ChatInfoFileCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsClickInsideButton(e.OriginalSource))
            {
                return;
            }

            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            // The event is marked handled before the download check, so a click during a download
            // is consumed without starting anything.
            e.Handled = true;
            if (msg.IsAttachmentDownloading)
            {
                return;
            }

            RunUiAsync(async () =>
            {
                // A file that is not yet downloaded runs the primary attachment action; a
                // downloaded file is opened.
                if (!msg.IsAttachmentDownloaded)
                {
                    await ExecuteAttachmentPrimaryActionAsync(msg);
                }
                else
                {
                    await OpenAttachmentMessageAsync(msg);
                }
            }, "ChatInfoFileCard_MouseLeftButtonUp");
        }

        internal void ChatInfoVoicePlay_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not SharedVoiceItem item)
            {
                return;
            }

            RunUiAsync(async () =>
            {
                // The thread title is set before playback starts, and card states are synced again
                // after the await so the cards reflect the toggled state.
                _voicePlayerService.SetActiveThreadTitle(_session.SelectedDialog?.DisplayTitle);
                await _voicePlayerService.PlayOrToggleAsync(
                    item.Message,
                    _session.ActiveMessages,
                    ResolveAttachmentPathAsync);
                SyncChatInfoVoicePlaybackStates();
            }, "ChatInfoVoicePlay_Click");
        }

        internal void ChatInfoLinkCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsClickInsideButton(e.OriginalSource))
            {
                return;
            }

            // The link item comes from the sender's DataContext, or otherwise from the Tag of a
            // Border's child element.
            var item = (sender as FrameworkElement)?.DataContext as SharedLinkItem
                       ?? (((sender as Border)?.Child as FrameworkElement)?.Tag as SharedLinkItem);
            if (item == null || string.IsNullOrWhiteSpace(item.Url))
            {
                return;
            }

            // Only a URL that passes validation is opened, first through the unelevated launcher
            // and then through the shell; a failed shell start is swallowed and leaves the event
            // unhandled.
            if (TelegramMessageFormatter.TryValidateSafeExternalUrl(item.Url, out var safeUrl))
            {
                if (EVTAREL.Scheduler.Services.UnelevatedShellLauncher.TryOpenUrl(safeUrl))
                {
                    e.Handled = true;
                    return;
                }

                try
                {
                    Process.Start(new ProcessStartInfo(safeUrl) { UseShellExecute = true });
                    e.Handled = true;
                }
                catch
                {
                    // ignored
                }
            }
        }

        internal void ChatInfoCopyLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not SharedLinkItem item || string.IsNullOrWhiteSpace(item.Url))
            {
                return;
            }

            // Clipboard failures are swallowed, and no toast is shown in that case.
            try
            {
                Clipboard.SetText(item.Url);
                ShowChatToast("Link copied to clipboard");
            }
            catch
            {
                // ignored
            }
        }

        internal void ChatInfoJumpToMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            // The jump runs through RunUiAsync, which receives the handler name as a label.
            RunUiAsync(() => JumpToMessageAsync(msg), "ChatInfoJumpToMessage_Click");
        }
    }
}
