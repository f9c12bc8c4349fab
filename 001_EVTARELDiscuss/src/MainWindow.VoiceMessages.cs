/*
 * Drives the composer's voice-note workflow on the UI side. Button and waveform handlers pass work
 * to _voiceRecorderService, which owns the Recording, PausedPreview and Finalizing states. These
 * methods keep timers, pointer-hold flags, session activity notices and the visible composer row
 * in step with that state. Pause moves a live recording into preview and Resume returns it to
 * Recording. Send or Discard ends either one and then clears the stored dialog, thread and live
 * waveform. Chat playback through _voicePlayerService is paused before preview playback, seek or
 * resume, so only one audio source plays at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    private void BtnVoicePreviewDiscard_Click(object sender, RoutedEventArgs e)
    {
        // Not silent, so the toast shows and focus returns to the text box if the text row is
        // visible after the cancel.
        CancelVoiceRecordingUi(silent: false, toast: "Voice draft discarded");
    }

    private void BtnVoiceRecPause_Click(object sender, RoutedEventArgs e)
    {
        PauseVoiceRecordingToPreviewUi();
    }

    private void BtnVoicePreviewPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Errors from pausing the history player are swallowed so the preview toggle below still
        // runs.
        try
        {
            // Avoid simultaneous review and history playback if user had pressed Play inside the chat first.
            if (_voicePlayerService.IsPlaying)
            {
                _voicePlayerService.Pause();
            }
        }
        catch
        {
        }

        _voiceRecorderService.TogglePreviewPlayback();
    }

    /// <summary>
    /// The fraction goes to the recorder unchanged; chat playback is paused first, as with the play
    /// button.
    /// </summary>
    private void VoicePreviewWaveform_SeekRequested(object sender, double fraction)
    {
        try
        {
            if (_voicePlayerService.IsPlaying)
            {
                _voicePlayerService.Pause();
            }
        }
        catch
        {
        }

        _voiceRecorderService.SeekPreview(fraction);
    }

    private void BtnVoicePreviewResume_Click(object sender, RoutedEventArgs e)
    {
        // RunUiAsync gets the async work plus the handler name, so the click handler itself stays
        // synchronous.
        RunUiAsync(() => ResumeVoiceRecordingUiAsync(), nameof(BtnVoicePreviewResume_Click));
    }

    private async Task ResumeVoiceRecordingUiAsync()
    {
        // Resume does nothing unless the recorder is in PausedPreview; from Recording, Finalizing
        // or idle the click is ignored.
        if (_voiceRecorderService.State != VoiceRecordingState.PausedPreview)
        {
            return;
        }

        // Resuming during an active call is blocked; stay in preview with an explanation.
        if (_session.Calls.HasActiveCall)
        {
            ShowChatToast("Cannot resume voice recording during an active call", isError: true);
            return;
        }

        try
        {
            if (_voicePlayerService.IsPlaying)
            {
                _voicePlayerService.Pause();
            }
        }
        catch
        {
        }

        (bool ok, string toast, bool hadUnsavedTail) result = await _voiceRecorderService.ResumeRecordingAsync();
        // On failure the recorder's toast, if any, is shown as an error and the row is resynced to
        // whatever state the recorder now reports; the pulse and heartbeat timers stay stopped.
        if (!result.ok)
        {
            if (!string.IsNullOrWhiteSpace(result.toast))
            {
                ShowChatToast(result.toast, isError: true);
            }

            SyncVoiceComposerRowUi();
            return;
        }

        // The pulse restarts from its high phase, and the pulse timer's ticks toggle it from
        // there.
        _voiceRecPulseHigh = true;
        _voicePulseTimer.Start();
        _voiceActivityHeartbeatTimer.Start();
        // The activity notice goes to the recording's own dialog, or to the selected dialog when
        // none was stored.
        _session.NotifyVoiceRecordingActivity(true, _voiceRecordingDialog ?? _session.SelectedDialog);
        SyncVoiceComposerRowUi();
        // The timer text and waveform are refreshed now rather than on the first pulse tick.
        UpdateLiveVoiceMeterUi();
    }

    private void BtnVoiceRecSend_Click(object sender, RoutedEventArgs e)
    {
        // Not awaited: SendActiveVoiceRecordingAsync catches its own errors and resets the
        // composer in its finally block. Both send buttons share this path.
        _ = SendActiveVoiceRecordingAsync(showShortHoldHint: true);
    }

    private void BtnVoicePreviewSend_Click(object sender, RoutedEventArgs e)
    {
        _ = SendActiveVoiceRecordingAsync(showShortHoldHint: true);
    }

    /// <summary>Pauses microphone; composer shows playback review (does not upload until Send).</summary>
    private void PauseVoiceRecordingToPreviewUi(string? toast = null)
    {
        RunUiAsync(() => PauseVoiceRecordingToPreviewUiAsync(toast), nameof(PauseVoiceRecordingToPreviewUi));
    }

    private async Task PauseVoiceRecordingToPreviewUiAsync(string? toast = null)
    {
        // Timers and pointer-hold flags are cleared before the await, so pulse and heartbeat ticks
        // and the hold gesture stop before the recorder switches to preview.
        _voiceHoldThresholdTimer.Stop();
        _voicePulseTimer.Stop();
        _voiceActivityHeartbeatTimer.Stop();
        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        ReleaseComposerVoiceMouseCapture();

        // This notice uses _voiceRecordingDialog only, with no fallback to the selected dialog as
        // cancel and send use.
        _session.NotifyVoiceRecordingActivity(false, _voiceRecordingDialog);
        await _voiceRecorderService.PauseToPreviewAsync();

        SyncVoiceComposerRowUi();
        SyncVoicePreviewPlaybackUi();

        // Any toast passed in is shown as an error.
        if (!String.IsNullOrWhiteSpace(toast))
        {
            ShowChatToast(toast, isError: true);
        }
    }

    /// <summary>Cancels recording or preview (discard file) and restores the text composer.</summary>
    private void CancelVoiceRecordingUi(bool silent = false, string? toast = null)
    {
        // Same teardown as pause and send, but the recorder then discards the draft synchronously
        // with no await.
        _voiceHoldThresholdTimer.Stop();
        _voicePulseTimer.Stop();
        _voiceActivityHeartbeatTimer.Stop();
        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        ReleaseComposerVoiceMouseCapture();

        // The activity-end notice goes to the recording's dialog, falling back to the selected
        // dialog when none was stored.
        DiscussDialogItem? dlg = _voiceRecordingDialog ?? _session.SelectedDialog;
        _session.NotifyVoiceRecordingActivity(false, dlg);

        _voiceRecorderService.CancelAndDiscard();

        // The dialog binding, thread id and live waveform are reset so nothing from the discarded
        // draft carries over.
        _voiceRecordingDialog = null;
        _voiceRecordingThreadId = string.Empty;
        LiveVoiceWaveform?.Reset();

        SyncVoiceComposerRowUi();
        UpdateComposerPrimaryActionUi();

        if (!silent && !String.IsNullOrWhiteSpace(toast))
        {
            ShowChatToast(toast, isError: false);
        }

        // Focus returns to the text box only when not silent, the window is active and the text
        // row is showing after the sync above.
        if (!silent && IsActive && GridComposerTextRow != null && GridComposerTextRow.Visibility == Visibility.Visible)
        {
            TxtComposer?.Focus();
        }
    }

    private async Task SendActiveVoiceRecordingAsync(bool showShortHoldHint)
    {
        // Only Recording or PausedPreview proceed; any other state returns without touching the
        // UI.
        VoiceRecordingState svs = _voiceRecorderService.State;
        if (svs != VoiceRecordingState.Recording && svs != VoiceRecordingState.PausedPreview)
        {
            return;
        }

        _voiceHoldThresholdTimer.Stop();
        _voicePulseTimer.Stop();
        _voiceActivityHeartbeatTimer.Stop();
        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        ReleaseComposerVoiceMouseCapture();

        // The target dialog, session generation and user name are captured before the await, so
        // the checks after finalizing can tell whether the session or chat changed meanwhile.
        DiscussDialogItem? targetDlg = _voiceRecordingDialog ?? _session.SelectedDialog;
        int startGen = _session.SessionGeneration;
        string startUser = _session.Auth.Username ?? string.Empty;

        _session.NotifyVoiceRecordingActivity(false, targetDlg);
        // The voice buttons stay disabled until the finally block re-enables them, whichever way
        // the send ends.
        SetVoiceComposerButtonsEnabled(false);

        VoiceRecordingResult? result = null;
        try
        {
            result = await _voiceRecorderService.FinalizeForSendAsync(CancellationToken.None);
            // A null result means the recorder produced nothing to send, and the hint suggests a
            // longer hold only when the caller asked for it. The finally block still resets the
            // composer.
            if (result == null)
            {
                if (showShortHoldHint)
                {
                    ShowChatToast("Hold longer or click mic to record a voice message", isError: false);
                }

                return;
            }

            // The finalized file is dropped without sending if the window is closing, the login
            // overlay is open, reauth is paused or rejected, the session generation or user
            // changed (names compared ignoring case), or a different dialog object is now
            // selected.
            if (_allowClose || IsLoginOverlayOpen || _session.IsReauthPaused || _session.IsAuthRejected ||
                startGen != _session.SessionGeneration ||
                !string.Equals(startUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase) ||
                !ReferenceEquals(_session.SelectedDialog, targetDlg))
            {
                if (!string.IsNullOrWhiteSpace(result.FilePath))
                {
                    try
                    {
                        if (File.Exists(result.FilePath))
                        {
                            File.Delete(result.FilePath);
                        }
                    }
                    catch
                    {
                    }
                }

                // The file was already deleted here, so result is nulled to keep the finally block
                // from trying again.
                result = null;
                return;
            }

            if (targetDlg != null)
            {
                // The reply target is taken and the banner cleared before the upload await, so
                // this voice note alone carries the reply.
                DiscussMessageItem? replySnap = _replyToMessage;
                ClearReplyState(true);
                await _session.SendVoiceMessageAsync(
                    result.FilePath,
                    result.DurationSeconds,
                    replySnap,
                    result.WaveformBars,
                    targetDlg);
            }
        }
        catch (Exception ex)
        {
            // Finalize or send errors become an error toast; the file is still removed in finally.
            ShowChatToast("Could not send voice note: " + ex.Message, isError: true);
        }
        finally
        {
            // The temp file is deleted after every outcome once a result exists, including a
            // successful send, so SendVoiceMessageAsync must be done with the path by the time it
            // returns.
            if (result != null && !String.IsNullOrWhiteSpace(result.FilePath))
            {
                try
                {
                    if (File.Exists(result.FilePath))
                    {
                        File.Delete(result.FilePath);
                    }
                }
                catch
                {
                }
            }

            _voiceRecordingDialog = null;
            _voiceRecordingThreadId = string.Empty;
            LiveVoiceWaveform?.Reset();
            SetVoiceComposerButtonsEnabled(true);
            SyncVoiceComposerRowUi();
            UpdateComposerPrimaryActionUi();
        }

        // Reached after a normal finish or a caught error; the early returns inside the try skip
        // it after finally runs.
        UpdateComposerAiButtonVisibility();
    }

    private void SetVoiceComposerButtonsEnabled(bool isEnabled)
    {
        // Each control is null-checked, so this can run before the named controls exist.
        if (BtnVoiceRecCancel != null)
        {
            BtnVoiceRecCancel.IsEnabled = isEnabled;
        }

        if (BtnVoiceRecPause != null)
        {
            BtnVoiceRecPause.IsEnabled = isEnabled;
        }

        if (BtnVoiceRecSend != null)
        {
            BtnVoiceRecSend.IsEnabled = isEnabled;
        }

        if (BtnVoicePreviewDiscard != null)
        {
            BtnVoicePreviewDiscard.IsEnabled = isEnabled;
        }

        if (BtnVoicePreviewPlayPause != null)
        {
            BtnVoicePreviewPlayPause.IsEnabled = isEnabled;
        }

        if (BtnVoicePreviewResume != null)
        {
            BtnVoicePreviewResume.IsEnabled = isEnabled;
        }

        if (BtnVoicePreviewSend != null)
        {
            BtnVoicePreviewSend.IsEnabled = isEnabled;
        }
    }

    /// <summary>Shows recording strip, static preview strip, or the normal textbox row based on <see cref="_voiceRecorderService.State" />.</summary>
    private void SyncVoiceComposerRowUi()
    {
        // Nothing is toggled unless all three rows exist, which keeps exactly one of them visible.
        if (GridComposerTextRow == null || GridComposerVoiceRecordingRow == null || GridComposerVoicePreviewRow == null)
        {
            return;
        }

        VoiceRecordingState state = _voiceRecorderService.State;

        // Finalizing counts as recording UI, so the recording strip stays up while a send
        // finalizes; every state other than these three shows the text row.
        bool isRecordingUi = state == VoiceRecordingState.Recording || state == VoiceRecordingState.Finalizing;
        bool isPreviewUi = state == VoiceRecordingState.PausedPreview;
        bool isIdle = !isRecordingUi && !isPreviewUi;

        GridComposerTextRow.Visibility = isIdle ? Visibility.Visible : Visibility.Collapsed;
        GridComposerVoiceRecordingRow.Visibility = isRecordingUi ? Visibility.Visible : Visibility.Collapsed;
        GridComposerVoicePreviewRow.Visibility = isPreviewUi ? Visibility.Visible : Visibility.Collapsed;

        if (isRecordingUi)
        {
            if (TxtVoiceRecTimer != null)
            {
                TxtVoiceRecTimer.Text = _voiceRecorderService.ElapsedTimeLabel;
            }

            if (BtnVoiceRecCancel != null)
            {
                // In hold-to-record mode the cancel button hides and the slide hint shows in its
                // place; click-to-record shows the button instead.
                BtnVoiceRecCancel.Visibility = _isHoldVoiceRecording ? Visibility.Collapsed : Visibility.Visible;
            }

            if (TxtVoiceHoldHint != null)
            {
                TxtVoiceHoldHint.Visibility = _isHoldVoiceRecording ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateVoiceHoldHintUi();
            return;
        }

        if (isPreviewUi)
        {
            if (VoicePreviewWaveform != null)
            {
                // The preview shows a static bar snapshot from the recorder, then progress, time
                // label and play icon are synced.
                VoicePreviewWaveform.Bars = _voiceRecorderService.StaticWaveformBars;
            }

            SyncVoicePreviewPlaybackUi();
        }
    }

    private void UpdateVoiceHoldHintUi()
    {
        if (TxtVoiceHoldHint == null)
        {
            return;
        }

        // The armed state shows the release wording in the red accent; otherwise the slide wording
        // is muted.
        if (_isSlideCancelArmed)
        {
            TxtVoiceHoldHint.Text = "Release to cancel";
            TxtVoiceHoldHint.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Accent.Red");
        }
        else
        {
            TxtVoiceHoldHint.Text = "← Slide left to cancel";
            TxtVoiceHoldHint.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
        }
    }


    /// <summary>Refreshes timer + rolling waveform during live recording (invoked by <see cref="_voicePulseTimer" />).</summary>
    private void UpdateLiveVoiceMeterUi()
    {
        // Ticks after pause or finalize do nothing, so the timer text and waveform keep their last
        // recorded values.
        if (_voiceRecorderService.State != VoiceRecordingState.Recording)
        {
            return;
        }

        if (TxtVoiceRecTimer != null)
        {
            TxtVoiceRecTimer.Text = _voiceRecorderService.ElapsedTimeLabel;
        }

        LiveVoiceWaveform?.UpdateSamples(_voiceRecorderService.CopyLiveBarsOrdered());
    }

    /// <summary>
    /// Reads progress, label and playing flag from the recorder; outside PausedPreview the preview
    /// controls are left untouched.
    /// </summary>
    private void SyncVoicePreviewPlaybackUi()
    {
        if (_voiceRecorderService.State != VoiceRecordingState.PausedPreview)
        {
            return;
        }

        if (VoicePreviewWaveform != null)
        {
            VoicePreviewWaveform.Progress = _voiceRecorderService.PreviewProgress;
        }

        if (TxtVoicePreviewDuration != null)
        {
            TxtVoicePreviewDuration.Text = _voiceRecorderService.PreviewTimeLabel;
        }

        bool isPlaying = _voiceRecorderService.IsPreviewPlaying;
        if (IconVoicePreviewPlay != null)
        {
            IconVoicePreviewPlay.Visibility = isPlaying ? Visibility.Collapsed : Visibility.Visible;
        }

        if (IconVoicePreviewPause != null)
        {
            IconVoicePreviewPause.Visibility = isPlaying ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ToggleVoiceRecordingPulseUi()
    {
        if (_voiceRecorderService.State != VoiceRecordingState.Recording)
        {
            return;
        }

        // Each call flips the phase: high sets the dot to 1 and the halo to 0.92, low sets the dot
        // to 0.42 and the halo to 0.25.
        _voiceRecPulseHigh = !_voiceRecPulseHigh;

        if (ElpVoiceRecDot != null)
        {
            ElpVoiceRecDot.Opacity = _voiceRecPulseHigh ? 1d : 0.42d;
        }

        if (ElpVoiceRecHalo != null)
        {
            ElpVoiceRecHalo.Opacity = _voiceRecPulseHigh ? 0.92d : 0.25d;
        }
    }
}
