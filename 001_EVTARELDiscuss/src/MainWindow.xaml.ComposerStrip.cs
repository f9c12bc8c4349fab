/*
 * Drives the composer area around the chat: the progress banner for running slash commands, the
 * composer's context menu and formatting buttons, and the insets and frosted backdrops of the
 * floating bars above and below the message list. Banner animations and the once-a-second elapsed
 * timer start only while the window is visible and not minimized, and stop through the pause and
 * stop methods. Size and visibility handlers of the floating bars all feed two inset methods that
 * write shared layout resources on RightChatPane and move overlays. Backdrop layers are kept in
 * step with their host bars, except during an interactive resize or while the composer is full
 * screen.
 */
namespace EVTAREL.Discuss;

using EVTAREL.Discuss.Services;

public partial class MainWindow : System.Windows.Window {
    private void UpdateSlashCommandBannerAnimation(bool active)
    {
        // The banner animates only when the caller asks for it, motion is allowed, the window is
        // shown and not minimized, and the banner panel is visible; any failed check takes the
        // stop path below.
        var shouldRun = active
            && DiscussMotionHelper.ShouldAnimate()
            && IsVisible
            && WindowState != System.Windows.WindowState.Minimized
            && PnlSlashCommandBanner?.Visibility == System.Windows.Visibility.Visible;

        if (!shouldRun)
        {
            // Already stopped, so there is nothing to reset; repeated calls with false cost
            // nothing.
            if (!_isSlashCmdBannerAnimating)
                return;

            _isSlashCmdBannerAnimating = false;
            // Zeroing the remembered width makes the next start never look like a repeat, so it
            // always builds fresh animations.
            _lastAnimatedSlashCmdTrackWidth = 0;
            // Passing null removes the running animation, and the base value is then set back so
            // the spinner, bar and dot rest at their start pose.
            SlashCmdSpinnerRotate?.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            if (SlashCmdSpinnerRotate != null)
                SlashCmdSpinnerRotate.Angle = 0;

            SlashCmdProgressTranslate?.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            if (SlashCmdProgressTranslate != null)
                SlashCmdProgressTranslate.X = 0;

            DotSlashCmdPulse?.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
            if (DotSlashCmdPulse != null)
                DotSlashCmdPulse.Opacity = 1;
            return;
        }

        // A track of 40 or less is treated as not yet laid out and a width of 360 is used instead,
        // so the bar still sweeps a sensible distance.
        var trackWidth = BdrSlashCmdProgressTrack != null && BdrSlashCmdProgressTrack.ActualWidth > 40
            ? BdrSlashCmdProgressTrack.ActualWidth
            : 360d;

        // A running animation is rebuilt only when the width moved by 8 or more: last 360, new 365
        // keeps it, new 370 restarts it with the new end point.
        if (_isSlashCmdBannerAnimating && Math.Abs(trackWidth - _lastAnimatedSlashCmdTrackWidth) < 8)
            return;

        _isSlashCmdBannerAnimating = true;
        _lastAnimatedSlashCmdTrackWidth = trackWidth;
        // Each timeline asks for 24 frames per second instead of the default rate, which keeps
        // these endless animations cheap.
        const int fps = 24;

        if (SlashCmdSpinnerRotate != null)
        {
            var spin = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = System.TimeSpan.FromMilliseconds(1100),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(spin, fps);
            SlashCmdSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);
        }

