/*
 * Drives the forwarding banner, the forward options popup, the calendar popup and the
 * jump-to-message flow of the chat window. Forward option buttons change the draft only through
 * the session, while UpdateForwardOptionsPopupVisuals redraws the popup from the draft it is
 * given. A date jump loads a history window around a timestamp and picks a target message.
 * ScrollMessageIntoViewAndHighlightAsync then scrolls that message in several deferred passes and
 * flashes a highlight on it. All scroll work shares _programmaticScrollVersion, which each new
 * jump increments so that older deferred callbacks return without acting, and
 * _isApplyingProgrammaticScroll, which is raised around every programmatic offset change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPlacementMode = System.Windows.Controls.Primitives.PlacementMode;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only when both the host ContentControl and the overlay inside it are visible. A
        /// null host, a host of another type or an overlay that is not built yet all give false.
        /// </summary>
        internal bool IsLoginOverlayOpen
        {
            get
            {
                if (HostLoginOverlay is ContentControl h && h.Visibility == Visibility.Visible)
                    return _loginOverlayControl?.LoginOverlay?.Visibility == Visibility.Visible;
                return false;
            }
        }

        /// <summary>
        /// Uses the same two-level check as IsLoginOverlayOpen, applied to the app-lock host and
        /// its overlay.
        /// </summary>
        internal bool IsAppLockOverlayOpen
        {
            get
            {
                if (HostAppLockOverlay is ContentControl h && h.Visibility == Visibility.Visible)
                    return _appLockOverlayControl?.AppLockOverlay?.Visibility == Visibility.Visible;
                return false;
            }
        }


        /// <summary>
        /// Loads a thumbnail for the forward banner and applies it only if the same draft is still
        /// active when the load finishes. Failures are logged as warnings rather than rethrown, so
        /// a failed load just leaves the banner without a thumbnail.
        /// </summary>
        private async Task LoadForwardBannerMediaPreviewAsync(DiscussForwardDraft draft, DiscussMessageItem primaryMsg, DiscussVisualPreviewInfo primaryInfo,
            string urlToLoad, string localToLoad, bool isExternal)
        {
            try
            {
                BitmapSource? preview = await LoadBannerPreviewBitmapAsync(urlToLoad, localToLoad, isExternal);
                // The load is awaited, so the user may cancel or replace the forward in the
                // meantime. Reference equality drops a bitmap that belongs to a draft which is no
                // longer the active one, even if a new draft looks the same.
                if (preview != null && ReferenceEquals(_session.ActiveForwardDraft, draft) && !primaryMsg.IsDeleted)
                {
                    // Stores a loaded link preview on the message only when it has none yet, so an
                    // existing thumbnail is never overwritten.
                    if (isExternal && primaryMsg.LinkPreviewThumbnail == null)
                        primaryMsg.SetLinkPreviewThumbnail(preview);

                    ImgForwardPreviewThumb.Source = preview;
                    // The video badge follows the primary item's media kind each time a preview is
                    // applied, so an older badge state does not stay on screen.
                    PnlForwardPreviewVideoBadge.Visibility = primaryInfo.IsVideo ? Visibility.Visible : Visibility.Collapsed;
                    PnlForwardPreviewThumb.Visibility = Visibility.Visible;
                }
            }
            catch (OperationCanceledException)
            {
                // Cooperative cancellation — not a fault.
            }
            catch (Exception ex)
            {
                // Logs only the exception type and message under the "media_preview" category.
                DiscussDiagnosticLogger.Warn("media_preview",
                    $"Forward banner preview load failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Redraws the popup from the draft's current values. The popup control is built here only
        /// when the popup is already open; a popup that is closed and was never built is skipped,
        /// because the open handler builds it and calls this method first. Every part is
        /// null-checked, so a template that lacks a part still gets the rest updated.
        /// </summary>
        private void UpdateForwardOptionsPopupVisuals(DiscussForwardDraft draft)
        {
            ForwardOptionsPopupControl? popup = _forwardOptionsPopupControl
                ?? (PopupForwardOptions?.IsOpen == true ? EnsureForwardOptionsPopup() : null);
            if (popup == null)
                return;

            if (popup.TxtForwardPopupCount != null)
                popup.TxtForwardPopupCount.Text = $"{draft.MessageCount} {draft.MediaTypeLabel}";

            if (popup.LstForwardPreviewItems != null)
                popup.LstForwardPreviewItems.ItemsSource = draft.BuildPreviewItems();

            if (popup.FwdOptAuthorDot != null)
            {
                // When the option is on, the fill and the border both take the accent brush, so
                // the dot reads as filled. When it is off, it shows the input surface with a
                // strong border.
                popup.FwdOptAuthorDot.Background = ThemePalette.CreateBrush(
                    draft.DropAuthor ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.Input");
                popup.FwdOptAuthorDot.BorderBrush = ThemePalette.CreateBrush(
                    draft.DropAuthor ? "Evtarel.Accent.BlueButton" : "Evtarel.Border.Strong");
            }

            if (popup.TxtFwdOptAuthorLabel != null)
                popup.TxtFwdOptAuthorLabel.Text = draft.DropAuthor
                    ? "Hide sender's name (Enabled)"
                    : "Hide sender's name";

            // The captions toggle is shown only when the draft has media captions to hide.
            if (popup.BtnFwdOptToggleCaptions != null)
                popup.BtnFwdOptToggleCaptions.Visibility = draft.HasMediaCaptions
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            if (popup.FwdOptCaptionsDot != null)
            {
                // The indicator shows EffectiveDropCaptions, while the toggle handler flips
                // DropCaptions. The two can differ, and the popup always displays the effective
                // value.
                bool captionsOn = draft.EffectiveDropCaptions;
                popup.FwdOptCaptionsDot.Background = ThemePalette.CreateBrush(
                    captionsOn ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.Input");
                popup.FwdOptCaptionsDot.BorderBrush = ThemePalette.CreateBrush(
                    captionsOn ? "Evtarel.Accent.BlueButton" : "Evtarel.Border.Strong");
            }

            if (popup.TxtFwdOptCaptionsLabel != null)
                popup.TxtFwdOptCaptionsLabel.Text = draft.EffectiveDropCaptions
                    ? "Hide captions (Enabled)"
                    : "Hide captions";
        }

        /// <summary>
        /// Toggles the options popup. A click is ignored when there is no active draft or no popup.
        /// </summary>
        private void BtnOpenForwardOptionsArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DiscussForwardDraft? draft = _session.ActiveForwardDraft;
            if (draft == null || PopupForwardOptions == null)
                return;

            // If the popup closed less than 220 ms ago, the click is swallowed, so a click that
            // has just dismissed the popup does not reopen it. For example, a close at tick 10 000
            // and a mouse-up at 10 150 differ by 150, which is below 220, so the click is ignored.
            if (!PopupForwardOptions.IsOpen
                && Environment.TickCount64 - _forwardOptionsPopupClosedTickMs < 220)
            {
                e.Handled = true;
                return;
            }

            EnsureForwardOptionsPopup();
            // The Closed handler is attached only once. The flag stops a new handler from being
            // added on every click.
            if (!_forwardOptionsPopupClosedHooked)
            {
                _forwardOptionsPopupClosedHooked = true;
                PopupForwardOptions.Closed += (_, _) => _forwardOptionsPopupClosedTickMs = Environment.TickCount64;
            }

            // Visuals are refreshed before the toggle, so an opening popup shows the current state
            // of the draft.
            UpdateForwardOptionsPopupVisuals(draft);
            PopupForwardOptions.IsOpen = !PopupForwardOptions.IsOpen;
            e.Handled = true;
        }

        /// <summary>
        /// Follows the same path as BtnFwdOptChangeRecipient_Click, so the banner button and the
        /// popup item open the same recipient modal.
        /// </summary>
        private void BtnChangeForwardRecipient_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => OpenChangeForwardRecipientModalAsync(), nameof(OpenChangeForwardRecipientModalAsync));
        }

        private void BtnCancelForward_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveForwardDraftOnUi();
        }

        /// <summary>
        /// The button's Tag carries the id of the message to drop. A Tag that is not a long, or an
        /// id of zero or below, is ignored.
        /// </summary>
        internal void BtnRemoveForwardPreviewItem_Click(object sender, RoutedEventArgs e)
        {
            DiscussForwardDraft? draft = _session.ActiveForwardDraft;
            if (draft == null)
                return;

            if (sender is FrameworkElement fe && fe.Tag is long messageIdToDrop && messageIdToDrop > 0)
            {
                _session.RemoveMessageFromForwardDraft(draft.TargetThreadId, messageIdToDrop);
                // When removing the last message leaves the session with no active draft, the
                // banner UI is torn down as well.
                if (_session.ActiveForwardDraft == null)
                    CancelActiveForwardDraftOnUi();
            }
        }

        /// <summary>
        /// Only sends the flipped value to the session and does not change the draft object here.
        /// The other options are left unset in the call.
        /// </summary>
        internal void BtnFwdOptToggleAuthor_Click(object sender, RoutedEventArgs e)
        {
            DiscussForwardDraft? draft = _session.ActiveForwardDraft;
            if (draft == null)
                return;

            _session.UpdateForwardDraftOptions(draft.TargetThreadId, dropAuthor: !draft.DropAuthor);
        }

        internal void BtnFwdOptToggleCaptions_Click(object sender, RoutedEventArgs e)
        {
            DiscussForwardDraft? draft = _session.ActiveForwardDraft;
            if (draft == null)
                return;

            // Flips the stored DropCaptions flag, not EffectiveDropCaptions, which the popup
            // displays.
            _session.UpdateForwardDraftOptions(draft.TargetThreadId, dropCaptions: !draft.DropCaptions);
        }

        internal void BtnFwdOptChangeRecipient_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => OpenChangeForwardRecipientModalAsync(), nameof(OpenChangeForwardRecipientModalAsync));
        }

        internal void BtnFwdOptCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveForwardDraftOnUi();
        }

        /// <summary>
        /// Ignores a timestamp of zero or below, a missing dialog, or a jump that is still loading.
        /// The flag makes overlapping jumps impossible while a history load is in flight.
        /// </summary>
        private async Task JumpToTimestampAsync(long timestampMs)
        {
            if (timestampMs <= 0 || _session.SelectedDialog == null || _isLoadingMoreForJump)
                return;

            // Bumping the version makes any deferred callbacks from an earlier jump return without
            // scrolling.
            _programmaticScrollVersion++;

            _scrollTracker.MarkUnpinnedForHistoryNavigation(180);

            // Set before the await and cleared in finally, so a failed or thrown load does not
            // block later jumps.
            _isLoadingMoreForJump = true;
            try
            {
                long? anchorId = await _session.LoadHistoryWindowAroundAsync(null, timestampMs);


                DiscussMessageItem? targetMsg = null;
                // Prefers the anchor id that the session returns for the loaded window.
                if (anchorId.HasValue && anchorId.Value > 0)
                    targetMsg = _session.ActiveMessages.FirstOrDefault(m => m.Id == anchorId.Value);

                // Falls back in three steps, in list order: the first visible message at or after
                // the timestamp, then the last visible message with a positive timestamp at or
                // before it, then any visible message. For a list at 100, 200, 300 and a target of
                // 250, the result is 300. For a target of 350, the first step finds nothing and
                // the second gives 300.
                if (targetMsg == null && _session.ActiveMessages.Count > 0)
                    targetMsg = _session.ActiveMessages.FirstOrDefault(m => m.CreatedAt >= timestampMs && !m.IsDeleted && !m.IsHiddenFromTimeline)
                        ?? _session.ActiveMessages.LastOrDefault(m => m.CreatedAt > 0 && m.CreatedAt <= timestampMs && !m.IsDeleted && !m.IsHiddenFromTimeline)
                        ?? _session.ActiveMessages.FirstOrDefault(m => !m.IsDeleted && !m.IsHiddenFromTimeline);

                // A toast appears only when no candidate is left at all, including when the loaded
                // window is empty.
                if (targetMsg != null)
                    await ScrollMessageIntoViewAndHighlightAsync(targetMsg);
                else
                    ShowChatToast("No messages found near that date", isError: true);
            }
            finally
            {
                _isLoadingMoreForJump = false;
            }
        }

        /// <summary>
        /// Returns the local date of the first realized message whose bottom edge lies more than 12
        /// px below the viewport top. Hidden and undated messages are skipped. For example, a
        /// container at Top −30 with Height 40 ends at 10 and is skipped, and one at Top 10 with
        /// Height 50 ends at 60 and is chosen. If nothing qualifies, the last message's date is
        /// used, and null comes back when there are no messages or no usable timestamp.
        /// </summary>
        private DateTime? ResolveTopVisibleViewportDate()
        {
            if (_session.ActiveMessages.Count == 0)
                return null;

            ScrollViewer? sv = EnsureMessagesScrollViewer();
            if (sv != null)
            {
                List<RealizedMessageContainerInfo> realized = CollectRealizedMessageContainers(sv, sv);
                for (int i = 0; i < realized.Count; i++)
                {
                    DiscussMessageItem item = realized[i].Item;
                    if (item.IsHiddenFromTimeline || item.CreatedAt <= 0)
                        continue;

                    if (realized[i].Top + realized[i].Height > 12.0)
                    {
                        // FromUnixTimeMilliseconds throws for values outside its range, so such an
                        // item is skipped instead of aborting the lookup.
                        try
                        {
                            return DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAt).LocalDateTime.Date;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }

            // The fallback reads the last element of ActiveMessages through an index from the end.
            long fallbackTs = _session.ActiveMessages[^1].CreatedAt;
            if (fallbackTs <= 0)
                return null;

            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(fallbackTs).LocalDateTime.Date;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the calendar popup. It needs the popup to exist and, except in global search mode,
        /// a selected dialog. The two mode flags record where the popup was opened from, and
        /// thread-search mode is set only when global mode is off.
        /// </summary>
        private void OpenTelegramCalendarPopup(FrameworkElement anchorTarget, DateTime? focusedDate = null, DateTime? selectedDate = null, bool isSearchFilterMode = false, bool isGlobalSearchFilterMode = false)
        {
            DiscussDialogItem? activeDialog = _session.SelectedDialog;
            if (PopupTelegramCalendar == null)
                return;

            if (!isGlobalSearchFilterMode && activeDialog == null)
                return;

            TelegramCalendarControl cal = EnsureTelegramCalendarControl();
            _calendarPopupFromThreadSearch = isSearchFilterMode && !isGlobalSearchFilterMode;
            _calendarPopupFromGlobalSearch = isGlobalSearchFilterMode;

            // The focus date is chosen in this order: focusedDate, selectedDate, the top visible
            // message's date, then today. The selection defaults to the focus date, and both are
            // cut to the date.
            DateTime focus = (focusedDate ?? selectedDate ?? ResolveTopVisibleViewportDate() ?? DateTime.Now).Date;
            DateTime sel = (selectedDate ?? focus).Date;
            // In global search mode without a selected dialog, the thread id is empty.
            string threadId = activeDialog?.ThreadId ?? "";

            // The filter marker is on only when the mode that opened the popup has a stored date.
            // Outside both search modes it is always false.
            bool hasCalendarFilterForPopup = isGlobalSearchFilterMode
                ? _selectedGlobalSearchDate != null
                : (isSearchFilterMode && _selectedThreadSearchDate != null);

            cal.OpenForThread(_session, threadId, focus, sel, hasCalendarFilterForPopup, isGlobalSearchFilterMode);

            // With a visible anchor other than the message list, the popup opens below it, shifted
            // by (anchorWidth − 340) / 2. For example, a 100 px anchor gives −120, so the popup
            // moves left of the anchor's edge.
            if (anchorTarget != null && !ReferenceEquals(anchorTarget, LstMessages) && anchorTarget.IsVisible)
            {
                PopupTelegramCalendar.PlacementTarget = anchorTarget;
                PopupTelegramCalendar.Placement = WpfPlacementMode.Bottom;
                // An anchor that is not measured yet counts as 100 px wide.
                double anchorWidth = anchorTarget.ActualWidth > 0 ? anchorTarget.ActualWidth : 100;
                PopupTelegramCalendar.HorizontalOffset = Math.Round((anchorWidth - 340) / 2.0);
                PopupTelegramCalendar.VerticalOffset = 0;
            }
            else
            {
                // Otherwise the popup is placed relative to the message list, 14 px down and at
                // least 8 px in. A 620 px list gives (620 − 340) / 2 = 140, while a 300 px list
                // gives −20, which is raised to 8.
                PopupTelegramCalendar.PlacementTarget = LstMessages;
                PopupTelegramCalendar.Placement = WpfPlacementMode.Relative;
                double msgWidth = LstMessages.ActualWidth > 0 ? LstMessages.ActualWidth : 620;
                PopupTelegramCalendar.HorizontalOffset = Math.Max(8, Math.Round((msgWidth - 340) / 2.0));
                PopupTelegramCalendar.VerticalOffset = 14;
            }

            _stickyDateHideTimer.Stop();
            PopupTelegramCalendar.IsOpen = true;
        }

        /// <summary>
        /// Selects the dialog that a jump targets. Ids are compared without regard to case, and the
        /// call does nothing for a blank id or a dialog that is already selected. If the dialog is
        /// still not found after the filters are reset, the call returns without selecting anything
        /// and without an error.
        /// </summary>
        private async Task SwitchToDialogForJumpAsync(string targetThreadId)
        {
            if (string.IsNullOrWhiteSpace(targetThreadId))
                return;

            if (string.Equals(_session.SelectedDialog?.ThreadId, targetThreadId, StringComparison.OrdinalIgnoreCase))
                return;

            DiscussDialogItem? targetInStreamBase = _session.FilteredDialogs
                .FirstOrDefault(d => string.Equals(d.ThreadId, targetThreadId, StringComparison.OrdinalIgnoreCase));

            // When the dialog is hidden by the current search or filter and global search is
            // closed, the query is cleared and the filter is reset to All, then the lookup is
            // retried.
            if (targetInStreamBase == null && !_isGlobalSearchOpen)
            {
                TxtSearchQuery.Text = "";
                _activeFilterButton = BtnFilterAll;
                ApplyFilterUi(DialogFilterKind.All);
                targetInStreamBase = _session.FilteredDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, targetThreadId, StringComparison.OrdinalIgnoreCase));
            }

            if (targetInStreamBase != null)
            {
                // The flag is raised only while the list selection is set in code and is lowered
                // in finally even if the setter throws. The session selection is then made
                // explicitly.
                _isSyncingDialogSelection = true;
                try
                {
                    LstDialogs.SelectedItem = targetInStreamBase;
                }
                finally
                {
                    _isSyncingDialogSelection = false;
                }

                // The header is refreshed only after the session has finished switching.
                await _session.SelectDialogAsync(targetInStreamBase);
                UpdateHeaderFromSession();
            }
        }

        /// <summary>
        /// A message hidden inside a media group has no row of its own, so the visible group leader
        /// that contains it is returned. A member matches by reference, by a positive id, or by a
        /// non-blank LocalTempId compared ordinally. If no leader matches, the message itself comes
        /// back.
        /// </summary>
        private DiscussMessageItem ResolveTimelineScrollTarget(DiscussMessageItem target)
        {
            if (!target.IsHiddenInMediaGroup)
                return target;

            foreach (DiscussMessageItem item in _session.ActiveMessages)
            {
                if (item == null || item.IsHiddenFromTimeline || !item.IsGroupedMediaLeader)
                    continue;

                foreach (DiscussMessageItem member in item.GroupMediaItems)
                {
                    if (ReferenceEquals(member, target)
                        || (target.Id > 0 && member.Id == target.Id)
                        || (!string.IsNullOrWhiteSpace(target.LocalTempId)
                            && string.Equals(member.LocalTempId, target.LocalTempId, StringComparison.Ordinal)))
                    {
                        return item;
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// A pure function that returns the viewport y at which the item's top should sit. For a
        /// 600 px viewport, a 100 px item and clearances of 16 and 18, the available height is 566
        /// and the item sits at 16 + (466 × 0.4) = 202.4. With alignNearTop, the result is 16 +
        /// min(33.96, 20) = 36. A 700 px item gets 16, so its top edge lands at the top.
        /// </summary>
        internal static double ComputeDesiredJumpTop(
            double viewportHeight,
            double itemHeight,
            double topChromeClearance,
            double bottomChromeClearance,
            bool alignNearTop)
        {
            // The floors of 12 and 16 px apply even when the callers pass smaller clearances.
            double safeTop = Math.Max(12, topChromeClearance);
            double safeBottom = Math.Max(16, bottomChromeClearance);
            // The 80 px floor keeps the result sensible when the viewport is smaller than both
            // clearances together.
            double availableHeight = Math.Max(80, viewportHeight - safeTop - safeBottom);

            if (alignNearTop)
                return safeTop + Math.Clamp(availableHeight * 0.06, 4, 20);

            double height = Math.Max(0, itemHeight);
            double desired = safeTop + Math.Max(0, (availableHeight - height) * 0.4);
            // The upper bound keeps at least min(height, 44 floor) of the item above the bottom
            // clearance, and never less than safeTop.
            double maxTopWithinViewport = Math.Max(safeTop, viewportHeight - safeBottom - Math.Min(Math.Max(height, 44), availableHeight));
            return Math.Clamp(desired, safeTop, maxTopWithinViewport);
        }

        /// <summary>
        /// The top clearance is 52 px while the load-older button is shown and 16 px otherwise.
        /// </summary>
        private double ResolveTopFloatingChromeClearance()
        {
            if (BtnLoadOlderMessages?.Visibility == Visibility.Visible)
                return 52;

            return 16;
        }

        // The composer band covers the bottom strip of the timeline viewport.
        private double ResolveBottomComposerClearance()
        {
            return 18;
        }

        /// <summary>
        /// Scrolls to a message and flashes it. A synchronous ScrollIntoView first realizes the
        /// row. A callback at Loaded priority then refines the position in up to two passes, and a
        /// callback at Background priority corrects any drift left after layout settles. Each
        /// callback checks the captured version and drops out if a newer jump began.
        /// </summary>
        private async Task ScrollMessageIntoViewAndHighlightAsync(DiscussMessageItem target, bool alignNearTop = false)
        {
            _messagesSmoothScroller?.Stop();
            int scrollVer = ++_programmaticScrollVersion;
            // Clears any pending scroll-to-bottom, so it cannot pull the viewport away from the
            // jump target.
            _pendingScrollToBottomVersion = 0;
            _pendingScrollToBottomChaseCount = 0;
            _scrollTracker.MarkUnpinnedForHistoryNavigation(180);
            HideStickyDatePill(immediate: true);
            UpdateFloatingScrollButtonUi();

            // The scroll uses the visible row, which may be a group leader, while the highlight
            // goes to the message that was asked for.
            DiscussMessageItem scrollTarget = ResolveTimelineScrollTarget(target);
            FlashMessageJumpHighlight(target);
            // The counter goes up here and down in finally, and it never drops below zero, so
            // nested jumps balance out.
            _jumpScrollSettleDepth++;

            try
            {
                // A click-jump may center a message far from the current viewport; ScrollIntoView can
                // load a full realized section around that target before its padding/date-pill measurements
                // settle. Keep that unrelated layout out of the live scroll-metrics signal until centering.
                _isApplyingProgrammaticScroll = true;
                try
                {
                    LstMessages.ScrollIntoView(scrollTarget);
                    LstMessages.UpdateLayout();
                    // Auto-loading of older messages is held off until 450 ms from now. The same
                    // window is set again after every later offset change.
                    _suppressAutoLoadOlderUntilTick = Environment.TickCount64 + 450;
                }
                finally
                {
                    _isApplyingProgrammaticScroll = false;
                }

                // Loaded priority runs after the pending layout work, so container positions are
                // measured rather than estimated.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (scrollVer != _programmaticScrollVersion)
                        return;

                    // Returns when the target is neither the current highlight nor present in the
                    // active messages, for example after the dialog has changed.
                    if (!ReferenceEquals(_highlightedJumpMessage, target)
                        && !_session.ActiveMessages.Contains(target)
                        && !_session.ActiveMessages.Contains(scrollTarget))
                        return;

                    _isApplyingProgrammaticScroll = true;
                    try
                    {
                        HideStickyDatePill(immediate: true);

                        double topChromeClearance = ResolveTopFloatingChromeClearance();
                        double bottomComposerClearance = ResolveBottomComposerClearance();

                        ScrollViewer? sv = EnsureMessagesScrollViewer();
                        if (sv == null)
                            return;

                        // In pixel mode the offset can move by a pixel delta. In item mode the
                        // offset counts items, so the code only steps by one.
                        ScrollUnit scrollUnit = VirtualizingPanel.GetScrollUnit(LstMessages);

                        const int maxRefinePasses = 2;
                        for (int pass = 0; pass < maxRefinePasses; pass++)
                        {
                            // Virtualization may have recycled the row since the first pass, so it
                            // is realized again before it is measured.
                            if (LstMessages.ItemContainerGenerator.ContainerFromItem(scrollTarget) == null)
                            {
                                LstMessages.ScrollIntoView(scrollTarget);
                                LstMessages.UpdateLayout();
                            }

                            if (LstMessages.ItemContainerGenerator.ContainerFromItem(scrollTarget) is not FrameworkElement el
                                || !el.IsDescendantOf(sv))
                                break;

                            Point pos = el.TranslatePoint(new Point(0, 0), sv);
                            // The container's bottom padding is left out of the height, which has
                            // a floor of 24 px.
                            double ownPadBottom = el is Control childCtrl ? childCtrl.Padding.Bottom : 0.0;
                            double itemH = Math.Max(24, el.ActualHeight - ownPadBottom);
                            double vpH = sv.ViewportHeight;

                            if (vpH <= 0)
                                break;

                            if (scrollUnit == ScrollUnit.Pixel)
                            {
                                double desiredTop = ComputeDesiredJumpTop(vpH, itemH, topChromeClearance, bottomComposerClearance, alignNearTop);
                                // Example: a row at y 500 with a desired top of 202 and an offset
                                // of 1000 gives a new offset of 1298, clamped to ScrollableHeight.
                                double deltaOffset = pos.Y - desiredTop;
                                double newOffset = Math.Clamp(sv.VerticalOffset + deltaOffset, 0, sv.ScrollableHeight);
                                // A move of more than 3 px is applied and measured again in the
                                // next pass. A smaller move stops only if the row already fits
                                // between the clearances; otherwise the loop uses its remaining
                                // pass.
                                if (Math.Abs(newOffset - sv.VerticalOffset) > 3)
                                {
                                    sv.ScrollToVerticalOffset(newOffset);
                                    LstMessages.UpdateLayout();
                                    continue;
                                }

                                if (pos.Y >= topChromeClearance
                                    && pos.Y + itemH <= vpH - bottomComposerClearance)
                                    break;

                                continue;
                            }

                            // In item mode the view moves one item at a time. It steps up when the
                            // row is under the top chrome and would still fit above the composer,
                            // and down when the row's bottom is under the composer and its top
                            // sits below the chrome. With two passes, at most two items are moved.
                            bool belowComposer = pos.Y + itemH > vpH - bottomComposerClearance;
                            bool aboveChrome = pos.Y < topChromeClearance;

                            if (aboveChrome && sv.VerticalOffset >= 1 && pos.Y + itemH < vpH - bottomComposerClearance)
                            {
                                sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset - 1));
                                LstMessages.UpdateLayout();
                                continue;
                            }

                            if (belowComposer && sv.VerticalOffset < sv.ScrollableHeight && pos.Y > topChromeClearance)
                            {
                                sv.ScrollToVerticalOffset(Math.Min(sv.ScrollableHeight, sv.VerticalOffset + 1));
                                LstMessages.UpdateLayout();
                                continue;
                            }

                            break;
                        }

                        // The view counts as pinned only when the target or its leader is the last
                        // message. The tracker is told 1 or −1 to match.
                        bool visuallyPinned = _session.ActiveMessages.Count > 0
                            && (ReferenceEquals(target, _session.ActiveMessages[^1])
                                || ReferenceEquals(scrollTarget, _session.ActiveMessages[^1]));
                        _scrollTracker.UpdateViewportMetrics(sv.ScrollableHeight, sv.VerticalOffset, 0, visuallyPinned ? 1 : -1);
                        // When more than 4 px remain to the bottom, the tracker is marked unpinned
                        // with that distance.
                        if (!visuallyPinned && sv.ScrollableHeight - sv.VerticalOffset > 4)
                            _scrollTracker.MarkUnpinnedForHistoryNavigation(sv.ScrollableHeight - sv.VerticalOffset);

                        UpdateLoadOlderButtonVisibility(sv);
                        UpdateFloatingScrollButtonUi();
                        InvalidateChatStreamBackdropSnapshots();
                    }
                    finally
                    {
                        // Runs on every exit, including the early return when no scroll viewer is
                        // found, so the flag never stays raised.
                        _suppressAutoLoadOlderUntilTick = Environment.TickCount64 + 450;
                        _isApplyingProgrammaticScroll = false;
                    }
                }, DispatcherPriority.Loaded);
            }
            finally
            {
                if (_jumpScrollSettleDepth > 0)
                    _jumpScrollSettleDepth--;
            }

            // The final correction is scheduled only if no newer jump began during the await.
            if (scrollVer == _programmaticScrollVersion)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // Skips the correction when _allowClose is set or a newer jump has started.
                    if (_allowClose || scrollVer != _programmaticScrollVersion)
                        return;

                    if (!ReferenceEquals(_highlightedJumpMessage, target) && !_session.ActiveMessages.Contains(scrollTarget))
                        return;

                    ScrollViewer? sv = EnsureMessagesScrollViewer();
                    if (sv == null || sv.ViewportHeight <= 0)
                        return;
                    if (LstMessages.ItemContainerGenerator.ContainerFromItem(scrollTarget) is not FrameworkElement el
                        || !el.IsDescendantOf(sv))
                        return;

                    Point pos = el.TranslatePoint(new Point(0, 0), sv);
                    double ownPadBottom = el is Control fc ? fc.Padding.Bottom : 0.0;
                    double itemH = Math.Max(24, el.ActualHeight - ownPadBottom);
                    double topChromeClearance = ResolveTopFloatingChromeClearance();
                    double bottomComposerClearance = ResolveBottomComposerClearance();
                    double desiredTopFinal = ComputeDesiredJumpTop(sv.ViewportHeight, itemH, topChromeClearance, bottomComposerClearance, alignNearTop);

                    // A 2 px tolerance applies at each edge. Separately, a drift of more than 24
                    // px from the desired top also triggers a correction; for example, 230 against
                    // 202 is off by 28.
                    bool offScreen = pos.Y < topChromeClearance - 2 || (pos.Y + itemH) > sv.ViewportHeight - bottomComposerClearance + 2;
                    bool notCentered = Math.Abs(pos.Y - desiredTopFinal) > 24;

                    if (offScreen || notCentered)
                    {
                        double deltaOffset = pos.Y - desiredTopFinal;
                        double actualCorrection = Math.Clamp(sv.VerticalOffset + deltaOffset, 0, sv.ScrollableHeight);
                        // Moves of 3 px or less are skipped, so small rounding differences do not
                        // cause repeated scrolls.
                        if (Math.Abs(actualCorrection - sv.VerticalOffset) > 3)
                        {
                            _isApplyingProgrammaticScroll = true;
                            try
                            {
                                HideStickyDatePill(immediate: true);
                                sv.ScrollToVerticalOffset(actualCorrection);
                                LstMessages.UpdateLayout();
                                _suppressAutoLoadOlderUntilTick = Environment.TickCount64 + 450;
                            }
                            finally
                            {
                                _isApplyingProgrammaticScroll = false;
                            }
                            UpdateLoadOlderButtonVisibility(sv);
                            UpdateFloatingScrollButtonUi();
                            InvalidateChatStreamBackdropSnapshots();
                        }
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Cancels and disposes the pending clear, then turns off the flag on the message that is
        /// currently highlighted.
        /// </summary>
        private void CancelJumpHighlight()
        {
            _jumpHighlightCts?.Cancel();
            _jumpHighlightCts?.Dispose();
            _jumpHighlightCts = null;
            if (_highlightedJumpMessage != null)
            {
                _highlightedJumpMessage.IsJumpHighlighted = false;
                _highlightedJumpMessage = null;
            }
        }

        /// <summary>
        /// Replaces any running highlight, then turns on the flag for 2400 ms.
        /// </summary>
        private void FlashMessageJumpHighlight(DiscussMessageItem target)
        {
            CancelJumpHighlight();
            var cts = new CancellationTokenSource();
            _jumpHighlightCts = cts;
            _highlightedJumpMessage = target;
            // Setting false and then true makes a message that is still highlighted see a
            // false-to-true change again.
            target.IsJumpHighlighted = false;
            target.IsJumpHighlighted = true;

            // Runs on the dispatcher. A newer jump cancels the token, and the
            // OperationCanceledException ends this callback without clearing anything.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(2400, cts.Token);
                    // Covers a cancel that races with the end of the delay.
                    // _highlightedJumpMessage is cleared only if it still refers to this target.
                    if (!cts.IsCancellationRequested)
                    {
                        target.IsJumpHighlighted = false;
                        if (ReferenceEquals(_highlightedJumpMessage, target))
                            _highlightedJumpMessage = null;
                    }
                }
                catch (OperationCanceledException) { /* Highlight replaced by a newer jump. */ }
            });
        }
    }
}
