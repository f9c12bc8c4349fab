/*
 * Drives two parts of the main window: the microphone test meter in the download settings overlay,
 * and the Telegram session modal that checks, links and unlinks a personal Telegram account
 * through the session API. The modal shows one panel at a time (unconfigured, phone step, verify
 * step with an optional two-step password, connected, disconnect confirm), and each transition
 * collapses the others first. Each async call records SessionGeneration and the username before
 * awaiting and drops its result if either changed or the overlay was closed, so a logout or
 * account switch mid-request does not paint stale status. A shared busy flag, set through
 * SetTelegramSessionBusy, gates the handlers and disables the controls so one request runs at a
 * time. A cancellation source held in a field lets closing the modal abort the status fetch, and
 * the last two handlers open or close the global search panel.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using Forms = System.Windows.Forms;
using Image = System.Windows.Controls.Image;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a raw level onto the meter's width, colour and status text. The last colour key and
    /// percentage are cached in fields, so calls that land in the same colour band or the same
    /// whole percent skip the resource lookup and the text update.
    /// </summary>
    private void UpdateAudioMicTestMeterUi(double level)
    {
        DownloadSettingsOverlayControl? overlay = _downloadSettingsOverlayControl;
        // The overlay may not exist yet; level callbacks before it is created are simply ignored.
        if (overlay is null)
        {
            return;
        }

        // Clamping keeps the scale in range, e.g. 1.3 becomes 1.0 and -0.2 becomes 0.0, so the
        // fill never draws wider than its track or mirrored.
        double clampedLevel = Math.Clamp(level, 0.0, 1.0);
        if (overlay.ScalePrefMicLevel is not null)
        {
            overlay.ScalePrefMicLevel.ScaleX = clampedLevel;
        }

        if (overlay.BarPrefMicLevelFill is not null)
        {
            // Arms are tested top down, so 0.9 gives Amber, 0.65 exactly gives Green and 0.3 gives
            // Blue.
            string colorKey = clampedLevel switch
            {
                >= 0.88 => "Evtarel.Accent.Amber",
                >= 0.65 => "Evtarel.Accent.Green",
                _ => "Evtarel.Accent.Blue"
            };

            // The resource reference is replaced only when the band changes, not on every level
            // tick.
            if (!string.Equals(_lastMicMeterColorKey, colorKey, StringComparison.Ordinal))
            {
                _lastMicMeterColorKey = colorKey;
                overlay.BarPrefMicLevelFill.SetResourceReference(Border.BackgroundProperty, colorKey);
            }
        }

        // The text is written only while the mic test is active, so a level that arrives after the
        // test stops does not overwrite the stopped status.
        if (overlay.TxtPrefMicStatus is not null && _audioDeviceService.IsMicTestActive)
        {
            // Math.Round uses round-half-to-even by default, so 0.237 gives 24 but 0.125 gives 12
            // rather than 13.
            int levelPct = (int)Math.Round(clampedLevel * 100);
            if (levelPct != _lastMicMeterPct)
            {
                _lastMicMeterPct = levelPct;
                // 5% or below counts as silence: a level of 5 shows the prompt, 6 shows "Input
                // level: 6%".
                overlay.TxtPrefMicStatus.Text = levelPct > 5
                    ? $"Input level: {levelPct}%"
                    : "Listening... speak now";
            }
        }
    }

    /// <summary>
    /// Interlocked.Exchange takes the source out of the field and nulls it in one step, so two
    /// callers cannot both cancel and dispose the same instance; the second one gets null and
    /// returns.
    /// </summary>
    private void CancelTelegramSessionFetch()
    {
        CancellationTokenSource? cts = Interlocked.Exchange(ref _telegramSessionFetchCts, null);
        if (cts is null)
        {
            return;
        }

        // Each call is wrapped on its own so a failure in Cancel does not skip Dispose, and
        // neither failure escapes into the open or close path.
        try { cts.Cancel(); } catch { /* ignore */ }
        try { cts.Dispose(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Shows the modal at once in a neutral "Checking..." state, then fetches status and renders
    /// the matching panel. Without any auth token it does nothing and the modal stays closed.
    /// </summary>
    private async Task OpenTelegramSessionModalAsync()
    {
        if (!_session.Auth.HasAnyToken)
        {
            return;
        }

        // Cancelling any earlier fetch first means a response from a previous opening cannot land
        // in this one.
        CancelTelegramSessionFetch();

        CancellationTokenSource fetchCts = new CancellationTokenSource();
        // The new source is stored so CloseTelegramSessionModal can cancel this fetch if the user
        // closes the modal while it loads.
        _telegramSessionFetchCts = fetchCts;
        CancellationToken ct = fetchCts.Token;

        TelegramSessionOverlayControl ov = EnsureTelegramSessionOverlay();
        ClearTelegramSessionError();
        // Busy flag and cached status are reset so nothing from a previous opening carries over.
        _isTgSessionBusy = false;
        _tgSessionStatus = null;

        // All step panels start collapsed; only the one matching the loaded status is shown
        // afterwards.
        ov.PnlTgSessionUnconfigured.Visibility = Visibility.Collapsed;
        ov.PnlTgPhoneStep.Visibility = Visibility.Collapsed;
        ov.PnlTgVerifyStep.Visibility = Visibility.Collapsed;
        ov.PnlTgSessionConnected.Visibility = Visibility.Collapsed;
        ov.PnlTgTwoFactorWrap.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectConfirm.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectActions.Visibility = Visibility.Visible;

        // Inputs are cleared so a phone number, code or password from an earlier opening is not
        // shown again.
        ov.TxtTgPhoneNumber.Text = string.Empty;
        ov.TxtTgLoginCode.Text = string.Empty;
        ov.PwdTgTwoFactor.Password = string.Empty;

        ov.TxtTgSessionBadge.Text = "Checking...";
        // SetResourceReference binds the theme resource dynamically, so the badge follows theme
        // changes while open.
        ov.BdgTgSessionStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.MutedPill");
        ov.BdgTgSessionStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
        ov.TxtTgSessionBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
        ov.TxtTgSessionMeta.Text = "Loading your Telegram link import session status...";

        // Both the inner overlay and its host must be visible; the later staleness checks test the
        // inner overlay's visibility.
        ov.TelegramSessionOverlay.Visibility = Visibility.Visible;
        HostTelegramSessionOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(ov.TelegramSessionCard, ov.TelegramSessionOverlay, 8);

        // Snapshot of session identity, compared after the await to detect a logout, re-login or
        // account switch in the meantime.
        int startGen = _session.SessionGeneration;
        string startUser = _session.Auth.Username ?? string.Empty;

        try
        {
            TelegramSessionStatusInfo status = await _session.Api.GetTelegramSessionStatusAsync(ct);
            // The result is thrown away if the fetch was cancelled, the session generation moved,
            // the username differs (compared case-insensitively) or the overlay was closed or
            // removed.
            if (ct.IsCancellationRequested || startGen != _session.SessionGeneration
                || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)
                || _telegramSessionOverlayControl is null || _telegramSessionOverlayControl.TelegramSessionOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            // Cached so the verify and disconnect paths can carry Configured, BotLinked and
            // TelegramUsername into the statuses they build locally.
            _tgSessionStatus = status;
            RenderTelegramSessionStatus(status);
        }
        catch (OperationCanceledException)
        {
            // Modal closed while status was loading.
        }
        catch (Exception ex)
        {
            // The error path checks only session identity, not overlay visibility, before writing
            // to the overlay.
            if (ct.IsCancellationRequested || startGen != _session.SessionGeneration
                || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // On failure the badge turns red and the phone step is still offered, so linking can
            // be attempted even though status is unknown.
            ov.TxtTgSessionBadge.Text = "Unavailable";
            ov.BdgTgSessionStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
            ov.BdgTgSessionStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.RedSoft");
            ov.TxtTgSessionBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Accent.Red");
            ov.TxtTgSessionMeta.Text = "Could not load your Telegram session status.";
            ShowTelegramSessionError(ex.Message);
            ov.PnlTgPhoneStep.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Picks one of three states in a fixed order: Configured is checked first, so a status with
    /// Configured false and Linked true still shows "Not Configured"; then Linked; otherwise "Not
    /// Connected" with the phone step.
    /// </summary>
    private void RenderTelegramSessionStatus(TelegramSessionStatusInfo status)
    {
        TelegramSessionOverlayControl? ov = _telegramSessionOverlayControl;
        if (ov is null)
        {
            return;
        }

        // Rendering clears the error banner, so a caller that wants an error to remain visible
        // must show it after this call.
        ClearTelegramSessionError();

        ov.PnlTgSessionUnconfigured.Visibility = Visibility.Collapsed;
        ov.PnlTgPhoneStep.Visibility = Visibility.Collapsed;
        ov.PnlTgVerifyStep.Visibility = Visibility.Collapsed;
        ov.PnlTgSessionConnected.Visibility = Visibility.Collapsed;
        ov.PnlTgTwoFactorWrap.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectConfirm.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectActions.Visibility = Visibility.Visible;

        if (!status.Configured)
        {
            ov.TxtTgSessionBadge.Text = "Not Configured";
            ov.BdgTgSessionStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.MutedPill");
            ov.BdgTgSessionStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
            ov.TxtTgSessionBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
            ov.TxtTgSessionMeta.Text = "Server Telegram MTProto credentials are not configured yet.";
            ov.PnlTgSessionUnconfigured.Visibility = Visibility.Visible;
            return;
        }

        if (status.Linked)
        {
            ov.TxtTgSessionBadge.Text = "Connected";
            ov.BdgTgSessionStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            ov.BdgTgSessionStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
            ov.TxtTgSessionBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");

            // TrimStart removes every leading '@' before one is added back, so "@team" and "team"
            // both display as "@team".
            string botSuffix = status.BotLinked && !string.IsNullOrWhiteSpace(status.TelegramUsername)
                ? $"Bot notifications linked as @{status.TelegramUsername.TrimStart('@')}."
                : "Encrypted MTProto session active.";

            // LinkedAt is shown as given with no parsing; an empty or whitespace value adds
            // nothing.
            string linkedAtSuffix = !string.IsNullOrWhiteSpace(status.LinkedAt)
                ? $" Linked {status.LinkedAt}."
                : string.Empty;
            ov.TxtTgSessionMeta.Text = $"{botSuffix}{linkedAtSuffix}";
            ov.PnlTgSessionConnected.Visibility = Visibility.Visible;
            return;
        }

        ov.TxtTgSessionBadge.Text = "Not Connected";
        ov.BdgTgSessionStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.MutedPill");
        ov.BdgTgSessionStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
        ov.TxtTgSessionBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
        // The bot-linked wording is used only when BotLinked is true and a username is present;
        // otherwise the generic connect prompt is shown.
        ov.TxtTgSessionMeta.Text = status.BotLinked && !string.IsNullOrWhiteSpace(status.TelegramUsername)
            ? $"Notification bot linked (@{status.TelegramUsername.TrimStart('@')}), but personal link import is not connected yet."
            : "Connect your Telegram account to auto-import attachments from pasted t.me/c/... links.";

        ov.PnlTgPhoneStep.Visibility = Visibility.Visible;
        // Focus is deferred to Input priority so it runs after the phone panel has become visible
        // and laid out; a collapsed element cannot take focus.
        Dispatcher.BeginInvoke(
            () => _telegramSessionOverlayControl?.TxtTgPhoneNumber.Focus(),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Closes and resets the modal. While a request is busy the close is refused unless force is
    /// true, so the close button and backdrop cannot interrupt a send, verify or disconnect.
    /// </summary>
    private void CloseTelegramSessionModal(bool force = false)
    {
        if (_isTgSessionBusy && !force)
        {
            return;
        }

        // Aborts a status fetch still in flight; its OperationCanceledException is swallowed by
        // the open method.
        CancelTelegramSessionFetch();

        TelegramSessionOverlayControl? ov = _telegramSessionOverlayControl;
        if (ov is not null)
        {
            // Motion state is reset only when the overlay is actually shown, so closing an already
            // hidden modal does no animation work.
            if (ov.TelegramSessionOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(ov.TelegramSessionCard, ov.TelegramSessionOverlay);
                ov.TelegramSessionOverlay.Visibility = Visibility.Collapsed;
            }

            // Phone, code and password are wiped on close, so they do not stay in the controls
            // while the modal is hidden.
            if (ov.TxtTgPhoneNumber is not null) { ov.TxtTgPhoneNumber.Text = string.Empty; }
            if (ov.PwdTgTwoFactor is not null) { ov.PwdTgTwoFactor.Password = string.Empty; }
            if (ov.TxtTgLoginCode is not null) { ov.TxtTgLoginCode.Text = string.Empty; }
            if (ov.TxtTgCodeSentHint is not null) { ov.TxtTgCodeSentHint.Text = string.Empty; }
            if (ov.PnlTgPhoneStep is not null) { ov.PnlTgPhoneStep.Visibility = Visibility.Collapsed; }
            if (ov.PnlTgVerifyStep is not null) { ov.PnlTgVerifyStep.Visibility = Visibility.Collapsed; }
            if (ov.PnlTgTwoFactorWrap is not null) { ov.PnlTgTwoFactorWrap.Visibility = Visibility.Collapsed; }
            if (ov.PnlTgSessionConnected is not null) { ov.PnlTgSessionConnected.Visibility = Visibility.Collapsed; }
            if (ov.PnlTgDisconnectConfirm is not null) { ov.PnlTgDisconnectConfirm.Visibility = Visibility.Collapsed; }
            ClearTelegramSessionError();
        }

        // Dropping the cached status means the next opening always fetches a fresh one.
        _tgSessionStatus = null;
        if (HostTelegramSessionOverlay is not null)
        {
            HostTelegramSessionOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Sets the busy flag even when the overlay is missing, so the guards in the handlers still see
    /// it, then enables or disables every button and input together.
    /// </summary>
    private void SetTelegramSessionBusy(bool isBusy, string? actionLabel = null)
    {
        _isTgSessionBusy = isBusy;
        TelegramSessionOverlayControl? ov = _telegramSessionOverlayControl;
        if (ov is null)
        {
            return;
        }

        ov.BtnCloseTelegramSession.IsEnabled = !isBusy;
        ov.BtnTgPhoneCancel.IsEnabled = !isBusy;
        ov.BtnTgSendCode.IsEnabled = !isBusy;
        ov.TxtTgPhoneNumber.IsEnabled = !isBusy;
        ov.BtnTgBackPhone.IsEnabled = !isBusy;
        ov.BtnTgVerifyCode.IsEnabled = !isBusy;
        ov.TxtTgLoginCode.IsEnabled = !isBusy;
        ov.PwdTgTwoFactor.IsEnabled = !isBusy;
        ov.BtnTgDone.IsEnabled = !isBusy;
        ov.BtnTgDisconnect.IsEnabled = !isBusy;
        ov.BtnTgDisconnectCancel.IsEnabled = !isBusy;
        ov.BtnTgDisconnectConfirm.IsEnabled = !isBusy;

        // Only the button matching actionLabel shows a progress label: (true, "verify") gives
        // "Verifying..." on the verify button and defaults on the others, and any call with false
        // restores all three defaults.
        ov.TxtBtnTgSendCode.Text = isBusy && actionLabel == "send" ? "Sending..." : "Send Code";
        ov.TxtBtnTgVerifyCode.Text = isBusy && actionLabel == "verify" ? "Verifying..." : "Verify & Link";
        ov.TxtBtnTgDisconnectConfirm.Text = isBusy && actionLabel == "disconnect" ? "Logging Out..." : "Log Out & Wipe";
    }

    /// <summary>
    /// A null or blank message falls back to a generic text, e.g. a server result with no
    /// ErrorMessage shows "Telegram session request failed."
    /// </summary>
    private void ShowTelegramSessionError(string? message)
    {
        TelegramSessionOverlayControl? ov = _telegramSessionOverlayControl;
        if (ov is null)
        {
            return;
        }

        ov.TxtTgSessionError.Text = string.IsNullOrWhiteSpace(message) ? "Telegram session request failed." : message.Trim();
        ov.BdrTgSessionError.Visibility = Visibility.Visible;
    }

    private void ClearTelegramSessionError()
    {
        TelegramSessionOverlayControl? ov = _telegramSessionOverlayControl;
        if (ov is null)
        {
            return;
        }

        ov.TxtTgSessionError.Text = string.Empty;
        ov.BdrTgSessionError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shares the close path, so the busy guard also applies to the close button.
    /// </summary>
    internal void BtnCloseTelegramSession_Click(object sender, RoutedEventArgs e)
    {
        CloseTelegramSessionModal();
    }

    /// <summary>
    /// A click on the dimmed backdrop closes the modal, subject to the same busy guard.
    /// </summary>
    internal void TelegramSessionBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseTelegramSessionModal();
    }

    /// <summary>
    /// Marking the event handled stops clicks inside the card from bubbling up to the backdrop
    /// handler and closing the modal.
    /// </summary>
    internal void TelegramSessionCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    internal void TxtTgPhoneNumber_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the phone box acts like Send Code; Handled stops further processing of the key.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RunUiAsync(SendTelegramCodeFromModalAsync);
        }
    }

    internal void BtnTgSendCode_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(SendTelegramCodeFromModalAsync);
    }

    /// <summary>
    /// Sends the phone number to the server, which replies with success and an optional masked
    /// phone; on success the modal moves to the verify step. The busy guard stops Enter and a click
    /// from sending twice.
    /// </summary>
    private async Task SendTelegramCodeFromModalAsync()
    {
        if (_isTgSessionBusy || _telegramSessionOverlayControl is not { } ov)
        {
            return;
        }

        // Only emptiness is checked here; the number's format is left to the server.
        string phone = (ov.TxtTgPhoneNumber.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            ShowTelegramSessionError("Enter your Telegram phone number in international format (e.g. +85512345678).");
            ov.TxtTgPhoneNumber.Focus();
            return;
        }

        int startGen = _session.SessionGeneration;
        string startUser = _session.Auth.Username ?? string.Empty;

        ClearTelegramSessionError();
        // Busy is set before the await, which disables the inputs and blocks other handlers until
        // the finally block.
        SetTelegramSessionBusy(true, "send");

        try
        {
            // No cancellation token is passed, so closing the modal does not abort the request;
            // the checks after the await decide whether its result is used.
            TelegramSendCodeResult result = await _session.Api.SendTelegramSessionCodeAsync(phone);
            if (startGen != _session.SessionGeneration
                || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)
                || _telegramSessionOverlayControl is null || _telegramSessionOverlayControl.TelegramSessionOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            // On failure the modal stays on the phone step and shows the server's message.
            if (!result.Success)
            {
                ShowTelegramSessionError(result.ErrorMessage);
                return;
            }

            // The server's masked number is preferred; if none came back, the typed number is
            // shown.
            string maskedHint = !string.IsNullOrWhiteSpace(result.PhoneMasked) ? result.PhoneMasked : phone;
            ov.TxtTgCodeSentHint.Text = $"Verification code sent via Telegram app to {maskedHint}.";
            // A new code starts a clean verify step: any earlier code and password are cleared and
            // the two-step panel is hidden until the server asks for it.
            ov.TxtTgLoginCode.Text = string.Empty;
            ov.PwdTgTwoFactor.Password = string.Empty;
            ov.PnlTgTwoFactorWrap.Visibility = Visibility.Collapsed;
            ov.PnlTgPhoneStep.Visibility = Visibility.Collapsed;
            ov.PnlTgVerifyStep.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(
                () => _telegramSessionOverlayControl?.TxtTgLoginCode.Focus(),
                DispatcherPriority.Input);
        }
        catch (Exception ex)
        {
            // The password box is cleared on any error, whether or not the error is shown.
            ov.PwdTgTwoFactor.Password = string.Empty;
            if (startGen == _session.SessionGeneration
                && string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase))
            {
                // The error is shown only if the same session and user are still signed in.
                ShowTelegramSessionError(ex.Message);
            }
        }
        finally
        {
            // A finally block runs on every path, including the early returns, so a session change
            // during the request always wipes the code and password.
            if (ov.PwdTgTwoFactor is not null
                && (startGen != _session.SessionGeneration
                    || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)))
            {
                ov.PwdTgTwoFactor.Password = string.Empty;
                ov.TxtTgLoginCode.Text = string.Empty;
            }

            // Busy is released on every path, re-enabling the controls.
            SetTelegramSessionBusy(false);
        }
    }

    /// <summary>
    /// Returns to the phone step, keeping the typed phone number but discarding the code, password
    /// and two-step panel.
    /// </summary>
    internal void BtnTgBackPhone_Click(object sender, RoutedEventArgs e)
    {
        if (_isTgSessionBusy || _telegramSessionOverlayControl is not { } ov)
        {
            return;
        }

        ClearTelegramSessionError();
        ov.PnlTgVerifyStep.Visibility = Visibility.Collapsed;
        ov.PnlTgTwoFactorWrap.Visibility = Visibility.Collapsed;
        ov.PwdTgTwoFactor.Password = string.Empty;
        ov.TxtTgLoginCode.Text = string.Empty;
        ov.PnlTgPhoneStep.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(
            () => _telegramSessionOverlayControl?.TxtTgPhoneNumber.Focus(),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Enter in either the code box or the password box submits verification.
    /// </summary>
    internal void TxtTgVerifyInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RunUiAsync(VerifyTelegramCodeFromModalAsync);
        }
    }

    internal void BtnTgVerifyCode_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(VerifyTelegramCodeFromModalAsync);
    }

    /// <summary>
    /// Linking can take two rounds: the first call sends only the code; if the server answers
    /// TwoFactorRequired, the password panel appears and the next call sends the code together with
    /// the password.
    /// </summary>
    private async Task VerifyTelegramCodeFromModalAsync()
    {
        if (_isTgSessionBusy || _telegramSessionOverlayControl is not { } ov)
        {
            return;
        }

        string code = (ov.TxtTgLoginCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ShowTelegramSessionError("Enter the verification code sent to your Telegram app.");
            ov.TxtTgLoginCode.Focus();
            return;
        }

        string password = ov.PwdTgTwoFactor.Password ?? string.Empty;
        // A password is required only once the two-step panel is visible; before that an empty
        // password is allowed.
        if (ov.PnlTgTwoFactorWrap.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(password))
        {
            ShowTelegramSessionError("Enter your Telegram 2FA cloud password to finish linking.");
            ov.PwdTgTwoFactor.Focus();
            return;
        }

        int startGen = _session.SessionGeneration;
        string startUser = _session.Auth.Username ?? string.Empty;

        ClearTelegramSessionError();
        SetTelegramSessionBusy(true, "verify");

        try
        {
            // A blank password is sent as null, so a first attempt without two-step verification
            // sends no password at all.
            TelegramVerifyCodeResult result = await _session.Api.VerifyTelegramSessionCodeAsync(
                code,
                string.IsNullOrWhiteSpace(password) ? null : password);

            // If the session changed or the modal closed, the code and password are wiped before
            // returning so they do not stay in the hidden controls.
            if (startGen != _session.SessionGeneration
                || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)
                || _telegramSessionOverlayControl is null || _telegramSessionOverlayControl.TelegramSessionOverlay.Visibility != Visibility.Visible)
            {
                ov.PwdTgTwoFactor.Password = string.Empty;
                ov.TxtTgLoginCode.Text = string.Empty;
                return;
            }

            // The code is kept in its box so the user only has to add the password; the server's
            // hint, or a default, is shown through the error banner.
            if (result.TwoFactorRequired)
            {
                ov.PnlTgTwoFactorWrap.Visibility = Visibility.Visible;
                ShowTelegramSessionError(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? "Two-step verification is enabled on this account. Enter your Telegram 2FA password below."
                        : result.Message);
                Dispatcher.BeginInvoke(
                    () => _telegramSessionOverlayControl?.PwdTgTwoFactor.Focus(),
                    DispatcherPriority.Input);
                return;
            }

            // Both flags must be true: a result with Success true but Linked false is still
            // reported as a failure.
            if (!result.Success || !result.Linked)
            {
                ShowTelegramSessionError(result.ErrorMessage);
                return;
            }

            ov.PwdTgTwoFactor.Password = string.Empty;
            ov.TxtTgLoginCode.Text = string.Empty;

            // The connected status is built locally instead of fetched again. Bot fields come from
            // the cached status, Configured is forced true, and LinkedAt is the client's current
            // UTC time, formatted as year-month-day hours:minutes followed by "UTC".
            var linkedStatus = new TelegramSessionStatusInfo
            {
                Configured = true,
                Linked = true,
                BotLinked = _tgSessionStatus?.BotLinked ?? false,
                TelegramUsername = _tgSessionStatus?.TelegramUsername ?? string.Empty,
                LinkedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            };
            _tgSessionStatus = linkedStatus;
            // Rendering also clears the error banner and shows the connected panel.
            RenderTelegramSessionStatus(linkedStatus);
            ShowChatToast("Telegram session linked for automatic attachment import.", false);
        }
        catch (Exception ex)
        {
            // Any failure clears the password but keeps the code for another try.
            ov.PwdTgTwoFactor.Password = string.Empty;
            if (startGen == _session.SessionGeneration
                && string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase))
            {
                ShowTelegramSessionError(ex.Message);
            }
        }
        finally
        {
            if (ov.PwdTgTwoFactor is not null
                && (startGen != _session.SessionGeneration
                    || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)))
            {
                ov.PwdTgTwoFactor.Password = string.Empty;
                ov.TxtTgLoginCode.Text = string.Empty;
            }

            SetTelegramSessionBusy(false);
        }
    }

    /// <summary>
    /// The first step of disconnecting only swaps the action buttons for a confirmation; nothing is
    /// sent yet.
    /// </summary>
    internal void BtnTgDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_isTgSessionBusy || _telegramSessionOverlayControl is not { } ov)
        {
            return;
        }

        ClearTelegramSessionError();
        ov.PnlTgDisconnectActions.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectConfirm.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancelling the confirmation restores the normal actions without any request.
    /// </summary>
    internal void BtnTgDisconnectCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isTgSessionBusy || _telegramSessionOverlayControl is not { } ov)
        {
            return;
        }

        ClearTelegramSessionError();
        ov.PnlTgDisconnectConfirm.Visibility = Visibility.Collapsed;
        ov.PnlTgDisconnectActions.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Logs out and wipes the linked session after confirmation. Busy is checked before the work is
    /// queued and again inside the delegate, right before it sets the flag.
    /// </summary>
    internal void BtnTgDisconnectConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_isTgSessionBusy)
        {
            return;
        }

        ClearTelegramSessionError();
        RunUiAsync(async () =>
        {
            if (_isTgSessionBusy)
            {
                return;
            }

            int startGen = _session.SessionGeneration;
            string startUser = _session.Auth.Username ?? string.Empty;

            SetTelegramSessionBusy(true, "disconnect");

            try
            {
                // Like send and verify, this call takes no cancellation token; its result is
                // checked against the session snapshot and overlay visibility afterwards.
                TelegramDisconnectResult result = await _session.Api.DisconnectTelegramSessionAsync();
                if (startGen != _session.SessionGeneration
                    || !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase)
                    || _telegramSessionOverlayControl is null || _telegramSessionOverlayControl.TelegramSessionOverlay.Visibility != Visibility.Visible)
                {
                    return;
                }

                if (!result.Success)
                {
                    ShowTelegramSessionError(result.ErrorMessage);
                    return;
                }

                // Builds the unlinked status locally: Configured defaults to true when no status
                // was cached, so rendering shows "Not Connected" with the phone step rather than
                // "Not Configured".
                var disconnectedStatus = new TelegramSessionStatusInfo
                {
                    Configured = _tgSessionStatus?.Configured ?? true,
                    Linked = false,
                    BotLinked = _tgSessionStatus?.BotLinked ?? false,
                    TelegramUsername = _tgSessionStatus?.TelegramUsername ?? string.Empty
                };
                _tgSessionStatus = disconnectedStatus;
                RenderTelegramSessionStatus(disconnectedStatus);
                // RemoteLoggedOut picks the toast text: a remote logout plus wipe, or a local wipe
                // only.
                ShowChatToast(
                    result.RemoteLoggedOut
                        ? "Telegram session logged out remotely and wiped."
                        : "Telegram session wiped from EVTAREL.",
                    false);
            }
            catch (Exception ex)
            {
                // The error is shown only if the same session and user are still signed in; the
                // busy flag is cleared either way.
                if (startGen == _session.SessionGeneration
                    && string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase))
                {
                    ShowTelegramSessionError(ex.Message);
                }
            }
            finally
            {
                SetTelegramSessionBusy(false);
            }
        });
    }

    /// <summary>
    /// Either the open flag or a visible search box counts as open, so the button closes the panel
    /// even if the two disagree, and opens it only when both say closed.
    /// </summary>
    private void BtnToggleSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_isGlobalSearchOpen || PnlSearchBox.Visibility == Visibility.Visible)
        {
            CloseGlobalSearchPanel();
        }
        else
        {
            OpenGlobalSearchPanel();
        }
    }

    /// <summary>
    /// Always closes, whatever the current state.
    /// </summary>
    private void BtnCloseSearch_Click(object sender, RoutedEventArgs e)
    {
        CloseGlobalSearchPanel();
    }
}