        if (SlashCmdProgressTranslate != null)
        {
            // The bar slides from 116 units left of the track to its far edge and then starts
            // over, giving an indeterminate sweep that crosses the whole measured width.
            var indeterminate = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = -116,
                To = trackWidth,
                Duration = System.TimeSpan.FromMilliseconds(1350),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(indeterminate, fps);
            SlashCmdProgressTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, indeterminate);
        }

        if (DotSlashCmdPulse != null)
        {
            // AutoReverse fades the dot from 1 to 0.35 and back, so one full pulse takes 1200 ms.
            var pulse = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0.35,
                Duration = System.TimeSpan.FromMilliseconds(600),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(pulse, fps);
            DotSlashCmdPulse.BeginAnimation(System.Windows.UIElement.OpacityProperty, pulse);
        }
    }

    private void UpdateSlashCommandElapsedTimer()
    {
        // The timer runs only while some run is processing and the window can be seen; otherwise
        // it is stopped but kept for reuse.
        if (!_slashCommandRuns.HasAnyProcessing || !IsVisible || WindowState == System.Windows.WindowState.Minimized)
        {
            _slashCmdElapsedTimer?.Stop();
            return;
        }

        // The timer is created once, and the Tick handler is attached only here, so later calls
        // never subscribe it twice.
        if (_slashCmdElapsedTimer == null)
        {
            _slashCmdElapsedTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
            {
                Interval = System.TimeSpan.FromSeconds(1)
            };
            _slashCmdElapsedTimer.Tick += SlashCmdElapsedTimer_Tick;
        }

        if (!_slashCmdElapsedTimer.IsEnabled)
            _slashCmdElapsedTimer.Start();
    }

    /// <summary>
    /// Stops the animations and the timer but leaves the run state in place, so a later update can
    /// resume the banner.
    /// </summary>
    internal void PauseSlashCommandBannerResources()
    {
        UpdateSlashCommandBannerAnimation(false);
        _slashCmdElapsedTimer?.Stop();
    }

    /// <summary>
    /// Does everything the pause does and also clears all recorded runs, so nothing is left to
    /// resume.
    /// </summary>
    internal void StopSlashCommandBannerResources()
    {
        PauseSlashCommandBannerResources();
        _slashCommandRuns.Clear();
    }

    private void BdrSlashCmdProgressTrack_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Only width matters, because the sweep's end point is the track width.
        if (!e.WidthChanged || PnlSlashCommandBanner?.Visibility != System.Windows.Visibility.Visible)
            return;

        // With no dialog selected the empty thread id is looked up, and the animation is refreshed
        // only if that thread's run is still processing.
        var threadId = _session.SelectedDialog?.ThreadId ?? string.Empty;
        if (_slashCommandRuns.TryGet(threadId, out var state)
            && state?.Phase == SlashCommandRunPhase.Processing)
            UpdateSlashCommandBannerAnimation(true);
    }

    private void BtnDismissSlashCommandBanner_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var threadId = _session.SelectedDialog?.ThreadId ?? string.Empty;
        // The banner is redrawn only when Dismiss reports that something was removed.
        if (_slashCommandRuns.Dismiss(threadId))
            RefreshSlashCommandBannerForActiveDialog();
    }

    private async Task AutoDismissSlashCommandBannerAsync(string threadId, int generation, int delayMs)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the session and the banner
            // refresh below need.
            await System.Threading.Tasks.Task.Delay(delayMs).ConfigureAwait(true);
            // The generation is passed with the thread id, and a false result ends the method
            // without touching the UI.
            if (!_slashCommandRuns.Dismiss(threadId, generation))
                return;

            // The dismissal always applies to the run state, but the banner is redrawn only if
            // that thread is still the one on screen, compared without regard to case.
            if (string.Equals(_session.SelectedDialog?.ThreadId, threadId, StringComparison.OrdinalIgnoreCase))
                RefreshSlashCommandBannerForActiveDialog();
        }
        catch (Exception ex)
        {
            // Any failure is logged and dropped, because nothing awaits this task to observe it.
            DiscussDiagnosticLogger.TraceSwallowed("MainWindow.Composer", nameof(AutoDismissSlashCommandBannerAsync), ex);
        }
    }

    private static void SetFormatButtonActive(System.Windows.Controls.Button btn, bool isActive)
    {
        // The button's Tag is the only state written: "Active" when on, null when off; a null
        // button is ignored.
        if (btn is not null) btn.Tag = isActive ? "Active" : null;
    }

    private void ComposerContextMenu_Opening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // The formatting popup is closed first so it does not stay over the opening menu.
        if (PopupComposerFormatBar is { IsOpen: true })
            PopupComposerFormatBar.IsOpen = false;

        if (TxtComposer?.ContextMenu == null) return;
        var hasSel = TxtComposer.HasNonEmptySelection;
        var nonEmpty = !TxtComposer.IsComposerEmpty;
        var hasText = false;
        var hasAny = false;
        // Clipboard access can throw; the flags then stay false and both paste items end up
        // disabled.
        try
        {
            hasText = System.Windows.Clipboard.ContainsText();
            // Rich paste accepts text, images, file lists or HTML, while plain paste below needs
            // text.
            hasAny = hasText || System.Windows.Clipboard.ContainsImage()
                || System.Windows.Clipboard.ContainsFileDropList()
                || System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.Html);
        }
        catch { }

        foreach (var item in TxtComposer.ContextMenu.Items)
        {
            // Entries that are not menu items, such as separators, are skipped, and items with
            // other names keep their current state.
            if (item is not System.Windows.Controls.MenuItem mi) continue;
            switch (mi.Name)
            {
                case "CtxComposerCut":
                case "CtxComposerCopy":
                    mi.IsEnabled = hasSel;
                    break;
                case "CtxComposerPaste":
                    mi.IsEnabled = hasAny;
                    break;
                case "CtxComposerPastePlain":
                    mi.IsEnabled = hasText;
                    break;
                case "CtxComposerSelectAll":
                    mi.IsEnabled = nonEmpty;
                    break;
                case "CtxComposerFormatting":
                    // Formatting is offered only while a dialog is selected.
                    mi.IsEnabled = _session.SelectedDialog != null;
                    break;
            }
        }
    }

    internal void ComposerCtxCut_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.Cut();
        TxtComposer.Focus();
    }

    internal void ComposerCtxCopy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.Copy();
        TxtComposer.Focus();
    }

    internal void ComposerCtxPaste_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clipboard content that can be staged as an attachment takes priority, and when that
        // succeeds no text is pasted.
        if (TryStageClipboardAttachmentIntoModal())
            return;
        TxtComposer.TryPasteRichClipboard(false);
    }

    internal void ComposerCtxPastePlain_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The true argument is the only difference from the normal paste and is passed by this
        // plain-paste item.
        TxtComposer.TryPasteRichClipboard(true);
    }

    internal void ComposerCtxSelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.SelectAll();
        TxtComposer.Focus();
    }

    internal void ComposerFmtBold_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each formatting button toggles one style and then refreshes the popup.
        TxtComposer.ToggleBold();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtItalic_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleItalic();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtUnderline_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleUnderline();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtStrike_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleStrikethrough();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtCode_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleMonospace();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtSpoiler_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleSpoiler();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtQuote_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleBlockquote();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtNumberedList_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleNumberedList();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtBulletList_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer.ToggleBulletList();
        UpdateComposerFormatBarPopup();
    }

    private void ComposerFsUndo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Null-conditional calls let the undo and redo buttons fire before the composer exists
        // without throwing.
        TxtComposer?.Undo();
        TxtComposer?.Focus();
        UpdateComposerFormatBarPopup();
    }

    private void ComposerFsRedo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TxtComposer?.Redo();
        TxtComposer?.Focus();
        UpdateComposerFormatBarPopup();
    }

    private void PnlComposerBar_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Only height changes touch the stream inset; backdrop bounds are left alone during an
        // interactive resize.
        if (e.HeightChanged)
            UpdateMessageStreamComposerInset();

        if (!_isInteractiveResizeActive)
            ComposerBackdropLayer?.SyncBounds();
    }

    private void PnlComposerBar_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        UpdateMessageStreamComposerInset();

        // Backdrops are resynced only for a visible, non-full-screen composer, but the inset is
        // updated for every visibility change.
        if (PnlComposerBar?.Visibility == System.Windows.Visibility.Visible
            && !_isComposerFullScreen
            && !_isInteractiveResizeActive)
        {
            ComposerBackdropLayer?.SyncBounds();
        }
    }

    private void TopChatFloatingChromeStack_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (e.HeightChanged)
            UpdateMessageStreamTopOverlayInset();

        // Passing the negated full-screen flag turns every top backdrop off while the composer
        // fills the pane.
        if (!_isInteractiveResizeActive)
            SyncAllTopFloatingBackdrops(!_isComposerFullScreen);
    }

    private void TopFloatingChrome_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        UpdateMessageStreamTopOverlayInset();
        SyncAllTopFloatingBackdrops(!_isComposerFullScreen);
    }

    private void SyncAllTopFloatingBackdrops(bool active)
    {
        // Each floating bar is paired with its own backdrop layer; a new top bar needs an entry
        // here and in the height estimate below.
        var pairs = new (System.Windows.FrameworkElement? Host, Controls.FrostedBackdropLayer? Layer)[]
        {
            (PnlThreadHeader, ThreadHeaderBackdropLayer),
            (PnlMessageSelectionBar, SelectionBarBackdropLayer),
            (PnlTaskContextCard, TaskContextBackdropLayer),
            (PnlAutoTranslateBar, AutoTranslateBackdropLayer),
            (PnlThreadSearch, ThreadSearchBackdropLayer),
            (PnlPinnedMessageBar, PinnedBarBackdropLayer),
            (PnlVoicePlayerDock, VoiceDockBackdropLayer),
        };

        foreach (var (host, layer) in pairs)
        {
            if (layer == null) continue;
            // A layer is shown and active only when backdrops are wanted and its host bar is
            // visible; bounds are synced only for layers that end up on.
            var on = active
                && host != null
                && host.Visibility == System.Windows.Visibility.Visible;
            layer.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            layer.IsBackdropActive = on;
            if (on)
                layer.SyncBounds();
        }
    }

    /// <summary>
    /// Adds a fixed estimated height for each visible bar, used when the stack cannot be measured:
    /// thread header plus pinned bar gives 66 + 40 = 106.
    /// </summary>
    private double ComputeEstimatedTopFloatingChromeHeight()
    {
        var height = 0d;
        if (PnlThreadHeader?.Visibility == System.Windows.Visibility.Visible)
            height += 66;
        if (PnlMessageSelectionBar?.Visibility == System.Windows.Visibility.Visible)
            height += 66;
        if (PnlTaskContextCard?.Visibility == System.Windows.Visibility.Visible)
            height += 40;
        if (PnlAutoTranslateBar?.Visibility == System.Windows.Visibility.Visible)
            height += 44;
        if (PnlThreadSearch?.Visibility == System.Windows.Visibility.Visible)
            height += 54;
        if (PnlPinnedMessageBar?.Visibility == System.Windows.Visibility.Visible)
            height += 40;
        if (PnlVoicePlayerDock?.Visibility == System.Windows.Visibility.Visible)
            height += 48;
        return height;
    }

    private void PnlTaskContextCard_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            UpdateTaskContextCardResponsiveMode();

        // Width changes still update the responsive layout during an interactive resize, but
        // height work waits until it ends.
        if (!e.HeightChanged || _isInteractiveResizeActive)
            return;

        UpdateMessageStreamTopOverlayInset();
        if (PnlTaskContextCard?.Visibility == System.Windows.Visibility.Visible
            && !_isComposerFullScreen)
        {
            TaskContextBackdropLayer?.SyncBounds();
        }
    }

    private void PnlTaskContextCard_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // The argument is passed only from this visibility handler, not from the size handler
        // above.
        UpdateTaskContextCardResponsiveMode(force: true);
        UpdateMessageStreamTopOverlayInset();
        SyncAllTopFloatingBackdrops(!_isComposerFullScreen);
    }

    private void BtnLoadOlderMessages_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        UpdateMessageStreamTopOverlayInset();
    }

    private void UpdateMessageStreamTopOverlayInset()
    {
        if (RightChatPane is null)
            return;

        // A stack of 4 units or less is treated as not yet measured and the estimate is used; a
        // measured height is rounded to whole units.
        var measuredTopChrome = TopChatFloatingChromeStack != null && TopChatFloatingChromeStack.ActualHeight > 4
            ? Math.Round(TopChatFloatingChromeStack.ActualHeight)
            : ComputeEstimatedTopFloatingChromeHeight();

        var hasTopChrome = measuredTopChrome > 4;
        if (TopChatFloatingChromeStack is not null)
        {
            // A 4-unit gap below the stack is added only when some top bar is showing.
            var chromeMargin = hasTopChrome
                ? new System.Windows.Thickness(0, 0, 0, 4)
                : new System.Windows.Thickness(0);
            if (TopChatFloatingChromeStack.Margin != chromeMargin)
                TopChatFloatingChromeStack.Margin = chromeMargin;
        }

        // The stream starts 44 units down while the load-older button is shown, otherwise 10.
        var streamTop = (BtnLoadOlderMessages?.Visibility == System.Windows.Visibility.Visible
            ? 44d
            : 10d);

        // The shared padding resource is replaced only when its top differs by 0.5 or more or its
        // sides are not zero, which avoids refreshing every element that uses it.
        if (!(RightChatPane.Resources["Evtarel.Layout.StreamTopPadding"] is System.Windows.Thickness pad &&
            Math.Abs(pad.Top - streamTop) < 0.5 && Math.Abs(pad.Left) < 0.5 && Math.Abs(pad.Right) < 0.5))
        {
            RightChatPane.Resources["Evtarel.Layout.StreamTopPadding"] = new System.Windows.Thickness(0, streamTop, 0, 0);
        }

        var streamOverlayMargin = new System.Windows.Thickness(0, 8, 0, 0);
        if (PnlStickyDatePill != null && Math.Abs(PnlStickyDatePill.Margin.Top - streamOverlayMargin.Top) >= 0.5)
            PnlStickyDatePill.Margin = streamOverlayMargin;
        if (BtnLoadOlderMessages != null && Math.Abs(BtnLoadOlderMessages.Margin.Top - streamOverlayMargin.Top) >= 0.5)
            BtnLoadOlderMessages.Margin = streamOverlayMargin;

        // The toast sits 10 below the top bars, for example 106 + 10 = 116, or 12 from the top
        // when no bar is shown.
        var toastTop = hasTopChrome
            ? measuredTopChrome + 10
            : 12;

        if (PnlChatToastBanner != null && Math.Abs(PnlChatToastBanner.Margin.Top - toastTop) >= 0.5)
            PnlChatToastBanner.Margin = new System.Windows.Thickness(0, toastTop, 0, 0);
    }

    private void UpdateMessageStreamComposerInset()
    {
        if (RightChatPane is null)
            return;

        // The bottom inset is always 12; the resource is written only when it is missing or holds
        // another value.
        if (RightChatPane.Resources["Evtarel.Layout.StreamComposerInset"] is System.Windows.Thickness comp
            && Math.Abs(comp.Bottom - 12) < 0.5)
            return;

        RightChatPane.Resources["Evtarel.Layout.StreamComposerInset"] = new System.Windows.Thickness(0, 0, 0, 12);
    }

    private void BtnToggleFullScreenComposer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Entering full screen needs a selected dialog, but leaving it is always allowed.
        if (_session.SelectedDialog is null && !_isComposerFullScreen)
            return;

        SetComposerFullScreen(!_isComposerFullScreen);
    }
}
