/*
 * MainWindow's core UI behaviour that the other partials call: the message list's scrolling
 * (bottom, unread anchor, older/newer pages with the reading position kept, sticky date pill,
 * floating buttons, thumbnail hydration and backdrop suspension while scrolling), the sidebar
 * (filters, list selection, drilling into a project and back, empty states, keyboard and mouse
 * navigation), interactive resize bookkeeping, the pop-out chat windows and a few small helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>Distance from the top, in pixels, at which scrolling up loads the older page.</summary>
    private const double LoadOlderThresholdPx = 160;

    /// <summary>
    /// Win32 GetCursorPos fills the point with the cursor position in screen coordinates and
    /// returns false when the call fails.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPosNative(out NativePoint point);

    /// <summary>
    /// GDI DeleteObject frees a GDI handle such as a bitmap; the handle must not be used after it.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObjectNative(nint hObject);

    /// <summary>
    /// Thin wrapper over the import, so callers in other partials use one managed name and leave
    /// the extern private.
    /// </summary>
    private static bool GetNativeCursorPos(out NativePoint point) => GetCursorPosNative(out point);

    /// <summary>
    /// Zero is the null GDI handle, so releasing a handle that was never created does nothing
    /// instead of calling into GDI.
    /// </summary>
    private static void DeleteGdiObject(nint handle)
    {
        if (handle != 0)
            DeleteObjectNative(handle);
    }

    #region Message list scrolling

    /// <summary>
    /// Handles every scroll event of the message list: it updates the tracker and the floating
    /// buttons, shows the date pill and suspends the backdrops while the user scrolls, and starts
    /// automatic paging near either end.
    /// </summary>
    private void LstMessages_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scroll viewers inside message rows, so only events
        // raised by the list's own viewer are handled.
        if (e.OriginalSource is not ScrollViewer sv || !ReferenceEquals(sv, EnsureMessagesScrollViewer()))
            return;

        // Metrics go to the tracker on every event, including pure extent changes when rows are
        // added, so its pinned state stays current even when the offset does not move.
        _scrollTracker.UpdateViewportMetrics(sv.ScrollableHeight, sv.VerticalOffset, e.ExtentHeightChange, 0);
        UpdateLoadOlderButtonVisibility(sv);
        UpdateFloatingScrollButtonUi();

        // A change under half a pixel means only the extent or viewport changed; the metrics above
        // are enough and the scroll-only work below is skipped.
        if (Math.Abs(e.VerticalChange) < 0.5)
            return;

        if (!_isApplyingProgrammaticScroll)
        {
            UpdateStickyDatePillOnScroll(sv, e.VerticalChange, false);
            SuspendChatStreamBackdropsForScroll();
        }

        // Reaching the top pages older history in; reaching the bottom of a detached historical
        // slice pages newer history in. Programmatic jumps hold both off for a moment.
        if (_isApplyingProgrammaticScroll || Environment.TickCount64 < _suppressAutoLoadOlderUntilTick)
            return;
        // Scrolling up within 160 px of the top loads older pages, and scrolling down within 160
        // px of the end loads newer ones. Both directions check the one shared loading flag, so an
        // older and a newer load never run at once.
        if (e.VerticalChange < 0 && sv.VerticalOffset <= LoadOlderThresholdPx && _hasMoreOlderMessages && !_isLoadingOlderMessages)
            _ = RunUiAsync(LoadOlderPageRequestedAsync, nameof(LoadOlderPageRequestedAsync));
        else if (e.VerticalChange > 0 && sv.ScrollableHeight - sv.VerticalOffset <= LoadOlderThresholdPx
                 && _session.HasMoreNewerForSelectedThread && !_isLoadingOlderMessages)
            _ = RunUiAsync(LoadNewerPageRequestedAsync, nameof(LoadNewerPageRequestedAsync));
    }

    /// <summary>
    /// The button keeps the top visible message in place, unlike the automatic load started from
    /// the scroll handler.
    /// </summary>
    private void BtnLoadOlderMessages_Click(object sender, RoutedEventArgs e)
        => _ = RunUiAsync(LoadOlderPageWithAnchorAsync, nameof(BtnLoadOlderMessages_Click));

    /// <summary>
    /// Scrolling to the end of a detached slice means first loading every newer page, so the bottom
    /// reached is the thread's latest message.
    /// </summary>
    private void BtnScrollToBottom_Click(object sender, RoutedEventArgs e)
    {
        if (_scrollTracker.IsViewingHistoricalSlice || _session.HasMoreNewerForSelectedThread)
        {
            // A detached slice has no bottom to scroll to: the session reloads the latest page
            // and asks for the scroll itself.
            _ = RunUiAsync(async () =>
            {
                // Loops until the session reports no more newer pages or a page returns zero
                // messages, so an empty page cannot spin forever.
                while (_session.HasMoreNewerForSelectedThread && await _session.LoadNewerMessagesAsync() > 0) { }
                ScrollMessagesToBottom();
            }, nameof(BtnScrollToBottom_Click));
            return;
        }

        ScrollMessagesToBottom();
    }

    /// <summary>
    /// The session picks the next unread mention; a null result (none left) does nothing.
    /// </summary>
    private void BtnScrollToMention_Click(object sender, RoutedEventArgs e)
    {
        var target = _session.TakeNextUnreadMention();
        if (target != null)
            _ = RunUiAsync(() => JumpToMessageAsync(target), nameof(BtnScrollToMention_Click));
    }

    private void BtnScrollToUnreadReaction_Click(object sender, RoutedEventArgs e)
    {
        // Picks the last own message in the active list that carries reactions.
        var target = _session.ActiveMessages.LastOrDefault(m => m.IsOwnMessage && m.HasReactions);
        if (target != null)
            _ = RunUiAsync(() => JumpToMessageAsync(target), nameof(BtnScrollToUnreadReaction_Click));
    }

    /// <summary>
    /// Scrolls to the last message (or to the given one when it is in the list) and marks the
    /// tracker pinned, so new messages keep following.
    /// </summary>
    private void ScrollMessagesToBottom(DiscussMessageItem? target = null)
    {
        // With no viewer or no messages there is nothing to scroll, but the tracker is still
        // marked pinned so the bottom button hides and later messages follow.
        var sv = EnsureMessagesScrollViewer();
        if (sv == null || _session.ActiveMessages.Count == 0)
        {
            _scrollTracker.MarkScrolledToBottom();
            UpdateFloatingScrollButtonUi();
            return;
        }

        // The version is bumped on each programmatic scroll, and the flag set below makes the
        // ScrollChanged events raised by this jump skip the date pill, the backdrops and
        // auto-paging.
        _programmaticScrollVersion++;
        _isApplyingProgrammaticScroll = true;
        try
        {
            HideStickyDatePill(immediate: true);
            // A target that is no longer in the list falls back to the last message.
            var item = target != null && _session.ActiveMessages.Contains(target) ? target : _session.ActiveMessages[^1];
            // ScrollIntoView realizes the row in the virtualized panel; UpdateLayout then measures
            // it, so ScrollableHeight is current before the jump to the maximum offset.
            LstMessages.ScrollIntoView(item);
            LstMessages.UpdateLayout();
            sv.ScrollToVerticalOffset(sv.ScrollableHeight);
            _scrollTracker.MarkScrolledToBottom();
        }
        finally
        {
            // Cleared in finally so a layout exception cannot leave scroll handling switched off.
            _isApplyingProgrammaticScroll = false;
        }

        UpdateLoadOlderButtonVisibility(sv);
        UpdateFloatingScrollButtonUi();
        // Cached backdrop snapshots show the old content position, so they are invalidated after
        // the jump.
        InvalidateChatStreamBackdropSnapshots();
    }

    /// <summary>Brings the first unread message to the top third of the viewport.</summary>
    private void ScrollMessagesToUnreadAnchor(DiscussMessageItem anchor)
    {
        // An anchor that is no longer loaded, or a missing viewer, falls back to the plain scroll
        // to the bottom.
        var sv = EnsureMessagesScrollViewer();
        if (sv == null || !_session.ActiveMessages.Contains(anchor))
        {
            ScrollMessagesToBottom();
            return;
        }

        _programmaticScrollVersion++;
        _isApplyingProgrammaticScroll = true;
        try
        {
            HideStickyDatePill(immediate: true);
            LstMessages.ScrollIntoView(anchor);
            LstMessages.UpdateLayout();
            // The row's top can only be measured when its container is realized and inside the
            // viewer, so TranslatePoint is called only then; otherwise the ScrollIntoView position
            // stands.
            if (LstMessages.ItemContainerGenerator.ContainerFromItem(anchor) is FrameworkElement el && el.IsDescendantOf(sv))
            {
                var top = el.TranslatePoint(new Point(0, 0), sv).Y;
                // Places the row one third down the viewport, or lower if the floating top chrome
                // is taller. Example: viewport 900, clearance 120 gives 300; a row at 1200 with
                // offset 5000 moves the offset to 5900, clamped to the scrollable range.
                var desired = Math.Max(ResolveTopFloatingChromeClearance(), sv.ViewportHeight / 3);
                sv.ScrollToVerticalOffset(Math.Clamp(sv.VerticalOffset + top - desired, 0, sv.ScrollableHeight));
            }

            // More than 4 px left below the view counts as reading history, so the tracker stays
            // unpinned and new messages do not pull the view down.
            var distance = sv.ScrollableHeight - sv.VerticalOffset;
            if (distance > 4)
                _scrollTracker.MarkUnpinnedForHistoryNavigation(distance);
            else
                _scrollTracker.MarkScrolledToBottom();
            // TickCount64 is in milliseconds, so auto-paging waits 450 ms and the layout settling
            // after this jump cannot start a load by itself.
            _suppressAutoLoadOlderUntilTick = Environment.TickCount64 + 450;
        }
        finally
        {
            _isApplyingProgrammaticScroll = false;
        }

        UpdateLoadOlderButtonVisibility(sv);
        UpdateFloatingScrollButtonUi();
    }

    /// <summary>
    /// Loads the older page and keeps the message that was at the top of the viewport where it
    /// was, so the list does not jump when rows are inserted above it.
    /// </summary>
    private Task LoadOlderPageWithAnchorAsync()
        => LoadPageWithAnchorAsync(_hasMoreOlderMessages, () => _session.LoadOlderMessagesAsync());

    /// <summary>Pages newer history into a detached slice, keeping the top visible message in place.</summary>
    private Task LoadNewerPageWithAnchorAsync()
        => LoadPageWithAnchorAsync(_session.HasMoreNewerForSelectedThread, () => _session.LoadNewerMessagesAsync());

    /// <summary>
    /// Shared by the older and newer paths: records the top visible row's position, runs the page
    /// load under the shared loading flag and then restores that row's position.
    /// </summary>
    private async Task LoadPageWithAnchorAsync(bool hasMore, Func<Task> loadPage)
    {
        if (_isLoadingOlderMessages || !hasMore)
            return;
        var sv = EnsureMessagesScrollViewer();
        // The anchor's top relative to the viewer is recorded before loading, since inserting rows
        // above changes the offset but not the row's place on screen.
        var anchor = sv != null ? FindTopVisibleMessage(sv, out _) : null;
        var anchorTop = 0d;
        if (sv != null && anchor != null && LstMessages.ItemContainerGenerator.ContainerFromItem(anchor) is FrameworkElement before)
            anchorTop = before.TranslatePoint(new Point(0, 0), sv).Y;

        _isLoadingOlderMessages = true;
        try
        {
            await loadPage();
        }
        finally
        {
            // The flag is cleared even if the load throws; the exception then propagates and the
            // anchor is not restored.
            _isLoadingOlderMessages = false;
        }

        RestoreScrollAnchor(anchor, anchorTop);
    }

    /// <summary>
    /// Moves the anchor back to its old screen position by the difference between its new and
    /// recorded tops. Example: recorded 40 px; 20 older rows push it to 2440 px, so the offset
    /// grows by 2400.
    /// </summary>
    private void RestoreScrollAnchor(DiscussMessageItem? anchor, double anchorTop)
    {
        var sv = EnsureMessagesScrollViewer();
        // An anchor dropped from the loaded messages has no position to restore, so the view is
        // left where the load put it.
        if (sv == null || anchor == null || !_session.ActiveMessages.Contains(anchor))
            return;

        _isApplyingProgrammaticScroll = true;
        try
        {
            // The first UpdateLayout measures the inserted rows; ScrollIntoView then realizes the
            // anchor if it was virtualized away; the second measures its new place. The top is
            // read after all three, so it includes any offset change made by ScrollIntoView.
            LstMessages.UpdateLayout();
            LstMessages.ScrollIntoView(anchor);
            LstMessages.UpdateLayout();
            if (LstMessages.ItemContainerGenerator.ContainerFromItem(anchor) is FrameworkElement after && after.IsDescendantOf(sv))
            {
                var top = after.TranslatePoint(new Point(0, 0), sv).Y;
                sv.ScrollToVerticalOffset(Math.Clamp(sv.VerticalOffset + top - anchorTop, 0, sv.ScrollableHeight));
            }

            // Holds auto-paging off for 450 ms, so the restored position near the threshold does
            // not at once start another load.
            _suppressAutoLoadOlderUntilTick = Environment.TickCount64 + 450;
        }
        finally
        {
            _isApplyingProgrammaticScroll = false;
        }

        UpdateLoadOlderButtonVisibility(sv);
        UpdateFloatingScrollButtonUi();
    }

    /// <summary>
    /// The list is sorted by top, so the first row whose bottom is below the viewport top is the
    /// top visible row. Its top may be negative when the row is partly scrolled off.
    /// </summary>
    private DiscussMessageItem? FindTopVisibleMessage(ScrollViewer sv, out double top)
    {
        top = 0;
        foreach (var info in CollectRealizedMessageContainers(sv, sv))
        {
            if (info.Top + info.Height > 0)
            {
                top = info.Top;
                return info.Item;
            }
        }

        return null;
    }

    /// <summary>
    /// The realized message rows in item order, with their bounds relative to relativeTo. The
    /// returned list is a shared scratch list, valid until the next call.
    /// </summary>
    private List<RealizedMessageContainerInfo> CollectRealizedMessageContainers(ScrollViewer sv, Visual relativeTo)
    {
        // The scratch list is reused to avoid allocating on every scroll event, so callers must
        // copy it before calling again.
        _realizedContainerScratch.Clear();
        var panel = EnsureMessagesItemsPanel(sv);
        if (panel == null)
            return _realizedContainerScratch;

        foreach (UIElement child in panel.Children)
        {
            // Skips panel children that are not message rows or are collapsed; only realized
            // containers exist in the virtualizing panel.
            if (child is not FrameworkElement container || container.DataContext is not DiscussMessageItem item || !container.IsVisible)
                continue;
            try
            {
                // TransformToAncestor throws InvalidOperationException when relativeTo is not an
                // ancestor, which happens if the row is detached mid-loop; the catch below drops
                // that row.
                var origin = container.TransformToAncestor(relativeTo).Transform(new Point(0, 0));
                var index = LstMessages.ItemContainerGenerator.IndexFromContainer(container);
                _realizedContainerScratch.Add(new RealizedMessageContainerInfo(index, item, container, origin.X, origin.Y, container.ActualWidth, container.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                // The container left the tree between the enumeration and the transform.
            }
        }

        // Panel children are not always in item order when containers are recycled, so the rows
        // are sorted by their top coordinate.
        _realizedContainerScratch.Sort((a, b) => a.Top.CompareTo(b.Top));
        return _realizedContainerScratch;
    }

    /// <summary>The load-older button shows while older history exists and the list is near its top.</summary>
    private void UpdateLoadOlderButtonVisibility(ScrollViewer? sv = null)
    {
        // The named elements can be null before the template is loaded, so the update does nothing
        // then.
        if (BtnLoadOlderMessages == null)
            return;
        sv ??= EnsureMessagesScrollViewer();
        // Without a viewer the offset test is skipped and the button follows the history and
        // loading state alone.
        var show = _hasMoreOlderMessages && _session.SelectedDialog != null && !_isLoadingOlderMessages
                   && (sv == null || sv.VerticalOffset <= LoadOlderThresholdPx);
        var vis = show ? Visibility.Visible : Visibility.Collapsed;
        // The property is written only when it differs, so repeated scroll events do not assign it
        // again.
        if (BtnLoadOlderMessages.Visibility != vis)
            BtnLoadOlderMessages.Visibility = vis;
    }

    /// <summary>
    /// The scroll-to-bottom button shows when the view is not at the latest message; its badge
    /// counts the selected thread's unread messages. The mention and reaction buttons follow
    /// their own counters.
    /// </summary>
    private void UpdateFloatingScrollButtonUi()
    {
        if (BtnScrollToBottom == null)
            return;
        var hasThread = _session.SelectedDialog != null && _session.ActiveMessages.Count > 0;
        // The view counts as away when unpinned, when it shows a detached slice, or when newer
        // pages are still unloaded, because in each case the latest message is not on screen.
        var away = hasThread && (!_scrollTracker.IsPinnedToBottom || _scrollTracker.IsViewingHistoricalSlice || _session.HasMoreNewerForSelectedThread);
        BtnScrollToBottom.Visibility = away ? Visibility.Visible : Visibility.Collapsed;
        var unread = _session.SelectedDialog?.UnreadCount ?? 0;
        BdrScrollToBottomBadge.Visibility = away && unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 are capped: 150 shows "99+", 42 shows "42". The text is set even while
        // the badge is hidden.
        TxtScrollToBottomBadge.Text = unread > 99 ? "99+" : unread.ToString(CultureInfo.InvariantCulture);
        UpdateFloatingMentionButtonUi();
    }

    private void UpdateFloatingMentionButtonUi()
    {
        if (BtnScrollToMention == null)
            return;
        // Shown only while a dialog is selected and the session reports unread mentions in it.
        BtnScrollToMention.Visibility = _session.SelectedDialog != null && _session.ActiveThreadUnreadMentionCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateFloatingUnreadReactionButtonUi()
    {
        if (BtnScrollToUnreadReaction == null)
            return;
        // The == true test treats a null dialog as no unread reaction.
        BtnScrollToUnreadReaction.Visibility = _session.SelectedDialog?.HasUnreadReaction == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the local date of the first message at the top of the viewport while the user
    /// scrolls, and hides it shortly after scrolling stops (force shows it without movement).
    /// </summary>
    private void UpdateStickyDatePillOnScroll(ScrollViewer sv, double verticalChange, bool force)
    {
        // Without force, a change under half a pixel is not a user scroll and leaves the pill as
        // it is.
        if (PnlStickyDatePill == null || (!force && Math.Abs(verticalChange) < 0.5))
            return;

        var top = ResolveTopFloatingChromeClearance();
        DiscussMessageItem? first = null;
        foreach (var info in CollectRealizedMessageContainers(sv, sv))
        {
            // Rows hidden from the timeline or without a timestamp cannot give a date, so the
            // first dated row under the top chrome is used.
            if (info.Item.IsHiddenFromTimeline || info.Item.CreatedAt <= 0)
                continue;
            if (info.Top + info.Height > top)
            {
                first = info.Item;
                break;
            }
        }

        // The pill hides when no dated row is found, or when the list is pinned to the bottom and
        // force is off (&& binds before ||).
        if (first == null || _scrollTracker.IsPinnedToBottom && !force)
        {
            HideStickyDatePill();
            return;
        }

        // CreatedAt is Unix milliseconds; the date is the local calendar day of that instant.
        var localDate = DateTimeOffset.FromUnixTimeMilliseconds(first.CreatedAt).LocalDateTime.Date;
        // The text is rebuilt only when the day changes, so scrolling within one day does no
        // formatting. Other years add the year: "5 March" versus "5 March 2023".
        if (_stickyDateCurrentLocalDate != localDate)
        {
            _stickyDateCurrentLocalDate = localDate;
            TxtStickyDatePill.Text = localDate == DateTime.Today
                ? "Today"
                : localDate == DateTime.Today.AddDays(-1)
                    ? "Yesterday"
                    : localDate.ToString(localDate.Year == DateTime.Today.Year ? "d MMMM" : "d MMMM yyyy", CultureInfo.CurrentCulture);
        }

        PnlStickyDatePill.Visibility = Visibility.Visible;
        // Stop and Start restart the hide countdown, so the pill stays up while scroll events keep
        // arriving.
        _stickyDateHideTimer.Stop();
        _stickyDateHideTimer.Start();
    }

    private void HideStickyDatePill(bool immediate = false, bool resetTelegramHysteresis = false, bool preserveFade = false)
    {
        // The pending hide is cancelled, so a hide already done cannot be followed by a late timer
        // tick.
        _stickyDateHideTimer.Stop();
        // Only an immediate or reset hide forgets the cached day; a timer hide keeps it, so
        // showing the same day again skips rebuilding the text.
        if (resetTelegramHysteresis || immediate)
            _stickyDateCurrentLocalDate = null;
        if (PnlStickyDatePill != null && PnlStickyDatePill.Visibility != Visibility.Collapsed)
            PnlStickyDatePill.Visibility = Visibility.Collapsed;
    }

    /// <summary>Hydrates the thumbnails of the rows in view once scrolling has settled.</summary>
    private void HydrateViewportThumbnailsOnScrollSettle()
    {
        // A zero viewport height means the list is not laid out yet, so no row can count as
        // visible.
        var sv = EnsureMessagesScrollViewer();
        if (sv == null || sv.ViewportHeight <= 0)
            return;
        // Keeps rows that overlap the viewport (bottom below its top and top above its bottom);
        // ToList copies them out of the shared scratch list.
        var visible = CollectRealizedMessageContainers(sv, sv)
            .Where(i => i.Top + i.Height > 0 && i.Top < sv.ViewportHeight)
            .Select(i => i.Item)
            .ToList();
        if (visible.Count > 0)
            _session.RefreshAttachmentDownloadStates(visible);
    }

    /// <summary>Frozen backdrops stop re-rendering while the list scrolls; the settle timer turns them back on.</summary>
    private void SuspendChatStreamBackdropsForScroll()
    {
        // Each scroll event restarts the settle timer, so the layers stay suspended until
        // scrolling has paused for one timer interval.
        SetChatStreamBackdropsScrollSuspended(true);
        _backdropScrollSettleTimer.Stop();
        _backdropScrollSettleTimer.Start();
    }

    private void SetChatStreamBackdropsScrollSuspended(bool suspended)
    {
        foreach (var layer in ChatStreamBackdropLayers())
            layer.IsScrollSuspended = suspended;
    }

    private void InvalidateChatStreamBackdropSnapshots()
    {
        foreach (var layer in ChatStreamBackdropLayers())
            layer.InvalidateSnapshot();
    }

    private IEnumerable<FrostedBackdropLayer> ChatStreamBackdropLayers()
    {
        // The eight backdrop layers over the message stream; any that are still null are filtered
        // out.
        var layers = new[]
        {
            ThreadHeaderBackdropLayer, SelectionBarBackdropLayer, TaskContextBackdropLayer, AutoTranslateBackdropLayer,
            ThreadSearchBackdropLayer, PinnedBarBackdropLayer, VoiceDockBackdropLayer, ComposerBackdropLayer,
        };
        return layers.Where(l => l != null);
    }

    /// <summary>
    /// Builds the message templates once the window is idle, so the first thread opens without
    /// the cost of loading them.
    /// </summary>
    private void ScheduleMessageTemplatePreload()
    {
        // ApplicationIdle runs the work only after all higher-priority dispatcher work, such as
        // startup layout and rendering, is done.
        _ = Dispatcher.InvokeAsync(() =>
        {
            foreach (var key in InitialMessageTemplateKeys)
            {
                // TryFindResource returns null for a missing key, so only found, not-yet-sealed
                // DataTemplates are sealed; sealing locks a template so it can no longer change.
                if (TryFindResource(key) is DataTemplate template && !template.IsSealed)
                    template.Seal();
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    #endregion

    #region Sidebar

    private void BtnFilterAll_Click(object sender, RoutedEventArgs e) => SelectFilterButton(BtnFilterAll, DialogFilterKind.All);
    private void BtnFilterUnread_Click(object sender, RoutedEventArgs e) => SelectFilterButton(BtnFilterUnread, DialogFilterKind.Unread);
    private void BtnFilterDirect_Click(object sender, RoutedEventArgs e) => SelectFilterButton(BtnFilterDirect, DialogFilterKind.Direct);
    private void BtnFilterProjects_Click(object sender, RoutedEventArgs e) => SelectFilterButton(BtnFilterProjects, DialogFilterKind.Projects);
    private void BtnFilterTasks_Click(object sender, RoutedEventArgs e) => SelectFilterButton(BtnFilterTasks, DialogFilterKind.Tasks);

    /// <summary>People lists the project's members instead of the dialogs.</summary>
    private void BtnFilterPeople_Click(object sender, RoutedEventArgs e)
    {
        // People mode sets the session filter to Direct while the member list is shown in place of
        // the dialog list.
        _isQuickPeopleMode = true;
        _activeFilterButton = BtnFilterPeople;
        UpdateQuickPeopleButtonActiveState(true);
        ApplyFilterUi(DialogFilterKind.Direct);
    }

    private void SelectFilterButton(Button button, DialogFilterKind kind)
    {
        // Any regular filter leaves People mode and swaps the dialog list back in.
        _isQuickPeopleMode = false;
        _activeFilterButton = button;
        UpdateQuickPeopleButtonActiveState(false);
        ApplyFilterUi(kind);
    }

    /// <summary>
    /// Applies the dialog filter to the session (keeping the typed search text unless global
    /// search owns the box), shows the people list or the dialog list, and moves the pill.
    /// </summary>
    private void ApplyFilterUi(DialogFilterKind kind)
    {
        // With global search open the session filter gets an empty query, and the list visibility
        // is left alone, since the search box and sidebar belong to global search.
        _session.SetFilter(kind, _isGlobalSearchOpen ? string.Empty : TxtSearchQuery.Text);
        if (!_isGlobalSearchOpen)
        {
            LstDialogs.Visibility = _isQuickPeopleMode ? Visibility.Collapsed : Visibility.Visible;
            LstMembers.Visibility = _isQuickPeopleMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // The filter is applied before the empty states and selection are refreshed, since they
        // read the session's filtered items and active filter.
        SyncFilterActivePillIndicator(animate: true, kind);
        UpdateDialogsEmptyUi();
        UpdateMembersEmptyUi();
        UpdateTasksEmptyUi();
        SyncDialogListSelection();
    }

    private void UpdateQuickPeopleButtonActiveState(bool active)
    {
        // Leaving People mode while its button is still active makes All the active button, so the
        // pill indicator has a visible target.
        if (!active && ReferenceEquals(_activeFilterButton, BtnFilterPeople))
            _activeFilterButton = BtnFilterAll;
        // The lists are swapped back only when the member list is showing and global search does
        // not own the sidebar.
        if (!active && !_isGlobalSearchOpen && LstMembers.Visibility == Visibility.Visible)
        {
            LstMembers.Visibility = Visibility.Collapsed;
            LstDialogs.Visibility = Visibility.Visible;
            PnlMembersEmpty.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Selects the session's active dialog in the list without raising a new selection.</summary>
    private void SyncDialogListSelection()
    {
        var selected = _session.SelectedDialog;
        // A selected dialog that the current filter hides clears the list selection instead of
        // selecting a row the list does not hold.
        var target = selected != null && _session.SidebarItems.Contains(selected) ? selected : null;
        if (ReferenceEquals(LstDialogs.SelectedItem, target))
            return;

        // The flag is up only while the assignment runs, marking the resulting selection change as
        // a sync and not a user pick; finally resets it even if a handler throws.
        _isSyncingDialogSelection = true;
        try
        {
            LstDialogs.SelectedItem = target;
        }
        finally
        {
            _isSyncingDialogSelection = false;
        }
    }

    private void UpdateDialogsEmptyUi()
    {
        // The Tasks filter has its own empty panel, so this one stays hidden for it; with the next
        // method at most one of the two shows.
        var empty = !_isGlobalSearchOpen && !_isQuickPeopleMode && _session.ActiveFilter != DialogFilterKind.Tasks
                    && _session.SidebarItems.Count == 0;
        PnlDialogsEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTasksEmptyUi()
    {
        if (PnlTasksEmpty == null)
            return;
        PnlTasksEmpty.Visibility = !_isGlobalSearchOpen && !_isQuickPeopleMode
                                   && _session.ActiveFilter == DialogFilterKind.Tasks && _session.SidebarItems.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateMembersEmptyUi()
    {
        if (PnlMembersEmpty == null)
            return;
        PnlMembersEmpty.Visibility = _isQuickPeopleMode && !_isGlobalSearchOpen && _session.ProjectMembers.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>Inside a project the filter pills apply to its dialogs; at the root only the project rows and DMs show.</summary>
    private void UpdateSidebarScopeUi()
    {
        // In a project the Tasks and People pills replace Projects and Direct; at the root it is
        // the reverse.
        var inProject = _session.IsInProjectScope;
        BtnFilterProjects.Visibility = inProject ? Visibility.Collapsed : Visibility.Visible;
        BtnFilterTasks.Visibility = inProject ? Visibility.Visible : Visibility.Collapsed;
        BtnFilterPeople.Visibility = inProject ? Visibility.Visible : Visibility.Collapsed;
        BtnFilterDirect.Visibility = inProject ? Visibility.Collapsed : Visibility.Visible;
        // People mode needs a project's members, so leaving project scope turns it off.
        if (!inProject && _isQuickPeopleMode)
        {
            _isQuickPeopleMode = false;
            UpdateQuickPeopleButtonActiveState(false);
        }

        // Deferred to Loaded priority so the pills just shown or collapsed are laid out before the
        // indicator is positioned over the active one.
        _ = Dispatcher.InvokeAsync(() => SyncFilterActivePillIndicator(animate: false), DispatcherPriority.Loaded);
    }

    /// <summary>The window title carries the unified unread total, so the taskbar shows it too.</summary>
    private void UpdateUnifiedInboxHeaderBadgeUi()
    {
        var total = _session.TotalUnifiedUnreadCount;
        // The unread total is added in parentheses only when above zero; with zero the title is
        // the plain name.
        Title = total > 0 ? $"EVTAREL Discuss ({total})" : "EVTAREL Discuss";
    }

    /// <summary>
    /// Opens a project's dialogs in the sidebar: the root list's scroll position is remembered for
    /// the way back, and a snapshot of the root list plays the slide transition.
    /// </summary>
    private async Task DrillIntoProjectAsync(DiscussProjectItem project)
    {
        if (project == null)
            return;
        // The root offset is saved only when drilling from the root, so moving from one project to
        // another keeps the root position for the way back.
        if (!_session.IsInProjectScope)
            _savedRootMemento = new SidebarRootMemento(GetDialogsScrollViewer()?.VerticalOffset ?? 0d);
        // The snapshot is taken before the session switches, so it shows the list being left.
        PrepareSidebarNavigationTransition();
        await _session.SwitchProjectAsync(project);
        SyncSelectedProjectCombo();
        UpdateHeaderFromSession();
        // A newly opened project's list starts at its top, not at the root list's offset.
        SetDialogsVerticalScrollOffset(0);
        PlayPendingSidebarTransition(isForward: true);
    }

    /// <summary>The snapshot taken before the navigation slides out while the new list slides in.</summary>
    private void PlayPendingSidebarTransition(bool isForward)
    {
        // No snapshot is pending when preparation did not run or the transition already played, so
        // nothing animates.
        if (!_hasPendingSidebarTransition)
            return;
        DiscussMotionHelper.AnimateSidebarPushPopTransition(
            ImgSidebarTransitionSnapshot,
            _pendingSidebarTransitionBitmap,
            _pendingSidebarTransitionWidth,
            _pendingSidebarTransitionHeight,
            isForward,
            LstDialogs,
            PnlDialogFilterPills);
        _hasPendingSidebarTransition = false;
        // The bitmap reference is dropped once the animation has it, so the next navigation takes
        // a fresh snapshot.
        _pendingSidebarTransitionBitmap = null;
    }

    /// <summary>The header's project pill opens that project's topics in the sidebar.</summary>
    private void BtnHeaderProjectPill_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern rejects both a null result and the non-project scope, so only real
        // projects open.
        if (_session.ResolveProjectForDialog(_session.SelectedDialog) is { IsNonProjectScope: false } project)
            _ = DrillIntoProjectAsync(project);
    }

    /// <summary>Esc (with nothing else open) and the mouse back button leave a project for the root list.</summary>
    private bool TryHandleSidebarEscapeNavigation()
    {
        // Returns false outside a project or with global search open, so the caller can give Esc
        // to something else.
        if (!_session.IsInProjectScope || _isGlobalSearchOpen)
            return false;
        // Set before the asynchronous exit, so the saved root offset is restored once the root
        // list is back.
        _pendingRestoreRootScrollOffset = true;
        PrepareSidebarNavigationTransition();
        _ = RunUiAsync(async () =>
        {
            await _session.ExitProjectScopeAsync();
            UpdateHeaderFromSession();
            RestorePendingRootScrollOffsetIfReady();
            PlayPendingSidebarTransition(isForward: false);
        }, nameof(TryHandleSidebarEscapeNavigation));
        // True is returned at once, before the exit completes, because the key or button counts as
        // handled when the navigation starts.
        return true;
    }

    private void TryHandleSidebarMouseNavigation(MouseButtonEventArgs e)
    {
        // XButton1 is the mouse back button; only the press is handled, so the release does not
        // navigate a second time.
        if (e.ChangedButton == MouseButton.XButton1 && e.ButtonState == MouseButtonState.Pressed && TryHandleSidebarEscapeNavigation())
            e.Handled = true;
    }

    /// <summary>
    /// Keys on the focused dialog list: Backspace or Left goes back from a project to the root
    /// list, Enter or Right opens the focused project row.
    /// </summary>
    private bool TryHandleSidebarNavigationKey(KeyEventArgs e)
    {
        // Any modifier, or focus outside the dialog list, leaves these keys to their normal
        // handlers.
        if (Keyboard.Modifiers != ModifierKeys.None || !LstDialogs.IsKeyboardFocusWithin)
            return false;
        if (e.Key is Key.Back or Key.Left)
        {
            // Back or Left is marked handled only when a navigation actually started.
            if (!TryHandleSidebarEscapeNavigation())
                return false;
            e.Handled = true;
            return true;
        }

        // The focused row must be a project or a quiet project wrapping one; other rows keep the
        // default Enter and Right behaviour.
        if (e.Key is Key.Enter or Key.Right
            && (Keyboard.FocusedElement as FrameworkElement)?.DataContext is { } row
            && (row as DiscussProjectItem ?? (row as DiscussQuietProjectItem)?.Project) is { } project)
        {
            e.Handled = true;
            _ = DrillIntoProjectAsync(project);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The list's scroll viewer is found in its visual tree, so it is null until the template is
    /// applied and the offset setter then does nothing.
    /// </summary>
    private ScrollViewer? GetDialogsScrollViewer() => FindVisualChild<ScrollViewer>(LstDialogs);

    private void SetDialogsVerticalScrollOffset(double offset)
        => GetDialogsScrollViewer()?.ScrollToVerticalOffset(Math.Max(0, offset));

    /// <summary>The project row's menu: open the project and reveal its schedule folder.</summary>
    private void OpenProjectFolderContextMenu(DiscussProjectItem project, FrameworkElement anchor)
    {
        // MousePoint placement opens the menu at the cursor, next to the row that was
        // right-clicked.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
            menu.Style = menuStyle;
        var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;
        var open = new MenuItem { Header = "Open project", Style = itemStyle };
        open.Click += (_, _) => _ = DrillIntoProjectAsync(project);
        menu.Items.Add(open);
        var folder = System.IO.Path.GetDirectoryName(project.ScheduleFile ?? string.Empty);
        // File.Exists returns false for a null or missing path, so the reveal item is disabled
        // when the project has no schedule file on disk.
        var reveal = new MenuItem { Header = "Show schedule in folder", Style = itemStyle, IsEnabled = File.Exists(project.ScheduleFile) };
        reveal.Click += (_, _) => ExplorerShellHelper.TryRevealFileInExplorer(project.ScheduleFile);
        menu.Items.Add(reveal);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The general discussion of the selected dialog's project, when the selection is not one
    /// already.
    /// </summary>
    private DiscussDialogItem? ResolveGeneralDialogForActiveSelection()
    {
        var selected = _session.SelectedDialog;
        // A general thread that is already selected is returned as it is.
        if (selected?.IsGeneralThread == true)
            return selected;
        // Falls back to the sidebar's selected project when the selected dialog has none.
        var project = _session.ResolveProjectForDialog(selected) ?? _session.SelectedProject;
        if (project == null || project.IsNonProjectScope)
            return null;
        // Only the filtered dialogs are searched, so a general thread that the current filter
        // hides gives null; the key is compared without case.
        return _session.FilteredDialogs.FirstOrDefault(d => d.IsGeneralThread
                                                           && string.Equals(d.ProjectFile, project.EffectiveFileKey, StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Interactive resize, pop-out windows, menus

    private void AttachInteractiveResizeWndProcHook()
    {
        // A second call while the hook is attached does nothing, so the hook is never added twice.
        if (_sizeMoveHookSource != null)
            return;
        // WindowInteropHelper.Handle is zero before the window's source exists, and the
        // null-conditional below skips AddHook when no source is found.
        _sizeMoveHookSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _sizeMoveHookSource?.AddHook(WindowSizeMoveHook);
    }

    private void DetachInteractiveResizeWndProcHook()
    {
        // Calling this with nothing attached does nothing, and the field is cleared so the hook
        // can be attached again.
        _sizeMoveHookSource?.RemoveHook(WindowSizeMoveHook);
        _sizeMoveHookSource = null;
    }

    /// <summary>
    /// A window move/resize or a splitter drag begins: costly re-layout work (backdrops, card
    /// re-arrangement) waits until the last one ends.
    /// </summary>
    private void BeginInteractiveResize()
    {
        // A depth counter lets a window drag and a splitter drag overlap: each begin adds one, and
        // only the end that brings the count back to zero runs the deferred refresh.
        _interactiveResizeDepth++;
        InteractiveResizeSession.Begin();
        _isInteractiveResizeActive = true;
    }

    private void EndInteractiveResize()
    {
        // An end with no matching begin is ignored, so the depth never goes negative and
        // InteractiveResizeSession gets no extra End.
        if (_interactiveResizeDepth <= 0)
            return;
        _interactiveResizeDepth--;
        InteractiveResizeSession.End();
        if (_interactiveResizeDepth > 0)
            return;

        // After the last end the deferred work runs once, in order: the overlay inset, the
        // floating backdrops, the task card layout, then new backdrop snapshots.
        _isInteractiveResizeActive = false;
        UpdateMessageStreamTopOverlayInset();
        SyncAllTopFloatingBackdrops(!_isComposerFullScreen);
        UpdateTaskContextCardResponsiveMode();
        InvalidateChatStreamBackdropSnapshots();
    }

    private void ForceEndAllInteractiveResizes()
    {
        // Ends each open level through the normal path, so the refresh runs once at the final end,
        // then clears the drag flags whose end events may never arrive.
        while (_interactiveResizeDepth > 0)
            EndInteractiveResize();
        _inWindowSizeMove = false;
        _isSidebarSplitterDragging = false;
        _isChatInfoSplitterDragging = false;
    }

    /// <summary>Ctrl+Shift+O: the selected chat in its own window (one window per thread).</summary>
    private void OpenOrFocusPopOutChatWindow()
    {
        var dialog = _session.SelectedDialog;
        // Pop-outs are keyed by thread id, so a dialog without one cannot be popped out.
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
            return;

        // A thread already popped out is restored if minimized and brought forward instead of
        // opening a second window.
        if (_popOutWindows.TryGetValue(dialog.ThreadId, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var window = new PopOutChatWindow(
            _session,
            dialog,
            () => _appLockService.BlockScreenCapture,
            d => _ = RunUiAsync(async () =>
            {
                // The main window is restored before the dialog is selected, and the list
                // selection and header are synced after the session changes.
                _restoreMainWindow();
                await _session.SelectDialogAsync(d);
                SyncDialogListSelection();
                UpdateHeaderFromSession();
            }, nameof(OpenOrFocusPopOutChatWindow)),
            (d, _) => OpenWeeklyProgressDrawer(d));
        // Closing removes the entry, so the same thread can be popped out again later.
        window.Closed += (_, _) => _popOutWindows.Remove(dialog.ThreadId);
        _popOutWindows[dialog.ThreadId] = window;
        window.Show();
    }

    private void CloseAllPopOutChatWindows()
    {
        // The values are copied first because each Close raises Closed, whose handler removes the
        // entry from the dictionary being enumerated.
        foreach (var window in _popOutWindows.Values.ToList())
        {
            try { window.Close(); } catch { /* ignore */ }
        }

        // Clear also drops any window whose Close threw and so never removed itself.
        _popOutWindows.Clear();
    }

    private void ApplyCaptureProtectionToPopOutWindows(bool protect)
    {
        foreach (var window in _popOutWindows.Values)
            window.ApplyCaptureProtection(protect);
    }

    private void ToggleWeeklyProgressDrawerFromUi()
    {
        // The drawer toggles closed when open; otherwise it opens on the project's general
        // discussion, or shows the empty prompt when none can be resolved.
        if (IsWeeklyProgressDrawerOpen)
            CloseWeeklyProgressDrawer();
        else if (ResolveGeneralDialogForActiveSelection() is { } general)
            OpenWeeklyProgressDrawer(general);
        else
            OpenWeeklyProgressDrawerEmptyPrompt();
    }

    /// <summary>One entry of the chat mute menu: mute for a duration (null = until unmuted) or unmute.</summary>
    private MenuItem CreateMuteMenuItem(string header, bool mute, TimeSpan? duration, string? durationLabel = null)
    {
        var item = new MenuItem { Header = header, Style = TryFindResource("ChatMenuItemStyle") as Style };
        // The selected dialog is read when the item is clicked, not when the menu is built.
        item.Click += (_, _) => _ = RunUiAsync(() => ApplyTimedMuteAsync(_session.SelectedDialog, mute, duration, durationLabel), nameof(CreateMuteMenuItem));
        return item;
    }

    /// <summary>
    /// A date picked in the calendar popup filters the search that opened it (messages before the
    /// end of that day), or otherwise jumps the open chat to that day.
    /// </summary>
    internal void TelegramCalendarCtrl_DatePicked(object? sender, CalendarDatePickedEventArgs e)
    {
        PopupTelegramCalendar.IsOpen = false;
        var day = e.SelectedDate.Date;
        // The end of the chosen day is its next midnight minus one millisecond, taken with the
        // local offset unless the date's Kind is UTC. Example: 5 March gives 23:59:59.999 local
        // that day, in Unix ms.
        var endOfDayMs = new DateTimeOffset(day.AddDays(1).AddMilliseconds(-1)).ToUnixTimeMilliseconds();
        if (_calendarPopupFromGlobalSearch)
        {
            _selectedGlobalSearchDate = day;
            _globalSearchDateBeforeMs = endOfDayMs;
            UpdateGlobalSearchFilterBarUi();
            // The global search refresh runs without being awaited, while the thread search
            // refreshes at once.
            _ = RefreshGlobalSearchResultsAsync();
        }
        else if (_calendarPopupFromThreadSearch)
        {
            _selectedThreadSearchDate = day;
            _threadSearchDateBeforeMs = endOfDayMs;
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
        }
        else
        {
            // Outside the search views the pick jumps the open chat to that day, with the day
            // summary the calendar supplies.
            _ = RunUiAsync(() => OpenCalendarDayAsync(day, e.DaySummary), nameof(TelegramCalendarCtrl_DatePicked));
        }
    }

    internal void TelegramCalendarCtrl_ClearFilterRequested(object? sender, EventArgs e)
    {
        PopupTelegramCalendar.IsOpen = false;
        // Clearing reuses the reset handlers of the search that opened the calendar; with neither
        // search it only closes the popup.
        if (_calendarPopupFromGlobalSearch)
            BtnGlobalResetFilters_Click(this, new RoutedEventArgs());
        else if (_calendarPopupFromThreadSearch)
            BtnClearThreadSearchDate_Click(this, new RoutedEventArgs());
    }

    /// <summary>The date chip in the stream opens the calendar at that message's day to jump to another.</summary>
    internal void BtnInlineDateSeparator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement chip)
            return;
        // The message comes from the chip's Tag first, falling back to its data context.
        var msg = chip.Tag as DiscussMessageItem ?? chip.DataContext as DiscussMessageItem;
        // A missing message or a zero timestamp passes a null day to the calendar popup.
        DateTime? day = msg != null && msg.CreatedAt > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(msg.CreatedAt).LocalDateTime.Date
            : null;
        OpenTelegramCalendarPopup(chip, day, day);
    }

    /// <summary>The composer's camera button records a video message.</summary>
    private void BtnRecordVideo_Click(object sender, RoutedEventArgs e)
    {
        // Recording needs a selected dialog to send to, so without one nothing opens.
        if (_session.SelectedDialog == null)
            return;
        EnsureVideoRecorderOverlay().OpenAndInitialize();
    }

    private void OnVoiceRecordingDurationTick(object? sender, EventArgs e)
    {
        // The timer text changes only while recording, so a paused or stopped recording keeps its
        // last label.
        if (_voiceRecorderService.State == VoiceRecordingState.Recording && TxtVoiceRecTimer != null)
            TxtVoiceRecTimer.Text = _voiceRecorderService.ElapsedTimeLabel;
    }

    #endregion

    #region Preferences (download settings modal)

    internal void BtnPrefCacheTtl_Click(object sender, RoutedEventArgs e)
    {
        // The pill's Tag holds the retention in days; a Tag that is not a number is ignored and a
        // negative one becomes 0.
        if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var days))
        {
            _cacheRetentionDaysDraft = Math.Max(0, days);
            UpdateDownloadSettingsOptionUi();
        }
    }

    internal void BtnClearCacheCategory_Click(object sender, RoutedEventArgs e)
    {
        // The Tag names the cache category and is parsed without case; an unknown name does
        // nothing.
        if (sender is FrameworkElement fe && Enum.TryParse<MediaCacheManager.MediaCacheCategory>(fe.Tag?.ToString(), true, out var category))
            _ = RunUiAsync(() => ClearMediaCacheCategoryAsync(fe, category), nameof(BtnClearCacheCategory_Click));
    }

    internal void BtnPrefSaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        var overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
            return;
        // UpsertTemplate returns false when the command or text is missing; the inputs then stay
        // filled for correction.
        if (!SlashTemplateService.UpsertTemplate(overlay.TxtPrefTplCommand.Text, overlay.TxtPrefTplTitle.Text, overlay.TxtPrefTplBody.Text))
        {
            ShowChatToast("A template needs a command and a text.", isError: true);
            return;
        }

        // The inputs are cleared only after a successful save, then the list reloads to show the
        // new template.
        overlay.TxtPrefTplCommand.Text = string.Empty;
        overlay.TxtPrefTplTitle.Text = string.Empty;
        overlay.TxtPrefTplBody.Text = string.Empty;
        UpdateDownloadSettingsOptionUi(refreshSlashTemplates: true);
    }

    internal void BtnPrefDeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag;
        // The Tag may hold the template itself or just its command string.
        var command = (tag as SlashReplyTemplate)?.Command ?? tag as string;
        if (SlashTemplateService.DeleteTemplate(command))
            UpdateDownloadSettingsOptionUi(refreshSlashTemplates: true);
    }

    internal void BtnPrefResetTemplates_Click(object sender, RoutedEventArgs e)
    {
        SlashTemplateService.ResetToDefaults();
        UpdateDownloadSettingsOptionUi(refreshSlashTemplates: true);
    }

    /// <summary>The template list and the cache-retention pills of the preferences modal.</summary>
    private void UpdateWave6PreferencesUi(bool refreshSlashTemplates)
    {
        var overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
            return;
        // Templates are reloaded when asked to, or when the list has never been filled.
        if (refreshSlashTemplates || overlay.LstPrefSlashTemplates.ItemsSource == null)
        {
            var templates = SlashTemplateService.LoadAllTemplates();
            overlay.LstPrefSlashTemplates.ItemsSource = templates;
            overlay.TxtPrefTemplatesHeader.Text = $"Quick reply templates ({templates.Count})";
        }

        var active = TryFindResource("BluePillButtonStyle") as Style;
        var idle = TryFindResource("PillButtonStyle") as Style;
        foreach (var button in new[] { overlay.BtnCacheTtl7d, overlay.BtnCacheTtl30d, overlay.BtnCacheTtl90d, overlay.BtnCacheTtlNever })
        {
            // Each pill's Tag gives its days; the one matching the draft gets the blue style.
            // Example: a draft of 30 highlights the pill tagged 30.
            if (button != null && int.TryParse(button.Tag?.ToString(), out var days))
                button.Style = days == _cacheRetentionDaysDraft ? active : idle;
        }
    }

    /// <summary>The storage bar: one column per category, sized by its share of the total.</summary>
    private void UpdateStorageBreakdownBarUi(MediaCacheManager.StorageBreakdownSnapshot snap)
    {
        var overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
            return;
        var parts = new (ColumnDefinition? Col, TextBlock? Text, long Bytes)[]
        {
            (overlay.ColStoragePhotos, overlay.TxtStoragePhotosSize, snap.PhotosBytes),
            (overlay.ColStorageVideos, overlay.TxtStorageVideosSize, snap.VideosBytes),
            (overlay.ColStorageDocs, overlay.TxtStorageDocsSize, snap.DocsBytes),
            (overlay.ColStorageVoice, overlay.TxtStorageVoiceSize, snap.VoiceBytes),
            (overlay.ColStorageDb, overlay.TxtStorageDbSize, snap.DatabaseBytes),
        };
        // Negative sizes count as zero, both in the total and in the widths.
        var total = parts.Sum(p => Math.Max(0, p.Bytes));
        foreach (var (col, text, bytes) in parts)
        {
            // Star widths split the bar in proportion to bytes: photos 300 MB and videos 100 MB
            // with the rest zero give photos three quarters. With a zero total every column gets
            // 1* and the bar splits evenly.
            if (col != null)
                col.Width = new GridLength(total > 0 ? Math.Max(0, bytes) : 1, GridUnitType.Star);
            if (text != null)
                text.Text = FormatByteSizeCompact(bytes);
        }

        if (overlay.TxtDownloadCacheUsage != null)
            overlay.TxtDownloadCacheUsage.Text = $"{FormatByteSizeCompact(total)} used";
    }

    #endregion

    #region Small helpers

    /// <summary>"0 B", "512 B", "1.5 KB", "12 MB", "1.2 GB": one decimal below 10 units.</summary>
    internal static string FormatByteSizeCompact(long bytes)
    {
        // Negative input is shown as "0 B" through the Max.
        if (bytes < 1024)
            return Math.Max(0, bytes).ToString(CultureInfo.InvariantCulture) + " B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = -1;
        // Divides by 1024 until under 1024 or at TB. Example: 1536 gives 1.5 KB, and 12,582,912
        // gives 12288 then 12, so 12 MB.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Values under 10 keep one decimal and drop a zero one ("1.0" becomes "1"); larger values
        // are rounded, so 12.6 MB shows as 13 MB.
        return (value < 10 ? value.ToString("0.#", CultureInfo.InvariantCulture) : Math.Round(value).ToString(CultureInfo.InvariantCulture)) + " " + units[unit];
    }

    /// <summary>The exception's first line without local paths, for a toast.</summary>
    private static string SanitizeUiExceptionMessage(Exception ex)
    {
        // Only the first line is kept, since inner exception text and stack-like detail often
        // follow.
        var message = (ex.Message ?? string.Empty).Split('\n')[0].Trim();
        // Drive-letter paths up to the next space or quote become <path>; for example "Cannot open
        // D:\data\cache.db" becomes "Cannot open <path>".
        message = System.Text.RegularExpressions.Regex.Replace(message, @"[A-Za-z]:\\[^\s""']+", "<path>");
        // An empty message falls back to the exception's type name, so the toast is never blank.
        return string.IsNullOrEmpty(message) ? ex.GetType().Name : message;
    }

    /// <summary>Depth-first search for a named descendant of the given type.</summary>
    private static T? FindVisualChildByName<T>(DependencyObject? root, string name) where T : FrameworkElement
    {
        if (root == null)
            return null;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Each child is checked before its own subtree, so the first match in child order wins
            // over deeper ones in later siblings.
            if (child is T typed && typed.Name == name)
                return typed;
            var found = FindVisualChildByName<T>(child, name);
            if (found != null)
                return found;
        }

        return null;
    }

    #endregion
}
