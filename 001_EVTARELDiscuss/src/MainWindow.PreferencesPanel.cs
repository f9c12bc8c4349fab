/*
 * Handles the settings panel's controls, keeping `_pref…` draft fields that mirror the user's
 * current choices. Appearance choices (theme mode, accent preset, custom hex tint, UI scale and
 * wallpaper) update their drafts and then go through ApplyDraftAppearancePreview, which pushes all
 * of them to ThemeManager together and refreshes the panel. The other options are written to
 * DiscussAuthService storage and applied to their service as soon as they are toggled. The custom
 * hex box and the scale slider carry extra state: a dirty flag for typed text not yet applied,
 * suppress flags for programmatic changes, and a drag flag that holds back the full preview until
 * the thumb is released.
 */
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;                    
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;
using ConvertColor = System.Windows.Media.Color;
using ConvertColorTranslator = System.Drawing.ColorTranslator;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;

namespace EVTAREL.Discuss
{
    /// <summary>Main app window: chat list, transcript, composer, voice, overlays, and tray. Member implementations are split across MainWindow.*.cs partials.</summary>
    public partial class MainWindow : Window
    {
        private void CloseDownloadSettingsModal(bool revertUnsavedAppearance = false)
        {
            // Increments the counter that records each open of the panel, so the value taken when
            // it opened no longer matches once it has closed.
            _preferencesOpenVersion++;
            _ = _audioDeviceService.StopMicTestAsync();
            // A hex value still being typed is committed on close. If the text normalizes, it
            // becomes the Custom preset and is previewed. If it doesn't, for example a half-typed
            // "#A1B", it is dropped and the dirty flag is cleared.
            if (_prefCustomHexInputDirty && _downloadSettingsOverlayControl is { } closeOv)
            {
                var normCustom = ThemePalette.NormalizeCustomHex(closeOv.TxtPrefCustomHex?.Text);
                if (!string.IsNullOrEmpty(normCustom))
                {
                    _prefPresetDraft = DiscussBackgroundPreset.Custom;
                    _prefCustomHexDraft = normCustom;
                    _prefCustomHexInputDirty = false;
                    ApplyDraftAppearancePreview();
                }
                else
                {
                    _prefCustomHexInputDirty = false;
                }
            }

            // Teardown runs only while the overlay is visible, so a second close call does nothing
            // here. It closes the app-lock editor, clears motion state and hides the overlay. It
            // also clears the drag flag, so a drag cut short by closing can't leave the slider in
            // lightweight mode.
            if (_downloadSettingsOverlayControl is { } ov && ov.DownloadSettingsOverlay.Visibility != Visibility.Collapsed)
            {
                CloseAppLockInlineEditor();
                DiscussMotionHelper.ResetMotionState(ov.DownloadSettingsOverlay);
                ov.DownloadSettingsOverlay.Visibility = Visibility.Collapsed;
                _prefCustomHexInputDirty = false;
                _isDraggingUiScaleSlider = false;
            }
            // The host overlay is collapsed whether or not the inner overlay was visible.
            if (HostDownloadSettingsOverlay != null)
            {
                HostDownloadSettingsOverlay.Visibility = Visibility.Collapsed;
            }
            // Hiding the panel can change what the right stage should show, so stream visibility
            // is worked out again.
            SyncRightStageStreamVisibility();
        }

        /// <summary>
        /// Applies every appearance draft in one SetAppearance call; the optional anchor supplies
        /// the origin point for the reveal. Theme mode, preset and custom hex are captured
        /// beforehand to tell a colour change from a scale- or wallpaper-only change.
        /// </summary>
        private void ApplyDraftAppearancePreview(UIElement? revealAnchor = null)
        {
            var wasDark = ThemeManager.IsDark;
            var prevPreset = ThemeManager.CurrentPreset;
            var prevCustomHex = ThemeManager.CurrentCustomHex;
            ThemeManager.SetAppearance(_prefThemeModeDraft, _prefPresetDraft, _prefCustomHexDraft, _prefUiScalePercentDraft, _prefShowChatWallpaperDraft, _prefWallpaperStyleDraft, GetRevealOriginForElement(revealAnchor));
            // The hex comparison ignores case, so a value that differs from the previous one only
            // in letter case is not treated as a change.
            var themeAppearanceChanged = wasDark != ThemeManager.IsDark
                || prevPreset != ThemeManager.CurrentPreset
                || !string.Equals(prevCustomHex, ThemeManager.CurrentCustomHex, StringComparison.OrdinalIgnoreCase);
            // When the theme colours didn't change, the hamburger menu is synced directly here and
            // skipped in the option refresh. When they did change, UpdateDownloadSettingsOptionUi
            // does that refresh itself.
            if (!themeAppearanceChanged)
                SyncHamburgerMenuThemeUi();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: themeAppearanceChanged);
        }

