/*
 * Runs the sidebar's global search drawer. Opening it expands the sidebar, hides the
 * project-scoped dialog list and shows the search list. Closing it cancels pending work, resets
 * every filter and paging field and restores the previous dialog filter. Tab buttons, the project,
 * sender and date filter pills, the query box and the recent-chat and recent-search rows all
 * change shared fields and then call RefreshGlobalSearchResultsAsync. That refresh cancels the
 * previous run through _globalSearchCts, copies the filters, and either shows the recent panel or
 * lists local results first and then appends a server page. _isGlobalSearchOpen gates every step,
 * so it must be set before a refresh and cleared before the query box is emptied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        private void OpenGlobalSearchPanel()
        {
            // Reveal full sidebar bila pesan global search akan append query project.
            if (IsCompactSidebarRail)
            {
                // The compact rail is unpinned and false is saved, so the stored setting matches
                // the expanded sidebar the drawer needs.
                _userPinnedCompactRail = false;
                DiscussAuthService.SaveCompactSidebarRail(false);
                ApplyCompactSidebarRailState(false);
            }

            // The flag must be set before the refresh below, because
            // RefreshGlobalSearchResultsAsync and every step after its awaits return early while
            // it is false.
            _isGlobalSearchOpen = true;
            PnlSearchBox.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateRevealDown(PnlSearchBox, offsetY: -6D);
            UpdateSearchTogglePillActiveState(true);
            
            // Sembunyikan filter panel lokal (saat ini dalam scope project)
            PnlProjectSelectorBar.Visibility = Visibility.Collapsed;
            PnlDialogFilterPills.Visibility = Visibility.Collapsed;
            LstDialogs.Visibility = Visibility.Collapsed;
            LstMembers.Visibility = Visibility.Collapsed;
            PnlMembersEmpty.Visibility = Visibility.Collapsed;
            // The tasks-empty panel is null-checked, so this step is skipped when it is absent.
            if (PnlTasksEmpty is not null) { PnlTasksEmpty.Visibility = Visibility.Collapsed; }
            
            // Tampilkan list khusus drawer search global
            LstGlobalSearchResults.Visibility = Visibility.Visible;
            UpdateGlobalSearchTabButtonStyles();
            UpdateGlobalSearchFilterBarUi();
            
            // Focus is deferred to Input priority so it runs after the search box has become
            // visible, since a collapsed element cannot take keyboard focus.
            Dispatcher.InvokeAsync(() =>
            {
                TxtSearchQuery.Focus();
                TxtSearchQuery.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);

            // Saat search dibuka tanpa keyword, jangan biarkan list kosong.
            RefreshGlobalSearchResultsAsync();
        }

        /// <summary>
        /// Tears the drawer down in a fixed order. Pending search and jump token sources are
        /// cancelled first so runs in flight stop at their next check. Then every filter, paging
        /// and hover field is reset, and the open flag is cleared before the query box is emptied.
        /// </summary>
        private void CloseGlobalSearchPanel()
        {
            CancelAndDisposeGlobalSearchCts();
            CancelAndDisposeGlobalSearchJumpCts();
            // Clearing the flag here matters: emptying TxtSearchQuery below raises TextChanged,
            // which with the flag false resets the session's dialog filter text instead of
            // starting a new global search.
            _isGlobalSearchOpen = false;
            _activeGlobalSearchTab = GlobalSearchTabKind.Chats;
            _globalSearchProjectFilter = null;
            _globalSearchSenderFilter = null;
            _globalSearchDateBeforeMs = null;
            _selectedGlobalSearchDate = null;
            _globalSearchHasMore = false;
            _globalSearchNextBeforeMs = null;
            _globalSearchNextBeforeId = null;
            _globalSearchTotalEstimate = 0;
            _isLoadingMoreGlobalSearch = false;
            _activeGlobalSearchHitKey = null;
            _mouseDownGlobalSearchItem = null;
            _suppressNextGlobalSearchSelectionFromMouse = false;
            // Accumulated items, results and recent chats are emptied so a reopened drawer starts
            // blank until its first refresh fills them.
            _globalSearchAccumulatedItems.Clear();
            _globalSearchResults.Clear();
            _globalRecentChats.Clear();
            SetGlobalSearchLoadingIndicator(false);
            // The shared calendar popup is closed only when global search opened it; a popup
            // opened from elsewhere is left alone.
            if (PopupTelegramCalendar != null && PopupTelegramCalendar.IsOpen && _calendarPopupFromGlobalSearch)
            {
                PopupTelegramCalendar.IsOpen = false;
            }

            // The origin flag and calendar state are reset even when the popup was already closed,
            // so the next opening is not treated as coming from global search.
            if (_calendarPopupFromGlobalSearch)
            {
                _calendarPopupFromGlobalSearch = false;
                _telegramCalendarControl?.ResetState();
            }
            // Text is only assigned when non-empty, which avoids a needless TextChanged and
            // session filter reset.
            if (!string.IsNullOrEmpty(TxtSearchQuery.Text))
            {
                TxtSearchQuery.Text = string.Empty;
            }
            DiscussMotionHelper.ResetMotionState(PnlSearchBox);
            PnlSearchBox.Visibility = Visibility.Collapsed;
            UpdateSearchTogglePillActiveState(false);
            UpdateGlobalSearchFilterBarUi();
            PnlProjectSelectorBar.Visibility = Visibility.Visible;
            PnlDialogFilterPills.Visibility = Visibility.Visible;
            LstGlobalSearchResults.Visibility = Visibility.Collapsed;
            PnlGlobalSearchEmpty.Visibility = Visibility.Collapsed;
            if (PnlGlobalSearchRecent is not null) { PnlGlobalSearchRecent.Visibility = Visibility.Collapsed; }
            if (PnlGlobalSearchLoadMore is not null) { PnlGlobalSearchLoadMore.Visibility = Visibility.Collapsed; }
            
            // Kembalikan filter chat list ke state semula
            var restoreKind = _activeFilterButton == BtnFilterProjects ? DialogFilterKind.Projects :
                              _activeFilterButton == BtnFilterDirect ? DialogFilterKind.Direct :
                              _activeFilterButton == BtnFilterTasks ? DialogFilterKind.Tasks :
                              _activeFilterButton == BtnFilterPeople ? DialogFilterKind.Direct :
                              _activeFilterButton == BtnFilterUnread ? DialogFilterKind.Unread : DialogFilterKind.All;
            // The active filter button picks the kind to restore: Projects, Direct, Tasks and
            // Unread map to their own kinds, the People button also maps to Direct, and anything
            // else falls back to All.
            ApplyFilterUi(restoreKind);
            // The indicator sync waits for Loaded priority so the pill bar, just made visible
            // again, has been laid out before the indicator is placed without animation.
            _ = Dispatcher.InvokeAsync(() =>
            {
                SyncFilterActivePillIndicator(animate: false);
            }, System.Windows.Threading.DispatcherPriority.Loaded);

            // Supaya search field tidak ikut fokus otomatis setelah menutup panel search (bikin cursor terus berkedip)
            if (_session.SelectedDialog is not null && !TxtComposer.IsKeyboardFocusWithin)
            {
                // Focus goes to the chat pane only when a dialog is selected, the composer does
                // not already hold focus, and the pane is still visible when the deferred call
                // runs, so keyboard focus does not stay in the hidden search box.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (RightChatPane.IsVisible)
                    {
                        RightChatPane.Focus();
                    }
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Each tab button only names its kind; ApplyGlobalSearchTab does the restyle and the
        /// refresh.
        /// </summary>
        private void BtnGlobalTabChats_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Chats);
        private void BtnGlobalTabMessages_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Messages);
        private void BtnGlobalTabMedia_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Media);
        private void BtnGlobalTabFiles_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Files);
        private void BtnGlobalTabDrawings_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Drawings);
        private void BtnGlobalTabLinks_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Links);
        private void BtnGlobalTabVoice_Click(object sender, RoutedEventArgs e) => ApplyGlobalSearchTab(GlobalSearchTabKind.Voice);

        /// <summary>
        /// Stores the tab, restyles the buttons and starts a refresh. The refresh cancels any run
        /// still going, so during fast tab switching only the last tab's results land.
        /// </summary>
        private void ApplyGlobalSearchTab(GlobalSearchTabKind tab)
        {
            _activeGlobalSearchTab = tab;
            UpdateGlobalSearchTabButtonStyles();
            _ = RefreshGlobalSearchResultsAsync();
        }

        /// <summary>
        /// Resource references are used so the active colors follow changes to those resources. The
        /// inactive branch clears the local values so the button's style applies again. The icon
        /// stroke is pointed at the secondary text brush instead of being cleared.
        /// </summary>
        private void UpdateSearchTogglePillActiveState(bool isActive)
        {
            if (BtnToggleSearch is null) return;
            if (isActive)
            {
                BtnToggleSearch.SetResourceReference(Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
                BtnToggleSearch.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                BtnToggleSearch.SetResourceReference(Control.ForegroundProperty, "Evtarel.Accent.Blue");
                PathToggleSearchIcon?.SetResourceReference(Shape.StrokeProperty, "Evtarel.Accent.Blue");
            }
            else
            {
                BtnToggleSearch.ClearValue(Control.BackgroundProperty);
                BtnToggleSearch.ClearValue(Control.BorderBrushProperty);
                BtnToggleSearch.ClearValue(Control.ForegroundProperty);
                PathToggleSearchIcon?.SetResourceReference(Shape.StrokeProperty, "Evtarel.Text.Secondary");
            }
        }

        /// <summary>
        /// Each segment style falls back to a generic pill style. If either style still cannot be
        /// found, the buttons keep whatever style they had. The drawings tab is null-checked and
        /// skipped when absent.
        /// </summary>
        private void UpdateGlobalSearchTabButtonStyles()
        {
            var activeStyle = TryFindResource("GlobalSearchSegmentActiveStyle") as Style
                ?? TryFindResource("BluePillButtonStyle") as Style;
            var idleStyle = TryFindResource("GlobalSearchSegmentButtonStyle") as Style
                ?? TryFindResource("PillButtonStyle") as Style;
            if (activeStyle is null || idleStyle is null)
            {
                return;
            }

            BtnGlobalTabChats.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Chats ? activeStyle : idleStyle;
            BtnGlobalTabMessages.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Messages ? activeStyle : idleStyle;
            BtnGlobalTabMedia.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Media ? activeStyle : idleStyle;
            BtnGlobalTabFiles.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Files ? activeStyle : idleStyle;
            if (BtnGlobalTabDrawings is not null)
            {
                BtnGlobalTabDrawings.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Drawings ? activeStyle : idleStyle;
            }

            BtnGlobalTabLinks.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Links ? activeStyle : idleStyle;
            BtnGlobalTabVoice.Style = _activeGlobalSearchTab == GlobalSearchTabKind.Voice ? activeStyle : idleStyle;
        }

        /// <summary>
        /// Shows the three filter fields on their pills: each pill gets the active or idle style,
        /// and its label shows the chosen value or a default. If either style is missing, nothing
        /// is updated, including the reset button.
        /// </summary>
        private void UpdateGlobalSearchFilterBarUi()
        {
            var activeStyle = TryFindResource("BluePillButtonStyle") as Style;
            var idleStyle = TryFindResource("PillButtonStyle") as Style;
            if (activeStyle is null || idleStyle is null)
            {
                return;
            }

            var hasProjectFilter = !string.IsNullOrWhiteSpace(_globalSearchProjectFilter);
            if (BtnGlobalFilterProject is not null && TxtGlobalFilterProject is not null)
            {
                BtnGlobalFilterProject.Style = hasProjectFilter ? activeStyle : idleStyle;
                if (!hasProjectFilter)
                {
                    TxtGlobalFilterProject.Text = "All Projects ▾";
                }
                else
                {
                    // Resolve nama project yang diketahui untuk ditampilkan.
                    var optionsList = _session.GetGlobalProjectFilterOptions();
                    // The stored filter is a project file key, matched case-insensitively against
                    // the session's options. The matched display name is shown when non-blank;
                    // otherwise the raw key is shown.
                    var match = optionsList.FirstOrDefault(o => string.Equals(o.Value, _globalSearchProjectFilter, StringComparison.OrdinalIgnoreCase));
                    var name = !string.IsNullOrWhiteSpace(match.Label) ? match.Label : _globalSearchProjectFilter;
                    TxtGlobalFilterProject.Text = name + " ▾";
                }
            }

            var hasSenderFilter = !string.IsNullOrWhiteSpace(_globalSearchSenderFilter);
            if (BtnGlobalFilterSender is not null && TxtGlobalFilterSender is not null)
            {
                BtnGlobalFilterSender.Style = hasSenderFilter ? activeStyle : idleStyle;
                // A blank sender filter counts as none, so the pill reads "From" instead of an
                // empty label.
                TxtGlobalFilterSender.Text = hasSenderFilter ? _globalSearchSenderFilter : "From";
            }

            // The date pill is keyed on _selectedGlobalSearchDate, not on
            // _globalSearchDateBeforeMs. The label uses invariant culture, so 5 March shows as "05
            // Mar" whatever the user's locale.
            var hasDateFilter = _selectedGlobalSearchDate is not null;
            if (BtnGlobalFilterDate is not null && TxtGlobalFilterDate is not null)
            {
                BtnGlobalFilterDate.Style = hasDateFilter ? activeStyle : idleStyle;
                TxtGlobalFilterDate.Visibility = hasDateFilter ? Visibility.Visible : Visibility.Collapsed;
                TxtGlobalFilterDate.Text = hasDateFilter
                    ? _selectedGlobalSearchDate!.Value.ToString("dd MMM", CultureInfo.InvariantCulture)
                    : string.Empty;
            }

            // Tombol reset hanya tampil jika setidaknya ada salah satu filter aktif
            if (BtnGlobalResetFilters is not null)
            {
                BtnGlobalResetFilters.Visibility = (hasProjectFilter || hasSenderFilter || hasDateFilter)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        #pragma warning disable WPF0041
        /// <summary>
        /// Builds a new context menu placed below the given element, with layout rounding,
        /// device-pixel snapping and ClearType text. The caller fills it and opens it.
        /// </summary>
        private ContextMenu CreateGlobalSearchHiDpiMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu
            {
                HasDropShadow = false,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
                PlacementTarget = anchor,
                Placement = PlacementMode.Bottom
            };
            RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
            TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
            return menu;
        }
        #pragma warning restore WPF0041

        /// <summary>
        /// Rebuilds the project menu on every click from the session's options and checks the entry
        /// whose file matches the current filter. An option with an empty file stands for all
        /// projects and is checked when no filter is set.
        /// </summary>
        private void BtnGlobalFilterProject_Click(object sender, RoutedEventArgs e)
        {
            var menu = CreateGlobalSearchHiDpiMenu(BtnGlobalFilterProject);
            var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

            var options = _session.GetGlobalProjectFilterOptions();
            foreach (var option in options)
            {
                var item = new MenuItem
                {
                    Header = option.Label,
                    IsCheckable = true,
                    IsChecked = string.IsNullOrEmpty(option.Value)
                        ? string.IsNullOrWhiteSpace(_globalSearchProjectFilter)
                        : string.Equals(option.Value, _globalSearchProjectFilter, StringComparison.OrdinalIgnoreCase)
                };
                if (itemStyle is not null)
                {
                    item.Style = itemStyle;
                }
                // Picking an item stores its key, or null for a blank key so the all-projects
                // entry clears the filter, then refreshes the pills and results.
                var currentKey = option.Value; // Capture key
                item.Click += (_, _) =>
                {
                    _globalSearchProjectFilter = string.IsNullOrWhiteSpace(currentKey) ? null : currentKey;
                    UpdateGlobalSearchFilterBarUi();
                    _ = RefreshGlobalSearchResultsAsync();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// The sender list is loaded before the menu is built, so the window and session may have
        /// changed by the time it arrives.
        /// </summary>
        private async void BtnGlobalFilterSender_Click(object sender, RoutedEventArgs e)
        {
            // The session generation is captured before the await; if it differs afterwards, no
            // menu is shown.
            var startGen = _session.SessionGeneration;
            IReadOnlyList<string> names;
            try
            {
                names = await _session.GetGlobalSenderFilterOptionsAsync();
            }
            catch (Exception ex)
            {
                // A failed load is logged and shown as an error toast, and no menu opens.
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.SidebarAndDialogs", "BtnGlobalFilterSender_Click", ex);
                ShowChatToast(ex.Message, isError: true);
                return;
            }

            // After the await the menu is abandoned if the window is unloaded or closing, the
            // drawer is closed, a lock or login overlay is up, the session generation has moved
            // on, or the sender button is hidden. A menu opened then would anchor to a hidden
            // button or apply to another session.
            if (!IsLoaded || _allowClose || !_isGlobalSearchOpen
                || IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService.IsLocked
                || startGen != _session.SessionGeneration
                || !BtnGlobalFilterSender.IsVisible)
            {
                return;
            }

            var menu = CreateGlobalSearchHiDpiMenu(BtnGlobalFilterSender);
            var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

            // "Anyone" option to clear filter
            var anyoneItem = new MenuItem { Header = "Anyone" };
            if (itemStyle is not null)
            {
                anyoneItem.Style = itemStyle;
            }
            // "Anyone" clears the sender filter and is always the first item; the separator
            // follows only when there are names to list.
            anyoneItem.Click += (_, _) =>
            {
                _globalSearchSenderFilter = null;
                UpdateGlobalSearchFilterBarUi();
                _ = RefreshGlobalSearchResultsAsync();
            };
            menu.Items.Add(anyoneItem);
            
            if (names.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            // Only the first 30 names are offered, so with 45 senders, names 31 to 45 get no item.
            // Each lambda captures its own loop variable, so every item sets its own name.
            foreach (var name in names.Take(30)) // Limit up to 30 participants
            {
                var item = new MenuItem { Header = name };
                if (itemStyle is not null)
                {
                    item.Style = itemStyle;
                }
                item.Click += (_, _) =>
                {
                    _globalSearchSenderFilter = name;
                    UpdateGlobalSearchFilterBarUi();
                    _ = RefreshGlobalSearchResultsAsync();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void BtnGlobalFilterDate_Click(object sender, RoutedEventArgs e)
        {
            // The pill toggles: a second click while the popup it opened is showing just closes
            // it.
            if (PopupTelegramCalendar.IsOpen && _calendarPopupFromGlobalSearch)
            {
                PopupTelegramCalendar.IsOpen = false;
                return;
            }
            // Otherwise the calendar opens in single-date mode, preselected on the chosen date or
            // today. It is flagged as coming from global search so CloseGlobalSearchPanel may
            // close it.
            OpenTelegramCalendarPopup(BtnGlobalFilterDate, _selectedGlobalSearchDate ?? DateTime.Now.Date, _selectedGlobalSearchDate ?? DateTime.Now.Date, isSearchFilterMode: true, isGlobalSearchFilterMode: true);
        }

        /// <summary>
        /// Both date fields are cleared: _selectedGlobalSearchDate drives the pill, and
        /// _globalSearchDateBeforeMs is the bound passed to the searches.
        /// </summary>
        private void BtnGlobalResetFilters_Click(object sender, RoutedEventArgs e)
        {
            _globalSearchProjectFilter = null;
            _globalSearchSenderFilter = null;
            _selectedGlobalSearchDate = null;
            _globalSearchDateBeforeMs = null;
            UpdateGlobalSearchFilterBarUi();
            _ = RefreshGlobalSearchResultsAsync();
        }

        /// <summary>
        /// While the drawer is open, each text change restarts the global refresh, with a 50 ms
        /// local delay for non-blank text and none for blank text, so clearing the box refreshes at
        /// once. When the drawer is closed, the text goes to the session's dialog filter under its
        /// current kind.
        /// </summary>
        private void TxtSearchQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isGlobalSearchOpen)
            {
                _ = RefreshGlobalSearchResultsAsync(localDebounceMs: string.IsNullOrWhiteSpace(TxtSearchQuery.Text) ? 0 : 50);
            }
            else
            {
                _session.SetFilter(_session.ActiveFilter, TxtSearchQuery.Text);
            }
        }

        /// <summary>
        /// Detaches the field before cancelling, so a run that finishes later no longer finds its
        /// own source in _globalSearchCts. Cancel comes before dispose so awaiting steps observe
        /// cancellation, and exceptions from either are ignored. With no source, it does nothing.
        /// </summary>
        private void CancelAndDisposeGlobalSearchCts()
        {
            var oldCts = _globalSearchCts;
            _globalSearchCts = null;
            if (oldCts is null)
            {
                return;
            }

            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }

        /// <summary>
        /// Same detach, cancel and dispose sequence for the jump token source.
        /// </summary>
        private void CancelAndDisposeGlobalSearchJumpCts()
        {
            var oldCts = _globalSearchJumpCts;
            _globalSearchJumpCts = null;
            if (oldCts is null)
            {
                return;
            }

            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }

        /// <summary>
        /// The indeterminate animation is switched off together with hiding, so a hidden bar does
        /// not keep animating.
        /// </summary>
        private void SetGlobalSearchLoadingIndicator(bool isLoading)
        {
            if (PrgGlobalSearchLoading is null) return;
            PrgGlobalSearchLoading.IsIndeterminate = isLoading;
            PrgGlobalSearchLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Loads up to 8 recent chat dialogs and 8 global recent searches in parallel and swaps
        /// them into the bound collections. Any failure, cancellation included, is swallowed, so
        /// the collections keep what they held before.
        /// </summary>
        private async Task LoadGlobalDiscoveryStateAsync(CancellationToken ct = default)
        {
            try
            {
                var chatsTask = _session.GetRecentChatDialogsAsync(maxCount: 8, ct: ct);
                var recentsTask = _session.LoadRecentSearchesAsync(scope: "global", limit: 8, ct: ct);

                // ConfigureAwait(true) resumes on the dispatcher, which the collection updates and
                // visibility changes below require.
                await Task.WhenAll(chatsTask, recentsTask).ConfigureAwait(true);

                // A cancelled run or a closed drawer discards the loaded lists and leaves the
                // collections unchanged.
                if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;

                _globalRecentChats.ReplaceRange(chatsTask.Result);
                _globalRecentSearches.ReplaceRange(recentsTask.Result);

                // Each header is shown only when its list has at least one entry.
                if (TxtGlobalRecentChatsHdr is not null)
                    TxtGlobalRecentChatsHdr.Visibility = _globalRecentChats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (PnlGlobalRecentSearchesHdr is not null)
                    PnlGlobalRecentSearchesHdr.Visibility = _globalRecentSearches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* Silent */ }
        }

        /// <summary>
        /// The row's Tag carries the dialog. The drawer is closed before navigating, which cancels
        /// pending searches and restores the dialog list that the selection sync then updates.
        /// </summary>
        internal void GlobalRecentChat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: DiscussDialogItem dlg }) return;
            e.Handled = true;
            RunUiAsync(async () =>
            {
                // Tutup panel search, lalu arahkan otomatis ke proyek/topik tersebut
                CloseGlobalSearchPanel();
                await NavigateToDialogAcrossProjectsAsync(dlg);
                SyncDialogListSelection();
                UpdateHeaderFromSession();
            }, "GlobalRecentChat_MouseLeftButtonUp");
        }

        /// <summary>
        /// Reusing a recent query only sets the text; the resulting TextChanged starts the refresh
        /// with the 50 ms delay. The caret moves to the end, and blank entries are ignored.
        /// </summary>
        internal void GlobalRecentSearchRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: RecentSearchEntry entry }) return;
            if (string.IsNullOrWhiteSpace(entry.QueryText)) return;

            TxtSearchQuery.Text = entry.QueryText;
            TxtSearchQuery.CaretIndex = entry.QueryText.Length;
            TxtSearchQuery.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// The entry is removed from the list at once, and the session deletes it without being
        /// awaited.
        /// </summary>
        internal void BtnGlobalDeleteRecent_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: RecentSearchEntry entry }) return;

            _globalRecentSearches.Remove(entry);
            _ = _session.DeleteRecentSearchAsync(entry.Id);

            // When both lists are now empty, a refresh replaces the empty recent panel. The
            // discovery branch needs at least one entry, so it falls through to the local listing.
            if (_globalRecentSearches.Count == 0 && _globalRecentChats.Count == 0)
            {
                _ = RefreshGlobalSearchResultsAsync();
            }
            else
            {
                if (PnlGlobalRecentSearchesHdr is not null)
                    PnlGlobalRecentSearchesHdr.Visibility = _globalRecentSearches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clears the list and header immediately and clears the stored global searches without
        /// awaiting. It refreshes only when no recent chats remain to fill the panel.
        /// </summary>
        private void BtnGlobalClearRecent_Click(object sender, RoutedEventArgs e)
        {
            _globalRecentSearches.Clear();
            if (PnlGlobalRecentSearchesHdr is not null)
                PnlGlobalRecentSearchesHdr.Visibility = Visibility.Collapsed;

            _ = _session.ClearRecentSearchesAsync(scope: "global");

            if (_globalRecentChats.Count == 0)
                _ = RefreshGlobalSearchResultsAsync();
        }

        /// <summary>
        /// Each call owns a new token source stored in _globalSearchCts and cancels the previous
        /// one, so only the latest call reaches the UI; every await is followed by a check of the
        /// token and the open flag. Filters are copied first so later field changes do not mix into
        /// this run.
        /// </summary>
        private async Task RefreshGlobalSearchResultsAsync(int localDebounceMs = 0)
        {
            if (!_isGlobalSearchOpen) return;

            // Kunci state awal di thread UI untuk filter/scope hasil search yang flicker/battle-safe.
            CancelAndDisposeGlobalSearchCts();
            var cts = new CancellationTokenSource();
            _globalSearchCts = cts;
            var ct = cts.Token;

            var query = TxtSearchQuery.Text ?? string.Empty;
            var tab = _activeGlobalSearchTab;
            var projectFile = _globalSearchProjectFilter;
            var senderFilter = _globalSearchSenderFilter;
            var beforeMs = _globalSearchDateBeforeMs;

            // Discovery means the Chats tab with no query and no project, sender or date filter.
            var isDiscovering = tab == GlobalSearchTabKind.Chats
                && string.IsNullOrWhiteSpace(query)
                && string.IsNullOrWhiteSpace(projectFile)
                && string.IsNullOrWhiteSpace(senderFilter)
                && !beforeMs.HasValue;

            try
            {
                // If discovery finds recent chats or searches, paging and results are reset, the
                // results list and empty panel hidden, and the recent panel shown. With nothing
                // recent, it falls through to an ordinary local search so the list is not left
                // empty.
                if (isDiscovering)
                {
                    await LoadGlobalDiscoveryStateAsync(ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;

                    // Hanya sembunyikan hasil pencarian jika riwayat pencarian atau dialog terakhir benar-benar ada isinya.
                    if (_globalRecentChats.Count > 0 || _globalRecentSearches.Count > 0)
                    {
                        // Reset state pagination dan hasil pencarian lama
                        _globalSearchHasMore = false;
                        _globalSearchNextBeforeMs = null;
                        _globalSearchNextBeforeId = null;
                        _globalSearchTotalEstimate = 0;
                        _globalSearchAccumulatedItems.Clear();
                        _globalSearchResults.Clear();

                        LstGlobalSearchResults.Visibility = Visibility.Collapsed;
                        PnlGlobalSearchEmpty.Visibility = Visibility.Collapsed;
                        if (PnlGlobalSearchLoadMore is not null)
                            PnlGlobalSearchLoadMore.Visibility = Visibility.Collapsed;
                        if (PnlGlobalSearchRecent is not null)
                            PnlGlobalSearchRecent.Visibility = Visibility.Visible;
                        return;
                    }
                }

                // The local delay comes after the discovery check, so blank-query discovery is
                // never delayed. A newer text change cancels the delay and ends this run.
                if (localDebounceMs > 0)
                {
                    await Task.Delay(localDebounceMs, ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;
                }

                if (PnlGlobalSearchRecent is not null)
                    PnlGlobalSearchRecent.Visibility = Visibility.Collapsed;
                LstGlobalSearchResults.Visibility = Visibility.Visible;

                // 1. Langkah cepat: Jalankan pencarian lokal menggunakan helper BuildLocalGlobalSearchPageAsync
                var localPage = await _session.BuildLocalGlobalSearchPageAsync(
                    query, tab, projectFile, senderFilter, beforeMs, null, ct).ConfigureAwait(true);

                if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;

                // Local results replace the list while the remote search still runs, and the paging cursor is
                // cleared, so load-more state cannot carry over from an earlier query. Only the
                // estimate comes from the local page.
                _globalSearchHasMore = false;
                _globalSearchNextBeforeMs = null;
                _globalSearchNextBeforeId = null;
                _globalSearchTotalEstimate = localPage.TotalEstimate;

                ApplyGlobalSearchItemsOnUi(localPage.Items, query, tab, isSearchingRemote: true);

                // The project filter is left out here. With the Chats tab, no query, no sender and
                // no date, only the local list is shown even when a project is chosen, and the
                // empty panel appears when it has no rows.
                var hasSpecificSearchIntent = tab != GlobalSearchTabKind.Chats
                    || !string.IsNullOrWhiteSpace(query)
                    || !string.IsNullOrWhiteSpace(senderFilter)
                    || beforeMs.HasValue;

                if (!hasSpecificSearchIntent)
                {
                    PnlGlobalSearchEmpty.Visibility = _globalSearchResults.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (PnlGlobalSearchLoadMore is not null)
                        PnlGlobalSearchLoadMore.Visibility = Visibility.Collapsed;
                    return;
                }

                // 2. Side-by-side: Tahan global server search sebentar (140ms) agar pengetikan lokal terasa menyalip/instan.
                var serverDebounceMs = localDebounceMs > 0 ? 140 : 0;
                // The server call waits another 140 ms only when the refresh came from typed text
                // with a non-zero local delay. Typing "ab" quickly shows local rows 50 ms after
                // the last keystroke and contacts the server 190 ms after it; any keystroke in
                // between cancels this run.
                if (serverDebounceMs > 0)
                {
                    await Task.Delay(serverDebounceMs, ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;
                }

                // 3. Tampilkan loading-kecil di drawer (PrgGlobalSearchLoading) tanpa overlay layar penuh
                SetGlobalSearchLoadingIndicator(true);

                // The server page receives the local items with the same filters, no cursor and a
                // page size of 40. Its HasMore flag and next cursor become the paging state, and
                // its items are appended with reset: false.
                var serverPage = await _session.SearchGlobalServerPageAsync(
                    query, tab, localPage.Items, projectFile, senderFilter, beforeMs, null, pageSize: 40, ct).ConfigureAwait(true);

                if (ct.IsCancellationRequested || !_isGlobalSearchOpen) return;

                _globalSearchHasMore = serverPage.HasMore;
                _globalSearchNextBeforeMs = serverPage.NextBeforeMs;
                _globalSearchNextBeforeId = serverPage.NextBeforeId;
                _globalSearchTotalEstimate = serverPage.TotalEstimate;

                ApplyGlobalSearchItemsOnUi(serverPage.Items, query, tab, isSearchingRemote: false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.SidebarAndDialogs", "RefreshGlobalSearchResultsAsync", ex);
                if (!ct.IsCancellationRequested && _isGlobalSearchOpen)
                {
                    ShowChatToast(ex.Message, isError: true);
                }
            }
            finally
            {
                // Errors are logged and shown as a toast, and the list already shown stays. The
                // indicator is hidden only when this run is still current or the drawer is closed; a
                // run replaced by a newer one leaves the indicator to that run. The source is not
                // disposed here; the next call or CloseGlobalSearchPanel disposes it.
                if (ReferenceEquals(_globalSearchCts, cts) || !_isGlobalSearchOpen)
                {
                    SetGlobalSearchLoadingIndicator(false);
                }
            }
        }
    }
}
