/*
 * Runs a modal overlay that pins a chat photo message to a normalised point on one page of a
 * project drawing. `OpenForMessage` resets all state, shows the card and starts loading the
 * project's drawings. Choosing a drawing, or paging through it, fetches and decodes that page's
 * image, which shows the pin marker. Clicks on the image move the pin, and `UpdatePinMarkerVisual`
 * redraws it at `_posX`/`_posY`. Submitting sends the drawing, page, position, zone, note and
 * colour, then raises `PinCompleted`, while `CloseRequested` is left to the host to act on. Each
 * step that resumes after an await first checks that the overlay is still visible and still
 * showing the same message, so late results from a closed or reused overlay are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class PinPhotoToDrawingOverlayControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Taken from the dialog when it has one, otherwise from the message, and passed unchanged
        /// to the drawings lookup.
        /// </summary>
        private string _projectFile = string.Empty;
        private List<DiscussionProjectDrawingItem> _drawings = new();
        private DiscussionProjectDrawingItem? _selectedDrawing;
        /// <summary>
        /// One-based page of `_selectedDrawing`, kept between 1 and the drawing's page count (at
        /// least 1).
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Pin position as a fraction of the rendered image's width and height, so 0.5/0.5 is the
        /// centre of the sheet whatever size it is drawn at.
        /// </summary>
        private double _posX = 0.5;
        private double _posY = 0.5;
        /// <summary>
        /// Always a hex string, because every assignment goes through `ResolvePinColorHex` or is
        /// this default, which is also the value the "sky" tag maps to.
        /// </summary>
        private string _selectedColor = "#0284C7";
        private bool _isSubmitting;

        private DiscussSession? _session;
        private DiscussMessageItem? _message;

        /// <summary>
        /// Owned by the page preview currently loading; replaced on every page load and cancelled
        /// when the control unloads or the overlay closes.
        /// </summary>
        private CancellationTokenSource? _pageCts;
        /// <summary>
        /// Hex value the two cached brushes were built from, so the brushes are only rebuilt when
        /// the colour changes.
        /// </summary>
        private string? _cachedMarkerColorHex;
        private SolidColorBrush? _cachedMarkerDotBrush;
        private SolidColorBrush? _cachedMarkerHaloBrush;

        internal bool IsSubmitting => _isSubmitting;
        public PinPhotoToDrawingResult? PinResult { get; private set; }

        public event Action? CloseRequested;
        public event Action<PinPhotoToDrawingResult>? PinCompleted;

        public PinPhotoToDrawingOverlayControl()
        {
            InitializeComponent();
            // Stops an in-flight page fetch or decode from finishing against a control that has
            // left the visual tree.
            Unloaded += (_, _) => CancelPageLoad();
        }

        internal void OpenForMessage(DiscussSession session, DiscussMessageItem message, DiscussDialogItem? dialog)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _message = message ?? throw new ArgumentNullException(nameof(message));
            // A blank or whitespace dialog project file falls back to the message's own project
            // file, and null becomes an empty string.
            _projectFile = !string.IsNullOrWhiteSpace(dialog?.ProjectFile)
                ? dialog!.ProjectFile!.Trim()
                : (message.ProjectFile ?? string.Empty).Trim();

            // Every field and control is reset here because the same control instance is reused
            // across messages, and stale drawings, pages or pins would otherwise carry over.
            _drawings = new List<DiscussionProjectDrawingItem>();
            _selectedDrawing = null;
            _currentPage = 1;
            _posX = 0.5;
            _posY = 0.5;
            _isSubmitting = false;
            PinResult = null;
            ImgDrawingSheet.Source = null;
            PinOverlayCanvas.Visibility = Visibility.Collapsed;
            TxtStatusError.Text = string.Empty;
            TxtZoneLabel.Text = string.Empty;
            CmbDrawings.ItemsSource = null;
            TxtPageIndicator.Text = "Page 1 / 1";
            BtnPinSubmit.IsEnabled = true;

            var fileName = !string.IsNullOrWhiteSpace(message.FileName)
                ? message.FileName!.Trim()
                : "Site Photo";
            TxtPhotoSubtitle.Text = $"{fileName} · Select drawing sheet and click exact pin location";

            var body = (message.Content ?? string.Empty).Trim();
            // Message text is copied into the note unless it is blank or starts with "[". It is
            // cut to 500 characters to match the note box's limit, which only restricts typing,
            // not text set in code.
            TxtNote.Text = !string.IsNullOrWhiteSpace(body) && !body.StartsWith("[", StringComparison.Ordinal)
                ? (body.Length > 500 ? body[..500] : body)
                : string.Empty;

            PinPhotoToDrawingOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(PinPhotoToDrawingCard, PinPhotoToDrawingOverlay, 8);
            // Started without awaiting; the wrapper catches and logs every exception so none goes
            // unobserved.
            _ = RunLoadDrawingsSafelyAsync();
        }

        internal void CloseAndCancel()
        {
            CancelPageLoad();
            _isSubmitting = false;
            ImgDrawingSheet.Source = null;
            PinOverlayCanvas.Visibility = Visibility.Collapsed;
            DiscussMotionHelper.ResetMotionState(PinPhotoToDrawingCard, PinPhotoToDrawingOverlay);
            PinPhotoToDrawingOverlay.Visibility = Visibility.Collapsed;
        }

        private void CancelPageLoad()
        {
            // Each step is wrapped on its own so that a failure in `Cancel` still lets `Dispose`
            // run and the field is always cleared.
            try { _pageCts?.Cancel(); } catch { }
            try { _pageCts?.Dispose(); } catch { }
            _pageCts = null;
        }

        private async Task RunLoadDrawingsSafelyAsync()
        {
            try
            {
                await LoadProjectDrawingsAsync();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PinPhotoToDrawingOverlayControl), nameof(RunLoadDrawingsSafelyAsync), ex);
            }
        }

        private async Task LoadProjectDrawingsAsync()
        {
            var session = _session;
            var message = _message;
            if (session == null || message == null)
            {
                return;
            }

            TxtStatusError.Text = string.Empty;
            TxtSheetLoading.Text = "Loading project drawings...";
            TxtSheetLoading.Visibility = Visibility.Visible;
            PinOverlayCanvas.Visibility = Visibility.Collapsed;

            try
            {
                var response = await session.GetDiscussionProjectDrawingsAsync(_projectFile);
                // The overlay may have been closed or reopened for a different message while the
                // request ran; in either case the result is discarded.
                if (PinPhotoToDrawingOverlay.Visibility != Visibility.Visible || !ReferenceEquals(_message, message))
                {
                    return;
                }

                if (!response.Success)
                {
                    TxtSheetLoading.Text = "Could not load drawing sheets.";
                    TxtStatusError.Text = string.IsNullOrWhiteSpace(response.ErrorMessage)
                        ? "Failed to load drawings."
                        : response.ErrorMessage;
                    return;
                }

                // A successful response with no list is treated as an empty one.
                _drawings = response.Drawings ?? new List<DiscussionProjectDrawingItem>();
                CmbDrawings.ItemsSource = _drawings;

                if (_drawings.Count == 0)
                {
                    TxtSheetLoading.Text = "No uploaded drawings found for this project yet.";
                    BtnPinSubmit.IsEnabled = false;
                    return;
                }

                // The message's linked drawing is preselected when it is in the list, otherwise
                // the first drawing is used.
                var selected = message.LinkedDrawingId.HasValue
                    ? _drawings.FirstOrDefault(d => d.Id == message.LinkedDrawingId.Value) ?? _drawings[0]
                    : _drawings[0];

                // Setting the selection raises `CmbDrawings_SelectionChanged`, which is what
                // starts loading the first page preview.
                CmbDrawings.SelectedItem = selected;
            }
            catch (Exception ex)
            {
                TxtSheetLoading.Text = "Could not load drawing sheets.";
                TxtStatusError.Text = ex.Message;
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PinPhotoToDrawingOverlayControl), nameof(LoadProjectDrawingsAsync), ex);
            }
        }

        private void CmbDrawings_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbDrawings.SelectedItem is not DiscussionProjectDrawingItem selected)
            {
                return;
            }

            _selectedDrawing = selected;
            // Starts on the drawing's own page, clamped to range. For example, `PageNumber` 5 with
            // `PageCount` 3 gives 3, and `PageNumber` 0 with `PageCount` 0 gives 1.
            _currentPage = Math.Clamp(selected.PageNumber, 1, Math.Max(1, selected.PageCount));
            _ = RunLoadPagePreviewSafelyAsync();
        }

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDrawing == null || _currentPage <= 1)
            {
                return;
            }
            _currentPage--;
            _ = RunLoadPagePreviewSafelyAsync();
        }

        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // Applies the same floor of one page used by the preview loader, so a drawing
            // reporting zero pages still behaves as single-page.
            if (_selectedDrawing == null || _currentPage >= Math.Max(1, _selectedDrawing.PageCount))
            {
                return;
            }
            _currentPage++;
            _ = RunLoadPagePreviewSafelyAsync();
        }

        private async Task RunLoadPagePreviewSafelyAsync()
        {
            try
            {
                await LoadSheetPagePreviewAsync();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PinPhotoToDrawingOverlayControl), nameof(RunLoadPagePreviewSafelyAsync), ex);
            }
        }

        private async Task LoadSheetPagePreviewAsync()
        {
            var session = _session;
            if (_selectedDrawing == null || session == null)
            {
                return;
            }

            // Indicator and paging buttons are updated before the fetch, so the user sees the
            // target page while it renders.
            var totalPages = Math.Max(1, _selectedDrawing.PageCount);
            TxtPageIndicator.Text = $"Page {_currentPage} / {totalPages}";
            BtnPrevPage.IsEnabled = _currentPage > 1;
            BtnNextPage.IsEnabled = _currentPage < totalPages;

            // Cancels the previous page's fetch or decode before the new one starts, so rapid
            // paging leaves only the latest request able to update the image.
            CancelPageLoad();
            _pageCts = new CancellationTokenSource();
            var ct = _pageCts.Token;

            TxtSheetLoading.Text = $"Rendering page {_currentPage}...";
            TxtSheetLoading.Visibility = Visibility.Visible;
            PinOverlayCanvas.Visibility = Visibility.Collapsed;
            ImgDrawingSheet.Source = null;

            var bytes = await session.FetchDrawingPageImageBytesAsync(_selectedDrawing.Id, _currentPage, 120, ct);
            // Rechecked after the await because a newer page load or a close may have happened
            // meanwhile.
            if (ct.IsCancellationRequested || PinPhotoToDrawingOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            if (bytes is not { Length: > 0 })
            {
                TxtSheetLoading.Text = "Sheet preview unavailable — pin defaults to sheet center";
                PinOverlayCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Decoding runs on the thread pool to keep the UI responsive. If the token is
                // already cancelled, `Task.Run` or the check inside throws
                // `OperationCanceledException`, which is caught below.
                var source = await Task.Run<BitmapSource>(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return MediaCacheManager.DecodeBoundedBitmapFromBytes(bytes, 1400, 8192, 33554432L);
                }, ct);
                if (ct.IsCancellationRequested || PinPhotoToDrawingOverlay.Visibility != Visibility.Visible)
                {
                    return;
                }

                ImgDrawingSheet.Source = source;
                TxtSheetLoading.Visibility = Visibility.Collapsed;
                PinOverlayCanvas.Visibility = Visibility.Visible;
                // Queued on the dispatcher rather than called directly, so the marker is placed
                // after the new source has gone through layout; before that the image may still
                // report no size and the update would return early.
                Dispatcher.BeginInvoke(new Action(UpdatePinMarkerVisual));
            }
            catch (OperationCanceledException)
            {
                // Page navigation replaced the request.
            }
            catch
            {
                TxtSheetLoading.Text = "Could not decode drawing sheet preview";
                PinOverlayCanvas.Visibility = Visibility.Collapsed;
            }
        }

        private void ImgDrawingSheet_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePinMarkerVisual();
        }

        private void ImgDrawingSheet_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // An image not yet laid out has no area to map a click onto.
            if (ImgDrawingSheet.ActualWidth <= 1 || ImgDrawingSheet.ActualHeight <= 1)
            {
                return;
            }

            var point = e.GetPosition(ImgDrawingSheet);
            // Only a successful normalisation moves the pin; otherwise the previous position
            // stays.
            if (PhotoPinCoordinateHelper.TryNormalizeClick(
                    point.X,
                    point.Y,
                    ImgDrawingSheet.ActualWidth,
                    ImgDrawingSheet.ActualHeight,
                    out var nx,
                    out var ny))
            {
                _posX = nx;
                _posY = ny;
                UpdatePinMarkerVisual();
            }
        }

        private static string ResolvePinColorHex(string? tagOrHex)
        {
            // Known tags map to fixed hex values, case- and space-insensitively. Anything else
            // starting with "#" is used as given after trimming, and everything else falls back to
            // the sky colour. For example, "Red" maps to the red value and "teal" maps to the sky
            // default.
            return (tagOrHex ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "emerald" => "#10B981",
                "red" => "#EF4444",
                "amber" => "#F59E0B",
                "sky" => "#0284C7",
                _ => (tagOrHex ?? string.Empty).StartsWith("#", StringComparison.Ordinal) ? tagOrHex!.Trim() : "#0284C7"
            };
        }

        private void CmbPinColor_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbPinColor.SelectedItem is ComboBoxItem combo && combo.Tag is string colorTag)
            {
                _selectedColor = ResolvePinColorHex(colorTag);
                UpdatePinMarkerVisual();
            }
        }

        private void UpdatePinMarkerVisual()
        {
            var w = ImgDrawingSheet.ActualWidth;
            var h = ImgDrawingSheet.ActualHeight;
            // Both the click handler and this method need real image dimensions; without a source
            // or size there is nothing to position against.
            if (w <= 1 || h <= 1 || ImgDrawingSheet.Source == null)
            {
                return;
            }

            // The canvas is centred in the same grid cell as the image and sized to match it, so
            // canvas coordinates equal image coordinates.
            PinOverlayCanvas.Width = w;
            PinOverlayCanvas.Height = h;

            // Example: `_posX` 0.25 on an 800-wide image gives centerX 200, and the 28-wide halo
            // is then placed at left 186 so that it is centred on the point.
            var centerX = _posX * w;
            var centerY = _posY * h;

            Canvas.SetLeft(MarkerHalo, centerX - (MarkerHalo.Width / 2));
            Canvas.SetTop(MarkerHalo, centerY - (MarkerHalo.Height / 2));
            Canvas.SetLeft(MarkerDot, centerX - (MarkerDot.Width / 2));
            Canvas.SetTop(MarkerDot, centerY - (MarkerDot.Height / 2));

            // Reuse the frozen dot/halo brushes until the pin colour changes.
            if (!string.Equals(_cachedMarkerColorHex, _selectedColor, StringComparison.OrdinalIgnoreCase) ||
                _cachedMarkerDotBrush == null ||
                _cachedMarkerHaloBrush == null)
            {
                try
                {
                    // If the conversion throws, the catch keeps the previously cached brushes and
                    // cached hex, so the marker keeps its last valid colour and the conversion is
                    // tried again on the next update.
                    var color = (Color)ColorConverter.ConvertFromString(_selectedColor);
                    var dotBrush = new SolidColorBrush(color);
                    // Same hue as the dot with alpha 64 of 255, so the halo is drawn translucent
                    // around it.
                    var haloBrush = new SolidColorBrush(Color.FromArgb(64, color.R, color.G, color.B));
                    if (dotBrush.CanFreeze) dotBrush.Freeze();
                    if (haloBrush.CanFreeze) haloBrush.Freeze();
                    _cachedMarkerColorHex = _selectedColor;
                    _cachedMarkerDotBrush = dotBrush;
                    _cachedMarkerHaloBrush = haloBrush;
                }
                catch
                {
                }
            }

            if (_cachedMarkerDotBrush != null) MarkerDot.Fill = _cachedMarkerDotBrush;
            if (_cachedMarkerHaloBrush != null) MarkerHalo.Fill = _cachedMarkerHaloBrush;

            // Shown as whole percentages, so 0.4567 reads as 46%.
            TxtCoordReadout.Text = $"Pin Position · X {((int)Math.Round(_posX * 100))}% · Y {((int)Math.Round(_posY * 100))}%";
        }

        private async void BtnPinSubmit_Click(object sender, RoutedEventArgs e)
        {
            var session = _session;
            var message = _message;
            // Nothing is sent while another submit is running, when no drawing is selected, or
            // when the message has no positive `Id`.
            if (_isSubmitting || _selectedDrawing == null || session == null || message == null || message.Id <= 0)
            {
                return;
            }

            // This flag also blocks the close button and backdrop click until the request
            // finishes.
            _isSubmitting = true;
            BtnPinSubmit.IsEnabled = false;
            TxtStatusError.Text = string.Empty;

            try
            {
                var req = new PinPhotoToDrawingRequest
                {
                    DrawingId = _selectedDrawing.Id,
                    PageNumber = _currentPage,
                    PosX = Math.Round(_posX, 4),
                    PosY = Math.Round(_posY, 4),
                    ZoneLabel = string.IsNullOrWhiteSpace(TxtZoneLabel.Text) ? null : TxtZoneLabel.Text.Trim(),
                    Note = string.IsNullOrWhiteSpace(TxtNote.Text) ? null : TxtNote.Text.Trim(),
                    Color = _selectedColor
                };

                var response = await session.PinDiscussionPhotoToDrawingAsync(message.Id, req);
                // A response for a closed or reassigned overlay is ignored, but the `finally`
                // block still clears the submitting state.
                if (PinPhotoToDrawingOverlay.Visibility != Visibility.Visible || !ReferenceEquals(_message, message))
                {
                    return;
                }

                if (!response.Success)
                {
                    TxtStatusError.Text = string.IsNullOrWhiteSpace(response.ErrorMessage)
                        ? "Failed to pin photo."
                        : response.ErrorMessage;
                    return;
                }

                PinResult = response;
                // The overlay does not close itself here; anything that should happen after a pin
                // is saved is left to `PinCompleted` subscribers.
                PinCompleted?.Invoke(response);
            }
            catch (Exception ex)
            {
                // The error is shown only when it still belongs to the visible message, but it is
                // logged in every case.
                if (PinPhotoToDrawingOverlay.Visibility == Visibility.Visible && ReferenceEquals(_message, message))
                {
                    TxtStatusError.Text = ex.Message;
                }
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PinPhotoToDrawingOverlayControl), nameof(BtnPinSubmit_Click), ex);
            }
            finally
            {
                _isSubmitting = false;
                // The button is re-enabled only when a drawing is selected, so it stays disabled
                // if none was ever chosen.
                BtnPinSubmit.IsEnabled = _selectedDrawing != null;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting) return;
            CloseRequested?.Invoke();
        }

        private void Backdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || _isSubmitting)
            {
                return;
            }

            // Only a click on the backdrop border itself closes the overlay; clicks inside the
            // card stop at `Card_MouseDown`.
            if (ReferenceEquals(e.OriginalSource, PinPhotoToDrawingOverlay))
            {
                CloseRequested?.Invoke();
            }
        }

        /// <summary>
        /// Marks mouse-downs inside the card as handled, so they do not bubble up to the backdrop
        /// handler.
        /// </summary>
        private void Card_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
    }
}
