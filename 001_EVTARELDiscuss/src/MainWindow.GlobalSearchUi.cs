/*
 * Drives the global search drawer's result list on the UI thread. Scrolling near the bottom, or
 * the load-more button, pages in older message hits from a cursor of before-time and before-id. A
 * page is dropped when the query, tab, filters, cancellation source or session generation changed
 * while it was in flight, and hits already shown are filtered out. A fresh result set replaces the
 * rendered list only when it differs from it, and the active-hit highlight carries over by stable
 * key. Arrow keys move the highlight, while Enter, a click or a selection change opens a result;
 * the mouse and selection handlers share flags so one click opens it only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Forms = System.Windows.Forms;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        private void LstGlobalSearchResults_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Any vertical movement of half a pixel or more counts as a scroll for the sidebar
            // hover suspension, so sub-pixel jitter is ignored.
            if (Math.Abs(e.VerticalChange) >= 0.5)
                SuspendSidebarSecondaryHoverForScroll();

            // Only a downward scroll can page in more results, and only while the drawer is open,
            // more results exist and no page load is already running.
            if (e.VerticalChange <= 0 || !_isGlobalSearchOpen || !_globalSearchHasMore || _isLoadingMoreGlobalSearch)
                return;

            if (e.OriginalSource is not ScrollViewer sv || sv.ScrollableHeight <= 0)
                return;

            // Paging starts within 80 px of the bottom. For example, with a ScrollableHeight of
            // 1000, an offset of 920 loads more and an offset of 919 does not.
            if (sv.VerticalOffset >= sv.ScrollableHeight - 80)
                RunUiAsync(LoadMoreGlobalSearchResultsAsync, nameof(LstGlobalSearchResults_ScrollChanged));
        }

        private void BtnGlobalLoadMore_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(LoadMoreGlobalSearchResultsAsync, nameof(BtnGlobalLoadMore_Click));
        }

        private async Task LoadMoreGlobalSearchResultsAsync()
        {
            if (!_isGlobalSearchOpen || _isLoadingMoreGlobalSearch || !_globalSearchHasMore)
                return;

            // With both cursor parts null there is no position to continue from, so no request is
            // made.
            if (_globalSearchNextBeforeMs == null && _globalSearchNextBeforeId == null)
                return;

            // The query, tab, filters, cancellation source and session generation are copied
            // before the await, so the page can be checked against the live values once it
            // arrives.
            var query = TxtSearchQuery.Text ?? string.Empty;
            var tab = _activeGlobalSearchTab;
            var projectFilter = _globalSearchProjectFilter;
            var senderFilter = _globalSearchSenderFilter;
            var expectedCts = _globalSearchCts;
            var expectedGen = _session.SessionGeneration;
            // Set before the await so the scroll handler and the button cannot start a second load
            // at the same time; the finally block always clears it.
            _isLoadingMoreGlobalSearch = true;
            if (BtnGlobalLoadMore is not null)
                BtnGlobalLoadMore.Content = "Loading older matches...";
            try
            {
                // Asks for up to 40 hits older than the cursor. An empty list goes as the third
                // argument, and duplicates are removed locally below.
                var page = await _session.SearchGlobalServerPageAsync(
                    query,
                    tab,
                    Array.Empty<GlobalSearchResultItem>(),
                    projectFilter,
                    senderFilter,
                    _globalSearchNextBeforeMs,
                    _globalSearchNextBeforeId,
                    40,
                    expectedCts?.Token ?? CancellationToken.None);

                // The page is discarded if the drawer closed, the window is closing, or the
                // session generation moved on during the request.
                if (!_isGlobalSearchOpen || _allowClose || expectedGen != _session.SessionGeneration)
                    return;
                // A newer search replaces _globalSearchCts, so a different reference or a
                // cancelled token means this page belongs to a superseded search.
                if (!ReferenceEquals(expectedCts, _globalSearchCts) || (expectedCts?.IsCancellationRequested ?? false))
                    return;
                // The query must match exactly, with case counting, while the project and sender
                // filters are compared ignoring case.
                if (_activeGlobalSearchTab != tab
                    || !string.Equals(TxtSearchQuery.Text ?? string.Empty, query, StringComparison.Ordinal)
                    || !string.Equals(_globalSearchProjectFilter, projectFilter, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_globalSearchSenderFilter, senderFilter, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Keys of the hits already shown, so rows repeated on the server page are not
                // added twice. The set ignores case.
                var existingHitKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var existing in _globalSearchResults)
                {
                    if (!existing.IsMessageHit || existing.Message is null)
                        continue;
                    // A hit with a server id above zero is keyed by thread and id, for example
                    // "id:T1:55". Otherwise it is keyed by thread, local temp id and CreatedAt.
                    // Non-message rows are never keyed.
                    var key = existing.Message.Id > 0
                        ? $"id:{existing.ThreadId}:{existing.Message.Id}"
                        : $"tmp:{existing.ThreadId}:{existing.Message.LocalTempId}:{existing.Message.CreatedAt}";
                    existingHitKeys.Add(key);
                }

                var newItems = new List<GlobalSearchResultItem>();
                foreach (var item in page.Items)
                {
                    if (!item.IsMessageHit || item.Message is null)
                        continue;
                    var key = item.Message.Id > 0
                        ? $"id:{item.ThreadId}:{item.Message.Id}"
                        : $"tmp:{item.ThreadId}:{item.Message.LocalTempId}:{item.Message.CreatedAt}";
                    // HashSet.Add returns false for a key it already holds, so this also removes
                    // duplicates inside the page itself.
                    if (existingHitKeys.Add(key))
                    {
                        newItems.Add(item);
                        // The accumulated list grows with the rendered list, so the two hold the
                        // same hits.
                        _globalSearchAccumulatedItems.Add(item);
                    }
                }

                if (newItems.Count > 0)
                    _globalSearchResults.AddRange(newItems);

                var loadedNew = newItems.Count;
                // A page that adds nothing new stops further paging even if the server reports
                // more, so the same page is not requested again and again.
                _globalSearchHasMore = page.HasMore && loadedNew > 0;
                // The next cursor always comes from this page, even when every item in it was a
                // duplicate.
                _globalSearchNextBeforeMs = page.NextBeforeMs;
                _globalSearchNextBeforeId = page.NextBeforeId;
                // The total estimate only ever grows; a smaller estimate on a later page is
                // ignored.
                if (page.TotalEstimate > _globalSearchTotalEstimate)
                    _globalSearchTotalEstimate = page.TotalEstimate;
                if (PnlGlobalSearchLoadMore is not null)
                {
                    PnlGlobalSearchLoadMore.Visibility = _globalSearchHasMore && _globalSearchResults.Count > 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                // Runs after success, cancellation or failure, so the load flag and the button
                // label are always restored.
                _isLoadingMoreGlobalSearch = false;
                if (BtnGlobalLoadMore is not null)
                    BtnGlobalLoadMore.Content = "Load older matches";
            }
        }

        /// <summary>
        /// Compares two lists position by position. They are equivalent when they have the same
        /// count and each pair matches ordinally on the stable key and every displayed text field.
        /// IsActiveHit is not compared, and two null references count as equal.
        /// </summary>
        internal static bool AreGlobalSearchListsEquivalent(
            IReadOnlyList<GlobalSearchResultItem> current,
            IReadOnlyList<GlobalSearchResultItem> incoming)
        {
            if (ReferenceEquals(current, incoming))
                return true;
            if (current is null || incoming is null)
                return false;
            if (current.Count != incoming.Count)
                return false;

            for (var i = 0; i < current.Count; i++)
            {
                var a = current[i];
                var b = incoming[i];
                if (!string.Equals(a.StableResultKey, b.StableResultKey, StringComparison.Ordinal)
                    || !string.Equals(a.TitleText, b.TitleText, StringComparison.Ordinal)
                    || !string.Equals(a.SnippetText, b.SnippetText, StringComparison.Ordinal)
                    || !string.Equals(a.DateTimeText, b.DateTimeText, StringComparison.Ordinal)
                    || !string.Equals(a.SectionCountText, b.SectionCountText, StringComparison.Ordinal)
                    || !string.Equals(a.HighlightQuery, b.HighlightQuery, StringComparison.Ordinal)
                    || !string.Equals(a.ScopeBadgeText, b.ScopeBadgeText, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the key and sets IsActiveHit on every non-header row with that key, clearing it
        /// on all others; passing null clears every highlight. If several rows share a key, all of
        /// them are highlighted.
        /// </summary>
        private void SetActiveGlobalSearchResultHit(GlobalSearchResultItem? activeItem)
        {
            _activeGlobalSearchHitKey = activeItem?.StableResultKey;
            foreach (var row in _globalSearchResults)
            {
                row.IsActiveHit = activeItem is not null
                                  && !row.IsSectionHeader
                                  && string.Equals(row.StableResultKey, _activeGlobalSearchHitKey, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Shows a new result set in the drawer, keeps the active highlight, and sets the
        /// visibility of the load-more, empty and recent panels.
        /// </summary>
        private void ApplyGlobalSearchItemsOnUi(
            IReadOnlyList<GlobalSearchResultItem> items,
            string query,
            GlobalSearchTabKind tab,
            bool isSearchingRemote)
        {
            // The highlight is copied onto the incoming items by key. The equivalence check below
            // ignores IsActiveHit, so this copy alone never forces a list replacement.
            if (!string.IsNullOrWhiteSpace(_activeGlobalSearchHitKey))
            {
                foreach (var item in items)
                {
                    item.IsActiveHit = !item.IsSectionHeader
                                       && string.Equals(item.StableResultKey, _activeGlobalSearchHitKey, StringComparison.Ordinal);
                }
            }

            // Skip redundant ReplaceRange when the rendered list is already equivalent. This prevents
            // a non-selected item from briefly flashing the selection highlight before IsSyncActive
            // settles, and keeps scroll position stable during typer no-op refreshes.
            if (!AreGlobalSearchListsEquivalent(_globalSearchResults, items))
            {
                // While the list is replaced and its selection reset, this flag keeps
                // SelectionChanged from opening a result.
                _suppressGlobalSearchSelectionJump = true;
                try
                {
                    _globalSearchAccumulatedItems.Clear();
                    _globalSearchAccumulatedItems.AddRange(items);
                    _globalSearchResults.ReplaceRange(items);
                    // Selection is cleared; the highlighted row is shown by IsActiveHit, not by
                    // ListBox selection.
                    LstGlobalSearchResults.SelectedIndex = -1;
                }
                finally
                {
                    _suppressGlobalSearchSelectionJump = false;
                }
            }

            if (PnlGlobalSearchRecent is not null)
                PnlGlobalSearchRecent.Visibility = Visibility.Collapsed;

            LstGlobalSearchResults.Visibility = Visibility.Visible;
            if (PnlGlobalSearchLoadMore is not null)
            {
                PnlGlobalSearchLoadMore.Visibility = _globalSearchHasMore && _globalSearchResults.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            var showEmptyGlobalSearch = _globalSearchResults.Count == 0;
            PnlGlobalSearchEmpty.Visibility =
                showEmptyGlobalSearch ? Visibility.Visible : Visibility.Collapsed;
            if (showEmptyGlobalSearch && EmptyGlobalSearchCard is not null)
            {
                var hasQuery = !string.IsNullOrWhiteSpace(query);
                // The loading card shows only during a remote search with a query or a tab other
                // than Chats. For example, on the Chats tab with a blank query, the card reads "No
                // matching results" even while searching.
                var isWaitingForRemote = isSearchingRemote
                                         && (tab != GlobalSearchTabKind.Chats || hasQuery);

                EmptyGlobalSearchCard.Motif = isWaitingForRemote
                    ? EvtarelEmptyMotif.LoadingPulse
                    : EvtarelEmptyMotif.NoSearchResults;
                EmptyGlobalSearchCard.Title = isWaitingForRemote
                    ? "Searching cloud history..."
                    : "No matching results";
                // The subtitle depends only on whether the query is blank, not on whether a remote
                // search is still running.
                EmptyGlobalSearchCard.Subtitle = string.IsNullOrWhiteSpace(query)
                    ? $"No items found under {tab}."
                    : $"No matches for \"{query.Trim()}\" across accessible chats.";
            }
        }

        private void TxtSearchQuery_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isGlobalSearchOpen)
                return;
            if (e.Key == Key.Escape)
            {
                // Escape closes the search drawer (same as clicking away).
                CloseGlobalSearchPanel();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Section headers are left out, so the arrow keys move only between real hits.
                var hits = _globalSearchResults
                    .Where(r => r != null && !r.IsSectionHeader)
                    .ToList();
                if (hits.Count == 0)
                    return;

                // The current hit is the row flagged active or the row whose key matches the
                // stored one; -1 when there is none.
                var curIdx = hits.FindIndex(r =>
                    r.IsActiveHit
                    || (!string.IsNullOrWhiteSpace(_activeGlobalSearchHitKey)
                        && string.Equals(r.StableResultKey, _activeGlobalSearchHitKey, StringComparison.Ordinal)));

                // Movement wraps around. With 5 hits, Down from index 4 goes to 0 and Up from 0
                // goes to (0 - 1 + 5) % 5 = 4. With no current hit, Down picks 0 and Up picks 4.
                var nextIdx = curIdx < 0
                    ? (e.Key == Key.Down ? 0 : hits.Count - 1)
                    : e.Key == Key.Down
                        ? (curIdx + 1) % hits.Count
                        : (curIdx - 1 + hits.Count) % hits.Count;

                var nextItem = hits[nextIdx];
                SetActiveGlobalSearchResultHit(nextItem);
                LstGlobalSearchResults.ScrollIntoView(nextItem);
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter)
                return;

            // Enter opens the highlighted hit, or the first non-header row when nothing is
            // highlighted.
            var chosen = _globalSearchResults.FirstOrDefault(r => r is not null && !r.IsSectionHeader && r.IsActiveHit)
                         ?? _globalSearchResults.FirstOrDefault(r => r is not null && !r.IsSectionHeader);
            if (chosen is null)
                return;

            e.Handled = true;
            RunUiAsync(() => ActivateGlobalSearchItemAsync(chosen), nameof(TxtSearchQuery_PreviewKeyDown));
        }

        /// <summary>
        /// Records the row and point of a press so the matching button-up can treat it as a click.
        /// It also sets the flag that makes SelectionChanged wait while the button is held. Presses
        /// on inner buttons or on headers clear this state.
        /// </summary>
        private void LstGlobalSearchResults_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isGlobalSearchOpen || IsClickInsideButton(e.OriginalSource))
            {
                _mouseDownGlobalSearchItem = null;
                _suppressNextGlobalSearchSelectionFromMouse = false;
                return;
            }
            var item = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not GlobalSearchResultItem row || row.IsSectionHeader)
            {
                _mouseDownGlobalSearchItem = null;
                _suppressNextGlobalSearchSelectionFromMouse = false;
                return;
            }
            _mouseDownGlobalSearchItem = row;
            _mouseDownGlobalSearchPoint = e.GetPosition(LstGlobalSearchResults);
            _suppressNextGlobalSearchSelectionFromMouse = true;
        }

        private void LstGlobalSearchResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var downItem = _mouseDownGlobalSearchItem;
            var downPoint = _mouseDownGlobalSearchPoint;
            // The recorded press is cleared first, so each press can open a result at most once,
            // whatever happens below.
            _mouseDownGlobalSearchItem = null;
            _suppressNextGlobalSearchSelectionFromMouse = false;
            if (!_isGlobalSearchOpen || downItem is null || IsClickInsideButton(e.OriginalSource))
                return;
            var upPoint = e.GetPosition(LstGlobalSearchResults);
            // A move of more than 12 px on either axis between press and release counts as a drag,
            // not a click.
            if (Math.Abs(upPoint.X - downPoint.X) > 12 || Math.Abs(upPoint.Y - downPoint.Y) > 12)
                return;

            var item = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not GlobalSearchResultItem upItem || upItem.IsSectionHeader)
                return;
            // Press and release must land on the same row object to count as a click.
            if (!ReferenceEquals(upItem, downItem))
                return;

            // Selection is cleared with the suppress flag set, so SelectionChanged does not open
            // the row a second time.
            _suppressGlobalSearchSelectionJump = true;
            try
            {
                LstGlobalSearchResults.SelectedIndex = -1;
            }
            finally
            {
                _suppressGlobalSearchSelectionJump = false;
            }

            e.Handled = true;
            RunUiAsync(() => ActivateGlobalSearchItemAsync(upItem), nameof(LstGlobalSearchResults_PreviewMouseLeftButtonUp));
        }

        private void LstGlobalSearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressGlobalSearchSelectionJump || !_isGlobalSearchOpen)
                return;

            // If the mouse button is still down when SelectionChanged runs, skip here and let
            // PreviewMouseLeftButtonUp on the same row handle it.
            if (_suppressNextGlobalSearchSelectionFromMouse
                && Mouse.LeftButton == MouseButtonState.Pressed)
            {
                return;
            }

            // Reached when the selection changed without a held mouse button, for example from the
            // keyboard, so the deferred-mouse flag no longer applies.
            _suppressNextGlobalSearchSelectionFromMouse = false;

            if (LstGlobalSearchResults.SelectedItem is not GlobalSearchResultItem item || item.IsSectionHeader)
                return;

            // Clearing the selection lets the same row raise SelectionChanged again the next time
            // it is chosen. The flag stops this reset from reaching the handler.
            _suppressGlobalSearchSelectionJump = true;
            try
            {
                LstGlobalSearchResults.SelectedIndex = -1;
            }
            finally
            {
                _suppressGlobalSearchSelectionJump = false;
            }

            RunUiAsync(() => ActivateGlobalSearchItemAsync(item), nameof(LstGlobalSearchResults_SelectionChanged));
        }

        private async Task ActivateGlobalSearchItemAsync(GlobalSearchResultItem item)
        {
            if (item is null || item.IsSectionHeader || !_isGlobalSearchOpen)
                return;

            // A new token and a higher sequence number make any earlier, still-running activation
            // give up at its next check.
            CancelAndDisposeGlobalSearchJumpCts();
            var jumpCts = new CancellationTokenSource();
            _globalSearchJumpCts = jumpCts;
            var ct = jumpCts.Token;
            var jumpSeq = ++_globalSearchJumpSeq;
            var startGen = _session.SessionGeneration;
            SetActiveGlobalSearchResultHit(item);

            // Save recent search BEFORE closing the panel while the query text is still visible.
            var query = (TxtSearchQuery?.Text ?? string.Empty).Trim();
            // Queries shorter than two characters after trimming are not saved as recent searches.
            if (query.Length >= 2)
                _session.SaveRecentSearchAsync("global", query, senderFilter: null, category: "all");

            // Counts activations in progress. The finally block decrements it and never takes it
            // below zero.
            _activeMessageJumpDepth++;
            try
            {
                // Overlays that would cover the conversation are closed before switching to it.
                if (IsDownloadSettingsOverlayOpen)
                    CloseDownloadSettingsModal();
                if (IsSubThreadDrawerOpen)
                    CloseSubThreadDrawer();
                if (IsTodoWorkspaceOverlayOpen)
                    CloseTodoWorkspace();

                var dialogOpened = await _session.SwitchToOrCreateDialogForGlobalHitAsync(item, ct);

                // Stops if the window is closing, this jump was cancelled or superseded, the app
                // is locked or showing login, or the session generation changed during the switch.
                if (_allowClose || ct.IsCancellationRequested || jumpSeq != _globalSearchJumpSeq
                    || IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService.IsLocked
                    || startGen != _session.SessionGeneration)
                {
                    return;
                }

                // Only results that are not message hits close the drawer; a message hit leaves it
                // open while the jump runs.
                if (!item.IsMessageHit)
                    CloseGlobalSearchPanel();
                SyncDialogListSelection();
                UpdateHeaderFromSession();

                // The jump runs only for a message with a server id in a dialog that opened. The
                // thread id comes from the selected dialog when it has one, otherwise from the
                // hit.
                if (dialogOpened && item.IsMessageHit && item.Message is not null && item.Message.Id > 0)
                {
                    var tid = !string.IsNullOrWhiteSpace(_session.SelectedDialog?.ThreadId)
                        ? _session.SelectedDialog!.ThreadId
                        : item.ThreadId;
                    // A CreatedAt of zero or less passes no date hint.
                    long? hitDateMs = item.Message.CreatedAt > 0 ? item.Message.CreatedAt : null;
                    await JumpToMessageByIdAsync(item.Message.Id, tid, hitDateMs, ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // An error toast appears only if this is still the latest activation and the
                // window is not closing.
                if (jumpSeq == _globalSearchJumpSeq && !_allowClose)
                    ShowChatToast($"Could not open search result: {ex.Message}", isError: true);
            }
            finally
            {
                if (_activeMessageJumpDepth > 0)
                    _activeMessageJumpDepth--;
            }
        }
    }
}