        internal void BtnPrefScaleDown_Click(object sender, RoutedEventArgs e)
        {
            // Steps down by 5 points and clamps, so repeated clicks stop at the clamp's lower
            // bound rather than going below it.
            _prefUiScalePercentDraft = DiscussAuthService.ClampUiScalePercent(_prefUiScalePercentDraft - 5);
            ApplyDraftAppearancePreview();
        }

        internal void BtnPrefScaleUp_Click(object sender, RoutedEventArgs e)
        {
            _prefUiScalePercentDraft = DiscussAuthService.ClampUiScalePercent(_prefUiScalePercentDraft + 5);
            ApplyDraftAppearancePreview();
        }

        internal void BtnResetUiScale_Click(object sender, RoutedEventArgs e)
        {
            _prefUiScalePercentDraft = 100;
            ApplyDraftAppearancePreview();
        }

        internal void BtnPrefScalePreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;
            // The button's Tag holds the target percentage as text. A Tag that doesn't parse as an
            // integer leaves the draft unchanged.
            if (!int.TryParse(fe.Tag?.ToString(), out var preset))
                return;
            _prefUiScalePercentDraft = DiscussAuthService.ClampUiScalePercent(preset);
            ApplyDraftAppearancePreview();
        }

        internal void SliderPrefUiScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The suppress flag skips changes made by code setting the slider value, and the panel
            // must be open for slider changes to count.
            if (_suppressUiScaleSliderEvent || !IsDownloadSettingsOverlayOpen)
                return;
            // Snaps to the nearest multiple of 5. For example, 112 / 5 = 22.4, which rounds to 22
            // and gives 110. Math.Round rounds halves to even, so 112.5 gives 110 while 117.5
            // gives 120.
            var snapped = (int)Math.Round(e.NewValue / 5d) * 5;
            snapped = DiscussAuthService.ClampUiScalePercent(snapped);

            // If value hasn't changed and we're dragging or scale is already synced, skip
            if (snapped == _prefUiScalePercentDraft)
            {
                // When the snapped value equals the draft, the call stops if a drag is in progress
                // (nothing new to show) or if ThemeManager already uses that scale. Otherwise it
                // applies again to catch up with the draft.
                if (_isDraggingUiScaleSlider || ThemeManager.CurrentScalePercent == snapped)
                    return;
            }

            _prefUiScalePercentDraft = snapped;
            // During a drag, only the badge and buttons change. The full preview waits for
            // DragCompleted or the mouse-up handler, so the theme isn't rebuilt at every 5-point
            // step.
            if (_isDraggingUiScaleSlider)
            {
                // Only update controls that need live feedback (badge, buttons) — don't sync slider
                UpdateUiScaleControlsOnly();
                return;
            }

            ApplyDraftAppearancePreview();
        }

        /// <summary>
        /// Update only the UI elements affected by UI scale (badge, buttons, scale value display)
        /// without syncing the slider itself. Used during active drag for smooth visual feedback.
        /// </summary>
        private void UpdateUiScaleControlsOnly()
        {
            // Does nothing until the overlay control exists.
            if (_downloadSettingsOverlayControl is not { } ov)
                return;

            // Update visible badge (always safe to update)
            if (ov.TxtPrefUiScaleBadge != null)
                ov.TxtPrefUiScaleBadge.Text = $"{_prefUiScalePercentDraft}%";

            // Update preset button styles
            var blueStyle = TryFindResource("BluePillButtonStyle") as Style;
            // If either pill style can't be found, the preset buttons keep their current styles.
            var pillStyle = TryFindResource("PillButtonStyle") as Style;
            if (blueStyle != null && pillStyle != null)
            {
                foreach (var btn in new[] { ov.BtnPrefScale85, ov.BtnPrefScale90, ov.BtnPrefScale100, ov.BtnPrefScale110, ov.BtnPrefScale125, ov.BtnPrefScale150 })
                {
                    if (btn != null)
                    {
                        // A preset button turns blue only when its Tag parses to exactly the draft
                        // value. A draft of 105, for example, matches no preset, so all six stay
                        // plain pills.
                        var active = int.TryParse(btn.Tag?.ToString(), out var p) && p == _prefUiScalePercentDraft;
                        btn.Style = active ? blueStyle : pillStyle;
                    }
                }
            }

            // Update +/- and reset button enabled state
            if (ov.BtnPrefScaleDown != null)
                ov.BtnPrefScaleDown.IsEnabled = _prefUiScalePercentDraft > 85;
            if (ov.BtnPrefScaleUp != null)
                ov.BtnPrefScaleUp.IsEnabled = _prefUiScalePercentDraft < 150;
            if (ov.BtnResetUiScale != null)
                ov.BtnResetUiScale.IsEnabled = _prefUiScalePercentDraft != 100;
        }

        internal void SliderPrefUiScale_DragStarted(object sender, DragStartedEventArgs e)
        {
            // A drag is recorded only while the panel is open, which keeps the flag from being set
            // when ValueChanged would be ignoring the slider anyway.
            if (!IsDownloadSettingsOverlayOpen)
                return;
            _isDraggingUiScaleSlider = true;
        }

        internal void SliderPrefUiScale_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The drag flag is cleared before anything else, so whichever of this handler and the
            // mouse-up handler runs first applies the final value, and the other returns at this
            // check.
            if (!_isDraggingUiScaleSlider || _downloadSettingsOverlayControl is not { SliderPrefUiScale: { } slider })
                return;
            _isDraggingUiScaleSlider = false;
            if (!IsDownloadSettingsOverlayOpen)
                return;
            // Reads the slider's own final value rather than the draft, then snaps and clamps it
            // the same way as ValueChanged before running the full preview.
            var snapped = (int)Math.Round(slider.Value / 5d) * 5;
            _prefUiScalePercentDraft = DiscussAuthService.ClampUiScalePercent(snapped);
            ApplyDraftAppearancePreview();
        }

        internal void SliderPrefUiScale_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same ending as DragCompleted, reached on mouse-up. Only one of the two gets past
            // this check for a given drag, because each one clears the flag.
            if (!_isDraggingUiScaleSlider || _downloadSettingsOverlayControl is not { SliderPrefUiScale: { } slider })
                return;
            _isDraggingUiScaleSlider = false;
            if (!IsDownloadSettingsOverlayOpen)
                return;
            var snapped = (int)Math.Round(slider.Value / 5d) * 5;
            _prefUiScalePercentDraft = DiscussAuthService.ClampUiScalePercent(snapped);
            ApplyDraftAppearancePreview();
        }

        internal void BtnPrefThemeLight_Click(object sender, RoutedEventArgs e)
        {
            _prefThemeModeDraft = DiscussThemeMode.Light;
            // Passes the clicked button so the theme reveal starts from it.
            ApplyDraftAppearancePreview(_downloadSettingsOverlayControl?.BtnPrefThemeLight);
        }

        internal void BtnPrefThemeNight_Click(object sender, RoutedEventArgs e)
        {
            _prefThemeModeDraft = DiscussThemeMode.Night;
            ApplyDraftAppearancePreview(_downloadSettingsOverlayControl?.BtnPrefThemeNight);
        }

        internal void BtnPrefThemeSystem_Click(object sender, RoutedEventArgs e)
        {
            _prefThemeModeDraft = DiscussThemeMode.System;
            ApplyDraftAppearancePreview(_downloadSettingsOverlayControl?.BtnPrefThemeSystem);
        }

        internal void PresetCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag must carry an AppearancePresetOption; otherwise the click is ignored
            // and left unhandled.
            if (sender is not FrameworkElement fe || fe.Tag is not AppearancePresetOption opt)
                return;
            _prefPresetDraft = opt.Preset;
            // Clearing the dirty flag stops half-typed hex text from being committed on close and
            // overriding the preset just chosen.
            _prefCustomHexInputDirty = false;
            ApplyDraftAppearancePreview(sender as UIElement);
            e.Handled = true;
        }

        internal void BtnResetAppearancePreset_Click(object sender, RoutedEventArgs e)
        {
            _prefPresetDraft = DiscussBackgroundPreset.Default;
            _prefCustomHexDraft = string.Empty;
            _prefCustomHexInputDirty = false;
            if (_downloadSettingsOverlayControl is { TxtPrefCustomHex: { } ctb })
            {
                // The suppress flag stops TextChanged from marking the box dirty or switching the
                // preset back to Custom when the default text is restored. The finally block
                // always clears the flag, even if setting the text throws.
                _suppressCustomHexTextChanged = true;
                try { ctb.Text = "#38BDF8"; }
                finally { _suppressCustomHexTextChanged = false; }
            }
            ApplyDraftAppearancePreview(_downloadSettingsOverlayControl?.BtnResetAppearancePreset);
        }

        internal void CustomTintSwatch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not CustomTintSwatchOption swatch)
                return;
            // A swatch selects Custom with the swatch's hex, and the text box is updated to match
            // without triggering TextChanged.
            _prefPresetDraft = DiscussBackgroundPreset.Custom;
            _prefCustomHexDraft = swatch.SwatchHex;
            _prefCustomHexInputDirty = false;
            if (_downloadSettingsOverlayControl is { TxtPrefCustomHex: { } swTb })
            {
                _suppressCustomHexTextChanged = true;
                try { swTb.Text = swatch.SwatchHex; }
                finally { _suppressCustomHexTextChanged = false; }
            }
            ApplyDraftAppearancePreview(sender as UIElement);
            e.Handled = true;
        }

        internal void TxtPrefCustomHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressCustomHexTextChanged)
                return;
            // Any typed edit is marked dirty first, so even text that is never previewed here can
            // still be committed when the panel closes.
            _prefCustomHexInputDirty = true;
            if (!IsDownloadSettingsOverlayOpen || _downloadSettingsOverlayControl is not { } ov)
                return;
            var t = ov.TxtPrefCustomHex?.Text ?? string.Empty;
            // Previews only when exactly six characters remain after trimming spaces and a leading
            // '#'. For example, "  #A1B2C3 " qualifies, while "#A1B" waits for more input.
            if (t.Trim().TrimStart('#').Length != 6)
                return;
            // Six characters still may not normalize, for example when some are not hex digits.
            // Such text stays dirty and unapplied.
            var n = ThemePalette.NormalizeCustomHex(t);
            if (string.IsNullOrEmpty(n))
                return;
            _prefPresetDraft = DiscussBackgroundPreset.Custom;
            _prefCustomHexDraft = n;
            _prefCustomHexInputDirty = false;
            ApplyDraftAppearancePreview(ov.TxtPrefCustomHex);
        }

        internal void TxtPrefCustomHex_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // Enter is marked handled so the key doesn't pass on to other handlers.
            e.Handled = true;
            ApplyCustomHexFromInput();
        }

        internal void BtnApplyCustomTint_Click(object sender, RoutedEventArgs e)
        {
            ApplyCustomHexFromInput();
        }

        private void ApplyCustomHexFromInput()
        {
            if (_downloadSettingsOverlayControl is not { } ov)
                return;
            // Unlike live typing, an explicit apply reports invalid input with an error toast and
            // leaves the drafts unchanged.
            var normalized = ThemePalette.NormalizeCustomHex(ov.TxtPrefCustomHex?.Text);
            if (string.IsNullOrEmpty(normalized))
            {
                ShowChatToast("Enter a valid 6-digit hex color (e.g. #38BDF8)", isError: true);
                return;
            }
            _prefPresetDraft = DiscussBackgroundPreset.Custom;
            _prefCustomHexDraft = normalized;
            _prefCustomHexInputDirty = false;
            // Writes the normalized form back into the box under the suppress flag, so the
            // displayed text matches what was stored without marking the box dirty again.
            if (ov.TxtPrefCustomHex is { } tb)
            {
                _suppressCustomHexTextChanged = true;
                try { tb.Text = normalized; }
                finally { _suppressCustomHexTextChanged = false; }
            }
            ApplyDraftAppearancePreview(ov.BtnApplyCustomTint);
        }

        internal void PnlPrefAutoStartOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Flips the draft and writes the setting only when it differs from the actual current
            // state; the cached value and the hamburger menu follow only when that write happens.
            _prefAutoStartDraft = !_prefAutoStartDraft;
            if (_prefAutoStartDraft != DiscussNotificationService.IsAutoStartEnabled())
            {
                DiscussNotificationService.SetAutoStartEnabled(_prefAutoStartDraft);
                _cachedAutoStartEnabled = _prefAutoStartDraft;
                SyncHamburgerMenuThemeUi();
            }
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
            e.Handled = true;
        }

        internal void PnlPrefChatWallpaperOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Toggling the wallpaper changes the appearance, so it goes through the full preview
            // path instead of being saved right away.
            _prefShowChatWallpaperDraft = !_prefShowChatWallpaperDraft;
            ApplyDraftAppearancePreview();
            e.Handled = true;
        }

        internal void BtnPrefWallpaperStyle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // Picking a style also turns the wallpaper on, so the chosen style is visible
                // straight away.
                _prefWallpaperStyleDraft = ThemePalette.ParseWallpaperStyle(fe.Tag?.ToString());
                _prefShowChatWallpaperDraft = true;
                ApplyDraftAppearancePreview();
                e.Handled = true;
            }
        }

        internal void PnlPrefWinNotifyOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Saved and passed to the notification service immediately; there is no draft step
            // that waits for confirmation.
            _prefUseWindowsNotificationsDraft = !_prefUseWindowsNotificationsDraft;
            DiscussAuthService.SaveUseWindowsNotifications(_prefUseWindowsNotificationsDraft);
            _notifications.UseWindowsNotifications = _prefUseWindowsNotificationsDraft;
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
            e.Handled = true;
        }

        internal void PnlPrefSoundscapeOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _prefSubtleSoundscapeDraft = !_prefSubtleSoundscapeDraft;
            DiscussAuthService.SaveSubtleSoundscapeEnabled(_prefSubtleSoundscapeDraft);
            _soundscape.IsEnabled = _prefSubtleSoundscapeDraft;
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
            // When the soundscape is switched on, a confirm cue plays, forced even if the
            // soundscape would otherwise stay silent. Switching it off plays nothing.
            if (_prefSubtleSoundscapeDraft)
                PlaySubtleAcousticCue(DiscussAcousticCue.Confirm, forcePreview: true);
            e.Handled = true;
        }

        internal void BtnPrefSendShortcutMode_Click(object sender, RoutedEventArgs e)
        {
            // A sender that isn't a FrameworkElement passes null to Parse, so the mode comes from
            // whatever Parse returns for null.
            var mode = DiscussSendShortcutHelper.Parse(sender is FrameworkElement fe ? fe.Tag?.ToString() : null);
            _prefSendShortcutMode = mode;
            DiscussAuthService.SaveSendShortcutMode(mode);
            ApplySendShortcutPreferenceToUi();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
        }

        /// <summary>
        /// Pushes the send-shortcut mode to every place that shows or uses it: the composer's key
        /// handling, the send button tooltip, the full-screen hint, and the thread drawer and
        /// shortcuts overlay when they exist.
        /// </summary>
        internal void ApplySendShortcutPreferenceToUi()
        {
            if (TxtComposer != null)
                TxtComposer.SendShortcutMode = _prefSendShortcutMode;
            if (BtnSendMessage != null)
                BtnSendMessage.ToolTip = DiscussSendShortcutHelper.GetMainSendButtonToolTip(_prefSendShortcutMode);
            if (TxtFsComposerHint != null)
                TxtFsComposerHint.Text = DiscussSendShortcutHelper.GetFullScreenComposerHint(_prefSendShortcutMode);
            _subThreadDrawerControl?.ApplySendShortcutMode(_prefSendShortcutMode);
            _keyboardShortcutsOverlayControl?.ApplySendShortcutMode(_prefSendShortcutMode);
        }

        internal void PnlPrefTranslateEnabledOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _prefTranslateEnabledDraft = !_prefTranslateEnabledDraft;
            SaveInstantTranslationPreferences();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
            e.Handled = true;
        }

        internal void BtnPrefTranslateUpgrade_Click(object sender, RoutedEventArgs e)
        {
            OpenPricingPageInBrowser();
        }

        internal void BtnPrefTranslateTargetPill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not TranslateLangPillOption opt)
                return;
            // When the target language changes, the old target leaves the do-not-translate set and
            // the new one joins it. For example, going from "en" to "de" removes "en" and adds
            // "de". Re-clicking the current target changes neither set.
            var prev = _prefTranslateTargetLangDraft;
            _prefTranslateTargetLangDraft = opt.Code;
            if (!string.Equals(prev, opt.Code, StringComparison.OrdinalIgnoreCase))
            {
                _prefDoNotTranslateLangsDraft.Remove(prev);
                _prefDoNotTranslateLangsDraft.Add(opt.Code);
            }

            SaveInstantTranslationPreferences();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
        }

        internal void BtnPrefDoNotTranslatePill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not TranslateLangPillOption opt)
                return;
            // Add returns false when the code is already present, and in that case it is removed
            // instead, so each click toggles membership.
            if (!_prefDoNotTranslateLangsDraft.Add(opt.Code))
                _prefDoNotTranslateLangsDraft.Remove(opt.Code);
            SaveInstantTranslationPreferences();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
        }

        private void SaveInstantDownloadPreferences()
        {
            // A blank folder draft falls back to the default download directory.
            var folder = string.IsNullOrWhiteSpace(_downloadFolderDraft)
                ? DiscussAuthService.GetDefaultDownloadDirectory()
                : _downloadFolderDraft;

            // The folder is created if it is missing. A failure to create it is ignored and the
            // preferences are still saved.
            try { Directory.CreateDirectory(folder); }
            catch { }

            DiscussAuthService.SaveDownloadPreferences(
                folder,
                _downloadAskPathDraft,
                _autoDownloadMaxBytesDraft,
                _maxMediaCacheBytesDraft,
                _cacheRetentionDaysDraft);
        }

        internal void BtnPrefAutoDownloadCap_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;
            if (!long.TryParse(fe.Tag?.ToString(), out var capBytes))
                return;
            // The Tag holds a byte count. It is clamped between 0 and 104,857,600 bytes (100 ×
            // 1024 × 1024).
            _autoDownloadMaxBytesDraft = Math.Clamp(capBytes, 0L, 104_857_600L);
            SaveInstantDownloadPreferences();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
        }

        internal void BtnPrefCacheLimit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;
            if (!long.TryParse(fe.Tag?.ToString(), out var limitBytes))
                return;
            // Clamped between 128 MiB and 50 GiB, all worked out in long arithmetic. A Tag that
            // doesn't parse leaves the limit unchanged.
            _maxMediaCacheBytesDraft = Math.Clamp(limitBytes, 128L * 1024 * 1024, 50L * 1024 * 1024 * 1024);
            SaveInstantDownloadPreferences();
            UpdateDownloadSettingsOptionUi(notifyOptionItems: false);
            // Enforce new cap immediately
            _session.SchedulePeriodicCacheQuotaEnforcement(force: true);
            RefreshDownloadCacheUsageAsync();
        }

        private void SaveInstantTranslationPreferences()
        {
            // The stored target is read before saving, so the session receives both the old target
            // and the preferences as stored.
            var prevTarget = DiscussAuthService.LoadChatTranslationPreferences().TargetLang;
            DiscussAuthService.SaveChatTranslationPreferences(
                _prefTranslateTargetLangDraft,
                _prefTranslateEnabledDraft,
                _prefDoNotTranslateLangsDraft);
            // Preferences are read back after saving, so the session and the translate bar work
            // from the stored values rather than the drafts.
            var prefs = DiscussAuthService.LoadChatTranslationPreferences();
            _session.OnChatTranslationPreferencesChanged(prevTarget, prefs);
            RefreshAutoTranslateBarUi();
        }
    }
}
