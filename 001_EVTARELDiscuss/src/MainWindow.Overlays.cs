/*
 * Drives two features of the main window: search inside the open conversation, and the
 * command-palette and keyboard-shortcuts overlays. Search text and filter changes go through
 * RefreshThreadSearchResults. That method cancels any earlier run and starts a new one: it first
 * filters the messages already loaded, then replaces them with a 40-item page from the session.
 * Later pages are appended by LoadMoreThreadSearchResultsAsync, and only while the criteria it
 * captured are still current. Stepping through matches can trigger such a load. The palette and
 * shortcuts overlays are created on demand, animated open, and closed by resetting their state and
 * handing focus back to the composer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using MessageBox = System.Windows.MessageBox;


namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Each chip is shown only while its filter is active, and its label is refreshed at the same
    /// time. A date chip reads like "05 Mar" because it uses the invariant culture. Any category
    /// without a label of its own falls back to "Filter".
    /// </summary>
    private void UpdateThreadSearchChipsUi()
    {
        if (ChipThreadSearchSender is not null)
        {
            var hasSender = !string.IsNullOrWhiteSpace(_threadSearchSenderFilter);
            ChipThreadSearchSender.Visibility = hasSender ? Visibility.Visible : Visibility.Collapsed;
            if (hasSender && TxtChipThreadSearchSender is not null)
            {
                TxtChipThreadSearchSender.Text = "from:" + _threadSearchSenderFilter;
            }
        }

        if (ChipThreadSearchDate is not null)
        {
            var hasDate = _selectedThreadSearchDate.HasValue;
            ChipThreadSearchDate.Visibility = hasDate ? Visibility.Visible : Visibility.Collapsed;
            if (hasDate && TxtChipThreadSearchDate is not null)
            {
                TxtChipThreadSearchDate.Text = _selectedThreadSearchDate!.Value.ToString("dd MMM", CultureInfo.InvariantCulture);
            }
        }

        if (ChipThreadSearchCategory is not null)
        {
            var hasCategory = _threadSearchFilter != ThreadMessageFilterKind.All;
            ChipThreadSearchCategory.Visibility = hasCategory ? Visibility.Visible : Visibility.Collapsed;
            if (hasCategory && TxtChipThreadSearchCategory is not null)
            {
                TxtChipThreadSearchCategory.Text = _threadSearchFilter switch
                {
                    ThreadMessageFilterKind.Media => "Media",
                    ThreadMessageFilterKind.Files => "Files",
                    ThreadMessageFilterKind.Drawings => "Drawings",
                    ThreadMessageFilterKind.Links => "Links",
                    ThreadMessageFilterKind.Voice => "Voice",
                    ThreadMessageFilterKind.Text => "Text",
                    _ => "Filter"
                };
            }
        }
    }

    private void UpdateThreadSearchFilterButtonStyles()
    {
        var hasSender = !string.IsNullOrWhiteSpace(_threadSearchSenderFilter);
        // SetResourceReference keeps the stroke linked to the theme resource, so the icon follows
        // theme changes. An active sender or date filter turns the icon accent blue.
        PathThreadSearchMemberIcon?.SetResourceReference(Shape.StrokeProperty, hasSender ? "Evtarel.Accent.Blue" : "Evtarel.Text.Primary");

        var hasDate = _selectedThreadSearchDate.HasValue;
        PathThreadSearchCalendarIcon?.SetResourceReference(Shape.StrokeProperty, hasDate ? "Evtarel.Accent.Blue" : "Evtarel.Text.Primary");
    }

    private void TxtThreadSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (PnlThreadSearch.Visibility != Visibility.Visible) return;

        var query = TxtThreadSearch.Text ?? string.Empty;
        // Typing "from:" as the whole query, or after a space, is treated as a command rather than
        // search text.
        if (query.Equals("from:", StringComparison.OrdinalIgnoreCase) || query.EndsWith(" from:", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the 5-character "from:" and trailing spaces: "hello from:" (length 11) keeps
            // the first 6 characters, "hello ", which becomes "hello". Setting Text raises
            // TextChanged again with the shortened text, and that inner pass runs the normal
            // refresh.
            var startIndex = query.Length - 5;
            var prefix = query.Substring(0, Math.Max(0, startIndex)).TrimEnd();
            TxtThreadSearch.Text = prefix;
            TxtThreadSearch.CaretIndex = prefix.Length;
            OpenThreadSearchMembersPopup(BtnMsgFilterMember);
            return;
        }

        // An empty query refreshes at once, so clearing the box empties the results without delay;
        // typed text waits 100 ms.
        RefreshThreadSearchResults(string.IsNullOrWhiteSpace(query) ? 0 : 100);
    }

    private void TxtThreadSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter steps with delta 1 and Shift+Enter with delta -1. The key is marked handled so the
        // TextBox does not act on it as well.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            var reverse = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            RunUiAsync(() => StepThreadSearchMatchAsync(reverse ? -1 : 1), "TxtThreadSearch_PreviewKeyDown");
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseThreadSearchPanel();
        }
    }

    /// <summary>
    /// Clears the field before cancelling, so nothing that reads _threadSearchCts afterwards gets a
    /// disposed source. The empty catches let a source that was already disposed be passed through
    /// without an error.
    /// </summary>
    private void CancelAndDisposeThreadSearchCts()
    {
        var previousCts = _threadSearchCts;
        _threadSearchCts = null;
        if (previousCts == null) return;
        try { previousCts.Cancel(); } catch { }
        try { previousCts.Dispose(); } catch { }
    }

    private void RefreshThreadSearchResults(int localDebounceMs = 0)
    {
        if (PnlThreadSearch.Visibility != Visibility.Visible) return;

        // Cancelling the previous run means an earlier query's delayed results are never applied
        // over a newer one. The new run is started without waiting for it.
        CancelAndDisposeThreadSearchCts();

        var cts = new CancellationTokenSource();
        _threadSearchCts = cts;
        _ = RefreshThreadSearchResultsCoreAsync(cts.Token, localDebounceMs);
    }

    /// <summary>
    /// Runs in two phases. Matches from the loaded messages appear straight away, then a 40-item
    /// page from the session replaces them. After every await, the run stops if it was cancelled,
    /// the panel was hidden, or a different conversation was selected.
    /// </summary>
    private async Task RefreshThreadSearchResultsCoreAsync(CancellationToken ct, int localDebounceMs = 0)
    {
        // The thread id is captured before any await, so later checks can tell whether the user
        // switched conversations in the meantime.
        var expectedThreadId = _session.SelectedDialog?.ThreadId;
        if (string.IsNullOrWhiteSpace(expectedThreadId))
        {
            _threadSearchHasMore = false;
            _threadSearchNextBeforeMs = null;
            _threadSearchNextBeforeId = null;
            _threadSearchTotalEstimate = 0;
            ApplyThreadSearchMatchesOnUi(Array.Empty<ThreadSearchMatch>(), "Filter or type to find");
            return;
        }

        // The criteria are captured once here; the local filter and the paged query both use these
        // values, even if the fields change while awaiting.
        var query = TxtThreadSearch.Text ?? string.Empty;
        var filter = _threadSearchFilter;
        var beforeMs = _threadSearchDateBeforeMs;
        var senderFilter = _threadSearchSenderFilter;
        var hasAnyCriterion = !string.IsNullOrWhiteSpace(query) || filter != ThreadMessageFilterKind.All || beforeMs.HasValue || !string.IsNullOrWhiteSpace(senderFilter);
        try
        {
            if (!hasAnyCriterion)
            {
                _threadSearchHasMore = false;
                _threadSearchNextBeforeMs = null;
                _threadSearchNextBeforeId = null;
                _threadSearchTotalEstimate = 0;
                ApplyThreadSearchMatchesOnUi(Array.Empty<ThreadSearchMatch>(), "Type to search");
                return;
            }

            if (localDebounceMs > 0)
            {
                await Task.Delay(localDebounceMs, ct);
                if (ct.IsCancellationRequested || PnlThreadSearch.Visibility != Visibility.Visible) return;
                if (!string.Equals(_session.SelectedDialog?.ThreadId, expectedThreadId, StringComparison.OrdinalIgnoreCase)) return;
            }

            // Placeholders are included, so messages that are still pending can match the local
            // filter too.
            var searchablePool = _session.ActiveMessages
                .Where(m => DiscussSession.DoesMessageBelongToThread(m, expectedThreadId, allowBlankThreadId: true))
                .ToList();
            var localMatches = DiscussSession.FilterThreadMessages(searchablePool, query, filter, beforeMs, senderFilter);
            if (!string.Equals(_session.SelectedDialog?.ThreadId, expectedThreadId, StringComparison.OrdinalIgnoreCase)) return;

            // Local results are not paged. Clearing the cursor and HasMore stops stepping from
            // loading more until the session page has arrived.
            _threadSearchHasMore = false;
            _threadSearchNextBeforeMs = null;
            _threadSearchNextBeforeId = null;
            _threadSearchTotalEstimate = localMatches.Count;
            ApplyThreadSearchMatchesOnUi(localMatches);

            // The total wait before the paged query is kept near 220 ms. With a 100 ms debounce
            // the extra delay is 120 ms; with no debounce it is 220 ms. It is never less than 80
            // ms.
            await Task.Delay(Math.Max(80, 220 - localDebounceMs), ct);
            if (ct.IsCancellationRequested || PnlThreadSearch.Visibility != Visibility.Visible) return;
            if (!string.Equals(_session.SelectedDialog?.ThreadId, expectedThreadId, StringComparison.OrdinalIgnoreCase)) return;

            // A null before-id requests the first page, bounded only by the selected date.
            var page = await _session.SearchThreadMessagesPageAsync(query, filter, beforeMs, null, senderFilter, 40, ct);
            if (ct.IsCancellationRequested || PnlThreadSearch.Visibility != Visibility.Visible) return;
            if (!string.Equals(_session.SelectedDialog?.ThreadId, expectedThreadId, StringComparison.OrdinalIgnoreCase)) return;

            _threadSearchHasMore = page.HasMore;
            _threadSearchNextBeforeMs = page.NextBeforeMs;
            _threadSearchNextBeforeId = page.NextBeforeId;
            _threadSearchTotalEstimate = page.TotalEstimate;
            ApplyThreadSearchMatchesOnUi(page.Matches);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!ct.IsCancellationRequested && PnlThreadSearch.Visibility == Visibility.Visible)
                TxtThreadSearchCount.Text = "Search failed";
        }
    }

    private async Task LoadMoreThreadSearchResultsAsync()
    {
        // The flag stops a second load from overlapping one already in progress. Without a cursor
        // from the previous page there is nothing further to request.
        if (_isLoadingMoreThreadSearch || !_threadSearchHasMore || _session.SelectedDialog is null) return;
        if (!_threadSearchNextBeforeMs.HasValue && !_threadSearchNextBeforeId.HasValue) return;

        var expectedTid = _session.SelectedDialog.ThreadId;
        var query = TxtThreadSearch.Text ?? string.Empty;
        var filter = _threadSearchFilter;
        var senderFilter = _threadSearchSenderFilter;
        // Reuses the current run's token, so starting a new search also cancels this load.
        var expectedCts = _threadSearchCts;
        var expectedGen = _session.SessionGeneration;
        _isLoadingMoreThreadSearch = true;
        try
        {
            var page = await _session.SearchThreadMessagesPageAsync(query, filter, _threadSearchNextBeforeMs, _threadSearchNextBeforeId, senderFilter, 40, expectedCts?.Token ?? CancellationToken.None);
            // The page is dropped if anything changed while it loaded. That covers the window
            // closing, a new session generation, a newer search run, a different conversation, a
            // hidden panel, or a changed query, category or sender.
            if (_allowClose || expectedGen != _session.SessionGeneration) return;
            if (!ReferenceEquals(expectedCts, _threadSearchCts)) return;
            if (expectedCts?.IsCancellationRequested == true) return;
            if (!string.Equals(_session.SelectedDialog?.ThreadId, expectedTid, StringComparison.OrdinalIgnoreCase)) return;
            if (PnlThreadSearch.Visibility != Visibility.Visible) return;
            if (!string.Equals(TxtThreadSearch.Text ?? string.Empty, query, StringComparison.Ordinal)) return;
            if (_threadSearchFilter != filter) return;
            if (!string.Equals(_threadSearchSenderFilter, senderFilter, StringComparison.OrdinalIgnoreCase)) return;

            // Duplicates are removed by message id. Items with an id of zero or less cannot be
            // compared, so they are always appended.
            var existingIds = new HashSet<long>(
                _threadSearchMatches
                    .Where(m => m.Message.Id > 0)
                    .Select(m => m.Message.Id));

            var appended = new List<ThreadSearchMatch>();
            foreach (var item in page.Matches)
            {
                if (item.Message.Id <= 0 || existingIds.Add(item.Message.Id))
                    appended.Add(item);
            }
            if (appended.Count > 0)
                _threadSearchMatches.AddRange(appended);
            var appendedCount = appended.Count;
            // If a page adds nothing new, HasMore is cleared; otherwise a page of only duplicates
            // would make stepping request more pages without end.
            _threadSearchHasMore = page.HasMore && appendedCount > 0;
            _threadSearchNextBeforeMs = page.NextBeforeMs;
            _threadSearchNextBeforeId = page.NextBeforeId;
            // The estimate only grows, so the counter does not shrink as later pages arrive.
            if (page.TotalEstimate > _threadSearchTotalEstimate)
                _threadSearchTotalEstimate = page.TotalEstimate;
            UpdateThreadSearchCounterText();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (ReferenceEquals(expectedCts, _threadSearchCts))
            {
                _threadSearchHasMore = false;
                TxtThreadSearchCount.Text = "Search failed";
            }
        }
        finally
        {
            _isLoadingMoreThreadSearch = false;
        }
    }

    private void ApplyThreadSearchMatchesOnUi(IReadOnlyList<ThreadSearchMatch> matches, string? emptyOverrideText = null)
    {
        _threadSearchMatches.ReplaceRange(matches);
        // Resetting the index to -1 means the next step lands on the first match, whatever its
        // direction.
        _threadSearchIndex = -1;

        BtnThreadSearchPrev.IsEnabled = _threadSearchMatches.Count > 0;
        BtnThreadSearchNext.IsEnabled = _threadSearchMatches.Count > 0;

        // The override text is shown only when there are no matches; otherwise the normal counter
        // is used.
        if (!string.IsNullOrEmpty(emptyOverrideText) && _threadSearchMatches.Count == 0)
        {
            TxtThreadSearchCount.Text = emptyOverrideText;
            return;
        }

        UpdateThreadSearchCounterText();
    }

    /// <summary>
    /// Shows the larger of loaded and estimated counts. Examples: loaded 40, estimate 0, more
    /// available gives "40+"; loaded 40, estimate 120 gives "120"; an estimate of 1500 gives
    /// "1000+"; loaded 40, estimate 40, no more gives "40".
    /// </summary>
    private static string FormatSearchCountBadge(int loadedCount, int totalEstimate, bool hasMore)
    {
        var presentable = Math.Max(loadedCount, totalEstimate);
        if (presentable > 1000) return "1000+";
        if (hasMore && presentable <= loadedCount) return loadedCount + "+";
        return presentable.ToString(CultureInfo.InvariantCulture);
    }

    private void UpdateThreadSearchCounterText()
    {
        if (_threadSearchMatches.Count == 0)
        {
            TxtThreadSearchCount.Text = "0 found";
            return;
        }
        var badge = FormatSearchCountBadge(_threadSearchMatches.Count, _threadSearchTotalEstimate, _threadSearchHasMore);
        // Reads "3 of 120" once a match is selected, and "120 found" before any step.
        TxtThreadSearchCount.Text = _threadSearchIndex >= 0 && _threadSearchIndex < _threadSearchMatches.Count
            ? $"{_threadSearchIndex + 1} of {badge}"
            : badge + " found";
    }

    private void BtnThreadSearchPrev_Click(object sender, RoutedEventArgs e)
    {
        // Delta 1 moves to a higher index in the match list; it is the only direction that can
        // trigger loading another page.
        RunUiAsync(() => StepThreadSearchMatchAsync(1), "BtnThreadSearchPrev_Click");
    }

    private void BtnThreadSearchNext_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(() => StepThreadSearchMatchAsync(-1), "BtnThreadSearchNext_Click");
    }

    private async Task StepThreadSearchMatchAsync(int delta)
    {
        if (_threadSearchMatches.Count == 0) return;

        // At the last loaded match, a forward step first fetches the next page. If new items
        // arrive, it jumps to the first of them at index prevCount. If none arrive, it falls
        // through and wraps to index 0.
        if (delta > 0 && _threadSearchIndex == _threadSearchMatches.Count - 1 && _threadSearchHasMore)
        {
            var prevCount = _threadSearchMatches.Count;
            await LoadMoreThreadSearchResultsAsync();
            if (_threadSearchMatches.Count > prevCount)
            {
                await JumpToThreadSearchMatchAsync(_threadSearchMatches[prevCount], prevCount);
                return;
            }
        }

        // The first step always goes to index 0. After that the index wraps both ways: with 5
        // matches, index 0 and delta -1 give (0 - 1 + 5) % 5 = 4.
        var nextIndex = _threadSearchIndex < 0
            ? 0
            : (_threadSearchIndex + delta + _threadSearchMatches.Count) % _threadSearchMatches.Count;

        await JumpToThreadSearchMatchAsync(_threadSearchMatches[nextIndex], nextIndex);
    }

    private async Task JumpToThreadSearchMatchAsync(ThreadSearchMatch match, int matchIndex)
    {
        // The index and counter are updated before the jump is awaited, so the counter shows the
        // target while the view scrolls.
        _threadSearchIndex = matchIndex;
        UpdateThreadSearchCounterText();
        var messageVm = match.Message;
        await JumpToMessageAsync(messageVm);
    }

    internal void OpenCommandPaletteModal(string? initialQuery = null, string initialCategory = "All")
    {
        if (IsLoginOverlayOpen) return;

        // Clearing the snapshot makes the next refresh rebuild the items instead of reusing an
        // earlier set.
        _commandPaletteSnapshot = null;
        var ctrl = EnsureCommandPaletteOverlay();

        // A blank category means "All". Other values are trimmed so they match the tab Tags, which
        // are trimmed the same way.
        _commandPaletteCategory = string.IsNullOrWhiteSpace(initialCategory) ? "All" : initialCategory.Trim();
        UpdateCommandPaletteCategoryTabsUi();

        var text = initialQuery ?? string.Empty;
        ctrl.TxtCommandPaletteSearch.Text = text;
        ctrl.TxtCommandPaletteSearch.CaretIndex = text.Length;
        ctrl.TxtCommandPalettePlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        ctrl.BtnClearCommandPaletteSearch.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

        ctrl.CommandPaletteOverlay.Visibility = Visibility.Visible;
        HostCommandPaletteOverlay.Visibility = Visibility.Visible;
        // AnimateModalOpen runs after both the overlay and its host are visible;
        // CloseCommandPaletteModal resets this motion state.
        DiscussMotionHelper.AnimateModalOpen(ctrl.CommandPaletteCard, ctrl.CommandPaletteOverlay, 8d);
        _ = RefreshCommandPaletteResultsAsync(false);

        // Focus is deferred to Input priority, so it runs after the pending visibility and layout
        // updates and the search box can accept it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ctrl.TxtCommandPaletteSearch.Focus();
            Keyboard.Focus(ctrl.TxtCommandPaletteSearch);
        }), DispatcherPriority.Input);
    }

    internal void CloseCommandPaletteModal()
    {
        // A pending item refresh is cancelled first, so it cannot fill the list after the palette
        // has been cleared.
        try { _commandPaletteCts?.Cancel(); } catch { }
        try { _commandPaletteCts?.Dispose(); } catch { }
        _commandPaletteCts = null;

        var ctrl = _commandPaletteOverlayControl;
        if (ctrl is not null)
        {
            // Resetting motion state leaves the card ready for the next open animation.
            DiscussMotionHelper.ResetMotionState(ctrl.CommandPaletteCard, ctrl.CommandPaletteOverlay);
            ctrl.CommandPaletteOverlay.Visibility = Visibility.Collapsed;
            if (ctrl.TxtCommandPaletteSearch is not null)
                ctrl.TxtCommandPaletteSearch.Text = string.Empty;
        }

        _commandPaletteItems.Clear();
        _commandPaletteSelectedIndex = -1;
        _commandPaletteSnapshot = null;

        if (HostCommandPaletteOverlay is not null)
            HostCommandPaletteOverlay.Visibility = Visibility.Collapsed;

        // Focus goes back to the composer only when a conversation is open and the composer bar is
        // showing.
        if (_session.SelectedDialog != null && PnlComposerBar.Visibility == Visibility.Visible)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtComposer?.Focus();
            }), DispatcherPriority.Input);
        }
    }

    internal void CommandPaletteBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseCommandPaletteModal();
        e.Handled = true;
    }

    /// <summary>
    /// Marking the press handled stops it bubbling further, so clicks inside the card do not close
    /// the palette the way the backdrop handler does.
    /// </summary>
    internal void CommandPaletteCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }
    internal void OpenKeyboardShortcutsModal()
    {
        if (IsLoginOverlayOpen) return;
        var ctrl = EnsureKeyboardShortcutsOverlay();
        ctrl.KeyboardShortcutsOverlay.Visibility = Visibility.Visible;
        HostKeyboardShortcutsOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(ctrl.KeyboardShortcutsCard, ctrl.KeyboardShortcutsOverlay, 8d);
    }

    internal void CloseKeyboardShortcutsModal()
    {
        var ctrl = _keyboardShortcutsOverlayControl;
        if (ctrl is not null)
        {
            DiscussMotionHelper.ResetMotionState(ctrl.KeyboardShortcutsCard, ctrl.KeyboardShortcutsOverlay);
            ctrl.KeyboardShortcutsOverlay.Visibility = Visibility.Collapsed;
        }

        if (HostKeyboardShortcutsOverlay is not null)
            HostKeyboardShortcutsOverlay.Visibility = Visibility.Collapsed;

        if (_session.SelectedDialog != null && PnlComposerBar.Visibility == Visibility.Visible)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtComposer?.Focus();
            }), DispatcherPriority.Input);
        }
    }

    internal void KeyboardShortcutsBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseKeyboardShortcutsModal();
        e.Handled = true;
    }

    internal void KeyboardShortcutsCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    internal void TxtCommandPaletteSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var ctrl = _commandPaletteOverlayControl;
        if (ctrl is null) return;

        var text = ctrl.TxtCommandPaletteSearch.Text ?? string.Empty;
        ctrl.TxtCommandPalettePlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        ctrl.BtnClearCommandPaletteSearch.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // Items are re-queried on every keystroke, including when the text is set from code.
        _ = RefreshCommandPaletteResultsAsync(true);
    }

    internal void BtnClearCommandPaletteSearch_Click(object sender, RoutedEventArgs e)
    {
        var ctrl = _commandPaletteOverlayControl;
        if (ctrl is null) return;

        ctrl.TxtCommandPaletteSearch.Text = string.Empty;
        ctrl.TxtCommandPaletteSearch.Focus();
    }

    internal void BtnCommandPaletteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The button's Tag carries the category name; a missing or blank Tag selects "All".
        var raw = btn.Tag as string ?? "All";
        var category = raw.Trim();
        _commandPaletteCategory = string.IsNullOrWhiteSpace(category) ? "All" : category;
        UpdateCommandPaletteCategoryTabsUi();
        _ = RefreshCommandPaletteResultsAsync(false);
        // The search box gets focus back, so typing can continue after a tab is clicked.
        var summo = _commandPaletteOverlayControl;
        if (summo is null) return;
        summo.TxtCommandPaletteSearch.Focus();
    }

    private void UpdateCommandPaletteCategoryTabsUi()
    {
        var ctrl = _commandPaletteOverlayControl;
        if (ctrl is null) return;

        // Each style falls back to a second resource. If neither is found, the button keeps its
        // current style.
        var active = TryFindResource(@"ActiveFilterTabButtonStyle") as Style
                     ?? TryFindResource(@"BluePillButtonStyle") as Style;
        var normal = TryFindResource(@"FilterTabButtonStyle") as Style
                     ?? TryFindResource(@"PillButtonStyle") as Style;
        foreach (var b in new[] { ctrl.BtnCmdTabAll, ctrl.BtnCmdTabChats, ctrl.BtnCmdTabPeople, ctrl.BtnCmdTabProjects, ctrl.BtnCmdTabTasks, ctrl.BtnCmdTabBookmarks, ctrl.BtnCmdTabActions })
        {
            if (b is null) continue;
            var cat = (b.Tag as string ?? "All").Trim();
            // Tab Tags are compared with the current category without regard to case, matching how
            // categories are trimmed elsewhere.
            var isActive = string.Equals(cat, _commandPaletteCategory, StringComparison.OrdinalIgnoreCase);
            if (isActive) { if (active is not null) b.Style = active; }
            else if (normal is not null) b.Style = normal;
        }
    }

    private void SetCommandPaletteSelectedIndex(int index)
    {
        if (_commandPaletteItems.Count == 0)
        {
            _commandPaletteSelectedIndex = -1;
            return;
        }

        var oldIndex = _commandPaletteSelectedIndex;
        // Wraps any index into range, including negative values: with 5 items, -1 gives ((-1 % 5)
        // + 5) % 5 = 4, and 5 gives 0.
        var newIndex = (index % _commandPaletteItems.Count + _commandPaletteItems.Count) % _commandPaletteItems.Count;
        _commandPaletteSelectedIndex = newIndex;

        // Only an old index that is in range and different is deselected, so reselecting the same
        // item does not toggle it off.
        if (oldIndex >= 0 && oldIndex < _commandPaletteItems.Count && oldIndex != newIndex)
            _commandPaletteItems[oldIndex].IsSelected = false;

        _commandPaletteItems[newIndex].IsSelected = true;
        _commandPaletteOverlayControl?.LstCommandPaletteItems.ScrollIntoView(_commandPaletteItems[newIndex]);
    }
}
