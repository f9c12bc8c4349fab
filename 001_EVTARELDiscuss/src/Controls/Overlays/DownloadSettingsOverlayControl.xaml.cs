/*
 * Hosts the preferences panel and adapts its layout to the width it is given.
 * ApplyResponsiveLayout turns a width into a set of breakpoint decisions and moves the two section
 * columns and the dense control clusters to match; it runs on Loaded and whenever the
 * ScrollViewer's width changes. PrepareFirstLayout collapses later header/body pairs into a queue,
 * and RevealDeferredSectionsAsync shows them again one pair per background dispatcher pass while
 * the supplied isOpen callback returns true. PrepareFirstLayout must run before a reveal has
 * anything to show. Every UI event handler passes its sender and arguments to Host unchanged and
 * does nothing while Host is null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Settings overlay surface extracted from MainWindow.xaml. The full preferences
    /// panel (appearance, scaling, downloads, app lock, templates, workspaces, etc.) moves
    /// here in one contiguous block so <see cref="MainWindow"/> stops owning hundreds
    /// of settings controls. Event handlers and refresh logic stay on MainWindow; XAML
    /// forwards through <see cref="Host"/>.
    /// </summary>
    public partial class DownloadSettingsOverlayControl : UserControl
    {
    /// <summary>
    /// Single breakpoint shared by PrepareFirstLayout and ApplyResponsiveLayout, so section
    /// deferral and column layout agree. Widths of 960 or more give two columns.
    /// </summary>
    private const double TwoColumnWidth = 960.0;
    /// <summary>
    /// Set on the first PrepareFirstLayout call. Later calls return early even if the width
    /// differs, so sections are queued only once per instance.
    /// </summary>
    private bool _preparedFirstLayout;
    /// <summary>
    /// The most recent reveal run. Keeping it lets overlapping reveal requests share one loop
    /// instead of starting a second loop that dequeues from the same queue.
    /// </summary>
    private Task? _revealTask;
    /// <summary>
    /// Every decision ApplyResponsiveLayout derives from a width. It stays null until the first
    /// apply, so the first valid width always applies, and nullable tuple equality compares the
    /// members one by one after that.
    /// </summary>
    private (bool TwoColumn, int GridColumns, bool StackScaleCluster, bool StackTintCluster,
        bool StackStyleSegment, bool StackDownloadActions)? _lastResponsiveKey;

    /// <summary>Hosting window — assigned by MainWindow before activation.</summary>
    internal MainWindow? Host { get; set; }

    /// <summary>
    /// Incremented only when the breakpoint key changes, not on every call, so a test can check
    /// that widths within the same band cause no re-layout.
    /// </summary>
    internal int ResponsiveLayoutApplyCountForTests { get; private set; }

    /// <summary>
    /// Column count for the appearance preset UniformGrid, which binds to it through a
    /// RelativeSource to this UserControl. The default is 6 and ApplyResponsiveLayout sets it to 6
    /// or 3.
    /// </summary>
    public int PresetGridColumns
    {
        get => (int)GetValue(PresetGridColumnsProperty);
        set => SetValue(PresetGridColumnsProperty, value);
    }

    /// <summary>
    /// Row count for the same preset grid. The default is 1, and ApplyResponsiveLayout sets 2
    /// whenever columns drop to 3.
    /// </summary>
    public int PresetGridRows
    {
        get => (int)GetValue(PresetGridRowsProperty);
        set => SetValue(PresetGridRowsProperty, value);
    }

        public static readonly DependencyProperty PresetGridColumnsProperty =
            DependencyProperty.Register(nameof(PresetGridColumns), typeof(int), typeof(DownloadSettingsOverlayControl), new PropertyMetadata(6));

        public static readonly DependencyProperty PresetGridRowsProperty =
            DependencyProperty.Register(nameof(PresetGridRows), typeof(int), typeof(DownloadSettingsOverlayControl), new PropertyMetadata(1));

        /// <summary>
        /// Collapsed pairs in document order: the appearance column's pairs first, then the right
        /// column's. Dequeuing therefore reveals the panel from the top down.
        /// </summary>
        private readonly Queue<(UIElement Header, UIElement Body)> _deferredSections = new();

        public DownloadSettingsOverlayControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Collapses the header/body pairs after the first section of the appearance column, and
        /// the pairs of the right-side column (after its first section in two-column mode, all of
        /// them otherwise), so the initial Preferences activation paints only the leading sections.
        /// Runs once; <see cref="RevealDeferredSectionsAsync"/> restores the items in order.
        /// </summary>
        internal void PrepareFirstLayout(double availableWidth)
        {
            // Makes repeat calls harmless; only the first call's width decides which right-column
            // pairs are deferred.
            if (_preparedFirstLayout)
            {
                return;
            }

            _preparedFirstLayout = true;
            // Index 1 keeps the first pair (the APPEARANCE header and its card) visible and defers
            // MESSAGING and AUDIO.
            DeferSections(PnlPrefSectionAppearance, 1);
            // In two-column mode the right column sits beside the appearance column, so its first
            // pair stays visible. In one column it sits below, so all of its pairs wait. For
            // example, a width of 1000 keeps DOWNLOADS visible, while 900 defers it too.
            DeferSections(
                PnlPrefSectionRightGroup,
                availableWidth >= TwoColumnWidth ? 1 : 0);
        }

        /// <summary>
        /// Treats even-indexed children as headers and the next child as their body.
        /// firstSectionToDefer * 2 skips the leading pairs, and i + 1 &lt; Count leaves a trailing
        /// unpaired child visible. For example, with 6 children and firstSectionToDefer 1, indexes
        /// 2/3 and 4/5 are collapsed and queued in that order.
        /// </summary>
        private void DeferSections(StackPanel column, int firstSectionToDefer)
        {
            for (var i = firstSectionToDefer * 2; i + 1 < column.Children.Count; i += 2)
            {
                var header = column.Children[i];
                var body = column.Children[i + 1];
                header.Visibility = Visibility.Collapsed;
                body.Visibility = Visibility.Collapsed;
                _deferredSections.Enqueue((header, body));
            }
        }

        /// <summary>
        /// Returns the running task while a reveal is in progress. If the last run has completed,
        /// including one that stopped early because the panel closed, it starts a new run that
        /// resumes from whatever pairs are still queued.
        /// </summary>
        internal Task RevealDeferredSectionsAsync(Func<bool> isOpen)
        {
            var revealTask = _revealTask;
            if (revealTask == null || revealTask.IsCompleted)
            {
                _revealTask = revealTask = RevealSectionsAsync(isOpen);
                return revealTask;
            }

            return _revealTask;
        }

        /// <summary>
        /// Shows one header/body pair per loop so layout, rendering and input run between sections.
        /// When the queue is empty the method completes immediately without yielding.
        /// </summary>
        private async Task RevealSectionsAsync(Func<bool> isOpen)
        {
            while (_deferredSections.Count > 0)
            {
                // Yields at Background priority even before the first pair, so the leading
                // sections render before any deferred one becomes visible.
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Checked after the yield, because the panel may have closed while waiting.
                // Returning before Dequeue leaves the remaining pairs collapsed and queued for the
                // next reveal call.
                if (!isOpen())
                {
                    return;
                }

                var (header, body) = _deferredSections.Dequeue();
                header.Visibility = Visibility.Visible;
                body.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Prefers the ScrollViewer's width because that is the element whose SizeChanged drives
        /// later updates. If the ScrollViewer is null, the lifted comparison is false and the
        /// control's own width is used. A width of 0 means the control has not been measured yet,
        /// so nothing is applied.
        /// </summary>
        private void DownloadSettingsOverlayControl_Loaded(object sender, RoutedEventArgs e)
        {
            var w = ScrollDownloadSettings?.ActualWidth > 0
                ? ScrollDownloadSettings.ActualWidth
                : ActualWidth;
            if (w > 0)
            {
                ApplyResponsiveLayout(w);
            }
        }

        /// <summary>
        /// Height-only changes are ignored, such as content growing as deferred sections appear.
        /// Only a positive new width can change the layout.
        /// </summary>
        private void ScrollDownloadSettings_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged || e.NewSize.Width <= 0)
            {
                return;
            }

            ApplyResponsiveLayout(e.NewSize.Width);
        }

        /// <summary>
        /// Width breakpoints for the whole Preferences surface. Wide windows get
        /// two column decks; narrow windows remain one complete scrolling column.
        /// Dense cluster rows (UI scale controls, tint cluster, segments, folder actions)
        /// reflow to avoid horizontal squeeze at intermediate widths.
        /// </summary>
        internal void ApplyResponsiveLayout(double availableWidth)
        {
            // NaN, infinity, zero and negative widths would produce meaningless column widths, so
            // the call returns without touching the cached key.
            if (availableWidth <= 0 || double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
            {
                return;
            }

            // Subtracts 36, the 18 + 18 horizontal margin of GridPrefResponsiveRoot. Results are
            // floored at 360, so very narrow widths behave like a 396 width.
            var insetW = Math.Max(360, availableWidth - 36);
            var twoColumnRail = availableWidth >= TwoColumnWidth;
            // Width of one section column. Two-column mode caps the inset at 1360, removes the 16
            // gap and halves the rest. One column caps it at 780. For example, 1200 gives (1164 -
            // 16) / 2 = 574, 960 gives 454, and 800 gives 764.
            var railW = twoColumnRail
                ? (Math.Min(insetW, 1360) - 16) / 2
                : Math.Min(insetW, 780);
            // A column of 580 or more fits all six preset columns in one row; otherwise presets
            // use 3 columns over 2 rows. In the examples above, 764 gives 6 columns while 574 and
            // 454 give 3.
            var gridColumns = railW >= 580 ? 6 : 3;
            var gridRows = gridColumns == 6 ? 1 : 2;
            // Each cluster drops under its label below its own threshold. As the rail narrows, the
            // tint cluster stacks first (under 520), then the scale cluster (under 510), then the
            // two segments (under 480), then the download actions (under 470). At 574 nothing
            // stacks; at 454 everything does.
            var stackScaleCluster = railW < 510;
            var stackTintCluster = railW < 520;
            var stackStyleSegment = railW < 480;
            var stackDownloadActions = railW < 470;

            // Bundles every decision so a resize that changes none of them costs only this
            // comparison.
            var key = (
                twoColumnRail,
                gridColumns,
                stackScaleCluster,
                stackTintCluster,
                stackStyleSegment,
                stackDownloadActions);
            // Returns for a width inside the same band as the last applied one, skipping all
            // property writes below.
            if (_lastResponsiveKey == key)
            {
                return;
            }

            _lastResponsiveKey = key;
            ResponsiveLayoutApplyCountForTests++;

            // The null checks cover the named elements. MaxWidth matches the 1360 and 780 caps
            // used for railW, so the computed rail width fits the real columns.
            if (GridPrefResponsiveRoot != null)
            {
                GridPrefResponsiveRoot.MaxWidth = twoColumnRail ? 1360 : 780;
                // The 16-pixel gap equals the 16 subtracted in railW. A zero-pixel right column
                // hides that column in single-column mode.
                ColPrefGap.Width = new GridLength(twoColumnRail ? 16 : 0, GridUnitType.Pixel);
                ColPrefRight.Width = twoColumnRail
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(0, GridUnitType.Pixel);
            }

            // Two columns put the right group at row 0, column 2 beside the appearance column; one
            // column puts it at row 1, column 0, directly below.
            if (PnlPrefSectionRightGroup != null)
            {
                Grid.SetRow(PnlPrefSectionRightGroup, twoColumnRail ? 0 : 1);
                Grid.SetColumn(PnlPrefSectionRightGroup, twoColumnRail ? 2 : 0);
            }

            // With no top margin in two-column mode, the DOWNLOADS header lines up with the
            // APPEARANCE header, whose margin also has a 0 top. Below the appearance column it
            // keeps the 12 top gap used by the other section headers.
            if (TxtPrefDownloadsHeader != null)
            {
                TxtPrefDownloadsHeader.Margin = twoColumnRail
                    ? new Thickness(10, 0, 0, 5)
                    : new Thickness(10, 12, 0, 5);
            }

            // Setting these dependency properties updates the preset UniformGrid through its
            // bindings.
            PresetGridColumns = gridColumns;
            PresetGridRows = gridRows;

            // Each stacked cluster moves to row 1 of its own two-row grid, aligns left and gains a
            // small top gap. The scale cluster starts in column 1 and spans 2, staying under the
            // label and clear of the icon column.
            if (PnlPrefScaleControlsCluster != null)
            {
                Grid.SetRow(PnlPrefScaleControlsCluster, stackScaleCluster ? 1 : 0);
                Grid.SetColumn(PnlPrefScaleControlsCluster, stackScaleCluster ? 1 : 2);
                Grid.SetColumnSpan(PnlPrefScaleControlsCluster, stackScaleCluster ? 2 : 1);
                PnlPrefScaleControlsCluster.HorizontalAlignment = stackScaleCluster
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
                PnlPrefScaleControlsCluster.Margin = stackScaleCluster
                    ? new Thickness(0, 6, 0, 0)
                    : new Thickness(0);
            }

            // The tint cluster spans all three columns when stacked, giving the swatches, hex box
            // and Apply button the full card width.
            if (PnlPrefCustomTintCluster != null)
            {
                Grid.SetRow(PnlPrefCustomTintCluster, stackTintCluster ? 1 : 0);
                Grid.SetColumn(PnlPrefCustomTintCluster, stackTintCluster ? 0 : 2);
                Grid.SetColumnSpan(PnlPrefCustomTintCluster, stackTintCluster ? 3 : 1);
                PnlPrefCustomTintCluster.HorizontalAlignment = stackTintCluster
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
                PnlPrefCustomTintCluster.Margin = stackTintCluster
                    ? new Thickness(0, 7, 0, 0)
                    : new Thickness(0);
            }

            // Unstacked, the right margin of 10 separates the segment from the toggle in column 3.
            // Stacked, it spans columns 1 to 3 on row 1; the toggle stays on row 0, so they do not
            // overlap.
            if (BdrPrefWallpaperStyleSegment != null)
            {
                Grid.SetRow(BdrPrefWallpaperStyleSegment, stackStyleSegment ? 1 : 0);
                Grid.SetColumn(BdrPrefWallpaperStyleSegment, stackStyleSegment ? 1 : 2);
                Grid.SetColumnSpan(BdrPrefWallpaperStyleSegment, stackStyleSegment ? 3 : 1);
                BdrPrefWallpaperStyleSegment.HorizontalAlignment = stackStyleSegment
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
                BdrPrefWallpaperStyleSegment.Margin = stackStyleSegment
                    ? new Thickness(0, 7, 0, 0)
                    : new Thickness(0, 0, 10, 0);
            }

            // Uses the same under-480 threshold as the wallpaper segment, so both segment rows
            // reflow together.
            if (BdrPrefSendActionSegment != null)
            {
                Grid.SetRow(BdrPrefSendActionSegment, stackStyleSegment ? 1 : 0);
                Grid.SetColumn(BdrPrefSendActionSegment, stackStyleSegment ? 1 : 2);
                Grid.SetColumnSpan(BdrPrefSendActionSegment, stackStyleSegment ? 2 : 1);
                BdrPrefSendActionSegment.HorizontalAlignment = stackStyleSegment
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
                BdrPrefSendActionSegment.Margin = stackStyleSegment
                    ? new Thickness(0, 7, 0, 0)
                    : new Thickness(0);
            }

            // The Change, Open and Reset buttons wrap under the folder path when the rail is below
            // 470.
            if (PnlPrefDownloadFolderActions != null)
            {
                Grid.SetRow(PnlPrefDownloadFolderActions, stackDownloadActions ? 1 : 0);
                Grid.SetColumn(PnlPrefDownloadFolderActions, stackDownloadActions ? 1 : 2);
                Grid.SetColumnSpan(PnlPrefDownloadFolderActions, stackDownloadActions ? 2 : 1);
                PnlPrefDownloadFolderActions.HorizontalAlignment = stackDownloadActions
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right;
                PnlPrefDownloadFolderActions.Margin = stackDownloadActions
                    ? new Thickness(0, 6, 0, 0)
                    : new Thickness(0);
            }
        }

        // --- Event forwarders ---

        private void BtnApplyCustomTint_Click(object sender, RoutedEventArgs e)
        {
            // Each forwarder passes the original sender and arguments to the same-named Host
            // method, so a handler there can still read Tag or the control that raised the event.
            // Before Host is assigned, clicks are dropped.
            Host?.BtnApplyCustomTint_Click(sender, e);
        }

        private void BtnBrowseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnBrowseDownloadFolder_Click(sender, e);
        }

        private void BtnClearDownloadCache_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnClearDownloadCache_Click(sender, e);
        }

        private void BtnCloseDownloadSettings_Click(object sender, RoutedEventArgs e)
        {
            // Both the Back and the Close header buttons route through this handler.
            Host?.BtnCloseDownloadSettings_Click(sender, e);
        }

        private void BtnOpenDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnOpenDownloadFolder_Click(sender, e);
        }

        private void BtnPrefDoNotTranslatePill_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefDoNotTranslatePill_Click(sender, e);
        }

        private void BtnPrefResetAutoTranslate_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefResetAutoTranslate_Click(sender, e);
        }

        private void BtnPrefScaleDown_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefScaleDown_Click(sender, e);
        }

        private void BtnPrefScalePreset_Click(object sender, RoutedEventArgs e)
        {
            // All six scale preset buttons share this handler and differ only by their Tag (0.85
            // to 1.5).
            Host?.BtnPrefScalePreset_Click(sender, e);
        }

        private void BtnPrefScaleUp_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefScaleUp_Click(sender, e);
        }

        private void BtnPrefThemeLight_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefThemeLight_Click(sender, e);
        }

        private void BtnPrefThemeNight_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefThemeNight_Click(sender, e);
        }

        private void BtnPrefThemeSystem_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefThemeSystem_Click(sender, e);
        }

        private void BtnPrefTranslateTargetPill_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefTranslateTargetPill_Click(sender, e);
        }

        private void BtnPrefTranslateUpgrade_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefTranslateUpgrade_Click(sender, e);
        }

        private void BtnResetAppearancePreset_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnResetAppearancePreset_Click(sender, e);
        }

        private void BtnResetDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnResetDownloadFolder_Click(sender, e);
        }

        private void BtnResetUiScale_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnResetUiScale_Click(sender, e);
        }

        private void CustomTintSwatch_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.CustomTintSwatch_MouseLeftButtonUp(sender, e);
        }

        private void PnlAskDownloadPathOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlAskDownloadPathOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefAutoStartOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefAutoStartOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefChatWallpaperOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefChatWallpaperOption_MouseLeftButtonUp(sender, e);
        }

        private void BtnPrefWallpaperStyle_Click(object sender, RoutedEventArgs e)
        {
            // The three wallpaper buttons carry Subtle, Standard or Blueprint in Tag and share
            // this handler.
            Host?.BtnPrefWallpaperStyle_Click(sender, e);
        }

        private void BtnPrefSendShortcutMode_Click(object sender, RoutedEventArgs e)
        {
            // The Enter and Ctrl+Enter buttons differ only by their Tag.
            Host?.BtnPrefSendShortcutMode_Click(sender, e);
        }

        private void PnlPrefTranslateEnabledOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefTranslateEnabledOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefWinNotifyOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefWinNotifyOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefSoundscapeOption_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefSoundscapeOption_MouseLeftButtonUp(sender, e);
        }

        private void PresetCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PresetCard_MouseLeftButtonUp(sender, e);
        }

        private void SliderPrefUiScale_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The slider raises DragStarted, DragCompleted, PreviewMouseLeftButtonUp and
            // ValueChanged; all four reach Host separately, so Host can tell a drag from a single
            // click.
            Host?.SliderPrefUiScale_DragCompleted(sender, e);
        }

        private void SliderPrefUiScale_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            Host?.SliderPrefUiScale_DragStarted(sender, e);
        }

        private void SliderPrefUiScale_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.SliderPrefUiScale_PreviewMouseLeftButtonUp(sender, e);
        }

        private void SliderPrefUiScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Host?.SliderPrefUiScale_ValueChanged(sender, e);
        }

        private void TxtPrefCustomHex_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Host?.TxtPrefCustomHex_KeyDown(sender, e);
        }

        private void TxtPrefCustomHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            Host?.TxtPrefCustomHex_TextChanged(sender, e);
        }

        private void CmbPrefAudioInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Host?.CmbPrefAudioInput_SelectionChanged(sender, e);
        }

        private void CmbPrefAudioOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Host?.CmbPrefAudioOutput_SelectionChanged(sender, e);
        }

        private void BtnPrefRefreshAudioDevices_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefRefreshAudioDevices_Click(sender, e);
        }

        private void BtnPrefTestMic_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefTestMic_Click(sender, e);
        }

        private void BtnPrefTestSpeaker_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefTestSpeaker_Click(sender, e);
        }

        private void BtnPrefAutoDownloadCap_Click(object sender, RoutedEventArgs e)
        {
            // The auto-download pills carry a megabyte cap in Tag, with 0 for Off.
            Host?.BtnPrefAutoDownloadCap_Click(sender, e);
        }

        private void BtnPrefCacheLimit_Click(object sender, RoutedEventArgs e)
        {
            // The cache-limit pills carry megabytes in Tag, for example 1024 for the 1 GB button.
            Host?.BtnPrefCacheLimit_Click(sender, e);
        }

        private void BtnPrefAppLockSet_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefAppLockSet_Click(sender, e);
        }

        private void BtnPrefCacheTtl_Click(object sender, RoutedEventArgs e)
        {
            // The cache-age pills carry days in Tag, with 0 for the Forever button.
            Host?.BtnPrefCacheTtl_Click(sender, e);
        }

        private void BtnClearCacheCategory_Click(object sender, RoutedEventArgs e)
        {
            // The Photos, Videos, Docs and Voice clear buttons share this handler, with the
            // category in Tag.
            Host?.BtnClearCacheCategory_Click(sender, e);
        }

        private void BtnPrefSaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Host reads the template command, title and text from the three template text boxes.
            Host?.BtnPrefSaveTemplate_Click(sender, e);
        }

        private void BtnPrefDeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefDeleteTemplate_Click(sender, e);
        }

        private void BtnPrefResetTemplates_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefResetTemplates_Click(sender, e);
        }

        private void BtnPrefAppLockNow_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefAppLockNow_Click(sender, e);
        }

        private void BtnPrefAppLockChange_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefAppLockChange_Click(sender, e);
        }

        private void BtnPrefAppLockDisable_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefAppLockDisable_Click(sender, e);
        }

        private void BtnPrefPasscodeCancel_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefPasscodeCancel_Click(sender, e);
        }

        private void BtnPrefPasscodeSave_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefPasscodeSave_Click(sender, e);
        }

        private void PrefPasscodeEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // All three passcode boxes raise this same KeyDown handler.
            Host?.PrefPasscodeEditor_KeyDown(sender, e);
        }

        private void PnlPrefAppLockHelloRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefAppLockHelloRow_MouseLeftButtonUp(sender, e);
        }

        private void BtnPrefAutoLockPreset_Click(object sender, RoutedEventArgs e)
        {
            // The auto-lock pills carry minutes in Tag, with 0 for Off.
            Host?.BtnPrefAutoLockPreset_Click(sender, e);
        }

        private void PnlPrefAppLockWinLockRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefAppLockWinLockRow_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefAppLockMaskToastRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefAppLockMaskToastRow_MouseLeftButtonUp(sender, e);
        }

        private void PnlPrefBlockScreenCaptureRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Host?.PnlPrefBlockScreenCaptureRow_MouseLeftButtonUp(sender, e);
        }

        private void BtnPrefExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefExportDiagnostics_Click(sender, e);
        }

        private void BtnPrefRefreshWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefRefreshWorkspaces_Click(sender, e);
        }

        private void BtnPrefSwitchWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // The workspace and invite buttons carry their bound data item in Tag.
            Host?.BtnPrefSwitchWorkspace_Click(sender, e);
        }

        private void BtnPrefAcceptInvite_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefAcceptInvite_Click(sender, e);
        }

        private void BtnPrefDeclineInvite_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefDeclineInvite_Click(sender, e);
        }

        private void BtnPrefTerminateDevice_Click(object sender, RoutedEventArgs e)
        {
            // The per-device Sign out button carries its bound device item in Tag; the header
            // button below signs out all other devices.
            Host?.BtnPrefTerminateDevice_Click(sender, e);
        }

        private void BtnPrefTerminateOtherDevices_Click(object sender, RoutedEventArgs e)
        {
            Host?.BtnPrefTerminateOtherDevices_Click(sender, e);
        }
    }
}
