/*
 * Drives a modal for linking a PDF chat message to the project drawings. OpenForMessage resets the
 * form, derives the task scope and a title from the file name, shows the overlay and starts a
 * title-block scan in the background; the scan overwrites fields with any non-blank values it gets
 * back. Submitting builds a payload from the form and, when the server returns a positive linked
 * id, stores the result and raises it. The _isScanning and _isSubmitting flags drive which buttons
 * are enabled, and a single token source ties the current scan to rescanning, closing and
 * unloading.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class LinkToDrawingOverlayControl : System.Windows.Controls.UserControl
    {
        private DiscussSession? _session;
        private DiscussMessageItem? _message;
        private int? _taskUid;
        /// <summary>
        /// Token source of the scan in flight; each new scan replaces it, and CancelActiveScan
        /// cancels it, disposes it and clears it, so an older scan sees its token cancelled and
        /// drops its results.
        /// </summary>
        private System.Threading.CancellationTokenSource? _scanCts;

        private string _taskWbs = string.Empty;
        private string _taskName = string.Empty;

        private bool _isScanning;
        private bool _isSubmitting;

        internal bool IsSubmitting => _isSubmitting;

        public event Action? CloseRequested;
        public event Action<LinkDrawingResult>? LinkCompleted;

        /// <summary>
        /// Set only after a successful link and cleared again by OpenForMessage.
        /// </summary>
        public LinkDrawingResult? LinkResult { get; private set; }

        public LinkToDrawingOverlayControl()
        {
            InitializeComponent();
            // Cancelling on unload makes a pending scan return early instead of writing to the
            // form.
            Unloaded += (_, _) => CancelActiveScan();
        }

        /// <summary>
        /// Throws ArgumentNullException for a null session or message, while dialog may be null.
        /// All form fields are reset to their defaults before anything is derived from the new
        /// message.
        /// </summary>
        internal void OpenForMessage(DiscussSession session, DiscussMessageItem message, DiscussDialogItem? dialog)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _message = message ?? throw new ArgumentNullException(nameof(message));
            _isSubmitting = false;
            _isScanning = false;
            LinkResult = null;

            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = string.Empty;
            TxtDrawingCode.Text = string.Empty;
            TxtRevision.Text = "Rev 0";
            TxtPageNumber.Text = "1";
            TxtNotes.Text = string.Empty;
            CmbDiscipline.SelectedIndex = 0;

            // Fallback chain: the dialog's WBS, then the dialog's task id, then the message's task
            // id, each trimmed. With no dialog this is message.TaskId.Trim().
            _taskWbs = !string.IsNullOrWhiteSpace(dialog?.Wbs) ? dialog.Wbs.Trim() :
                       !string.IsNullOrWhiteSpace(dialog?.TaskId) ? dialog.TaskId.Trim() : message.TaskId.Trim();

            // Only a numeric task id yields a uid: "1042" gives 1042, while "T-7" gives null.
            _taskUid = int.TryParse((dialog?.TaskId ?? message.TaskId).Trim(), out int parsedUid) ? parsedUid : null;
            _taskName = (dialog?.TaskName ?? string.Empty).Trim();

            var fileName = !string.IsNullOrWhiteSpace(message.FileName) ? message.FileName.Trim() : "Document.pdf";
            TxtFileName.Text = fileName;

            var sizeLabel = DiscussMessageItem.FormatByteSize(message.FileSizeBytes);
            // A blank size label leaves just "PDF Document"; otherwise the result reads like
            // "<size> • PDF Document".
            TxtFileMeta.Text = string.IsNullOrWhiteSpace(sizeLabel) ? "PDF Document" : $"{sizeLabel} • PDF Document";

            // For example, WBS "1.2" with no task name gives "WBS 1.2 · Task", and no WBS and no
            // name gives "Project Task".
            TxtTaskScope.Text = !string.IsNullOrWhiteSpace(_taskWbs)
                ? $"WBS {_taskWbs} · {(string.IsNullOrWhiteSpace(_taskName) ? "Task" : _taskName)}"
                : string.IsNullOrWhiteSpace(_taskName) ? "Project Task" : _taskName;

            // Smart title prefill: replace common underscore/dash delimiters with spaces
            var rawTitle = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Replace('-', ' ').Trim();
            // "A-101_Ground-Floor.pdf" becomes "A 101 Ground Floor", and a name made only of
            // delimiters, such as "__.pdf", falls back to "Drawing Sheet".
            TxtDrawingTitle.Text = string.IsNullOrWhiteSpace(rawTitle) ? "Drawing Sheet" : rawTitle;

            LinkToDrawingOverlay.Visibility = Visibility.Visible;
            Services.DiscussMotionHelper.AnimateModalOpen(LinkToDrawingCard, LinkToDrawingOverlay, 8d);
            // The scan is started without awaiting it, and RunScanSafelyAsync logs any exception
            // so it is not lost.
            _ = RunScanSafelyAsync();
        }

        /// <summary>
        /// Clearing _isSubmitting and hiding the overlay also makes a submit still in flight
        /// discard its result, because BtnSubmitLink_Click checks visibility after its await.
        /// </summary>
        internal void CloseAndCancel()
        {
            CancelActiveScan();
            _isScanning = false;
            _isSubmitting = false;
            Services.DiscussMotionHelper.ResetMotionState(LinkToDrawingCard, LinkToDrawingOverlay);
            LinkToDrawingOverlay.Visibility = Visibility.Collapsed;
        }

        private void CancelActiveScan()
        {
            // Cancel can throw from registered callbacks, and failures of either call are ignored
            // so the field is always cleared.
            try { _scanCts?.Cancel(); } catch { }
            try { _scanCts?.Dispose(); } catch { }
            _scanCts = null;
        }

        /// <summary>
        /// Blank, non-numeric or values below 1 give 1; for example, "0" or "abc" gives 1, and " 3
        /// " gives 3.
        /// </summary>
        private int ParseScanPageNumber()
        {
            return int.TryParse((TxtPageNumber.Text ?? string.Empty).Trim(), out var pg) && pg >= 1 ? pg : 1;
        }

        private async Task RunScanSafelyAsync()
        {
            try { await RunTitleBlockScanAsync(); }
            catch (Exception ex) { Services.DiscussDiagnosticLogger.TraceSwallowed(nameof(LinkToDrawingOverlayControl), nameof(RunScanSafelyAsync), ex); }
        }

        /// <summary>
        /// Session and message are copied to locals so the request and its results stay bound to
        /// the message that was open when the scan began.
        /// </summary>
        private async Task RunTitleBlockScanAsync()
        {
            var session = _session;
            var message = _message;
            if (_isSubmitting || session == null || message == null) return;

            // Any earlier scan is cancelled first so only the newest one can fill the form.
            CancelActiveScan();
            var cts = new System.Threading.CancellationTokenSource();
            _scanCts = cts;

            _isScanning = true;
            UpdateBusyState();

            TxtAiStatus.Text = "Scanning title block with AI...";

            try
            {
                var pageNumber = ParseScanPageNumber();
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // require.
                var scan = await session.PreviewDrawingScanAsync(message.Id, pageNumber, cts.Token).ConfigureAwait(true);

                // Results are dropped when this scan was superseded or cancelled, or when the
                // overlay has been hidden in the meantime.
                if (cts.IsCancellationRequested || LinkToDrawingOverlay.Visibility != Visibility.Visible) return;

                if (scan.Success)
                {
                    // Only non-blank values overwrite fields, so typed text may be replaced; notes
                    // are filled only while the notes box is still empty.
                    if (!string.IsNullOrWhiteSpace(scan.SheetCode)) TxtDrawingCode.Text = scan.SheetCode.Trim();
                    if (!string.IsNullOrWhiteSpace(scan.SheetTitle)) TxtDrawingTitle.Text = scan.SheetTitle.Trim();
                    if (!string.IsNullOrWhiteSpace(scan.Revision)) TxtRevision.Text = scan.Revision.Trim();
                    if (!string.IsNullOrWhiteSpace(scan.Discipline)) SelectDisciplineOption(scan.Discipline);

                    if (!string.IsNullOrWhiteSpace(scan.Notes) && string.IsNullOrWhiteSpace(TxtNotes.Text))
                        TxtNotes.Text = scan.Notes.Trim();

                    // A "filename_fallback" source, matched case-insensitively, is labelled as
                    // filename-based; any other source shows the reported confidence.
                    var sourceLabel = string.Equals(scan.Source, "filename_fallback", StringComparison.OrdinalIgnoreCase)
                        ? "Auto-filled from filename"
                        : $"AI auto-filled fields ({scan.Confidence} confidence)";
                    TxtAiStatus.Text = sourceLabel;
                }
                else
                {
                    TxtAiStatus.Text = string.IsNullOrWhiteSpace(scan.ErrorMessage) ? "AI scan unavailable — fill details manually" : scan.ErrorMessage;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are shown only for a scan that is still current.
                if (!cts.IsCancellationRequested)
                    TxtAiStatus.Text = $"AI scan unavailable: {ex.Message}";
            }
            finally
            {
                _isScanning = false;
                UpdateBusyState();
            }
        }

        /// <summary>
        /// Normalizes the raw value, then selects the first item whose Tag, or Content when Tag is
        /// null, matches case-insensitively; no match leaves the selection unchanged. For example,
        /// "Structural" selects the item tagged "STR".
        /// </summary>
        private void SelectDisciplineOption(string rawDiscipline)
        {
            var code = NormalizeDisciplineCode(rawDiscipline);

            foreach (var obj in CmbDiscipline.Items)
            {
                if (obj is not ComboBoxItem item) continue;
                var tag = item.Tag?.ToString() ?? item.Content?.ToString();
                if (string.Equals(tag, code, StringComparison.OrdinalIgnoreCase))
                {
                    CmbDiscipline.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Trims and upper-cases before matching, so " hvac " maps to "MEP"; null, blank and
        /// unknown values map to "GEN".
        /// </summary>
        internal static string NormalizeDisciplineCode(string? raw)
        {
            var u = (raw ?? string.Empty).Trim().ToUpperInvariant();
            return u switch
            {
                "ARCH" or "ARCHITECTURE" or "ARCHITECTURAL" or "AR" => "ARCH",
                "STR" or "STRUCTURAL" or "STRUCTURE" or "ST" => "STR",
                "MEP" or "MECHANICAL" or "ELECTRICAL" or "PLUMBING" or "HVAC" => "MEP",
                "CIVIL" or "INFRASTRUCTURE" or "INFRA" or "CIV" => "CIVIL",
                "ID" or "INTERIOR" or "INTERIOR DESIGN" => "ID",
                "LAND" or "LANDSCAPE" or "LANDSCAPING" => "LAND",
                _ => "GEN"
            };
        }

        /// <summary>
        /// Uses the same Tag-then-Content rule as SelectDisciplineOption, with "GEN" when nothing
        /// usable is selected.
        /// </summary>
        private string GetSelectedDiscipline()
        {
            if (CmbDiscipline.SelectedItem is ComboBoxItem item)
                return item.Tag?.ToString() ?? item.Content?.ToString() ?? "GEN";
            return "GEN";
        }

        private void UpdateBusyState()
        {
            // Rescan is blocked during either a scan or a submit, while Cancel and Submit are
            // blocked only during a submit.
            BtnRescanAi.IsEnabled = !_isScanning && !_isSubmitting;
            BtnCancel.IsEnabled = !_isSubmitting;
            BtnSubmitLink.IsEnabled = !_isSubmitting;
            BtnSubmitLink.Content = _isSubmitting ? "Linking..." : "Link to Drawings";
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The overlay closes only on a left click that lands on the backdrop border itself,
            // and never while a submit is running.
            if (e.ChangedButton == MouseButton.Left && !_isSubmitting && ReferenceEquals(e.OriginalSource, LinkToDrawingOverlay))
                CloseRequested?.Invoke();
        }

        /// <summary>
        /// Marking clicks inside the card as handled keeps them from bubbling to the backdrop
        /// handler.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private async void BtnRescanAi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtError.Visibility = Visibility.Collapsed;
                await RunTitleBlockScanAsync();
            }
            catch (Exception ex) { Services.DiscussDiagnosticLogger.TraceSwallowed(nameof(LinkToDrawingOverlayControl), nameof(BtnRescanAi_Click), ex); }
        }

        /// <summary>
        /// Shared by the close and cancel buttons: it only raises CloseRequested and leaves the
        /// actual closing to the host.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;
            CloseRequested?.Invoke();
        }

        private async void BtnSubmitLink_Click(object sender, RoutedEventArgs e)
        {
            var session = _session;
            var message = _message;
            if (_isSubmitting || session == null || message == null) return;

            TxtError.Visibility = Visibility.Collapsed;
            _isSubmitting = true;
            UpdateBusyState();

            try
            {
                // A blank WBS or task name is sent as null, and a blank revision as "Rev 0"; the
                // page number uses the same parse as the scan, so invalid input becomes 1.
                var payload = new LinkDrawingRequestPayload
                {
                    TaskWbs = string.IsNullOrWhiteSpace(_taskWbs) ? null : _taskWbs,
                    TaskUid = _taskUid,
                    TaskName = string.IsNullOrWhiteSpace(_taskName) ? null : _taskName,
                    DrawingCode = (TxtDrawingCode.Text ?? string.Empty).Trim(),
                    DrawingTitle = (TxtDrawingTitle.Text ?? string.Empty).Trim(),
                    Revision = string.IsNullOrWhiteSpace(TxtRevision.Text) ? "Rev 0" : TxtRevision.Text.Trim(),
                    Discipline = GetSelectedDiscipline(),
                    Notes = (TxtNotes.Text ?? string.Empty).Trim(),
                    PageNumber = ParseScanPageNumber()
                };

                var result = await session.LinkMessageToDrawingAsync(message.Id, payload).ConfigureAwait(true);

                // The result is discarded if the overlay was closed or reopened for a different
                // message during the await.
                if (LinkToDrawingOverlay.Visibility != Visibility.Visible || !ReferenceEquals(_message, message)) return;

                // Success also requires a positive LinkedDrawingId; otherwise the server's error,
                // or a default message, is shown.
                if (result.Success && result.LinkedDrawingId > 0)
                {
                    LinkResult = result;
                    LinkCompleted?.Invoke(result);
                }
                else
                {
                    TxtError.Text = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Failed to link PDF to Drawings." : result.ErrorMessage;
                    TxtError.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                if (LinkToDrawingOverlay.Visibility == Visibility.Visible && ReferenceEquals(_message, message))
                {
                    TxtError.Text = ex.Message;
                    TxtError.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Runs on every path, so the buttons are re-enabled even after an exception.
                _isSubmitting = false;
                UpdateBusyState();
            }
        }
    }
}
