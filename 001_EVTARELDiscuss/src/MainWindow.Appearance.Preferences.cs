/*
 * Drives the settings overlay from draft fields kept on the window. UpdateDownloadSettingsOptionUi
 * repaints every switch, pill, swatch, slider and label from those drafts, and most click handlers
 * change one draft, save it, and then call that repaint. Storage use is computed on a worker
 * thread and drawn as a breakdown bar, and clearing the media cache runs in the background before
 * usage is read again. Audio device lists appear at once from cached options and are then
 * re-enumerated in the background, with a generation counter that drops stale results. Choosing a
 * device saves it, restarts a running mic test, and switches an active call's device when there is
 * one.
 */
using Microsoft.Win32;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Repaints the whole overlay from the draft fields and does nothing when the overlay has not
    /// been created. When notifyOptionItems is true, every preset, swatch and language pill also
    /// gets NotifyThemeChanged after its IsSelected is set; when false, only the selection changes.
    /// refreshSlashTemplates is passed on to UpdateWave6PreferencesUi unchanged.
    /// </summary>
    private void UpdateDownloadSettingsOptionUi(bool notifyOptionItems = true, bool refreshSlashTemplates = false)
    {
        DownloadSettingsOverlayControl? overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
        {
            return;
        }

        // Both pill styles must be found for any style swap to happen. If either one is missing,
        // the theme, wallpaper, auto-download, cache-limit and send-key buttons keep the style
        // they already have, while the switches and text below still update.
        Style? activeToggleStyle = TryFindResource("BluePillButtonStyle") as Style;
        Style? inactiveToggleStyle = TryFindResource("PillButtonStyle") as Style;
        if (activeToggleStyle != null && inactiveToggleStyle != null)
        {
            if (overlay.BtnPrefThemeLight != null)
                overlay.BtnPrefThemeLight.Style = _prefThemeModeDraft == DiscussThemeMode.Light ? activeToggleStyle : inactiveToggleStyle;
            if (overlay.BtnPrefThemeNight != null)
                overlay.BtnPrefThemeNight.Style = _prefThemeModeDraft == DiscussThemeMode.Night ? activeToggleStyle : inactiveToggleStyle;
            if (overlay.BtnPrefThemeSystem != null)
                overlay.BtnPrefThemeSystem.Style = _prefThemeModeDraft == DiscussThemeMode.System ? activeToggleStyle : inactiveToggleStyle;
        }

        UpdateUiScaleControlsOnly();

        if (overlay.SliderPrefUiScale != null)
        {
            // The flag stays raised while the slider is moved here, so the slider's change
            // handler, which checks _suppressUiScaleSliderEvent, can tell a programmatic move from
            // a user drag. The finally block lowers the flag even if setting Value throws.
            _suppressUiScaleSliderEvent = true;
            try
            {
                // A gap under half a percent counts as already in place. A draft of 110 against a
                // slider at 110.3 leaves the slider alone and raises no change event, while 110
                // against 111 moves it.
                if (Math.Abs(overlay.SliderPrefUiScale.Value - _prefUiScalePercentDraft) >= 0.5)
                {
                    overlay.SliderPrefUiScale.Value = _prefUiScalePercentDraft;
                }
            }
            finally
            {
                _suppressUiScaleSliderEvent = false;
            }
        }

        foreach (AppearancePresetOption option in _appearancePresetOptions)
        {
            option.IsSelected = _prefPresetDraft == option.Preset;
            if (notifyOptionItems)
            {
                option.NotifyThemeChanged();
            }
        }

        foreach (CustomTintSwatchOption swatch in _customTintSwatches)
        {
            // A swatch shows as selected only while the preset is Custom and its hex equals the
            // draft, ignoring letter case. With any other preset, every swatch is cleared, even
            // one whose hex matches the draft.
            swatch.IsSelected = _prefPresetDraft == DiscussBackgroundPreset.Custom &&
                string.Equals(swatch.SwatchHex, _prefCustomHexDraft, StringComparison.OrdinalIgnoreCase);
            if (notifyOptionItems)
            {
                swatch.NotifyThemeChanged();
            }
        }

        // The three brushes are created once per repaint and shared by all six switches. The
        // accent brush fills both the track and the border when a switch is on; the muted and
        // strong brushes are used when it is off.
        Brush blueBg = ThemePalette.CreateBrush("Evtarel.Accent.BlueButton");
        Brush mutedPill = ThemePalette.CreateBrush("Evtarel.Surface.MutedPill");
        Brush strongBorder = ThemePalette.CreateBrush("Evtarel.Border.Strong");

        ApplyTelegramToggleSwitchUi(overlay.ChkAskDownloadPathBox, overlay.KnobAskDownloadPath, overlay.ChkAskDownloadPathTick, _downloadAskPathDraft, blueBg, mutedPill, strongBorder);
        ApplyTelegramToggleSwitchUi(overlay.ChkPrefAutoStartBox, overlay.KnobPrefAutoStart, overlay.ChkPrefAutoStartTick, _prefAutoStartDraft, blueBg, mutedPill, strongBorder);
        ApplyTelegramToggleSwitchUi(overlay.ChkPrefWinNotifyBox, overlay.KnobPrefWinNotify, overlay.ChkPrefWinNotifyTick, _prefUseWindowsNotificationsDraft, blueBg, mutedPill, strongBorder);
        ApplyTelegramToggleSwitchUi(overlay.ChkPrefSoundscapeBox, overlay.KnobPrefSoundscape, overlay.ChkPrefSoundscapeTick, _prefSubtleSoundscapeDraft, blueBg, mutedPill, strongBorder);
        ApplyTelegramToggleSwitchUi(overlay.ChkPrefTranslateEnabledBox, overlay.KnobPrefTranslateEnabled, overlay.ChkPrefTranslateEnabledTick, _prefTranslateEnabledDraft, blueBg, mutedPill, strongBorder);
        ApplyTelegramToggleSwitchUi(overlay.ChkPrefChatWallpaperBox, overlay.KnobPrefChatWallpaper, overlay.ChkPrefChatWallpaperTick, _prefShowChatWallpaperDraft, blueBg, mutedPill, strongBorder);

        if (activeToggleStyle != null && inactiveToggleStyle != null)
        {
            if (overlay.BtnPrefWallpaperSubtle != null)
                overlay.BtnPrefWallpaperSubtle.Style = _prefWallpaperStyleDraft == DiscussWallpaperStyle.Subtle ? activeToggleStyle : inactiveToggleStyle;
            if (overlay.BtnPrefWallpaperStandard != null)
                overlay.BtnPrefWallpaperStandard.Style = _prefWallpaperStyleDraft == DiscussWallpaperStyle.Standard ? activeToggleStyle : inactiveToggleStyle;
            if (overlay.BtnPrefWallpaperBlueprint != null)
                overlay.BtnPrefWallpaperBlueprint.Style = _prefWallpaperStyleDraft == DiscussWallpaperStyle.BlueprintGrid ? activeToggleStyle : inactiveToggleStyle;

            // Each quick auto-download button carries its byte limit in Tag. A button is active
            // only when that Tag parses as a long equal to _autoDownloadMaxBytesDraft, so a draft
            // that no button carries leaves all five inactive, and a button with a missing or
            // non-numeric Tag is never active.
            Button?[] quickAutoRows =
            {
                overlay.BtnAutoDlOff,
                overlay.BtnAutoDl2Mb,
                overlay.BtnAutoDl5Mb,
                overlay.BtnAutoDl10Mb,
                overlay.BtnAutoDl25Mb
            };

            foreach (Button? quickBtn in quickAutoRows)
            {
                if (quickBtn == null)
                {
                    continue;
                }

                bool isActive = long.TryParse(quickBtn.Tag?.ToString(), out long tagSize) && tagSize == _autoDownloadMaxBytesDraft;
                quickBtn.Style = isActive ? activeToggleStyle : inactiveToggleStyle;
            }

            // The cache-limit buttons follow the same Tag rule as the auto-download row, compared
            // against _maxMediaCacheBytesDraft, and null buttons are skipped.
            Button?[] cacheLimitRows =
            {
                overlay.BtnCacheLimit512Mb,
                overlay.BtnCacheLimit1Gb,
                overlay.BtnCacheLimit2Gb,
                overlay.BtnCacheLimit5Gb
            };

            foreach (Button? cacheBtn in cacheLimitRows)
            {
                if (cacheBtn == null)
                {
                    continue;
                }

                bool isActive = long.TryParse(cacheBtn.Tag?.ToString(), out long tagBytes) && tagBytes == _maxMediaCacheBytesDraft;
                cacheBtn.Style = isActive ? activeToggleStyle : inactiveToggleStyle;
            }

            // The send-key buttons read _prefSendShortcutMode directly rather than a draft field,
            // and the hint text below is built from the same value.
            if (overlay.BtnPrefSendWithEnter != null)
                overlay.BtnPrefSendWithEnter.Style = _prefSendShortcutMode == DiscussSendShortcutMode.Enter ? activeToggleStyle : inactiveToggleStyle;
            if (overlay.BtnPrefSendWithCtrlEnter != null)
                overlay.BtnPrefSendWithCtrlEnter.Style = _prefSendShortcutMode == DiscussSendShortcutMode.CtrlEnter ? activeToggleStyle : inactiveToggleStyle;
        }

        if (overlay.TxtPrefSendActionHint != null)
        {
            overlay.TxtPrefSendActionHint.Text = DiscussSendShortcutHelper.GetPreferenceDescription(_prefSendShortcutMode);
        }

        UpdateWave6PreferencesUi(refreshSlashTemplates);

        if (overlay.PnlPrefWallpaperStyleRow != null)
        {
            // The wallpaper style row is dimmed to 0.48 opacity while the chat wallpaper switch is
            // off; nothing here disables it.
            overlay.PnlPrefWallpaperStyleRow.Opacity = _prefShowChatWallpaperDraft ? 1.0 : 0.48;
        }

        // The tier badge is updated only when its border, text and upgrade button all exist.
        if (overlay.BdgPrefTranslateTier != null && overlay.TxtPrefTranslateTier != null && overlay.BtnPrefTranslateUpgrade != null)
        {
            bool access = _session.Auth.HasPaidChatTranslationAccess;
            if (access)
            {
                // SetResourceReference links the badge to the named resources dynamically, so a
                // later theme switch recolors it without another repaint.
                overlay.BdgPrefTranslateTier.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
                overlay.BdgPrefTranslateTier.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
                overlay.TxtPrefTranslateTier.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
                // The label uses the chat translation tier when that is a paid tier, and the plan
                // tier otherwise. If neither is a paid tier, the fixed fallback label is shown,
                // even though access was granted.
                string effective = ChatTranslationService.IsPaidChatTranslationTier(_session.Auth.ChatTranslationTier)
                    ? _session.Auth.ChatTranslationTier
                    : _session.Auth.PlanTier;
                string tierLabel = ChatTranslationService.IsPaidChatTranslationTier(effective)
                    ? ChatTranslationService.FormatPlanTierDisplayName(effective)
                    : "Master";
                overlay.TxtPrefTranslateTier.Text = $"Active · {tierLabel}";
                overlay.BtnPrefTranslateUpgrade.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Without access, the badge switches to the amber resources, the text reads PRO
                // and the upgrade button becomes visible.
                overlay.BdgPrefTranslateTier.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.AmberBg");
                overlay.BdgPrefTranslateTier.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
                overlay.TxtPrefTranslateTier.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.AmberFg");
                overlay.TxtPrefTranslateTier.Text = "PRO";
                overlay.BtnPrefTranslateUpgrade.Visibility = Visibility.Visible;
            }
        }

        // Both branches set the same selections, and only the first also raises NotifyThemeChanged
        // on each language pill. The target language match ignores case, while the
        // do-not-translate check uses whatever comparison the draft set's Contains applies.
        if (notifyOptionItems)
        {
            foreach (TranslateLangPillOption opt in _prefTranslateTargetOptions)
            {
                opt.IsSelected = string.Equals(opt.Code, _prefTranslateTargetLangDraft, StringComparison.OrdinalIgnoreCase);
                opt.NotifyThemeChanged();
            }
            foreach (TranslateLangPillOption opt in _prefDoNotTranslateOptions)
            {
                opt.IsSelected = _prefDoNotTranslateLangsDraft.Contains(opt.Code);
                opt.NotifyThemeChanged();
            }
        }
        else
        {
            foreach (TranslateLangPillOption opt in _prefTranslateTargetOptions)
            {
                opt.IsSelected = string.Equals(opt.Code, _prefTranslateTargetLangDraft, StringComparison.OrdinalIgnoreCase);
            }
            foreach (TranslateLangPillOption opt in _prefDoNotTranslateOptions)
            {
                opt.IsSelected = _prefDoNotTranslateLangsDraft.Contains(opt.Code);
            }
        }

        if (overlay.PnlPrefAutoTranslateActiveRow != null && overlay.TxtPrefAutoTranslateCount != null)
        {
            // The count is read fresh on every repaint. A count of 0 hides the row, 1 gives the
            // singular text, and 3 gives "Auto-translate enabled in 3 chats".
            int autoCount = DiscussAuthService.GetAutoTranslateThreadCount();
            if (autoCount > 0)
            {
                overlay.TxtPrefAutoTranslateCount.Text = autoCount == 1
                    ? "Auto-translate enabled in 1 chat"
                    : $"Auto-translate enabled in {autoCount} chats";
                overlay.PnlPrefAutoTranslateActiveRow.Visibility = Visibility.Visible;
            }
            else
            {
                overlay.PnlPrefAutoTranslateActiveRow.Visibility = Visibility.Collapsed;
            }
        }

        if (overlay.TxtDownloadFolderPath != null)
        {
            // A blank draft shows the default download directory instead of an empty label. The
            // tooltip repeats the same path.
            string pathText = string.IsNullOrWhiteSpace(_downloadFolderDraft)
                ? DiscussAuthService.GetDefaultDownloadDirectory()
                : _downloadFolderDraft;
            overlay.TxtDownloadFolderPath.Text = pathText;
            overlay.TxtDownloadFolderPath.ToolTip = pathText;
        }

        // App lock settings are repainted as part of every call, so each handler that triggers
        // this repaint also refreshes them.
        RefreshAppLockPreferencesUi();
    }

    /// <summary>
    /// Sets one on/off switch. When on, the track and border take onBrush, the knob aligns right
    /// and the tick shows. When off, the track takes offTrackBrush, the border takes
    /// offBorderBrush, the knob aligns left and the tick collapses. Any null part is skipped, so a
    /// partly built switch still updates its remaining parts.
    /// </summary>
    private static void ApplyTelegramToggleSwitchUi(
        Border? trackBox,
        FrameworkElement? knob,
        FrameworkElement? tick,
        bool isOn,
        Brush onBrush,
        Brush offTrackBrush,
        Brush offBorderBrush)
    {
        if (trackBox != null)
        {
            trackBox.Background = isOn ? onBrush : offTrackBrush;
            trackBox.BorderBrush = isOn ? onBrush : offBorderBrush;
        }

        if (knob != null)
        {
            knob.HorizontalAlignment = isOn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        if (tick != null)
        {
            tick.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Computes the storage breakdown on a worker thread, with the database size from
    /// _session.GetDatabaseStorageBytes also read there and passed in. The bar is then painted
    /// after the await. Any failure is logged, not rethrown, and the usage text reads Unavailable
    /// instead, so a caller such as the cache-clear handler always continues past it.
    /// </summary>
    private async Task RefreshDownloadCacheUsageAsync()
    {
        try
        {
            MediaCacheManager.StorageBreakdownSnapshot snap = await Task.Run(() =>
                _session.Media.GetCurrentAccountStorageBreakdown(_session.GetDatabaseStorageBytes()));

            UpdateStorageBreakdownBarUi(snap);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("DownloadSettings", "RefreshDownloadCacheUsageAsync", ex);
            if (_downloadSettingsOverlayControl?.TxtDownloadCacheUsage != null)
            {
                _downloadSettingsOverlayControl.TxtDownloadCacheUsage.Text = "Temporary media cache: Unavailable";
            }
        }
    }

    internal void BtnCloseDownloadSettings_Click(object sender, RoutedEventArgs e)
    {
        CloseDownloadSettingsModal(false);
    }

    /// <summary>
    /// Flips the ask-for-path draft, saves it at once and repaints. Marking the event handled stops
    /// the bubbling mouse-up from reaching parent elements.
    /// </summary>
    internal void PnlAskDownloadPathOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _downloadAskPathDraft = !_downloadAskPathDraft;
        SaveInstantDownloadPreferences();
        UpdateDownloadSettingsOptionUi();
        e.Handled = true;
    }

    internal void BtnBrowseDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the draft folder, or in the default folder when the draft is blank.
        string initialDir = string.IsNullOrWhiteSpace(_downloadFolderDraft)
            ? DiscussAuthService.GetDefaultDownloadDirectory()
            : _downloadFolderDraft;
        try
        {
            // Creating the folder first lets the dialog open inside it. If creation fails, the
            // error is ignored and the Exists check below falls back to the user profile folder.
            Directory.CreateDirectory(initialDir);
        }
        catch
        {
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Choose Default Download Folder",
            InitialDirectory = Directory.Exists(initialDir)
                ? initialDir
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };

        // Only a confirmed dialog with a non-blank folder is used; cancelling leaves the draft and
        // saved settings untouched.
        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            // SanitizeLocalDirectoryPath returns blank for a path it rejects, such as the network
            // shares the toast mentions. In that case the draft is kept and nothing is saved.
            string selected = DiscussAuthService.SanitizeLocalDirectoryPath(dialog.FolderName);
            if (string.IsNullOrWhiteSpace(selected))
            {
                ShowChatToast("Please choose a valid local folder (UNC network shares are blocked).", isError: true);
                return;
            }

            _downloadFolderDraft = selected;
            SaveInstantDownloadPreferences();
            UpdateDownloadSettingsOptionUi();
        }
    }

    internal void BtnOpenDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same blank-draft fallback as the browse button.
        string targetDir = string.IsNullOrWhiteSpace(_downloadFolderDraft)
            ? DiscussAuthService.GetDefaultDownloadDirectory()
            : _downloadFolderDraft;

        try
        {
            // The folder is created before Explorer opens, so a default path that was never used
            // still opens. With UseShellExecute off, ArgumentList passes the path as one argument,
            // so spaces need no quoting, and GetFullPath turns a relative draft into an absolute
            // path. Any failure becomes an error toast with the exception message.
            Directory.CreateDirectory(targetDir);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = false,
                ArgumentList = { System.IO.Path.GetFullPath(targetDir) }
            });
        }
        catch (Exception ex)
        {
            ShowChatToast("Could not open folder: " + ex.Message, isError: true);
        }
    }

    internal void BtnResetDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        // Reset stores the default path itself rather than a blank draft, so the saved value is a
        // concrete folder.
        _downloadFolderDraft = DiscussAuthService.GetDefaultDownloadDirectory();
        SaveInstantDownloadPreferences();
        UpdateDownloadSettingsOptionUi();
    }

    internal void BtnClearDownloadCache_Click(object sender, RoutedEventArgs e)
    {
        // The clear button stays disabled for the whole run so it cannot be started twice. After
        // the awaits, the overlay field is read again rather than reusing the earlier local, so
        // the re-enabled button belongs to whatever overlay exists then, and none is touched if it
        // is gone.
        RunUiAsync(async () =>
        {
            DownloadSettingsOverlayControl? settingsOverlay = _downloadSettingsOverlayControl;
            if (settingsOverlay != null)
            {
                settingsOverlay.BtnClearDownloadCache.IsEnabled = false;
            }

            try
            {
                // Clearing runs on a worker thread, and usage is refreshed only after it finishes,
                // so the bar shows post-clear sizes. If clearing throws, the refresh and toast are
                // skipped, the finally block still re-enables the button, and the exception goes
                // on to RunUiAsync.
                await Task.Run(() => _session.ClearMediaCacheAndRefreshStates());
                await RefreshDownloadCacheUsageAsync();
                ShowChatToast("Temporary media cache cleared");
            }
            finally
            {
                DownloadSettingsOverlayControl? settingsOverlayAfter = _downloadSettingsOverlayControl;
                if (settingsOverlayAfter != null)
                {
                    settingsOverlayAfter.BtnClearDownloadCache.IsEnabled = true;
                }
            }
        }, nameof(BtnClearDownloadCache_Click));
    }

    internal void BtnPrefResetAutoTranslate_Click(object sender, RoutedEventArgs e)
    {
        // Clears auto-translate for every chat, then repaints so the active-count row is
        // recomputed. It also refreshes the auto-translate bar without its loading skeleton.
        _session.ClearAllAutoTranslateThreads();
        UpdateDownloadSettingsOptionUi();
        RefreshAutoTranslateBarUi();
        ShowChatToast("Auto-translate reset for all chats");
    }

    // ─── Audio device (VoIP) preferences ────────────────────────────────────

    private void ApplyAudioDeviceListsToUi(
        IReadOnlyList<AudioDeviceOption> inputs,
        IReadOnlyList<AudioDeviceOption> outputs,
        DiscussAudioPreferences prefs)
    {
        // Fills both device combos and selects the option that matches the saved id or name. When
        // nothing matches, it falls back to the first option, or to null for an empty list.
        // Selection handlers are muted meanwhile, so filling a combo does not save the same choice
        // back or switch a call's device.
        DownloadSettingsOverlayControl? overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
        {
            return;
        }

        _suppressAudioDeviceComboEvents = true;
        try
        {
            if (overlay.CmbPrefAudioInput != null)
            {
                overlay.CmbPrefAudioInput.ItemsSource = inputs;
                overlay.CmbPrefAudioInput.SelectedItem =
                    DiscussAudioDeviceService.FindMatchingOption(inputs, prefs.InputDeviceId, prefs.InputDeviceName)
                    ?? inputs.FirstOrDefault();
            }

            if (overlay.CmbPrefAudioOutput != null)
            {
                overlay.CmbPrefAudioOutput.ItemsSource = outputs;
                overlay.CmbPrefAudioOutput.SelectedItem =
                    DiscussAudioDeviceService.FindMatchingOption(outputs, prefs.OutputDeviceId, prefs.OutputDeviceName)
                    ?? outputs.FirstOrDefault();
            }
        }
        finally
        {
            _suppressAudioDeviceComboEvents = false;
        }
    }

    /// <summary>
    /// Shows the cached device lists immediately, then enumerates devices on a worker thread and
    /// applies the fresh lists. Empty caches are seeded with a single System Default entry, so the
    /// combos are never blank while enumeration runs.
    /// </summary>
    private async Task RefreshAudioDevicePreferencesAsync(bool showToast)
    {
        if (_downloadSettingsOverlayControl == null)
        {
            return;
        }

        DiscussAudioPreferences prefs = DiscussAuthService.LoadAudioPreferences();
        if (_audioInputOptions.Count == 0)
        {
            _audioInputOptions = [new AudioDeviceOption(uint.MaxValue, string.Empty, "System Default (Windows)", true)];
        }

        if (_audioOutputOptions.Count == 0)
        {
            _audioOutputOptions = [new AudioDeviceOption(uint.MaxValue, string.Empty, "System Default (Windows)", true)];
        }

        ApplyAudioDeviceListsToUi(_audioInputOptions, _audioOutputOptions, prefs);
        // The mic test button and meter reflect a test that may already be running; the meter
        // shows 0 when no test is active.
        UpdateAudioMicTestStateUi(_audioDeviceService.IsMicTestActive);
        UpdateAudioMicTestMeterUi(_audioDeviceService.IsMicTestActive ? _audioDeviceService.CurrentMicLevel : 0);

        // Each call takes a new generation number, and a result whose number is no longer current
        // belongs to an older refresh and is dropped. This keeps two quick refreshes from applying
        // out of order. Results are also dropped if the window is closing or the overlay was
        // closed during enumeration.
        int gen = ++_audioDeviceRefreshGen;
        try
        {
            (IReadOnlyList<AudioDeviceOption> inputs, IReadOnlyList<AudioDeviceOption> outputs) =
                await Task.Run(() => (
                    DiscussAudioDeviceService.EnumerateInputDevices(true),
                    DiscussAudioDeviceService.EnumerateOutputDevices(true)));

            if (gen != _audioDeviceRefreshGen || _allowClose || !IsDownloadSettingsOverlayOpen)
            {
                return;
            }

            _audioInputOptions = inputs;
            _audioOutputOptions = outputs;
            // Preferences are loaded again here rather than reusing prefs, since a device choice
            // can be saved while enumeration runs.
            ApplyAudioDeviceListsToUi(inputs, outputs, DiscussAuthService.LoadAudioPreferences());
            if (showToast)
            {
                ShowChatToast("Audio devices refreshed");
            }
        }
        catch (Exception ex)
        {
            // On an enumeration error, the failure is logged and the cached lists stay shown. A
            // toast appears only when the user asked for the refresh.
            DiscussDiagnosticLogger.TraceSwallowed("DownloadSettings", "RefreshAudioDevicePreferencesAsync", ex);
            if (showToast)
            {
                ShowChatToast("Could not refresh audio devices.", isError: true);
            }
        }
    }

    /// <summary>
    /// Ignores selection changes made while ApplyAudioDeviceListsToUi fills the combo. A user
    /// choice is applied asynchronously through RunUiAsync.
    /// </summary>
    internal void CmbPrefAudioInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressAudioDeviceComboEvents)
        {
            return;
        }

        if (_downloadSettingsOverlayControl?.CmbPrefAudioInput?.SelectedItem is AudioDeviceOption opt)
        {
            RunUiAsync(() => ApplySelectedAudioInputAsync(opt), nameof(CmbPrefAudioInput_SelectionChanged));
        }
    }

    /// <summary>
    /// Output counterpart of the input handler, with the same suppression rule.
    /// </summary>
    internal void CmbPrefAudioOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressAudioDeviceComboEvents)
        {
            return;
        }

        if (_downloadSettingsOverlayControl?.CmbPrefAudioOutput?.SelectedItem is AudioDeviceOption opt)
        {
            RunUiAsync(() => ApplySelectedAudioOutputAsync(opt), nameof(CmbPrefAudioOutput_SelectionChanged));
        }
    }

    internal void BtnPrefRefreshAudioDevices_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(() => RefreshAudioDevicePreferencesAsync(showToast: true), nameof(BtnPrefRefreshAudioDevices_Click));
    }

    /// <summary>
    /// Works as a toggle: a running test is stopped without awaiting the stop. A new test is
    /// refused while a voice recording is in progress or a call is active, with the reasons given
    /// in the toasts.
    /// </summary>
    internal void BtnPrefTestMic_Click(object sender, RoutedEventArgs e)
    {
        if (_audioDeviceService.IsMicTestActive)
        {
            _ = _audioDeviceService.StopMicTestAsync();
            return;
        }

        if (_voiceRecorderService.State == VoiceRecordingState.Recording)
        {
            ShowChatToast("Finish or pause your voice recording before testing the microphone.", isError: true);
            return;
        }

        if (_session.Calls.HasActiveCall)
        {
            ShowChatToast("Microphone is already active in your ongoing call.", isError: true);
            return;
        }

        DiscussAudioPreferences prefs = DiscussAuthService.LoadAudioPreferences();
        // The test starts on the saved input device. On failure, the service's error text is shown
        // and the button returns to its idle look.
        if (!_audioDeviceService.StartMicTest(prefs.InputDeviceId, prefs.InputDeviceName, out string error))
        {
            ShowChatToast(error, isError: true);
            UpdateAudioMicTestStateUi(false);
        }
    }

    internal void BtnPrefTestSpeaker_Click(object sender, RoutedEventArgs e)
    {
        // _isTestingSpeakerSound drops repeat clicks while a sound plays. During playback the
        // button is disabled and its label reads Playing, and the finally block restores the flag,
        // button and label even if playback throws.
        if (_isTestingSpeakerSound)
        {
            return;
        }

        RunUiAsync(async () =>
        {
            _isTestingSpeakerSound = true;
            DownloadSettingsOverlayControl? overlay = _downloadSettingsOverlayControl;
            if (overlay != null)
            {
                if (overlay.BtnPrefTestSpeaker != null)
                {
                    overlay.BtnPrefTestSpeaker.IsEnabled = false;
                }

                if (overlay.TxtPrefTestSpeakerLabel != null)
                {
                    overlay.TxtPrefTestSpeakerLabel.Text = "Playing...";
                }
            }

            try
            {
                DiscussAudioPreferences prefs = DiscussAuthService.LoadAudioPreferences();
                (bool success, string message) = await _audioDeviceService.PlaySpeakerTestSoundAsync(
                    prefs.OutputDeviceId,
                    prefs.OutputDeviceName);

                // The same service message is shown whether playback succeeded or not, styled as
                // an error only on failure.
                ShowChatToast(message, isError: !success);
            }
            finally
            {
                _isTestingSpeakerSound = false;
                DownloadSettingsOverlayControl? overlayAfter = _downloadSettingsOverlayControl;
                if (overlayAfter != null)
                {
                    if (overlayAfter.BtnPrefTestSpeaker != null)
                    {
                        overlayAfter.BtnPrefTestSpeaker.IsEnabled = true;
                    }

                    if (overlayAfter.TxtPrefTestSpeakerLabel != null)
                    {
                        overlayAfter.TxtPrefTestSpeakerLabel.Text = "Test Sound";
                    }
                }
            }
        }, nameof(BtnPrefTestSpeaker_Click));
    }

    /// <summary>
    /// A system-default choice is saved as an empty id and name. The output half of the saved
    /// preferences is carried over unchanged, so picking a microphone never resets the speaker.
    /// </summary>
    private async Task ApplySelectedAudioInputAsync(AudioDeviceOption opt)
    {
        DiscussAudioPreferences previous = DiscussAuthService.LoadAudioPreferences();
        string nextId = opt.IsSystemDefault ? string.Empty : opt.DeviceId;
        string nextName = opt.IsSystemDefault ? string.Empty : opt.Name;

        DiscussAuthService.SaveAudioPreferences(nextId, nextName, previous.OutputDeviceId, previous.OutputDeviceName);

        if (_audioDeviceService.IsMicTestActive)
        {
            // A running mic test is restarted on the new device, and any error from that restart
            // is discarded.
            _audioDeviceService.StartMicTest(nextId, nextName, out _);
        }

        if (IsDownloadSettingsOverlayOpen)
        {
            // The refresh re-enumerates devices and reselects from the preferences just saved.
            // Combo events are suppressed during it, so it does not call back into this method.
            await RefreshAudioDevicePreferencesAsync(showToast: false);
        }

        bool switched = false;
        // Only an active call is switched. The toast mentions the call only when switching
        // returned true; outside a call, or when the switch returns false, it just says the
        // microphone was set.
        if (_session.Calls.HasActiveCall)
        {
            switched = await _session.Calls.SwitchActiveCallInputDeviceAsync(nextId, nextName);
        }

        ShowChatToast(switched ? $"Call microphone switched to {opt.DisplayName}" : $"Microphone set to {opt.DisplayName}");
    }

    /// <summary>
    /// Mirror of the input method for the speaker: it saves the output with the input half carried
    /// over, refreshes the open overlay and switches an active call's output. There is no test
    /// restart on this path.
    /// </summary>
    private async Task ApplySelectedAudioOutputAsync(AudioDeviceOption opt)
    {
        DiscussAudioPreferences previous = DiscussAuthService.LoadAudioPreferences();
        string nextId = opt.IsSystemDefault ? string.Empty : opt.DeviceId;
        string nextName = opt.IsSystemDefault ? string.Empty : opt.Name;

        DiscussAuthService.SaveAudioPreferences(previous.InputDeviceId, previous.InputDeviceName, nextId, nextName);

        if (IsDownloadSettingsOverlayOpen)
        {
            await RefreshAudioDevicePreferencesAsync(showToast: false);
        }

        bool switched = false;
        if (_session.Calls.HasActiveCall)
        {
            switched = await _session.Calls.SwitchActiveCallOutputDeviceAsync(nextId, nextName);
        }

        ShowChatToast(switched ? $"Call speaker switched to {opt.DisplayName}" : $"Speaker set to {opt.DisplayName}");
    }

    private void UpdateAudioMicTestStateUi(bool isActive)
    {
        // _lastMicMeterPct is set to -1 before the overlay check, so the reset happens on every
        // state change even when the overlay is closed.
        _lastMicMeterPct = -1;

        DownloadSettingsOverlayControl? overlay = _downloadSettingsOverlayControl;
        if (overlay == null)
        {
            return;
        }

        if (overlay.TxtPrefTestMicLabel != null)
        {
            overlay.TxtPrefTestMicLabel.Text = isActive ? "Stop" : "Test Mic";
        }

        if (overlay.BtnPrefTestMic != null)
        {
            // An active test uses the red style and an idle one the blue style. If the style key
            // is not found, the button keeps its current style while the labels still change.
            string styleKey = isActive ? "RedPillButtonStyle" : "BluePillButtonStyle";
            if (TryFindResource(styleKey) is Style style)
            {
                overlay.BtnPrefTestMic.Style = style;
            }
        }

        if (overlay.TxtPrefMicStatus != null)
        {
            overlay.TxtPrefMicStatus.Text = isActive
                ? "Listening... speak now"
                : "Click Test Mic to check levels";
        }
    }

}
