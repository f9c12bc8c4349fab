/*
 * Two UI-thread async handlers run the workspace lock and the catch-up PDF export. Unlocking reads
 * the typed passcode from the lock overlay and disables the overlay's controls. It then checks the
 * passcode on a thread-pool task and, back on the UI thread, either unlocks the workspace or shows
 * the error, re-enabling the controls in a finally block. Exporting picks a project file, builds a
 * brief request, and replaces any earlier export's cancellation source. It then downloads the PDF
 * through the session and saves and opens it only if the session and user are unchanged. Each
 * handler sets a busy flag before its first await so that repeated calls return early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    #region App lock and catch-up export

    private async Task VerifyAppLockBlockingImmediateAsync()
    {
        AppLockOverlayControl? overlay = _appLockOverlayControl;
        // Skips the call while a check or Windows Hello prompt is already running, or once the
        // window is closing or the overlay is closed.
        if (overlay is null || _isAppLockVerifying || _appLockHelloPromptInFlight || _allowClose || !IsAppLockOverlayOpen)
            return;

        string candidate = overlay.PwdAppLockPasscode?.Password ?? string.Empty;
        // An empty passcode never reaches the service: the error is shown and focus goes back to
        // the box.
        if (string.IsNullOrEmpty(candidate))
        {
            overlay.TxtAppLockError.Text = "Enter your passcode to unlock.";
            overlay.TxtAppLockError.Visibility = Visibility.Visible;
            // A focus failure is ignored so the error text still stands.
            try
            {
                overlay.PwdAppLockPasscode?.Focus();
            }
            catch
            {
            }
            return;
        }

        // Set before the await, so a second click or Enter during the check hits the guard above
        // and returns.
        _isAppLockVerifying = true;
        TextBlock? spinnerLabel = overlay.BtnAppLockUnlock?.Content as TextBlock;
        // The original caption is kept for the finally block to restore, with "Unlock" used when
        // the content is not a TextBlock.
        string spinnerOriginal = spinnerLabel?.Text ?? "Unlock";

        if (spinnerLabel != null)
            spinnerLabel.Text = "Verifying...";
        if (overlay.BtnAppLockUnlock != null)
            overlay.BtnAppLockUnlock.IsEnabled = false;
        if (overlay.BtnAppLockWindowsHello != null)
            overlay.BtnAppLockWindowsHello.IsEnabled = false;
        if (overlay.PwdAppLockPasscode != null)
            overlay.PwdAppLockPasscode.IsEnabled = false;
        try
        {
            // Verify on a background thread.
            AppLockVerifyResult verify =
                await Task.Run(() => _appLockService.VerifyPasscode(candidate, true)).ConfigureAwait(true);
            // The window may close or the overlay may be dismissed during the check; the result is
            // then dropped.
            if (_allowClose || !IsAppLockOverlayOpen)
                return;

            if (verify.Succeeded)
            {
                UnlockWorkspaceUi();
                return;
            }

            overlay.TxtAppLockError.Text = verify.ErrorMessage;
            overlay.TxtAppLockError.Visibility = Visibility.Visible;
            try
            {
                overlay.PwdAppLockPasscode?.SelectAll();
                overlay.PwdAppLockPasscode?.Focus();
            }
            catch
            {
            }
        }
        finally
        {
            // Runs on every path, including the success return, so the overlay's controls are
            // never left disabled.
            _isAppLockVerifying = false;
            if (spinnerLabel != null)
                spinnerLabel.Text = spinnerOriginal;
            if (overlay.BtnAppLockUnlock != null)
                overlay.BtnAppLockUnlock.IsEnabled = true;
            if (overlay.BtnAppLockWindowsHello != null)
                overlay.BtnAppLockWindowsHello.IsEnabled = true;
            if (overlay.PwdAppLockPasscode != null)
                overlay.PwdAppLockPasscode.IsEnabled = true;
        }
    }

    private async Task ExportThreadCatchUpDailySiteBriefPdfAsync(string? threadId, string? scope)
    {
        if (_isExportingCatchUpPdf)
            return;

        DiscussDialogItem? dialog = ResolveCatchUpTargetDialog(threadId);
        // Precedence is the dialog, then the catch-up task context, then the active task context;
        // the result is trimmed and is empty if none has a project file.
        string projectFile = (dialog?.ProjectFile
                              ?? _catchUpTargetTaskContext?.ProjectFile
                              ?? _activeTaskContext?.ProjectFile
                              ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(projectFile) ||
            !DiscussSession.IsProjectChatScope(dialog?.EffectiveIsDirectMessage ?? false, projectFile))
        {
            ShowChatToast("Open a project discussion thread to export a Daily Site Brief PDF.", true);
            return;
        }

        // Anything but "today" in any case, null included, becomes "24h": "TODAY" gives "today",
        // and "week" gives "24h".
        string normalizedScope = string.Equals(scope, "today", StringComparison.OrdinalIgnoreCase) ? "today" : "24h";
        var request = new DailySiteBriefRequest
        {
            ProjectFile = projectFile,
            ThreadId = !string.IsNullOrWhiteSpace(threadId) ? threadId : dialog?.ThreadId,
            Scope = normalizedScope,
            IncludePending = true,
            IncludeAi = true
        };

        try
        {
            // The earlier export is cancelled and its source disposed, and any exception from
            // either step is ignored.
            _catchUpPdfExportCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _catchUpPdfExportCts?.Dispose();
        }
        catch
        {
        }

        var exportCts = new CancellationTokenSource();
        _catchUpPdfExportCts = exportCts;
        CancellationToken token = exportCts.Token;
        // These snapshots let a result that arrives after a logout or account switch be discarded.
        int sessionGeneration = _session.SessionGeneration;
        string username = _session.Auth.Username ?? string.Empty;

        _isExportingCatchUpPdf = true;
        _threadCatchUpOverlayControl?.SetBriefPdfExportBusy(true);
        ShowChatToast("Generating Daily Site Brief A4 PDF...", false);

        DailySiteBriefPdfResult result;
        try
        {
            result = await _session.DownloadDailySiteBriefPdfAsync(request, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the busy state with no message.
            _isExportingCatchUpPdf = false;
            _threadCatchUpOverlayControl?.SetBriefPdfExportBusy(false);
            return;
        }
        catch (Exception ex)
        {
            _isExportingCatchUpPdf = false;
            _threadCatchUpOverlayControl?.SetBriefPdfExportBusy(false);
            // An error is shown only if this export was not cancelled.
            if (!token.IsCancellationRequested)
                ShowTransientStatusOrError(ex.Message);
            return;
        }

        _isExportingCatchUpPdf = false;
        _threadCatchUpOverlayControl?.SetBriefPdfExportBusy(false);

        // The PDF is dropped if the export was cancelled, the app is closing, the login overlay is
        // open, reauth is paused, or the session generation or username changed.
        if (token.IsCancellationRequested || _allowClose || IsLoginOverlayOpen || _session.IsReauthPaused ||
            sessionGeneration != _session.SessionGeneration ||
            !string.Equals(username, _session.Auth.Username, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A reported success with zero bytes counts as a failure.
        if (!result.Success || result.PdfBytes.Length == 0)
        {
            ShowTransientStatusOrError(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "Could not generate Daily Site Brief PDF."
                : result.ErrorMessage);
            return;
        }

        try
        {
            string sourceUrl = _session.Auth.ServerUrl.TrimEnd('/') + "/api/mobile/v1/discussion/daily-site-brief/pdf";
            string savedPath = _session.Media.SaveDailyBriefPdfForOpen(result.PdfBytes, result.SuggestedFileName, sourceUrl);
            // An empty path means the save was refused.
            if (string.IsNullOrWhiteSpace(savedPath))
            {
                ShowTransientStatusOrError("Could not safely save Daily Site Brief PDF.");
                return;
            }

            CloseThreadCatchUpModal();
            // The unelevated launcher is tried first; if it fails, the file opens through shell
            // execute.
            if (!UnelevatedShellLauncher.TryOpenUrl(savedPath))
                Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true });
            ShowChatToast("Exported " + Path.GetFileName(savedPath), false);
        }
        catch (Exception ex)
        {
            // Save and launch exceptions both end here with their message.
            ShowTransientStatusOrError("Could not save Daily Site Brief PDF: " + ex.Message);
        }
    }

    #endregion
}
