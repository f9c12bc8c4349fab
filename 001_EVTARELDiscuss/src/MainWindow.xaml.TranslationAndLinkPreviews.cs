/*
 * Handles the chat window's translation, upgrade prompt, link-preview and task-context-card
 * interactions on the UI thread. Context-menu and inline buttons resolve a message item, then
 * either hide its translation through the session, open the upgrade modal for accounts without
 * paid translation access, or start a translation. Session events and scroll activity feed
 * debounce timers and a coalesced dispatcher refresh, so the auto-translate bar and viewport work
 * run once per burst of changes. The task context card is resolved asynchronously under a
 * cancellation token that is replaced on each refresh, so results for a thread that is no longer
 * selected are dropped.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;
using System.Windows.Documents;
using DWF = System.Drawing.Font;
using DWFS = System.Drawing.FontStyle;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    // --- Auto-Translate Context Menu handlers ---
    private void ConfigureTranslateContextMenuItems(EVTAREL.Discuss.Models.DiscussMessageItem msg, System.Windows.Controls.MenuItem miTranslate, System.Windows.Controls.MenuItem miCopyTranslation)
    {
        // The copy item is shown and enabled only when a translation is visible, so a message that
        // is still translating or has failed cannot be copied.
        if (miCopyTranslation != null)
        {
            var showCopy = !msg.IsDeleted && !msg.IsCallMessage && msg.HasVisibleTranslation;
            miCopyTranslation.Visibility = showCopy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            miCopyTranslation.IsEnabled = showCopy;
        }

        // Without a translate item only the copy item can be configured, so the method stops here.
        if (miTranslate == null)
        {
            return;
        }

        if (msg.IsDeleted || msg.IsCallMessage)
        {
            miTranslate.Visibility = System.Windows.Visibility.Collapsed;
            miTranslate.IsEnabled = false;
            return;
        }

        // A visible or in-progress translation turns the item into a toggle; MsgCtxTranslate_Click
        // checks the same two flags and hides the translation, so menu label and click behaviour
        // stay in step.
        if (msg.HasVisibleTranslation || msg.IsTranslating)
        {
            miTranslate.Header = "Hide translation";
            miTranslate.Visibility = System.Windows.Visibility.Visible;
            miTranslate.IsEnabled = true;
            return;
        }

        // Translation is offered only for non-blank text that the detector considers worth
        // translating under the saved target language, do-not-translate list and enabled flag;
        // otherwise the item is collapsed at the end.
        var text = msg.GetTranslatablePlainText();
        var prefs = EVTAREL.Discuss.Services.DiscussAuthService.LoadChatTranslationPreferences();
        if (!string.IsNullOrWhiteSpace(text) &&
            EVTAREL.Discuss.Services.ChatLanguageDetector.ShouldOfferTranslate(text, prefs.TargetLang, prefs.DoNotTranslateLangs, prefs.Enabled))
        {
            // Free accounts still see the item, labelled as a paid feature, and clicking it opens
            // the upgrade modal rather than translating.
            miTranslate.Header = _session.Auth.HasPaidChatTranslationAccess
                ? "Translate to " + EVTAREL.Discuss.Services.ChatTranslationService.GetLanguageEnglishName(prefs.TargetLang)
                : "Translate  [PRO]";
            miTranslate.Visibility = System.Windows.Visibility.Visible;
            miTranslate.IsEnabled = true;
            return;
        }

        miTranslate.Visibility = System.Windows.Visibility.Collapsed;
        miTranslate.IsEnabled = false;
    }

    /// <summary>
    /// Toggles a message's translation from the context menu: hide when one is shown or pending,
    /// otherwise gate on paid access and then translate.
    /// </summary>
    private void MsgCtxTranslate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var msg = ResolveMessageFromContextMenuItem(sender);
        if (msg == null || msg.IsDeleted || msg.IsCallMessage)
        {
            return;
        }

        if (msg.HasVisibleTranslation || msg.IsTranslating)
        {
            _session.HideMessageTranslation(msg);
            return;
        }

        // The paid check runs before any translation request, so a free account never starts one
        // from here.
        if (!_session.Auth.HasPaidChatTranslationAccess)
        {
            OpenTranslateUpgradeModal(_session.Auth.PlanTier);
            return;
        }

        RunUiAsync(() => ExecuteMessageTranslationAsync(msg));
    }

    private void MsgCtxCopyTranslation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var msg = ResolveMessageFromContextMenuItem(sender);
        CopyMessageTranslationToClipboard(msg);
    }

    /// <summary>
    /// Marking the event handled keeps the click from also reaching handlers on parent elements of
    /// the button, such as the message row.
    /// </summary>
    internal void BtnCopyTranslation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        // The button carries its message item in Tag; any other Tag value makes the click do
        // nothing.
        if (sender is System.Windows.FrameworkElement fe && fe.Tag is EVTAREL.Discuss.Models.DiscussMessageItem msg)
        {
            CopyMessageTranslationToClipboard(msg);
        }
    }

    internal void BtnHideTranslation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is System.Windows.FrameworkElement fe && fe.Tag is EVTAREL.Discuss.Models.DiscussMessageItem msg)
        {
            _session.HideMessageTranslation(msg);
        }
    }

    /// <summary>
    /// Retry repeats the same paid-access gate as the context menu before starting a new
    /// translation of the tagged message.
    /// </summary>
    internal void BtnRetryTranslation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not EVTAREL.Discuss.Models.DiscussMessageItem msg)
        {
            return;
        }

        if (!_session.Auth.HasPaidChatTranslationAccess)
        {
            OpenTranslateUpgradeModal(_session.Auth.PlanTier);
            return;
        }

        RunUiAsync(() => ExecuteMessageTranslationAsync(msg));
    }

    /// <summary>
    /// The session can still report that a paid plan is required, for example when the plan changed
    /// on the server; the tier from that result is passed on so the modal shows the plan the server
    /// reported.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteMessageTranslationAsync(EVTAREL.Discuss.Models.DiscussMessageItem msg)
    {
        var result = await _session.TranslateMessageAsync(msg);
        if (result.IsPaidPlanRequired)
        {
            OpenTranslateUpgradeModal(result.PlanTier);
        }
    }

    private void CopyMessageTranslationToClipboard(EVTAREL.Discuss.Models.DiscussMessageItem msg)
    {
        // Nothing is copied unless a translation is both visible and non-blank, so a stale hidden
        // translation is never put on the clipboard.
        if (msg == null || !msg.HasVisibleTranslation || string.IsNullOrWhiteSpace(msg.TranslatedText))
        {
            return;
        }

        // Any exception from the clipboard write is swallowed, so a failed copy shows no toast and
        // does not interrupt the chat.
        try
        {
            EVTAREL.Discuss.Services.DiscussClipboardHelper.SetFormattedText(msg.TranslatedText);
            ShowChatToast("Translation copied to clipboard");
        }
        catch
        {
        }
    }

    // --- Translate Upgrade Paywall Modal ---
    private void OpenTranslateUpgradeModal(string planTierOverride = null)
    {
        // The overlay control is obtained through EnsureTranslateUpgradeOverlay and kept in
        // _translateUpgradeOverlayControl, which CloseTranslateUpgradeModal reads.
        var overlay = EnsureTranslateUpgradeOverlay();
        // A blank override falls back to the session's current tier, so callers without a server
        // result can call this with no argument.
        var tier = string.IsNullOrWhiteSpace(planTierOverride) ? _session.Auth.PlanTier : planTierOverride;
        overlay.TxtTranslateUpgradePlanPill.Text = "Current Plan: " + EVTAREL.Discuss.Services.ChatTranslationService.FormatPlanTierDisplayName(tier);
        overlay.TranslateUpgradeOverlay.Visibility = System.Windows.Visibility.Visible;
        // Both the inner overlay and its host must be visible for the modal to appear;
        // CloseTranslateUpgradeModal collapses both.
        HostTranslateUpgradeOverlay.Visibility = System.Windows.Visibility.Visible;
        EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateModalOpen(overlay.TranslateUpgradeCard, overlay.TranslateUpgradeOverlay);
    }

    private void CloseTranslateUpgradeModal()
    {
        // When the modal was never opened the overlay field is null and only the host is
        // collapsed, so repeated closes do nothing harmful.
        var overlay = _translateUpgradeOverlayControl;
        if (overlay != null && overlay.TranslateUpgradeOverlay.Visibility != System.Windows.Visibility.Collapsed)
        {
            // Motion state is reset before collapsing so that the next AnimateModalOpen starts
            // from its initial values.
            EVTAREL.Discuss.Services.DiscussMotionHelper.ResetMotionState(overlay.TranslateUpgradeCard, overlay.TranslateUpgradeOverlay);
            overlay.TranslateUpgradeOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        if (HostTranslateUpgradeOverlay != null)
        {
            HostTranslateUpgradeOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    internal void TranslateUpgradeBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CloseTranslateUpgradeModal();
    }

    /// <summary>
    /// Marking the mouse-down handled keeps a click inside the card from bubbling up to the
    /// backdrop handler, which would close the modal.
    /// </summary>
    internal void TranslateUpgradeCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    internal void BtnCloseTranslateUpgrade_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseTranslateUpgradeModal();
    }

    internal void BtnCancelTranslateUpgrade_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseTranslateUpgradeModal();
    }

    internal void BtnConfirmTranslateUpgrade_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The modal is closed before the browser launch, so it does not stay open if the launch
        // fails and a status message is shown.
        CloseTranslateUpgradeModal();
        OpenPricingPageInBrowser();
    }

    private void OpenPricingPageInBrowser()
    {
        // Trailing slashes are trimmed first, so a server URL ending in one or more slashes still
        // yields a single slash before "pricing".
        var baseUrl = _session.Auth.ServerUrl.TrimEnd('/');
        var url = baseUrl + "/pricing";
        if (!EVTAREL.Scheduler.Services.UnelevatedShellLauncher.TryOpenUrl(url))
        {
            ShowTransientStatusOrError("Unable to open pricing page in browser.");
        }
    }

    /// <summary>
    /// The handler may be raised off the UI thread, so all UI work is queued through the
    /// dispatcher; the tier argument itself is not read because the refreshed UI reads the session.
    /// </summary>
    private void OnSessionPlanTierUpdated(object sender, string planTier)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (IsDownloadSettingsOverlayOpen)
            {
                UpdateDownloadSettingsOptionUi();
            }

            // Passing true lets the refresh also schedule viewport translation when the new tier
            // allows it.
            RefreshAutoTranslateBarUi(true);
        });
    }

    private void OnSessionAutoTranslateStateChanged(object sender, EVTAREL.Discuss.Models.DiscussAutoTranslateStatusChangedEventArgs e)
    {
        // The upgrade modal opens only for the thread currently on screen, so background threads
        // that hit the paywall do not interrupt the user.
        if (e.PaidPlanRequired && string.Equals(_session.SelectedDialog?.ThreadId, e.ThreadId, StringComparison.OrdinalIgnoreCase))
        {
            OpenTranslateUpgradeModal(e.PlanTier);
        }

        if (string.Equals(_session.SelectedDialog?.ThreadId, e.ThreadId, StringComparison.OrdinalIgnoreCase))
        {
            // Viewport translation is rescheduled only when the thread is on, not already
            // translating and not paused; otherwise the bar is only redrawn.
            RefreshAutoTranslateBarUi(e.IsAutoTranslateOn && !e.IsAutoTranslating && e.PauseReason == EVTAREL.Discuss.Models.AutoTranslatePauseReason.None);
        }
    }

    /// <summary>
    /// Collapses bursts of requests into one background-priority refresh; the schedule flag is
    /// sticky, so calls with false, true, false before the dispatch runs produce a single refresh
    /// with true.
    /// </summary>
    private void ScheduleCoalescedAutoTranslateBarRefresh(bool scheduleAutoTranslate)
    {
        if (scheduleAutoTranslate)
        {
            _pendingAutoTranslateSchedule = true;
        }

        if (_autoTranslateBarRefreshPending)
        {
            return;
        }

        // The pending flag is set before queueing and cleared inside the callback, so calls made
        // while a refresh is queued only update _pendingAutoTranslateSchedule.
        _autoTranslateBarRefreshPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _autoTranslateBarRefreshPending = false;
            var scheduleAutoTranslate = _pendingAutoTranslateSchedule;
            _pendingAutoTranslateSchedule = false;
            // Once the window is closing the queued refresh is dropped, but both flags have
            // already been reset.
            if (_allowClose)
            {
                return;
            }

            RefreshAutoTranslateBarUi(scheduleAutoTranslate);
        }));
    }

    /// <summary>
    /// Decides whether the auto-translate bar is hidden, shows a prompt to enable it, or shows an
    /// active, translating or paused state, and optionally schedules viewport translation.
    /// </summary>
    private void RefreshAutoTranslateBarUi(bool scheduleAutoTranslate = false)
    {
        if (PnlAutoTranslateBar == null)
        {
            return;
        }

        var dialog = _session.SelectedDialog;
        // The bar yields to the message selection bar and thread search; the foreign-language
        // summary is cleared only when no dialog is selected, and a summary from an earlier scan
        // is otherwise left as it was.
        if (dialog == null || PnlMessageSelectionBar?.Visibility == System.Windows.Visibility.Visible || PnlThreadSearch?.Visibility == System.Windows.Visibility.Visible)
        {
            PnlAutoTranslateBar.Visibility = System.Windows.Visibility.Collapsed;
            UpdateAutoTranslateIconPulse(false);
            if (dialog == null)
            {
                _currentThreadForeignSummary = new EVTAREL.Discuss.Models.ThreadForeignLanguageSummary(0, null, false);
            }
            return;
        }

        var prefs = EVTAREL.Discuss.Services.DiscussAuthService.LoadChatTranslationPreferences();
        var texts = new System.Collections.Generic.List<string>(20);
        var scannedVisibleMessages = 0;
        // Scans from the newest message backwards, counting at most 25 messages that are not
        // hidden from the timeline and keeping at most 20 non-blank texts; hidden messages do not
        // use up the 25.
        for (var i = _session.ActiveMessages.Count - 1; i >= 0 && scannedVisibleMessages < 25; i--)
        {
            var m = _session.ActiveMessages[i];
            if (m.IsHiddenFromTimeline)
            {
                continue;
            }

            scannedVisibleMessages++;
            var t = m.GetTranslatablePlainText();
            if (string.IsNullOrWhiteSpace(t))
            {
                continue;
            }

            texts.Add(t);
            if (texts.Count >= 20)
            {
                break;
            }
        }

        // At least two foreign messages among the collected texts are needed before the detector
        // suggests the banner.
        _currentThreadForeignSummary = EVTAREL.Discuss.Services.ChatLanguageDetector.AnalyzeThreadForAutoTranslate(texts, prefs.TargetLang, prefs.DoNotTranslateLangs, minForeignMessages: 2);

        var hasPaidAccess = _session.Auth.HasPaidChatTranslationAccess;
        var threadOn = _session.IsThreadAutoTranslateEnabled(dialog.ThreadId);
        var isDismissed = EVTAREL.Discuss.Services.DiscussAuthService.IsTranslateBarDismissed(dialog.ThreadId);

        // An enabled thread always shows the bar; otherwise it needs translation enabled in
        // preferences, the bar not dismissed for this thread, and a banner suggestion from the
        // scan.
        var shouldShow = threadOn || (prefs.Enabled && !isDismissed && _currentThreadForeignSummary.ShouldSuggestBanner);
        if (!shouldShow)
        {
            PnlAutoTranslateBar.Visibility = System.Windows.Visibility.Collapsed;
            UpdateAutoTranslateIconPulse(false);
            return;
        }

        PnlAutoTranslateBar.Visibility = System.Windows.Visibility.Visible;
        var langName = EVTAREL.Discuss.Services.ChatTranslationService.GetLanguageEnglishName(prefs.TargetLang);

        // Prompt state: the thread is not yet auto-translating, so the neutral pill and "Translate
        // to" prompt are shown, with a paid badge when the account lacks paid access.
        if (!threadOn)
        {
            UpdateAutoTranslateIconPulse(false);
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Evtarel.Surface.Subtle");
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Evtarel.Border.Subtle");
            if (PnlAutoTranslatePromptRow != null)
            {
                PnlAutoTranslatePromptRow.Visibility = System.Windows.Visibility.Visible;
            }

            if (PnlAutoTranslateActiveRow != null)
            {
                PnlAutoTranslateActiveRow.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (TxtAutoTranslatePrompt != null)
            {
                TxtAutoTranslatePrompt.Text = "Translate to " + langName;
            }

            if (BdgAutoTranslatePromptPro != null)
            {
                BdgAutoTranslatePromptPro.Visibility = hasPaidAccess ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            return;
        }

        var pauseReason = _session.GetThreadAutoTranslatePauseReason(dialog.ThreadId);
        var isPaused = pauseReason != EVTAREL.Discuss.Models.AutoTranslatePauseReason.None;
        // A paused thread is never treated as translating, so pause styling and text take
        // precedence over the in-progress state.
        var isTranslating = !isPaused && _session.IsThreadAutoTranslating(dialog.ThreadId);

        if (PnlAutoTranslatePromptRow != null)
        {
            PnlAutoTranslatePromptRow.Visibility = System.Windows.Visibility.Collapsed;
        }

        if (PnlAutoTranslateActiveRow != null)
        {
            PnlAutoTranslateActiveRow.Visibility = System.Windows.Visibility.Visible;
        }

        if (isPaused)
        {
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Evtarel.Surface.Muted");
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Evtarel.Border.Subtle");
            PathAutoTranslateActiveIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Text.Muted");
            TxtAutoTranslateStatus?.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
        }
        else if (isTranslating)
        {
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
            PathAutoTranslateActiveIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
            TxtAutoTranslateStatus?.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        }
        else
        {
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            BdrAutoTranslatePill?.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
            PathAutoTranslateActiveIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Green");
            TxtAutoTranslateStatus?.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        }

        UpdateAutoTranslateIconPulse(isTranslating);

        if (TxtAutoTranslateStatus != null)
        {
            // Rate limit and offline or error pauses get their own text; any other value,
            // including None, falls through to the translating or idle labels.
            TxtAutoTranslateStatus.Text = pauseReason switch
            {
                EVTAREL.Discuss.Models.AutoTranslatePauseReason.RateLimited => "Translation rate limit reached",
                EVTAREL.Discuss.Models.AutoTranslatePauseReason.OfflineOrError => "Translation paused",
                _ when isTranslating => "Translating to " + langName + "...",
                _ => "Auto-Translate · " + langName
            };
        }

        // While paused, "Show original" is replaced by the retry button; the two are always shown
        // one at a time.
        if (BtnAutoTranslateShowOriginal != null)
        {
            BtnAutoTranslateShowOriginal.Visibility = isPaused ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        if (BtnAutoTranslateRetry != null)
        {
            BtnAutoTranslateRetry.Visibility = isPaused ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // No viewport translation is scheduled while paused, so a rate-limited thread is not
        // retried automatically from here.
        if (scheduleAutoTranslate && !isPaused)
        {
            ScheduleViewportAutoTranslate(220);
        }
    }

    /// <summary>
    /// Starts or stops a repeating opacity pulse on the active icon; _isAutoTranslateIconPulsing
    /// keeps a running pulse from being restarted and records that an animation must be removed.
    /// </summary>
    private void UpdateAutoTranslateIconPulse(bool active)
    {
        if (PathAutoTranslateActiveIcon == null)
        {
            return;
        }

        if (active)
        {
            // When motion is disabled or the window is minimized or hidden, no pulse runs and any
            // running pulse is removed, even though active was requested.
            if (!EVTAREL.Discuss.Services.DiscussMotionHelper.ShouldAnimate() || WindowState == System.Windows.WindowState.Minimized || !IsVisible)
            {
                if (_isAutoTranslateIconPulsing)
                {
                    _isAutoTranslateIconPulsing = false;
                    // Passing null removes the animation, and opacity is then set back to fully
                    // opaque so the icon is not left dimmed.
                    PathAutoTranslateActiveIcon.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                    PathAutoTranslateActiveIcon.Opacity = 1.0;
                }
                return;
            }

            if (_isAutoTranslateIconPulsing)
            {
                return;
            }

            _isAutoTranslateIconPulsing = true;

            // Fades from full opacity to 0.35 over 550 ms and back, so one full pulse takes 1.1
            // seconds and repeats until removed.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.35,
                Duration = TimeSpan.FromMilliseconds(550),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            
            // Limiting the animation to 24 frames per second reduces rendering work for a
            // decorative effect.
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(anim, 24);
            PathAutoTranslateActiveIcon.BeginAnimation(System.Windows.UIElement.OpacityProperty, anim);
        }
        else
        {
            if (_isAutoTranslateIconPulsing)
            {
                _isAutoTranslateIconPulsing = false;
                PathAutoTranslateActiveIcon.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                PathAutoTranslateActiveIcon.Opacity = 1.0;
            }
        }
    }

    /// <summary>
    /// Restarts the debounce timer for viewport auto-translation, and stops it when the selected
    /// thread is off or paused, so a pending tick cannot fire for a thread that should not
    /// translate.
    /// </summary>
    private void ScheduleViewportAutoTranslate(int delayMs = 280)
    {
        var dialog = _session.SelectedDialog;
        if (dialog == null || !_session.IsThreadAutoTranslateEnabled(dialog.ThreadId) || _session.GetThreadAutoTranslatePauseReason(dialog.ThreadId) != EVTAREL.Discuss.Models.AutoTranslatePauseReason.None)
        {
            _autoTranslateDebounceTimer.Stop();
            return;
        }

        var now = Environment.TickCount64;
        // Calls within 80 ms of the last accepted one are ignored while the timer is running, so
        // rapid scroll events cannot keep pushing the tick back; for example, calls at 0 and 50 ms
        // give one timer, and a call at 100 ms restarts it.
        if (_autoTranslateDebounceTimer.IsEnabled && now - _lastAutoTranslateScheduleTick < 80)
        {
            return;
        }
        _lastAutoTranslateScheduleTick = now;

        _autoTranslateDebounceTimer.Stop();
        // The interval never drops below 80 ms; a delay of 0 becomes 80.
        _autoTranslateDebounceTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(80, delayMs));
        _autoTranslateDebounceTimer.Start();
    }

    /// <summary>
    /// Sends the viewport-prioritized messages of the selected thread as one batch after rechecking
    /// the enabled, pause and closing state, since these may have changed since scheduling.
    /// </summary>
    private void RunViewportAutoTranslateForSelectedDialog()
    {
        var dialog = _session.SelectedDialog;
        if (dialog == null || _allowClose || !_session.IsThreadAutoTranslateEnabled(dialog.ThreadId))
        {
            return;
        }

        if (_session.GetThreadAutoTranslatePauseReason(dialog.ThreadId) != EVTAREL.Discuss.Models.AutoTranslatePauseReason.None)
        {
            return;
        }

        var candidates = CollectViewportPrioritizedMessagesForAutoTranslate();
        if (candidates.Count > 0)
        {
            // The batch task is not awaited, so the UI thread is not held while translations run.
            _ = _session.AutoTranslateMessagesBatchAsync(dialog.ThreadId, candidates);
        }
    }

    /// <summary>
    /// Same throttle as viewport auto-translation (calls within 80 ms ignored while running), but
    /// with a 60 ms minimum interval.
    /// </summary>
    private void ScheduleViewportLinkPreviews(int delayMs = 200)
    {
        if (_session.SelectedDialog == null || _allowClose)
        {
            _linkPreviewDebounceTimer.Stop();
            return;
        }

        var now = Environment.TickCount64;
        if (_linkPreviewDebounceTimer.IsEnabled && now - _lastLinkPreviewScheduleTick < 80)
        {
            return;
        }
        _lastLinkPreviewScheduleTick = now;

        _linkPreviewDebounceTimer.Stop();
        _linkPreviewDebounceTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(60, delayMs));
        _linkPreviewDebounceTimer.Start();
    }
    
    /// <summary>
    /// Requests link previews for the same viewport-prioritized message list that auto-translation
    /// collects.
    /// </summary>
    private void RunViewportLinkPreviewsForSelectedDialog()
    {
        var dialog = _session.SelectedDialog;
        if (dialog == null || _allowClose)
        {
            return;
        }

        var candidates = CollectViewportPrioritizedMessagesForAutoTranslate();
        if (candidates.Count > 0)
        {
            _session.EnsureLinkPreviewsForMessagesAsync(dialog.ThreadId, candidates);
        }
    }

    internal void BtnMessageLinkPreview_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not EVTAREL.Discuss.Models.DiscussMessageItem msg)
        {
            return;
        }

        // Only a URL that passes the formatter's external-URL validation is opened; anything else
        // shows an error toast and nothing is launched.
        if (!EVTAREL.Discuss.Services.TelegramMessageFormatter.TryValidateSafeExternalUrl(msg.LinkPreviewUrl, out var validatedUrl))
        {
            ShowChatToast("Link cannot be opened.", true);
            return;
        }

        // If the unelevated launcher fails, the validated URL is passed to the shell directly, and
        // any exception from that is shown in a toast.
        if (!EVTAREL.Scheduler.Services.UnelevatedShellLauncher.TryOpenUrl(validatedUrl!))
        {
            try
            {
                Process.Start(new ProcessStartInfo(validatedUrl!) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowChatToast("Could not open link: " + ex.Message, true);
            }
        }
    }

    // --- Live Task Context Card & MS Project Probe UI ---
    private void ResetLiveMsProjectLinkIndicator()
    {
        if (DotTaskCtxMspLink != null)
        {
            DotTaskCtxMspLink.Visibility = System.Windows.Visibility.Collapsed;
        }
        if (TxtBtnFocusMsProjectLivePct != null)
        {
            TxtBtnFocusMsProjectLivePct.Text = string.Empty;
            TxtBtnFocusMsProjectLivePct.Visibility = System.Windows.Visibility.Collapsed;
        }
        if (BtnFocusTaskInMsProject != null)
        {
            BtnFocusTaskInMsProject.ToolTip = "Jump directly to this task row inside Microsoft Project";
        }
    }

    /// <summary>
    /// Refreshes the task card when a project's schedule is reloaded and that project belongs to
    /// the selected thread.
    /// </summary>
    private void OnSessionScheduleTasksRefreshed(object sender, string projectKey)
    {
        // A blank project key cannot match any thread, so it is ignored before the dispatcher is
        // used.
        if (string.IsNullOrWhiteSpace(projectKey))
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_allowClose)
            {
                return;
            }

            var dialog = _session?.SelectedDialog;
            if (dialog == null || dialog.EffectiveIsDirectMessage || dialog.EffectiveIsSavedMessages)
            {
                return;
            }

            // Fallback match for keys written differently: it holds when the thread's file text
            // differs from the key, the selected project is a real project matching the key, and
            // that project also matches the thread's file or the thread has none.
            var dialogMatch = !string.Equals((dialog.ProjectFile ?? string.Empty).Trim(), projectKey.Trim(), StringComparison.OrdinalIgnoreCase) &&
                              _session.SelectedProject is EVTAREL.Discuss.Models.DiscussProjectItem p && !p.IsNonProjectScope && EVTAREL.Discuss.Data.DiscussSession.DoesProjectItemMatchFileKey(p, projectKey) && (string.IsNullOrWhiteSpace(dialog.ProjectFile) || EVTAREL.Discuss.Data.DiscussSession.DoesProjectItemMatchFileKey(p, dialog.ProjectFile));

            // Either the fallback match or an exact, case-insensitive, trimmed file match forces a
            // reload of the card.
            if (dialogMatch || string.Equals((dialog.ProjectFile ?? string.Empty).Trim(), projectKey.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                RefreshTaskContextCardForActiveDialog(forceRefresh: true);
            }
        });
    }

    /// <summary>
    /// Shows the scheduled-task card for the selected thread, replacing any in-flight lookup, and
    /// drops results that arrive after the selection changed.
    /// </summary>
    private void RefreshTaskContextCardForActiveDialog(bool forceRefresh = false)
    {
        if (PnlTaskContextCard == null)
        {
            return;
        }

        var dialog = _session.SelectedDialog;
        // Direct messages, saved messages and threads with no task or a general-discussion task
        // never show a card; any pending lookup is cancelled and the card state is cleared.
        if (dialog == null || dialog.EffectiveIsDirectMessage || dialog.EffectiveIsSavedMessages || string.IsNullOrWhiteSpace(dialog.TaskId) || string.Equals(dialog.TaskId, "GENERAL", StringComparison.OrdinalIgnoreCase) || string.Equals(dialog.TaskId, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase))
        {
            try { _taskContextCts?.Cancel(); } catch { }
            _activeTaskContext = null;
            _activeLiveMspTask = null;
            _activeTaskContextThreadId = string.Empty;
            ResetLiveMsProjectLinkIndicator();
            PnlTaskContextCard.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var tid = dialog.ThreadId;
        // The card already shows this thread's task only when the thread ids match, a context is
        // held and the panel is visible.
        var alreadyShowingSameTask = string.Equals(_activeTaskContextThreadId, tid, StringComparison.OrdinalIgnoreCase) && _activeTaskContext != null && PnlTaskContextCard.Visibility == System.Windows.Visibility.Visible;
        if (!forceRefresh && alreadyShowingSameTask)
        {
            return;
        }

        // The previous lookup is cancelled and disposed before a new token source replaces it, so
        // only the latest lookup can update the card.
        try { _taskContextCts?.Cancel(); _taskContextCts?.Dispose(); } catch { }
        var cts = new CancellationTokenSource();
        _taskContextCts = cts;
        _activeTaskContextThreadId = tid;

        // This runs unless a forced refresh hits the card already on screen; in that case the old
        // card stays visible while the new data loads instead of flickering off.
        if (!forceRefresh || !alreadyShowingSameTask)
        {
            _activeTaskContext = null;
            _activeLiveMspTask = null;
            ResetLiveMsProjectLinkIndicator();
            PnlTaskContextCard.Visibility = System.Windows.Visibility.Collapsed;
        }

        RunUiAsync(async () =>
        {
            var card = await _session.ResolveTaskContextForDialogAsync(dialog, cts.Token);
            // After the await, the result is discarded if this lookup was superseded, the window
            // is closing, or another thread is now selected.
            if (cts.IsCancellationRequested || _allowClose || !string.Equals(_session.SelectedDialog?.ThreadId, tid, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _activeTaskContext = card;
            // A null result hides the card, and _activeTaskContext stays null, so the next
            // non-forced refresh for this thread starts a new lookup.
            if (card == null)
            {
                if (PnlTaskContextCard != null)
                {
                    PnlTaskContextCard.Visibility = System.Windows.Visibility.Collapsed;
                }
                return;
            }

            ApplyTaskContextCardUi(card);
            // The live Microsoft Project probe runs without being awaited, under the same token,
            // so a later refresh also cancels it.
            _ = ProbeLiveMsProjectForTaskContextAsync(card, cts.Token);
        });
    }
}
