/*
 * Drives a modal that removes a drawing link from one chat message. OpenForMessage stores the
 * session, message and task key, fills the header from the message, shows the overlay and starts
 * an impact query without awaiting it. The query result in _impact, together with the _isLoading
 * and _isSubmitting flags, decides through UpdateActionButtons which actions are enabled. Unlink
 * Only and Delete Permanently both go through ExecuteUnlinkAsync and differ only in whether an
 * orphaned drawing is removed. The control raises CloseRequested and UnlinkCompleted rather than
 * hiding itself, and CloseAndCancel stops a pending query and collapses the panel.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class RevokeDrawingOverlayControl : UserControl
    {
        private DiscussSession _session;
        private DiscussMessageItem _message;
        /// <summary>
        /// Holds 0 when the message has no linked drawing id, and that 0 is still sent to the
        /// impact query.
        /// </summary>
        private int _drawingId;
        private string _taskWbs = string.Empty;
        /// <summary>
        /// Owns the token of the current impact query only; CancelLoad cancels, disposes and clears
        /// it, and each load replaces it.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Stays null until a query succeeds or fails with a result; while null,
        /// UpdateActionButtons enables no action.
        /// </summary>
        private DrawingDeleteImpactResult _impact;
        private bool _isLoading;
        private bool _isSubmitting;

        public event Action CloseRequested;
        public event Action<UnlinkDrawingResult> UnlinkCompleted;

        internal bool IsSubmitting => _isSubmitting;
        /// <summary>
        /// Set only after a successful unlink and reset to null on every open, so it never carries
        /// over from a previous message.
        /// </summary>
        public UnlinkDrawingResult UnlinkResult { get; private set; }

        public RevokeDrawingOverlayControl()
        {
            InitializeComponent();
            // Cancels a pending impact query when the control leaves the visual tree, so its
            // result is never applied afterwards.
            Unloaded += (_, _) => CancelLoad();
        }

        /// <summary>
        /// Resets every piece of per-message state, so the same control instance can be reopened
        /// for another message.
        /// </summary>
        internal void OpenForMessage(DiscussSession session, DiscussMessageItem message, DiscussDialogItem dialog)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _message = message ?? throw new ArgumentNullException(nameof(message));
            _drawingId = message.LinkedDrawingId ?? 0;
            // Prefers the dialog's WBS, then the dialog's TaskId, then the message's TaskId, each
            // trimmed; a dialog WBS of " 1.2.3 " becomes "1.2.3".
            _taskWbs = !string.IsNullOrWhiteSpace(dialog?.Wbs)
                ? dialog.Wbs.Trim()
                : !string.IsNullOrWhiteSpace(dialog?.TaskId)
                    ? dialog.TaskId.Trim()
                    : message.TaskId.Trim();
            _impact = null;
            _isSubmitting = false;
            UnlinkResult = null;

            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = string.Empty;
            BorderDenyBanner.Visibility = Visibility.Collapsed;
            PnlImpactDetails.Visibility = Visibility.Collapsed;
            TxtImpactStatus.Text = "Checking linked tasks, field markups & chat references...";
            TxtImpactStatus.Visibility = Visibility.Visible;

            var code = (message.LinkedDrawingCode ?? string.Empty).Trim();
            var title = !string.IsNullOrWhiteSpace(message.LinkedDrawingTitle)
                ? message.LinkedDrawingTitle.Trim()
                : !string.IsNullOrWhiteSpace(message.FileName)
                    ? message.FileName.Trim()
                    : "Linked Drawing";
            var rev = (message.LinkedDrawingRevision ?? string.Empty).Trim();

            // Example: code "A-101", title "Ground Floor" and a blank revision give "A-101 ·
            // Ground Floor" over "Rev 0 • WBS 1.2.3".
            TxtDrawingHeadline.Text = string.IsNullOrWhiteSpace(code) ? title : $"{code} · {title}";
            var revShown = string.IsNullOrWhiteSpace(rev) ? "Rev 0" : rev;
            var taskShown = string.IsNullOrWhiteSpace(_taskWbs) ? "Task" : $"WBS {_taskWbs}";
            TxtDrawingSubline.Text = $"{revShown} • {taskShown}";

            RevokeDrawingOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(RevokeDrawingCard, RevokeDrawingOverlay);
            // Runs without awaiting; RunLoadImpactSafelyAsync logs any fault so the discarded task
            // never fails unobserved.
            _ = RunLoadImpactSafelyAsync();
        }

        /// <summary>
        /// Clearing both flags means a later open starts with buttons governed only by the new
        /// query; an unlink still in flight finishes, but its result is dropped because the overlay
        /// is no longer visible.
        /// </summary>
        internal void CloseAndCancel()
        {
            CancelLoad();
            _isLoading = false;
            _isSubmitting = false;
            DiscussMotionHelper.ResetMotionState(RevokeDrawingCard, RevokeDrawingOverlay);
            RevokeDrawingOverlay.Visibility = Visibility.Collapsed;
        }

        private void CancelLoad()
        {
            // Errors from cancel or dispose are ignored so teardown always reaches the null
            // assignment.
            try { _loadCts?.Cancel(); } catch { }
            try { _loadCts?.Dispose(); } catch { }
            _loadCts = null;
        }

        private async System.Threading.Tasks.Task RunLoadImpactSafelyAsync()
        {
            try
            {
                await LoadImpactAsync();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(RevokeDrawingOverlayControl), nameof(RunLoadImpactSafelyAsync), ex);
            }
        }

        private async System.Threading.Tasks.Task LoadImpactAsync()
        {
            // Captured into locals so the null check and the query use the same session and
            // message even if a reopen changes the fields during the await.
            var session = _session;
            var message = _message;
            if (session == null || message == null)
                return;

            // Cancels any earlier query first, so only the newest load can write to the panel.
            CancelLoad();
            var cts = new CancellationTokenSource();
            _loadCts = cts;
            _isLoading = true;
            UpdateActionButtons();

            try
            {
                var impact = await session.GetDrawingDeleteImpactAsync(
                    _drawingId,
                    _taskWbs,
                    message.Id,
                    cts.Token);

                // A superseded query, or one whose overlay was closed meanwhile, drops its result
                // without touching the UI.
                if (cts.IsCancellationRequested || RevokeDrawingOverlay.Visibility != Visibility.Visible)
                    return;

                _impact = impact;
                _isLoading = false;

                // On failure _impact is still stored, but Success being false keeps both actions
                // disabled.
                if (!impact.Success)
                {
                    TxtImpactStatus.Text = string.IsNullOrWhiteSpace(impact.ErrorMessage)
                        ? "Could not inspect drawing references."
                        : impact.ErrorMessage;
                    TxtImpactStatus.Visibility = Visibility.Visible;
                    PnlImpactDetails.Visibility = Visibility.Collapsed;
                    UpdateActionButtons();
                    return;
                }

                TxtImpactStatus.Visibility = Visibility.Collapsed;
                PnlImpactDetails.Visibility = Visibility.Visible;

                TxtOtherTasks.Text = impact.OtherTasksCount > 0
                    ? $"• Also linked to {impact.OtherTasksCount} other schedule task(s) (master file will be preserved)."
                    : "• Not linked to any other schedule tasks.";

                TxtMarkups.Text = impact.AnnotationsCount > 0
                    ? $"• Contains {impact.AnnotationsCount} field markup / smart pin annotation(s)."
                    : "• No field markup annotations on this drawing.";

                TxtOtherMsgs.Text = impact.OtherMessagesCount > 0
                    ? $"• Referenced by {impact.OtherMessagesCount} other discussion message(s)."
                    : "• No other discussion messages reference this drawing.";

                // For an orphan the quota line has four outcomes: deletable with a size text
                // quotes that size, deletable without one uses a generic sentence, and
                // non-deletable shows the server's deny reason or a rights fallback.
                if (impact.IsSingleSourceOrphan)
                {
                    var sizeText = DiscussMessageItem.FormatByteSize(impact.FileSizeBytes);
                    TxtQuotaReclaim.Text = impact.CanDelete
                        ? string.IsNullOrWhiteSpace(sizeText)
                            ? "This drawing has no other references and can be removed completely from Project Drawings."
                            : $"Single-source orphan: removing from Drawings reclaims {sizeText} of project storage."
                        : string.IsNullOrWhiteSpace(impact.DeleteDenyReason)
                            ? "You can unlink from this task; permanent deletion requires uploader/manager rights."
                            : impact.DeleteDenyReason;
                }
                else
                {
                    TxtQuotaReclaim.Text =
                        "Master drawing will be preserved in Project Drawings because it is still referenced elsewhere.";
                }

                // The banner appears only when unlinking is denied and a reason is given; a denial
                // without a reason just leaves Unlink Only disabled.
                if (!impact.CanUnlink && !string.IsNullOrWhiteSpace(impact.UnlinkDenyReason))
                {
                    TxtDenyReason.Text = impact.UnlinkDenyReason;
                    BorderDenyBanner.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderDenyBanner.Visibility = Visibility.Collapsed;
                }

                UpdateActionButtons();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _isLoading = false;
                TxtImpactStatus.Text = "Could not inspect drawing references: " + ex.Message;
                UpdateActionButtons();
            }
        }

        /// <summary>
        /// Unlink Only needs no load or submit in progress and a successful impact with CanUnlink;
        /// Delete Permanently additionally needs IsSingleSourceOrphan and CanDelete. Example:
        /// Success, CanUnlink, orphan, but CanDelete false leaves Unlink enabled and Delete hidden.
        /// Cancel is disabled only while submitting.
        /// </summary>
        private void UpdateActionButtons()
        {
            var canWork = !_isLoading && !_isSubmitting &&
                _impact != null && _impact.Success &&
                _impact.CanUnlink;

            var showDelete = canWork && _impact != null &&
                _impact.IsSingleSourceOrphan && _impact.CanDelete;

            BtnCancel.IsEnabled = !_isSubmitting;
            BtnUnlinkOnly.IsEnabled = canWork;
            BtnDeletePermanent.Visibility = showDelete ? Visibility.Visible : Visibility.Collapsed;
            BtnDeletePermanent.IsEnabled = showDelete && !_isSubmitting;
        }

        /// <summary>
        /// Closes only for a left click on the dimmed Border itself and never while an unlink is
        /// being submitted.
        /// </summary>
        private void Backdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || _isSubmitting)
                return;
            if (ReferenceEquals(e.OriginalSource, RevokeDrawingOverlay))
                CloseRequested?.Invoke();
        }

        /// <summary>
        /// Stops mouse-downs inside the card from bubbling up to Backdrop_MouseDown.
        /// </summary>
        private void Card_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Shared by the close glyph and the Cancel button; ignored during a submit so the pending
        /// result still reaches this overlay.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting)
                return;
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// As an async void handler, any escaping exception is logged here instead of reaching the
        /// dispatcher.
        /// </summary>
        private async void BtnUnlinkOnly_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExecuteUnlinkAsync(removeIfOrphan: false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(RevokeDrawingOverlayControl), nameof(BtnUnlinkOnly_Click), ex);
            }
        }

        private async void BtnDeletePermanent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExecuteUnlinkAsync(removeIfOrphan: true);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(RevokeDrawingOverlayControl), nameof(BtnDeletePermanent_Click), ex);
            }
        }

        /// <summary>
        /// Returns early while a load or submit is running, so double clicks and clicks before the
        /// impact arrives send nothing. Setting _isSubmitting before the await is what blocks a
        /// second request.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteUnlinkAsync(bool removeIfOrphan)
        {
            var session = _session;
            var message = _message;
            if (_isSubmitting || _isLoading || session == null || message == null)
                return;

            TxtError.Visibility = Visibility.Collapsed;
            _isSubmitting = true;
            UpdateActionButtons();
            try
            {
                var result = await session.UnlinkMessageFromDrawingAsync(message.Id, removeIfOrphan);
                // The result is ignored if the overlay was closed or reopened for a different
                // message during the call, checked by reference against the captured message.
                if (RevokeDrawingOverlay.Visibility != Visibility.Visible ||
                    !ReferenceEquals(_message, message))
                    return;
                // On success the overlay stays open and shows nothing; the UnlinkCompleted
                // subscriber decides what happens next.
                if (result.Success)
                {
                    UnlinkResult = result;
                    UnlinkCompleted?.Invoke(result);
                    return;
                }

                TxtError.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Failed to revoke drawing link."
                    : result.ErrorMessage;
                TxtError.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Shows the exception text only when the overlay still belongs to the same
                // message, matching the success path's check.
                if (RevokeDrawingOverlay.Visibility == Visibility.Visible &&
                    ReferenceEquals(_message, message))
                {
                    TxtError.Text = ex.Message;
                    TxtError.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Always clears the flag, even after success or a discarded result, so the buttons
                // reflect the current impact again.
                _isSubmitting = false;
                UpdateActionButtons();
            }
        }
    }
}
