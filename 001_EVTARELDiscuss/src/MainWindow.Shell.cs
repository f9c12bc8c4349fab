/*
 * Keeps the sidebar filter bar's sliding indicator and button styles matched to the active filter,
 * and holds state for sidebar transitions and the root scroll restore. Loaded and size-change
 * handlers re-measure without animation. The sync method picks the active button, slides the
 * indicator to its position and size, and restyles the buttons only when the active button
 * changes. A re-entrancy flag, together with the last position, width and button kept between
 * calls, stops repeated size ticks from restarting animations. A sidebar snapshot is held pending
 * for a navigation transition, and a saved root scroll offset is restored only once the root
 * sidebar list has items.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Forms = System.Windows.Forms;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        private void FilterPillsTrack_Loaded(object sender, RoutedEventArgs e)
        {
            SyncFilterActivePillIndicator(animate: false);
        }

        private void FilterPillsTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncFilterActivePillIndicator(animate: false);
        }

        private void FilterSegmentButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes of the currently active button move the indicator; other buttons
            // resizing are ignored.
            if (e.WidthChanged && ReferenceEquals(sender, ResolveActiveFilterButton(_session?.ActiveFilter ?? DialogFilterKind.All)))
                SyncFilterActivePillIndicator(animate: false);
        }

        /// <summary>
        /// The People button wins whenever it is the current active button and visible, whatever
        /// the kind. Projects, Direct and Tasks fall back to All when hidden, and Unread is
        /// returned whether visible or not. For example, kind Tasks with the Tasks button hidden
        /// gives All.
        /// </summary>
        private Button ResolveActiveFilterButton(DialogFilterKind kind)
        {
            if (ReferenceEquals(_activeFilterButton, BtnFilterPeople) && BtnFilterPeople?.Visibility == Visibility.Visible)
                return BtnFilterPeople;
            return kind switch
            {
                DialogFilterKind.Projects when BtnFilterProjects?.Visibility == Visibility.Visible => BtnFilterProjects,
                DialogFilterKind.Direct when BtnFilterDirect?.Visibility == Visibility.Visible => BtnFilterDirect,
                DialogFilterKind.Tasks when BtnFilterTasks?.Visibility == Visibility.Visible => BtnFilterTasks,
                DialogFilterKind.Unread => BtnFilterUnread,
                _ => BtnFilterAll
            };
        }

        internal void SyncFilterActivePillIndicator(bool animate, DialogFilterKind? kindOverride = null)
        {
            // Nested calls are ignored, for example a style change that resizes a button and
            // raises SizeChanged while a sync is still running.
            if (_isSyncingFilterPillIndicator || BtnFilterAll is null || BtnFilterTasks is null || BtnFilterPeople is null || BtnFilterUnread is null)
                return;

            _isSyncingFilterPillIndicator = true;
            try
            {
                // kindOverride, when given, replaces the session's active filter; with neither,
                // All is used.
                var kind = kindOverride ?? _session?.ActiveFilter ?? DialogFilterKind.All;
                var active = ResolveActiveFilterButton(kind);

                // Measured/animated indicator doesn't depend on which button carries the Style. Drive it
                // first so the bullet tracks the selected pill even if a button's IsVisible is still
                // settling (e.g. right after Loaded, before ApplySidebarUiState re-applies Visibility).
                if (FilterPillsTrack is not null
                    && FilterActivePillIndicator is not null
                    && FilterActivePillTransform is not null
                    && FilterPillsTrack.IsLoaded
                    && FilterPillsTrack.ActualWidth > 0
                    && active.ActualWidth > 0
                    && active.ActualHeight > 0)
                {
                    // The active button's top-left corner in the track's coordinates is where the
                    // indicator is placed.
                    var pt = active.TranslatePoint(new Point(0, 0), FilterPillsTrack);

                    // The indicator moves when asked to animate, on the first sliding pass, when
                    // the button changed, when there is no previous position, or when position or
                    // width shifted by 0.25 px or more. For example, last X 40.0 and new X 40.2
                    // skips the move.
                    if (animate || !_lastFilterPillWasSlide || !ReferenceEquals(_lastActiveFilterPillButton, active)
                        || double.IsNaN(_lastFilterPillX)
                        || Math.Abs(_lastFilterPillX - pt.X) >= 0.25
                        || Math.Abs(_lastFilterPillW - active.ActualWidth) >= 0.25)
                    {
                        DiscussMotionHelper.AnimateSlidingPill(
                            FilterActivePillIndicator,
                            FilterActivePillTransform,
                            pt.X,
                            pt.Y,
                            active.ActualWidth,
                            active.ActualHeight,
                            animate);

                        _lastFilterPillX = pt.X;
                        _lastFilterPillW = active.ActualWidth;
                    }

                    // Only repaint pill fills when selection changes (or first measure). Re-applying every
                    // width tick restarts ColorAnimations and causes visible jank on the pill bar.
                    if (animate || !_lastFilterPillWasSlide || !ReferenceEquals(_lastActiveFilterPillButton, active))
                    {
                        // Each style falls back to a general pill style when the sidebar segment
                        // style is missing; a style that is not found is simply not applied.
                        var segmentInactiveStyle = TryFindResource("SidebarFilterSegmentButtonStyle") as Style
                                                   ?? TryFindResource("PillButtonStyle") as Style;
                        var segmentActiveStyle = TryFindResource("SidebarFilterSegmentActiveStyle") as Style
                                                 ?? TryFindResource("BluePillButtonStyle") as Style;
                        ApplySegmentButtonStyle(BtnFilterAll, ReferenceEquals(active, BtnFilterAll) ? segmentActiveStyle : segmentInactiveStyle);
                        if (BtnFilterProjects is not null)
                            ApplySegmentButtonStyle(BtnFilterProjects, ReferenceEquals(active, BtnFilterProjects) ? segmentActiveStyle : segmentInactiveStyle);
                        if (BtnFilterDirect is not null)
                            ApplySegmentButtonStyle(BtnFilterDirect, ReferenceEquals(active, BtnFilterDirect) ? segmentActiveStyle : segmentInactiveStyle);
                        ApplySegmentButtonStyle(BtnFilterTasks, ReferenceEquals(active, BtnFilterTasks) ? segmentActiveStyle : segmentInactiveStyle);
                        ApplySegmentButtonStyle(BtnFilterPeople, ReferenceEquals(active, BtnFilterPeople) ? segmentActiveStyle : segmentInactiveStyle);
                        ApplySegmentButtonStyle(BtnFilterUnread, ReferenceEquals(active, BtnFilterUnread) ? segmentActiveStyle : segmentInactiveStyle);
                    }

                    // Recorded after any restyle, so the next call can tell whether the active
                    // button changed.
                    _lastFilterPillWasSlide = true;
                    _lastActiveFilterPillButton = active;
                }
                else
                {
                    // When the track or button cannot be measured, the indicator is hidden. The
                    // remembered position and width become NaN, so the next measurable call always
                    // moves the indicator and restyles the buttons.
                    if (FilterActivePillIndicator is not null)
                        FilterActivePillIndicator.Visibility = Visibility.Collapsed;
                    _lastFilterPillWasSlide = false;
                    _lastFilterPillX = double.NaN;
                    _lastFilterPillW = double.NaN;
                    _lastActiveFilterPillButton = active;

                    var segmentInactiveStyle = TryFindResource("SidebarFilterSegmentButtonStyle") as Style
                                               ?? TryFindResource("PillButtonStyle") as Style;
                    // On this path the active button gets BluePillButtonStyle directly, not the
                    // segment active style.
                    var segmentActiveStyle = TryFindResource("BluePillButtonStyle") as Style;
                    ApplySegmentButtonStyle(BtnFilterAll, ReferenceEquals(active, BtnFilterAll) ? segmentActiveStyle : segmentInactiveStyle);
                    if (BtnFilterProjects is not null)
                        ApplySegmentButtonStyle(BtnFilterProjects, ReferenceEquals(active, BtnFilterProjects) ? segmentActiveStyle : segmentInactiveStyle);
                    if (BtnFilterDirect is not null)
                        ApplySegmentButtonStyle(BtnFilterDirect, ReferenceEquals(active, BtnFilterDirect) ? segmentActiveStyle : segmentInactiveStyle);
                    ApplySegmentButtonStyle(BtnFilterTasks, ReferenceEquals(active, BtnFilterTasks) ? segmentActiveStyle : segmentInactiveStyle);
                    ApplySegmentButtonStyle(BtnFilterPeople, ReferenceEquals(active, BtnFilterPeople) ? segmentActiveStyle : segmentInactiveStyle);
                    ApplySegmentButtonStyle(BtnFilterUnread, ReferenceEquals(active, BtnFilterUnread) ? segmentActiveStyle : segmentInactiveStyle);
                }
            }
            finally
            {
                _isSyncingFilterPillIndicator = false;
            }
        }

        /// <summary>
        /// Null styles are skipped, and a style the button already has is not assigned again, so
        /// its animations are not restarted.
        /// </summary>
        private static void ApplySegmentButtonStyle(Button button, Style style)
        {
            if (style is not null && !ReferenceEquals(button.Style, style))
                button.Style = style;
        }

        private void PrepareSidebarNavigationTransition()
        {
            // Takes a snapshot of the sidebar region and keeps it as pending until the transition
            // state is cleared.
            var (bitmap, width, height) = DiscussMotionHelper.CaptureSidebarRegionSnapshot(
                SidebarContentGrid,
                PnlProjectSelectorBar,
                PnlSidebarUpdateBar);
            _pendingSidebarTransitionBitmap = bitmap;
            _pendingSidebarTransitionWidth = width;
            _pendingSidebarTransitionHeight = height;
            _hasPendingSidebarTransition = true;
        }

        /// <summary>
        /// Resets every pending transition field and clears the snapshot overlay image, so a later
        /// navigation starts with no stale snapshot.
        /// </summary>
        internal void ClearSidebarNavigationTransitionState()
        {
            _pendingSidebarTransitionBitmap = null;
            _pendingSidebarTransitionWidth = 0d;
            _pendingSidebarTransitionHeight = 0d;
            _hasPendingSidebarTransition = false;
            DiscussMotionHelper.ClearSnapshotOverlay(ImgSidebarTransitionSnapshot);
        }

        internal void RestorePendingRootScrollOffsetIfReady()
        {
            // A one-shot restore. The flag is cleared only once every condition below holds, so
            // earlier calls leave it set and a later call can try again.
            if (!_pendingRestoreRootScrollOffset)
                return;
            if (_session is null || _session.IsInProjectScope)
                return;
            // Wait for the sidebar list to be populated before restoring the scroll offset. Otherwise the
            // ScrollViewer is asked to position into a still-empty content tree and reports
            // ScrollableHeight=0, dropping the user back at the top after a project-root round trip.
            if (_session.SidebarItems.Count == 0)
                return;

            _pendingRestoreRootScrollOffset = false;
            // The offset is read now and applied later.
            var targetOffset = _savedRootMemento.ScrollOffset;
            // Deferred to Loaded priority. The callback checks closing and project scope again,
            // because either can change before it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_allowClose || _session is null || _session.IsInProjectScope)
                    return;
                SetDialogsVerticalScrollOffset(targetOffset);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        internal void BtnToggleQuietProjects_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble further; with no session it does nothing
            // else.
            e.Handled = true;
            _session?.ToggleQuietProjectsExpanded();
        }
    }
}
