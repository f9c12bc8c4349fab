/*
 * Builds the field-reading, NCR and photo-appendix tabs of an inspection checklist detail view in
 * code, and wires their buttons to the API client. The reading and NCR tabs add cards to
 * PnlDossierTabHost. Each NCR change, photo upload or photo delete replaces _activeChecklist with
 * the checklist the server returns, then calls RenderDetailView. Photo tiles are grouped into rows
 * of one or two columns, and each tile fetches and decodes its own thumbnail in the background
 * behind _photoDecodeGate. Decoded thumbnails live in _photoThumbCache, bounded in store order by
 * _photoThumbLru, and a cancellation source replaced on every photo-tab build drops loads begun
 * for an earlier build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Site Quality Dossier drill-in: per-item Field Test Readings
    /// (<see cref="InspectionChecklistItemDto.MeasuredValue"/>), NCR workflow, and the
    /// Site Photographic Evidence Appendix, served through <see cref="DiscussApiClient"/>.
    /// </summary>
    public partial class InspectionChecklistOverlayControl : UserControl
    {
        /// <summary>
        /// The header counts items that have a non-blank reading against all items. For example, 3
        /// of 8 measured gives "3/8 Measured", and a null Items list shows "0/0".
        /// </summary>
        private void BuildFieldTestsTabUi(InspectionChecklistDetailDto chk)
        {
            var card = MakeSectionCard();
            var g = new Grid();
            // The star column lets the title take the remaining width and wrap, while the auto
            // column keeps the switch button at its natural size on the right.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var recorded = chk.Items?.Count(i => !string.IsNullOrWhiteSpace(i.MeasuredValue)) ?? 0;
            var title = new TextBlock
            {
                Text = $"{chk.Trade} Field Test Readings · {recorded}/{chk.Items?.Count ?? 0} Measured",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
            g.Children.Add(title);

            var cBtn = new Button { Height = 25, Padding = new System.Windows.Thickness(10, 0, 10, 0), Style = (Style)FindResource("PillButtonStyle") };
            cBtn.Content = new TextBlock { Text = "🚛 Switch to Concrete Log", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
            // The button raises TabRequested with "concrete"; the control's own handler (set in the
            // constructor) forces concrete mode and shows that tab.
            cBtn.Click += (s, e) => TabRequested?.Invoke("concrete");
            Grid.SetColumn(cBtn, 1);
            g.Children.Add(cBtn);

            card.Child = g;
            PnlDossierTabHost.Children.Add(card);

            // Each item gets its own card: title and spec on the left, a fixed 10-pixel gap, then
            // the reading input taking the narrower star share.
            foreach (var it in (chk.Items ?? []))
            {
                var rowCard = MakeSectionCard();
                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.4, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(10) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });

                var left = new StackPanel();
                var tName = new TextBlock { Text = it.Title, FontSize = 11.8, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                tName.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
                // Trimming the separator keeps a lone value clean. For example, Tolerance "±5 mm"
                // with an empty StandardRef gives "±5 mm · ", which trims to "±5 mm"; when both
                // are empty the line is blank.
                var tSpec = new TextBlock { Text = $"{it.Tolerance} · {it.StandardRef}".Trim('·', ' '), FontSize = 10.5, Margin = new System.Windows.Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
                tSpec.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                left.Children.Add(tName);
                left.Children.Add(tSpec);
                Grid.SetColumn(left, 0);
                rowGrid.Children.Add(left);

                var (valBorder, valInput) = MakeDossierInput("Record reading (Enter saves)...", it.MeasuredValue, 30);
                var tbM = valInput;
                // A signed-off checklist makes the box read-only, so its text cannot change and
                // the save handler below never finds a difference to send.
                tbM.IsReadOnly = IsStatusSignedOff(chk.Status);
                Grid.SetColumn(valBorder, 2);
                // These two locals are captured per row by the handlers below, so each item tracks
                // its own last-saved text and its own in-flight save.
                var origMeasured = (it.MeasuredValue ?? "").Trim();
                var isSavingReading = false;

                // Saving happens only on focus loss. The trimmed text is sent only when it differs
                // from the last saved value, and origMeasured is updated before the await, so
                // repeated focus changes with the same text send nothing. isSavingReading also
                // drops a focus loss that arrives while a request is still pending.
                tbM.LostFocus += async (s, e) =>
                {
                    try
                    {
                        if (isSavingReading) return;
                        var cur = tbM.Text.Trim();
                        if (cur == origMeasured) return;
                        isSavingReading = true;
                        origMeasured = cur;
                        // A cleared box is sent as an empty string. From the returned item, only
                        // IsComplete is copied back into the local item.
                        var r = await _api.PatchChecklistItemAsync(_activeChecklist!.Id, it.Id, new PatchInspectionItemRequest { MeasuredValue = cur });
                        if (r.Ok && r.Item != null)
                        {
                            it.IsComplete = r.Item.IsComplete;
                        }
                    }
                    finally { isSavingReading = false; }
                };
                // Enter never saves by itself: it moves focus to the next control, which fires
                // LostFocus and so the save above. Handled is set first so Enter goes no further,
                // and when the text is unchanged focus stays in the box.
                tbM.KeyDown += (s, e) =>
                {
                    if (e.Key != Key.Return) return;
                    e.Handled = true;
                    var cur = tbM.Text.Trim();
                    if (cur == origMeasured) return;
                    tbM.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                };

                rowGrid.Children.Add(valBorder);
                rowCard.Child = rowGrid;
                PnlDossierTabHost.Children.Add(rowCard);
            }
        }

        /// <summary>
        /// One card per NCR in list order, followed by a form for raising a new one. A null Ncrs
        /// list shows only the form.
        /// </summary>
        private void BuildNcrsTabUi(InspectionChecklistDetailDto chk)
        {
            foreach (var ncr in (chk.Ncrs ?? []))
            {
                var ncrCard = MakeSectionCard();
                // The status comparison ignores case, and only "open" gets the red card, border
                // and heading colours; every other status keeps the default card look.
                var isOpen = string.Equals(ncr.Status, "open", StringComparison.OrdinalIgnoreCase);
                if (isOpen)
                {
                    ncrCard.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
                    ncrCard.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Soft.RedBorder");
                }

                var outer = new StackPanel();
                var topRow = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 5) };
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

                // Severity and Status are upper-cased directly, so this line expects both to be
                // non-null.
                var tId = new TextBlock { Text = $"{ncr.NcrCode} · {ncr.Severity.ToUpperInvariant()} · {ncr.Status.ToUpperInvariant()}", FontSize = 11.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                tId.SetResourceReference(TextBlock.ForegroundProperty, isOpen ? "Evtarel.Soft.RedFg" : "Evtarel.Text.Primary");
                topRow.Children.Add(tId);

                var actBtnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // The handlers use these locals, so each button keeps the id and code of the NCR
                // its card was built for.
                var capturedNcrId = ncr.Id;
                var capturedNcrCode = ncr.NcrCode;

                var btnPdf = new Button { Height = 24, Padding = new System.Windows.Thickness(8, 0, 8, 0), Margin = new System.Windows.Thickness(0, 0, 5, 0), Style = (Style)FindResource("PillButtonStyle") };
                btnPdf.Content = new TextBlock { Text = "📄 NCR PDF", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
                // The export downloads the NCR's current PDF from the server into the temp exports
                // folder, under this NCR code and checklist id, and opens it. When the download
                // fails, a PDF already saved there by an earlier export is opened instead, if that
                // file exists and is non-empty. The button stays disabled until the flow ends.
                btnPdf.Click += async (s, e) =>
                {
                    if (_activeChecklist == null) return;
                    btnPdf.IsEnabled = false;
                    if (btnPdf.Content is TextBlock bxn) bxn.Text = "⏳ Exporting...";
                    try
                    {
                        var docsDir = Path.Combine(Path.GetTempPath(), "EVTAREL", "exports");
                        Directory.CreateDirectory(docsDir);
                        // Characters not allowed in file names become underscores, and a null code
                        // falls back to "NCR". For example, code "NCR/07" on checklist 42 gives
                        // "NCR_07_42.pdf".
                        var cleanCode = new string((capturedNcrCode ?? "NCR").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                        var ncrFileName = $"{cleanCode}_{_activeChecklist.Id}.pdf";
                        var ncrPath = Path.Combine(docsDir, ncrFileName);
                        
                        byte[]? pdfBytes = null;
                        var res = await _api.DownloadStandaloneNcrPdfAsync(_activeChecklist.Id, capturedNcrId, ncrPath);
                        if (res.Success && File.Exists(ncrPath)) pdfBytes = File.ReadAllBytes(ncrPath);

                        if ((pdfBytes == null || pdfBytes.Length == 0) && File.Exists(ncrPath))
                        {
                            // A read error is ignored, leaving pdfBytes null so the failure toast
                            // below is shown instead.
                            try { pdfBytes = File.ReadAllBytes(ncrPath); } catch { }
                        }

                        if (pdfBytes != null && pdfBytes.Length > 0)
                        {
                            // The file is already on disk, from this download or an earlier
                            // one, so it is only handed to OpenLocalExportedDocument.
                            OpenLocalExportedDocument(ncrPath);
                        }
                        else ToastRequested?.Invoke("Failed to fetch NCR PDF from server", true);
                    }
                    finally { btnPdf.IsEnabled = true; if (btnPdf.Content is TextBlock bxr) bxr.Text = "📄 NCR PDF"; }
                };
                actBtnPanel.Children.Add(btnPdf);

                // The close action appears for every status except "verified_closed"
                // (case-insensitive), so open and any other non-final NCRs can be closed.
                if (!string.Equals(ncr.Status, "verified_closed", StringComparison.OrdinalIgnoreCase))
                {
                    var btnClose = new Button { Height = 24, Padding = new System.Windows.Thickness(9, 0, 9, 0), Style = (Style)FindResource("GreenPillButtonStyle") };
                    btnClose.Content = new TextBlock { Text = "✓ Verify & Close", FontSize = 10.5, FontWeight = FontWeights.Bold };
                    btnClose.Click += async (s, e) =>
                    {
                        btnClose.IsEnabled = false;
                        if (btnClose.Content is TextBlock bxk) bxk.Text = "⏳ Closing...";
                        try
                        {
                            // The server returns the whole updated checklist; it replaces
                            // _activeChecklist and the view is redrawn. On failure the server's
                            // error text is shown as an error toast, and the finally block
                            // restores the button either way.
                            var (ok, upd, err) = await _api.UpdateNcrAsync(_activeChecklist!.Id, capturedNcrId, new UpdateNcrRequest { Status = "verified_closed" });
                            if (ok && upd != null) { _activeChecklist = upd; RenderDetailView(); ToastRequested?.Invoke("NCR Verified & Closed", false); }
                            else ToastRequested?.Invoke(err, true);
                        }
                        finally { btnClose.IsEnabled = true; if (btnClose.Content is TextBlock bxl) bxl.Text = "✓ Verify & Close"; }
                    };
                    actBtnPanel.Children.Add(btnClose);
                }
                Grid.SetColumn(actBtnPanel, 1);
                topRow.Children.Add(actBtnPanel);
                outer.Children.Add(topRow);

                var tTit = new TextBlock { Text = ncr.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                tTit.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
                outer.Children.Add(tTit);
                // The detail line appears when either field has text, so a missing one shows as
                // blank after its label.
                if (!string.IsNullOrWhiteSpace(ncr.RootCause) || !string.IsNullOrWhiteSpace(ncr.CorrectiveAction))
                {
                    var tBd = new TextBlock { Text = $"Root Cause: {ncr.RootCause} · Action: {ncr.CorrectiveAction}", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 3, 0, 0) };
                    tBd.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
                    outer.Children.Add(tBd);
                }

                ncrCard.Child = outer;
                PnlDossierTabHost.Children.Add(ncrCard);
            }

            var raiseCard = MakeSectionCard();
            var raiseForm = new StackPanel();
            var tRaiseTit = new TextBlock { Text = "+ Raise Manual Non-Conformance Report (NCR)", FontSize = 12, FontWeight = FontWeights.Bold, Margin = new System.Windows.Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            tRaiseTit.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
            raiseForm.Children.Add(tRaiseTit);

            // The three inputs start empty, and only the title is checked before sending.
            var (tTitleBrd, tTitle) = MakeDossierInput("Non-conformance title*...", null, 30);
            var (tRootBrd, tRoot) = MakeDossierInput("Root cause / observation...", null, 30);
            var (tCorrBrd, tCorr) = MakeDossierInput("Required corrective action...", null, 30);
            raiseForm.Children.Add(new Border { Margin = new System.Windows.Thickness(0, 0, 0, 6), Child = tTitleBrd });
            raiseForm.Children.Add(new Border { Margin = new System.Windows.Thickness(0, 0, 0, 6), Child = tRootBrd });
            raiseForm.Children.Add(new Border { Margin = new System.Windows.Thickness(0, 0, 0, 8), Child = tCorrBrd });

            var btnRaise = new Button { Height = 28, Padding = new System.Windows.Thickness(13, 0, 13, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Style = (Style)FindResource("RedPillButtonStyle") };
            btnRaise.Content = new TextBlock { Text = "+ Raise NCR", FontSize = 11, FontWeight = FontWeights.Bold };
            btnRaise.Click += async (s, e) =>
            {
                // An empty or whitespace-only title stops here with an error toast, before the
                // button is disabled or any request is made.
                if (string.IsNullOrWhiteSpace(tTitle.Text)) { ToastRequested?.Invoke("NCR title is required", true); return; }
                btnRaise.IsEnabled = false;
                if (btnRaise.Content is TextBlock bxp) bxp.Text = "⏳ Filing...";
                try
                {
                    // Root cause and corrective action are sent trimmed and may be empty. On
                    // failure the typed fields are left as they are.
                    var (ok, upd, err) = await _api.CreateNcrAsync(_activeChecklist!.Id, new CreateNcrRequest { Severity = "major", Title = tTitle.Text.Trim(), RootCause = tRoot.Text.Trim(), CorrectiveAction = tCorr.Text.Trim() });
                    if (ok && upd != null) { _activeChecklist = upd; RenderDetailView(); ToastRequested?.Invoke("NCR Filed", false); }
                    else ToastRequested?.Invoke(err, true);
                }
                finally { btnRaise.IsEnabled = true; if (btnRaise.Content is TextBlock bxo) bxo.Text = "+ Raise NCR"; }
            };
            raiseForm.Children.Add(btnRaise);
            raiseCard.Child = raiseForm;
            PnlDossierTabHost.Children.Add(raiseCard);
        }

        /// <summary>
        /// Cancels thumbnail loads started for any earlier build and creates a fresh source; tiles
        /// triggered from now on take its token.
        /// </summary>
        private void BuildPhotosTabUi(InspectionChecklistDetailDto chk)
        {
            CancelPhotosLoadCts();
            _photosLoadCts = new CancellationTokenSource();

            var photos = chk.Photos ?? [];
            if (TxtPhotoAppendixHeader is not null)
            {
                TxtPhotoAppendixHeader.Text = $"Site Photographic Evidence Appendix ({photos.Count} Plates)";
            }

            // Uses the list's width once it has been measured, and otherwise the control's own
            // width. Below 520 gives one column; otherwise two. For example, 480 gives 1 and 800
            // gives 2, and an unmeasured width of 0 also gives 2.
            var w = LstDossierPhotos is { ActualWidth: > 0 } ? LstDossierPhotos.ActualWidth : ActualWidth;
            _photoColumns = w > 0 && w < 520 ? 1 : 2;
            RebuildPhotoGridRows(chk.Id, photos);
        }

        /// <summary>
        /// Splits the photos, in order, into rows of colCount tiles. For example, 5 photos in 2
        /// columns gives (5+1)/2 = 3 rows: [0,1], [2,3], [4]. A tile whose thumbnail is already
        /// cached starts with it, so it never triggers a load.
        /// </summary>
        private void RebuildPhotoGridRows(int checklistId, List<InspectionPhotoDto> photos)
        {
            // Clamping to at least 1 keeps the loop step above zero.
            int colCount = Math.Max(1, _photoColumns);
            var groups = new List<ChecklistPhotoRowGroup>((photos.Count + colCount - 1) / colCount);
            for (int offset = 0; offset < photos.Count; offset += colCount)
            {
                var tiles = new List<ChecklistPhotoTileVm>(colCount);
                for (int c = 0; c < colCount && offset + c < photos.Count; c++)
                {
                    var p = photos[offset + c];
                    _photoThumbCache.TryGetValue(p.Id, out var cached);
                    tiles.Add(new ChecklistPhotoTileVm(checklistId, p, cached));
                }

                groups.Add(new ChecklistPhotoRowGroup { Columns = colCount, Tiles = tiles });
            }

            // All rows are replaced in one call rather than added one by one.
            _dossierPhotoRows.ReplaceRange(groups);
        }

        /// <summary>
        /// Rebuilds the rows only when the width crosses 520 and the photos tab is showing. Here a
        /// width of 0 counts as narrow, giving one column.
        /// </summary>
        private void LstDossierPhotos_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            var desired = e.NewSize.Width < 520 ? 1 : 2;
            if (_photoColumns != desired)
            {
                _photoColumns = desired;
                if (string.Equals(_detailTab, "photos", StringComparison.Ordinal) && _activeChecklist is not null)
                {
                    RebuildPhotoGridRows(_activeChecklist.Id, _activeChecklist.Photos ?? []);
                }
            }
        }

        private void BtnUploadAppendixPhoto_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_activeChecklist is null) return;
            // The appendix upload is tied to no item and uses the "hold_point" category.
            RunOverlayAsync(() => PickAndUploadPhotoAsync(_activeChecklist.Id, null, "hold_point"), nameof(BtnUploadAppendixPhoto_Click));
        }

        private async void BtnDeletePhotoTile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The delete button's Tag must carry the tile it belongs to; otherwise the click is
            // ignored.
            if (_activeChecklist is null || sender is not Button btn || btn.Tag is not ChecklistPhotoTileVm tile) return;
            if (IsActiveChecklistSignedOff) { ToastRequested?.Invoke("Checklist is signed off and read-only.", true); return; }
            // The ids are copied before awaiting, so the delete targets the checklist and photo
            // that were clicked even if _activeChecklist changes meanwhile.
            var checklistId = _activeChecklist.Id;
            var photoId = tile.PhotoId;
            try
            {
                await RunChecklistActionAsync(btn, async () =>
                {
                    var (ok, upd, err) = await _api.DeleteInspectionPhotoAsync(checklistId, photoId);
                    if (!ok || upd is null)
                    {
                        ToastRequested?.Invoke(err, true);
                        return;
                    }

                    // The id is removed from both the cache and the order list, so the two stay in
                    // step for StoreBoundedPhotoThumb's eviction.
                    _photoThumbCache.Remove(photoId);
                    _photoThumbLru.Remove(photoId);
                    _activeChecklist = upd;
                    RenderDetailView();
                }, "BtnDeleteInspectionPhoto");
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnDeletePhotoTile_Click", ex); }
        }

        private void PhotoTileImage_Loaded(object sender, System.Windows.RoutedEventArgs e) => TriggerPhotoTileLoad(sender);

        private void PhotoTileImage_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) => TriggerPhotoTileLoad(sender);

        /// <summary>
        /// Both Loaded and DataContextChanged come here. A load starts only when the tile has no
        /// thumbnail and TryClaimLoad returns true. The returned task is not awaited, and
        /// LoadPhotoTileAsync catches its own exceptions. Before any photo-tab build has created a
        /// source, the load runs with CancellationToken.None.
        /// </summary>
        private void TriggerPhotoTileLoad(object sender)
        {
            if (sender is Image { Tag: ChecklistPhotoTileVm tile } && tile.ThumbnailSource == null && tile.TryClaimLoad())
            {
                LoadPhotoTileAsync(tile, _photosLoadCts?.Token ?? CancellationToken.None);
            }
        }

        /// <summary>
        /// An id already cached gets its bitmap replaced and moves to the end of the order list,
        /// with no eviction. A new id is appended, and entries are evicted from the front until the
        /// count is within MaxCachedPhotoThumbnails. For example, with a limit of 3 and order
        /// [1,2,3], storing 4 gives [1,2,3,4], and then 1 is evicted.
        /// </summary>
        private void StoreBoundedPhotoThumb(int photoId, System.Windows.Media.Imaging.BitmapSource bmp)
        {
            if (_photoThumbCache.ContainsKey(photoId))
            {
                _photoThumbCache[photoId] = bmp;
                _photoThumbLru.Remove(photoId);
                _photoThumbLru.AddLast(photoId);
                return;
            }

            _photoThumbCache[photoId] = bmp;
            _photoThumbLru.AddLast(photoId);
            while (_photoThumbLru.Count > MaxCachedPhotoThumbnails)
            {
                var lru = _photoThumbLru.First;
                if (lru is null) break;
                _photoThumbLru.RemoveFirst();
                _photoThumbCache.Remove(lru.Value);
            }
        }

        /// <summary>
        /// The gate caps how many tiles download and decode at once. acquired is set only after
        /// WaitAsync returns, so a cancellation while waiting never releases a slot it did not
        /// take.
        /// </summary>
        private async Task LoadPhotoTileAsync(ChecklistPhotoTileVm tile, CancellationToken ct)
        {
            var acquired = false;
            try
            {
                await _photoDecodeGate.WaitAsync(ct);
                acquired = true;

                // After waiting for the gate, the load stops if it was cancelled or a different
                // checklist is now active. The claim is reset so a later trigger may load the tile
                // again.
                if (ct.IsCancellationRequested || _activeChecklist?.Id != tile.ChecklistId)
                {
                    tile.ResetLoadClaim();
                    return;
                }

                // Another tile may have stored this photo's thumbnail while this one waited, so
                // the cache is checked again before downloading.
                if (_photoThumbCache.TryGetValue(tile.PhotoId, out var cached))
                {
                    tile.ThumbnailSource = cached;
                    return;
                }

                var (ok, rawBytes, _) = await _api.DownloadInspectionPhotoBytesAsync(tile.ChecklistId, tile.PhotoId, ct);
                // After the download the load stops on cancellation, a checklist change, failure
                // or empty bytes. The claim is reset only on cancellation, so a failed or empty
                // download keeps the tile claimed and later events do not retry it.
                if (ct.IsCancellationRequested || _activeChecklist?.Id != tile.ChecklistId || !ok || rawBytes.Length == 0)
                {
                    if (ct.IsCancellationRequested)
                    {
                        tile.ResetLoadClaim();
                    }
                    return;
                }

                // Decoding runs on a worker thread. OnLoad reads the whole stream during EndInit,
                // so disposing the MemoryStream right after is fine. DecodePixelWidth decodes to
                // 320 pixels wide, with height following the aspect ratio. Freeze lets the bitmap
                // made on the worker be used on the UI thread.
                var decoded = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    using var ms = new MemoryStream(rawBytes, writable: false);
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                    bmp.DecodePixelWidth = 320;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }, ct);

                // The same check runs a third time, because the user may have switched checklists
                // while the decode ran.
                if (ct.IsCancellationRequested || _activeChecklist?.Id != tile.ChecklistId)
                {
                    tile.ResetLoadClaim();
                    return;
                }

                // The thumbnail is cached before being shown, so the row rebuilds in
                // RebuildPhotoGridRows pick it up without another download.
                StoreBoundedPhotoThumb(tile.PhotoId, decoded);
                tile.ThumbnailSource = decoded;
            }
            catch (OperationCanceledException)
            {
                tile.ResetLoadClaim();
            }
            catch (Exception ex)
            {
                tile.ResetLoadClaim();
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "LoadPhotoTileAsync", ex);
            }
            finally
            {
                if (acquired)
                {
                    // Any exception from Release is ignored so that the finally block itself
                    // cannot throw.
                    try { _photoDecodeGate.Release(); } catch { }
                }
            }
        }

        /// <summary>
        /// The load generation is captured before the dialog and upload. After the upload returns,
        /// the result is dropped if a newer load has started or a different checklist is active.
        /// When no checklist is active, only the generation check applies.
        /// </summary>
        private async Task PickAndUploadPhotoAsync(int checklistId, int? itemId = null, string category = "hold_point")
        {
            if (IsActiveChecklistSignedOff) { ToastRequested?.Invoke("Checklist is signed off and read-only.", true); return; }
            var gen = _loadGeneration;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Site Inspection Photo (JPEG / PNG / WEBP)",
                Filter = "Image Files (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
            };
            // A cancelled dialog, or an empty file name, ends here without any toast.
            if (!(dlg.ShowDialog() ?? false) || string.IsNullOrWhiteSpace(dlg.FileName)) return;
            ToastRequested?.Invoke("Uploading evidence photo...", false);
            // The file name without its extension, an empty string and itemId are passed along
            // with the chosen path and category.
            var (ok, upd, err) = await _api.UploadInspectionPhotoAsync(checklistId, dlg.FileName, category, Path.GetFileNameWithoutExtension(dlg.FileName), "", itemId);
            if (gen != _loadGeneration || (_activeChecklist is not null && _activeChecklist.Id != checklistId)) return;
            if (!ok || upd == null) { ToastRequested?.Invoke(err, true); return; }
            _activeChecklist = upd;
            ToastRequested?.Invoke("Evidence photo uploaded", false);
            RenderDetailView();
        }

        /// <summary>
        /// Only existing files ending in .pdf or .docx are opened, with the extension compared
        /// case-insensitively. If the launcher returns false or throws, the containing folder is
        /// opened with the file selected instead.
        /// </summary>
        private static void OpenLocalExportedDocument(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return;
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (ext != ".pdf" && ext != ".docx") return;
            try
            {
                var folder = Path.GetDirectoryName(fullPath) ?? string.Empty;
                if (!UnelevatedShellLauncher.LaunchProcessOrFallback(fullPath, verb: string.Empty, workingDirectory: folder))
                {
                    MainWindow.OpenAttachmentFolderAndSelect(fullPath);
                }
            }
            catch { MainWindow.OpenAttachmentFolderAndSelect(fullPath); }
        }

        /// <summary>
        /// The markdown comes from InspectionChecklistLogic for the current checklist, and a blank
        /// result is not posted.
        /// </summary>
        private void BtnPostSummaryToChat_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (_activeChecklist is null) return;
            var md = InspectionChecklistLogic.BuildChatSummaryMarkdown(_activeChecklist);
            if (!string.IsNullOrWhiteSpace(md)) PostSummaryRequested?.Invoke(md);
        }
    }
}
