/*
 * Fills the task context card from a TaskContextCardInfo, colouring the variance and day-count
 * badges by sign, then switches the card's action buttons between labelled and icon-only layouts
 * according to the card's width and which optional chips are showing. Click handlers send the
 * active task to the scheduling tool over IPC or open the drawings site, with every browser launch
 * going through one URL check and an unelevated launcher. The auto-translate handlers pick
 * messages to translate with the visible viewport first, and drive the translate bar, its overflow
 * menu and per-language opt-outs, all keyed by the selected dialog's thread id.
 * ApplyTaskContextCardUi must run before UpdateTaskContextCardResponsiveMode, because the latter
 * reads the visibilities the former sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
    /// <summary>
    /// Returns early only when the card panel itself is absent; TxtTaskCtxWbs, TxtTaskCtxPlanned,
    /// TxtTaskCtxActual, TxtTaskCtxVariance, BdrTaskCtxCritical and the duration controls are used
    /// without null checks, so they must exist whenever the panel does.
    /// </summary>
    private void ApplyTaskContextCardUi(TaskContextCardInfo info)
    {
        if (PnlTaskContextCard == null)
        {
            return;
        }

        // The WBS chip is hidden when the header badge is visible and already shows the same WBS,
        // compared trimmed and case-insensitively, so it is not shown twice. For example, a header
        // of "1.2.3 " with info.Wbs "1.2.3" collapses the chip.
        var wbsBadgeVisible = BadgeThreadWbs != null && BadgeThreadWbs.Visibility == Visibility.Visible &&
                              !string.IsNullOrWhiteSpace(info.Wbs) &&
                              string.Equals((TxtHeaderBadge?.Text ?? string.Empty).Trim(), info.Wbs.Trim(), StringComparison.OrdinalIgnoreCase);
        if (BdrTaskCtxWbs != null)
        {
            BdrTaskCtxWbs.Visibility = wbsBadgeVisible ? Visibility.Collapsed : Visibility.Visible;
            BdrTaskCtxWbs.ToolTip = info.WbsLabel;
        }

        // Each chip shows the compact text and puts the full text in its tooltip; planned, actual
        // and variance follow the same pattern.
        TxtTaskCtxWbs.Text = info.CompactWbsLabel;
        TxtTaskCtxPlanned.Text = info.CompactPlannedBadgeText;
        if (BdrTaskCtxPlanned != null)
        {
            BdrTaskCtxPlanned.ToolTip = info.PlannedBadgeText;
        }

        TxtTaskCtxActual.Text = info.CompactActualBadgeText;
        if (BdrTaskCtxActual != null)
        {
            BdrTaskCtxActual.ToolTip = info.ActualBadgeText;
        }

        TxtTaskCtxVariance.Text = info.CompactVarianceBadgeText;
        string bgRes;
        string borderRes;
        string fgRes;
        // The thresholds are inclusive: -0.05 or lower, such as -0.08, is red; 0.05 or higher is
        // green; anything in between, such as 0.03 or -0.049, is muted.
        if (info.VariancePct <= -0.05)
        {
            bgRes = "Evtarel.Soft.RedBg";
            borderRes = "Evtarel.Soft.RedBorder";
            fgRes = "Evtarel.Soft.RedFg";
        }
        else if (info.VariancePct >= 0.05)
        {
            bgRes = "Evtarel.Soft.GreenBg";
            borderRes = "Evtarel.Border.GreenSoft";
            fgRes = "Evtarel.Soft.GreenFg";
        }
        else
        {
            bgRes = "Evtarel.Surface.Muted";
            borderRes = "Evtarel.Glass.RimBrush";
            fgRes = "Evtarel.Text.Secondary";
        }

        if (BdrTaskCtxVariance != null)
        {
            BdrTaskCtxVariance.ToolTip = info.VarianceBadgeText;
            // SetResourceReference binds to the resource key rather than copying the current
            // brush, so the colours follow later resource or theme changes.
            BdrTaskCtxVariance.SetResourceReference(Border.BackgroundProperty, bgRes);
            BdrTaskCtxVariance.SetResourceReference(Border.BorderBrushProperty, borderRes);
        }
        TxtTaskCtxVariance.SetResourceReference(TextBlock.ForegroundProperty, fgRes);

        if (BdrTaskCtxNumDays != null && TxtTaskCtxNumDays != null)
        {
            TxtTaskCtxNumDays.Text = info.CompactNumDaysBadgeText;
            BdrTaskCtxNumDays.ToolTip = info.NumDaysBadgeToolTip;
            string numBg;
            string numBorder;
            string numFg;
            // The day count uses its sign alone: 3 gives green, 0 gives muted and -2 gives red.
            if (info.NumDays >= 0)
            {
                if (info.NumDays > 0)
                {
                    numBg = "Evtarel.Soft.GreenBg";
                    numBorder = "Evtarel.Border.GreenSoft";
                    numFg = "Evtarel.Soft.GreenFg";
                }
                else
                {
                    numBg = "Evtarel.Surface.Muted";
                    numBorder = "Evtarel.Glass.RimBrush";
                    numFg = "Evtarel.Text.Secondary";
                }
            }
            else
            {
                numBg = "Evtarel.Soft.RedBg";
                numBorder = "Evtarel.Soft.RedBorder";
                numFg = "Evtarel.Soft.RedFg";
            }

            BdrTaskCtxNumDays.SetResourceReference(Border.BackgroundProperty, numBg);
            BdrTaskCtxNumDays.SetResourceReference(Border.BorderBrushProperty, numBorder);
            TxtTaskCtxNumDays.SetResourceReference(TextBlock.ForegroundProperty, numFg);
            // This method only ever makes the day-count badge visible; it never collapses it.
            BdrTaskCtxNumDays.Visibility = Visibility.Visible;
        }
        BdrTaskCtxCritical.Visibility = info.IsCritical ? Visibility.Visible : Visibility.Collapsed;
        // A null or whitespace duration collapses the badge instead of showing an empty chip.
        if (!string.IsNullOrWhiteSpace(info.DurationBadgeText))
        {
            TxtTaskCtxDuration.Text = info.DurationBadgeText;
            BdrTaskCtxDuration.ToolTip = "Scheduled duration: " + info.DurationBadgeText;
            BdrTaskCtxDuration.Visibility = Visibility.Visible;
        }
        else
        {
            BdrTaskCtxDuration.Visibility = Visibility.Collapsed;
        }

        // Summary tasks get no progress button, because it is both hidden and disabled, and the
        // tooltip explains that their progress rolls up from leaf tasks.
        if (BtnUpdateTaskProgress != null)
        {
            BtnUpdateTaskProgress.Visibility = info.IsSummary ? Visibility.Collapsed : Visibility.Visible;
            BtnUpdateTaskProgress.IsEnabled = !info.IsSummary;
            BtnUpdateTaskProgress.ToolTip = info.IsSummary
                ? "Summary tasks roll up automatically from leaf tasks in MS Project"
                : "Update task % Complete on Cloud & MS Project";
        }

        if (BtnOpenTaskInDrawings != null)
        {
            // The drawings tooltip names the linked drawing code only when one is present.
            BtnOpenTaskInDrawings.ToolTip = string.IsNullOrWhiteSpace(info.LinkedDrawingCode)
                ? "Open project drawings on Planning EVTAREL Web"
                : "Open linked drawing " + info.LinkedDrawingCode + " on Planning EVTAREL Web";
        }

        // The link indicator is reset before relayout, so its dot and live percent visibility is
        // settled before UpdateTaskContextCardResponsiveMode reads it.
        ResetLiveMsProjectLinkIndicator();
        PnlTaskContextCard.Visibility = Visibility.Visible;
        // force is required here: chip visibilities have just changed, but the cached compact
        // decision may equal the new one and would otherwise skip the relayout.
        UpdateTaskContextCardResponsiveMode(force: true);
        TriggerRefreshActiveTaskChecklistBadge(info);
    }

    /// <summary>
    /// Decides between compact and full action buttons using the card's ActualWidth and the visible
    /// optional elements. It caches the decision in _isTaskContextCompactActions and re-lays out
    /// only when the decision changes, or always when force is set.
    /// </summary>
    internal void UpdateTaskContextCardResponsiveMode(bool force = false)
    {
        if (PnlTaskContextCard == null)
        {
            return;
        }

        // State is read from the controls' current Visibility rather than from task info, so it
        // reflects whatever ApplyTaskContextCardUi and the link indicator last set.
        var updateVisible = BtnUpdateTaskProgress != null && BtnUpdateTaskProgress.Visibility == Visibility.Visible;
        var wbsVisible = BdrTaskCtxWbs != null && BdrTaskCtxWbs.Visibility == Visibility.Visible;
        var mspDirtyVisible = DotTaskCtxMspLink != null && DotTaskCtxMspLink.Visibility == Visibility.Visible;
        var mspLivePercentVisible = TxtBtnFocusMsProjectLivePct != null && TxtBtnFocusMsProjectLivePct.Visibility == Visibility.Visible;
        var metricVisible = BdrTaskCtxNumDays != null && BdrTaskCtxNumDays.Visibility == Visibility.Visible;
        var useCompactActions = TaskContextCardInfo.ShouldUseCompactActionButtons(
            PnlTaskContextCard.ActualWidth,
            updateVisible,
            wbsVisible,
            mspLivePercentVisible,
            IsChatInfoOverlayOpen,
            metricVisible);

        // A null cache on the first call always falls through and applies a layout.
        if (!force && _isTaskContextCompactActions.HasValue && _isTaskContextCompactActions.Value == useCompactActions)
        {
            return;
        }

        _isTaskContextCompactActions = useCompactActions;

        // The update, drawings and checklist buttons share one rule. Compact mode hides the label
        // and zeroes the icon margin and padding; full mode shows the label, keeps a 4px gap after
        // the icon and uses 8px horizontal padding.
        if (BtnUpdateTaskProgress != null)
        {
            if (TxtBtnUpdateTaskProgress != null)
            {
                TxtBtnUpdateTaskProgress.Visibility = useCompactActions ? Visibility.Collapsed : Visibility.Visible;
            }

            if (IcoBtnUpdateTaskProgress != null)
            {
                IcoBtnUpdateTaskProgress.Margin = useCompactActions
                    ? new Thickness(0)
                    : new Thickness(0, 0, 4, 0);
            }

            BtnUpdateTaskProgress.Padding = useCompactActions
                ? new Thickness(0)
                : new Thickness(8, 0, 8, 0);
        }

        if (BtnOpenTaskInDrawings != null)
        {
            if (TxtBtnOpenDrawings != null)
            {
                TxtBtnOpenDrawings.Visibility = useCompactActions ? Visibility.Collapsed : Visibility.Visible;
            }

            if (IcoBtnOpenDrawings != null)
            {
                IcoBtnOpenDrawings.Margin = useCompactActions
                    ? new Thickness(0)
                    : new Thickness(0, 0, 4, 0);
            }

            BtnOpenTaskInDrawings.Padding = useCompactActions
                ? new Thickness(0)
                : new Thickness(8, 0, 8, 0);
        }

        if (BtnOpenTaskChecklist != null)
        {
            if (TxtBtnOpenChecklist != null)
            {
                TxtBtnOpenChecklist.Visibility = useCompactActions ? Visibility.Collapsed : Visibility.Visible;
            }

            if (IcoBtnOpenChecklist != null)
            {
                IcoBtnOpenChecklist.Margin = useCompactActions
                    ? new Thickness(0)
                    : new Thickness(0, 0, 4, 0);
            }

            BtnOpenTaskChecklist.Padding = useCompactActions
                ? new Thickness(0)
                : new Thickness(8, 0, 8, 0);
        }

        // The focus button can also carry a link dot and a live percent, so it has four layouts:
        // full; compact with the live percent (3px gaps, 6px padding); compact with only the dot;
        // and a bare icon with zero padding.
        if (BtnFocusTaskInMsProject != null)
        {
            if (TxtBtnFocusMsProject != null)
            {
                TxtBtnFocusMsProject.Visibility = useCompactActions ? Visibility.Collapsed : Visibility.Visible;
            }

            // In full mode, a 4px left margin on the live percent separates it from the dot.
            if (!useCompactActions)
            {
                if (IcoBtnFocusMsProject != null)
                {
                    IcoBtnFocusMsProject.Margin = new Thickness(0, 0, 4, 0);
                }

                if (DotTaskCtxMspLink != null)
                {
                    DotTaskCtxMspLink.Margin = new Thickness(0, 0, 4, 0);
                }

                if (TxtBtnFocusMsProjectLivePct != null)
                {
                    TxtBtnFocusMsProjectLivePct.Margin = new Thickness(4, 0, 0, 0);
                }

                BtnFocusTaskInMsProject.Padding = new Thickness(8, 0, 8, 0);
            }
            else if (mspLivePercentVisible)
            {
                if (IcoBtnFocusMsProject != null)
                {
                    IcoBtnFocusMsProject.Margin = new Thickness(0, 0, 3, 0);
                }

                if (DotTaskCtxMspLink != null)
                {
                    DotTaskCtxMspLink.Margin = new Thickness(0, 0, 3, 0);
                }

                if (TxtBtnFocusMsProjectLivePct != null)
                {
                    TxtBtnFocusMsProjectLivePct.Margin = new Thickness(0);
                }

                BtnFocusTaskInMsProject.Padding = new Thickness(6, 0, 6, 0);
            }
            else if (mspDirtyVisible)
            {
                if (IcoBtnFocusMsProject != null)
                {
                    IcoBtnFocusMsProject.Margin = new Thickness(0, 0, 3, 0);
                }

                if (DotTaskCtxMspLink != null)
                {
                    DotTaskCtxMspLink.Margin = new Thickness(0);
                }

                BtnFocusTaskInMsProject.Padding = new Thickness(6, 0, 6, 0);
            }
            else
            {
                if (IcoBtnFocusMsProject != null)
                {
                    IcoBtnFocusMsProject.Margin = new Thickness(0);
                }

                BtnFocusTaskInMsProject.Padding = new Thickness(0);
            }
        }
    }

        /// <summary>
        /// The project file and WBS fall back to the selected dialog only when the active context
        /// value is null. The task id prefers RowTaskId, then TaskId, then the dialog's TaskId, and
        /// a blank string also falls through to the next choice.
        /// </summary>
        private void BtnFocusTaskInMsProject_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            var projectFile = _activeTaskContext?.ProjectFile ?? selected.ProjectFile;
            var taskId = !string.IsNullOrWhiteSpace(_activeTaskContext?.RowTaskId)
                ? _activeTaskContext!.RowTaskId
                : (!string.IsNullOrWhiteSpace(_activeTaskContext?.TaskId)
                    ? _activeTaskContext!.TaskId
                    : selected.TaskId);
            var wbs = _activeTaskContext?.Wbs ?? selected.Wbs;
            // ConfigureAwait(true) resumes on the UI thread so the toast can touch controls; the
            // toast is styled as an error whenever the IPC result reports failure.
            RunUiAsync(async () =>
            {
                var focusResult = await SchedulerFocusIpcClient.FocusTaskAsync(
                    projectFile,
                    taskId,
                    wbs).ConfigureAwait(true);
                ShowChatToast(focusResult.Message, isError: !focusResult.Success);
            }, nameof(BtnFocusTaskInMsProject_Click));
        }

        private void BtnOpenTaskInDrawings_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            // The pattern "is > 0" sends null, zero and negative ids to the project-wide drawings
            // URL below.
            var linkedDrawingId = _activeTaskContext?.LinkedDrawingId;
            if (linkedDrawingId is > 0)
            {
                // The WBS sent with the drawing falls back from the context to the dialog's Wbs,
                // then to its TaskId.
                var wbs = _activeTaskContext?.Wbs ?? selected.Wbs ?? selected.TaskId;
                RunUiAsync(async () =>
                {
                    var url = await _session.BuildAuthenticatedOpenDrawingUrlAsync(
                        linkedDrawingId.Value,
                        wbs,
                        _activeTaskContext?.LinkedDrawingPinId,
                        _activeTaskContext?.LinkedDrawingPage).ConfigureAwait(true);
                    // A blank authenticated URL, which can happen when it cannot be built, falls
                    // back to the project drawings page so the click still opens something.
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        url = _session.BuildProjectDrawingsUrl(selected, _activeTaskContext?.ProjectId);
                    }

                    OpenTrustedBrowserUrl(url);
                }, nameof(BtnOpenTaskInDrawings_Click));
                return;
            }

            var fallbackUrl = _session.BuildProjectDrawingsUrl(selected, _activeTaskContext?.ProjectId);
            OpenTrustedBrowserUrl(fallbackUrl);
        }

        /// <summary>
        /// The URL must pass validation with private hosts disallowed, and only the validated form
        /// is launched. An invalid URL shows a toast and nothing is opened.
        /// </summary>
        private void OpenTrustedBrowserUrl(string url)
        {
            if (!TelegramMessageFormatter.TryValidateSafeExternalUrl(url, out var safeUrl))
            {
                ShowChatToast("Drawings link is unavailable right now.", isError: true);
                return;
            }

            if (EVTAREL.Scheduler.Services.UnelevatedShellLauncher.TryOpenUrl(safeUrl))
            {
                return;
            }

            // When the unelevated launch fails in an elevated process, there is no fallback,
            // because a direct shell launch would start the browser with the same elevation.
            if (EVTAREL.Scheduler.Services.UnelevatedShellLauncher.IsCurrentProcessElevated())
            {
                ShowChatToast("Could not open browser safely without elevated privileges.", isError: true);
                return;
            }

            try
            {
                // UseShellExecute must be true so the shell opens the URL in the default browser;
                // without it, .NET tries to run the URL as an executable.
                Process.Start(new ProcessStartInfo(safeUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowChatToast("Could not open browser: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Orders messages for translation: visible ones first, then up to 3 above the viewport
        /// (nearest first), then up to 2 below. With visible indexes 10–14 out of 30 messages, the
        /// order is 10–14, 9, 8, 7, 15, 16. If nothing is visible, it returns the newest 25
        /// messages, newest first.
        /// </summary>
        private List<DiscussMessageItem> CollectViewportPrioritizedMessagesForAutoTranslate()
        {
            var source = _session.ActiveMessages;
            var output = new List<DiscussMessageItem>();
            if (source.Count == 0)
            {
                return output;
            }

            var scrollViewer = EnsureMessagesScrollViewer();
            var visibleIndexes = new List<int>();
            // A missing scroll viewer or a zero viewport height, for example before layout, leaves
            // visibleIndexes empty and selects the fallback branch.
            if (scrollViewer != null && scrollViewer.ViewportHeight > 0d)
            {
                var viewportHeight = scrollViewer.ViewportHeight;
                var realizedContainers = CollectRealizedMessageContainers(scrollViewer, scrollViewer);
                for (var i = 0; i < realizedContainers.Count; i++)
                {
                    var top = realizedContainers[i].Top;
                    var height = realizedContainers[i].Height;
                    // A container counts as visible when it overlaps any part of the viewport.
                    // With a 600px viewport, top -40 and height 60 is kept, while top -60 and
                    // height 60, or top 600, is skipped.
                    if (top + height <= 0d || top >= viewportHeight)
                    {
                        continue;
                    }

                    visibleIndexes.Add(realizedContainers[i].Index);
                }
            }

            if (visibleIndexes.Count > 0)
            {
                var firstVisibleIndex = visibleIndexes[0];
                var lastVisibleIndex = visibleIndexes[visibleIndexes.Count - 1];
                // The seen set keeps neighbour ranges from re-adding an index that was already
                // added as visible.
                var seen = new HashSet<int>();

                static void AddByIndex(
                    List<DiscussMessageItem> target,
                    HashSet<int> seenIndexes,
                    IReadOnlyList<DiscussMessageItem> sourceItems,
                    int index)
                {
                    // HashSet.Add returns false for an index already present, so each message
                    // appears at most once in the output.
                    if (!seenIndexes.Add(index))
                    {
                        return;
                    }

                    target.Add(sourceItems[index]);
                }

                for (var i = 0; i < visibleIndexes.Count; i++)
                {
                    AddByIndex(output, seen, source, visibleIndexes[i]);
                }

                // Prioritize around viewport first:
                // 3 messages above and 2 messages below.
                for (var i = firstVisibleIndex - 1; i >= Math.Max(0, firstVisibleIndex - 3); i--)
                {
                    AddByIndex(output, seen, source, i);
                }

                // The range is clamped to source.Count - 1, so a viewport ending at the last
                // message adds nothing below it.
                for (var i = lastVisibleIndex + 1; i <= Math.Min(source.Count - 1, lastVisibleIndex + 2); i++)
                {
                    AddByIndex(output, seen, source, i);
                }
            }
            else
            {
                // With 40 messages this adds indexes 39 down to 15; with 10 messages it adds all
                // of them, 9 down to 0.
                var fallbackCount = Math.Min(25, source.Count);
                for (var i = source.Count - 1; i >= source.Count - fallbackCount; i--)
                {
                    output.Add(source[i]);
                }
            }

            return output;
        }

        private void EnableAutoTranslateForCurrentThread()
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            // Without paid translation access, the upgrade modal opens with the user's plan tier
            // and auto-translate is not enabled.
            if (!_session.Auth.HasPaidChatTranslationAccess)
            {
                OpenTranslateUpgradeModal(_session.Auth.PlanTier);
                return;
            }

            // The bar is refreshed only when the session reports that enabling took effect.
            if (_session.EnableAutoTranslateForThread(selected.ThreadId))
            {
                RefreshAutoTranslateBarUi();
            }
        }


        private void BtnAutoTranslatePromptAction_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the mouse-up from bubbling to parent elements after
            // the prompt acts.
            e.Handled = true;
            EnableAutoTranslateForCurrentThread();
        }

        private void BtnDismissAutoTranslateBar_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            // The dismissal is stored per thread id, and the refresh passes forceTranslationState:
            // false, as Show Original does; enable and retry use the default.
            DiscussAuthService.SetTranslateBarDismissed(selected.ThreadId, dismissed: true);
            RefreshAutoTranslateBarUi();
        }

        private void BtnAutoTranslateShowOriginal_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            _session.DisableAndShowOriginalForThread(selected.ThreadId);
            RefreshAutoTranslateBarUi();
        }

        private void BtnAutoTranslateRetry_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            _session.RetryAutoTranslateForThread(selected.ThreadId);
            RefreshAutoTranslateBarUi();
        }

        private void BtnAutoTranslateMore_Click(object sender, RoutedEventArgs e)
        {
            if (_session.SelectedDialog == null)
            {
                return;
            }

            // The menu comes from resources; if the key is missing or the resource is not a
            // ContextMenu, the click does nothing.
            if (TryFindResource("AutoTranslateMoreContextMenu") is not ContextMenu menu)
            {
                return;
            }

            menu.PlacementTarget = BtnAutoTranslateMore;
            menu.Placement = PlacementMode.Bottom;
            menu.VerticalOffset = 6;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows "Do Not Translate &lt;language&gt;" only when the thread's dominant foreign
        /// language normalizes to a non-blank tag that differs case-insensitively from the target
        /// language; otherwise the item is collapsed and disabled. The item is matched by its exact
        /// Name.
        /// </summary>
        internal void AutoTranslateMoreContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            var prefs = DiscussAuthService.LoadChatTranslationPreferences();
            var dominantNorm = ChatTranslationService.NormalizeLangTag(_currentThreadForeignSummary.DominantForeignLang);
            var showTargetedDoNotTranslate =
                !string.IsNullOrWhiteSpace(dominantNorm) &&
                !string.Equals(dominantNorm, prefs.TargetLang, StringComparison.OrdinalIgnoreCase);

            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (string.Equals(item.Name, "CtxAutoTransDoNotLang", StringComparison.Ordinal))
                {
                    if (showTargetedDoNotTranslate)
                    {
                        item.Header = "Do Not Translate " + ChatTranslationService.GetLanguageEnglishName(dominantNorm);
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else
                    {
                        item.Visibility = Visibility.Collapsed;
                        item.IsEnabled = false;
                    }
                }
            }
        }

        internal void AutoTransCtxShowOriginal_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            if (selected == null)
            {
                return;
            }

            _session.DisableAndShowOriginalForThread(selected.ThreadId);
            RefreshAutoTranslateBarUi();
        }

        /// <summary>
        /// Repeats the menu's language guard, then saves the opt-out even when no dialog is
        /// selected. The session is told the earlier target language together with the reloaded,
        /// merged preferences.
        /// </summary>
        internal void AutoTransCtxDoNotLang_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.SelectedDialog;
            var prefs = DiscussAuthService.LoadChatTranslationPreferences();
            var lang = ChatTranslationService.NormalizeLangTag(_currentThreadForeignSummary.DominantForeignLang);
            if (string.IsNullOrWhiteSpace(lang) ||
                string.Equals(lang, prefs.TargetLang, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DiscussAuthService.AddDoNotTranslateLanguage(lang);
            var merged = DiscussAuthService.LoadChatTranslationPreferences();
            _session.OnChatTranslationPreferencesChanged(prefs.TargetLang, merged);
            // After the opt-out, the last 25 non-hidden messages are re-analysed with the new
            // list. If none still count as foreign, translation for the thread is turned off and
            // the originals are shown.
            if (selected != null && _session.IsThreadAutoTranslateEnabled(selected.ThreadId))
            {
                // TakeLast(25) runs before blank texts are dropped, so messages without
                // translatable text still take slots among the 25.
                var live = ChatLanguageDetector.AnalyzeThreadForAutoTranslate(
                    _session.ActiveMessages
                        .Where(m => !m.IsHiddenFromTimeline)
                        .TakeLast(25)
                        .Select(m => m.GetTranslatablePlainText())
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .Select(t => t!)
                        .ToList(),
                    merged.TargetLang,
                    merged.DoNotTranslateLangs);
                if (live.ForeignMessageCount == 0)
                {
                    _session.DisableAndShowOriginalForThread(selected.ThreadId);
                }
            }

            RefreshAutoTranslateBarUi();
            ShowChatToast("Won't translate " + ChatTranslationService.GetLanguageEnglishName(lang), false);
        }

    internal void AutoTransCtxSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenChatTranslationSettingsModal();
    }
    }
}
