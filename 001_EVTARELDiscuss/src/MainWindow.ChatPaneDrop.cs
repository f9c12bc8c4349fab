/*
 * Routes drag-and-drop on the right chat pane into attachment staging and runs the send-files
 * modal that receives the staged items. DragEnter and DragOver events share one handler that
 * evaluates the payload, paints the overlay and picks an effect; PreviewDrop evaluates the payload
 * again and sends it one of three ways: plain text goes to the composer, an in-memory bitmap is
 * staged, and files open or extend the modal. A dropped bitmap is copied into a frozen buffer on
 * the UI thread and then encoded to a staged PNG on the thread pool. Opening the modal stores the
 * state in _sendFilesState, captures the composer draft and the reply target, and resets
 * _sendFilesHydrateCts. Preview metadata then loads in the background, and each task checks that
 * the same state is still current.
 */
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO.Compression;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drag enter and drag over both go through one handler, so the overlay is already correct on
    /// the first event.
    /// </summary>
    private void RightChatPane_PreviewDragEnter(object sender, DragEventArgs e)
    {
        HandleChatPaneDragOver(e);
    }

    private void RightChatPane_PreviewDragOver(object sender, DragEventArgs e)
    {
        HandleChatPaneDragOver(e);
    }

    /// <summary>
    /// The overlay is redrawn on every move because the highlighted zone depends on the cursor
    /// position. Each branch that sets Handled also picks the effect the OS shows for the cursor.
    /// </summary>
    private void HandleChatPaneDragOver(DragEventArgs e)
    {
        CancelDragDialogHoverTimer();
        // When another overlay blocks the chat, the drop is refused outright and any drag overlay
        // left from an earlier event is hidden.
        if (!HasNoBlockingOverlay())
        {
            HideDragOverlay();
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // With no conversation selected, plain text is also evaluated, so any recognisable payload
        // explains why it cannot be dropped instead of being silently ignored.
        if (_session.SelectedDialog is null)
        {
            var noSelectionState = EvaluateDragPayloadState(e.Data, hasActiveDialogOverride: false);
            if (noSelectionState.ShowOverlay || !string.IsNullOrWhiteSpace(noSelectionState.RejectionReason))
            {
                ShowRejectedDragOverlay("Select a chat or task conversation first.");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            HideDragOverlay();
            return;
        }

        // The default evaluation is used here. It is cached between events, so the HideDragOverlay
        // calls that keep the cache do not force a fresh evaluation on each move.
        var state = EvaluateDragPayloadState(e.Data);
        if (state.ShowOverlay)
        {
            // The position is taken relative to RightChatPane because
            // ResolveDropZoneFromRightPanePoint expects pane coordinates.
            var pos = e.GetPosition(RightChatPane);
            var activeZone = ResolveDropZoneFromRightPanePoint(state, pos);
            ShowDragOverlay(state, activeZone);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        if (!string.IsNullOrWhiteSpace(state.RejectionReason))
        {
            ShowRejectedDragOverlay(state.RejectionReason);
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // The cache is kept because the same gesture is still under way and may reach a different
        // state on the next move.
        HideDragOverlay(clearCache: false);
        // Plain text over the composer is left unhandled so the TextBox's own drag handling runs.
        // Elsewhere in the pane, Copy is accepted so PreviewDrop can insert the text at the caret.
        if (state.MimeState == DiscussDragMimeState.PlainText && !IsPointInsideElement(TxtComposer, e))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The leave events also fire when the cursor crosses into a child element, so the overlay is
    /// hidden only once the screen cursor has really left the pane.
    /// </summary>
    private void RightChatPane_PreviewDragLeave(object sender, DragEventArgs e)
    {
        if (!IsScreenCursorInsideElement(RightChatPane))
        {
            HideDragOverlay(clearCache: false);
        }
    }

    private void RightChatPane_DragLeave(object sender, DragEventArgs e)
    {
        if (!IsScreenCursorInsideElement(RightChatPane))
        {
            HideDragOverlay(clearCache: false);
        }
    }

    /// <summary>
    /// This is the only place the gesture completes, so the overlay is always dismissed here
    /// whatever the outcome.
    /// </summary>
    private void RightChatPane_PreviewDrop(object sender, DragEventArgs e)
    {
        // The drop point and the composer hit test are read before any branch runs, because the
        // zone and the plain-text route both depend on them.
        var dropPoint = e.GetPosition(RightChatPane);
        var isDropInsideComposer = IsPointInsideElement(TxtComposer, e);
        // The payload is evaluated before HideDragOverlay, which by default clears the drag cache.
        var state = IsChatDragTargetReady()
            ? EvaluateDragPayloadState(e.Data)
            : DiscussDragPayloadState.Empty;
        
        // Dismiss overlay immediately so it never lingers past the gesture.
        HideDragOverlay();

        // An unready target still marks the drop handled, so nothing beneath the pane accepts it.
        if (!IsChatDragTargetReady())
        {
            e.Handled = true;
            return;
        }

        // An invalid drop with no reason is left unhandled. A drop with a reason shows it as an
        // error toast.
        if (!state.HasValidDrop)
        {
            if (!string.IsNullOrWhiteSpace(state.RejectionReason))
            {
                ShowChatToast(state.RejectionReason, true);
                e.Handled = true;
            }

            return;
        }

        if (state.MimeState == DiscussDragMimeState.PlainText)
        {
            // Text dropped inside the composer is left to the TextBox, which places it at the drop
            // position rather than the caret.
            if (isDropInsideComposer)
            {
                return;
            }

            InsertPlainTextIntoComposer(state.PlainText);
            e.Handled = true;
            return;
        }

        // Example: a dual-zone payload released over the original zone gives UncompressedFile, so
        // compression starts off.
        var dropZone = ResolveDropZoneFromRightPanePoint(state, dropPoint);
        if (state.IsInMemoryBitmap)
        {
            // Any zone other than UncompressedFile, including when no dual zones are shown, opens
            // the bitmap with the compression toggle on.
            StageDroppedBitmapIntoModal(e.Data, initialCompressImages: dropZone != DiscussDropTargetZone.UncompressedFile);
            e.Handled = true;
            return;
        }

        if (state.ValidFiles.Count > 0)
        {
            // Compression starts on only when both zones were offered. A single-zone payload, such
            // as video, always opens with it off.
            var showCompressionToggle = state.ShowDualDropZones && dropZone != DiscussDropTargetZone.UncompressedFile;
            OpenSendFilesModal(state.ValidFiles, initialCompressImages: showCompressionToggle);
            // A non-empty reason alongside valid files means part of the drop was refused. The
            // toast follows the modal so the user sees both.
            if (!string.IsNullOrWhiteSpace(state.RejectionReason))
            {
                ShowChatToast(state.RejectionReason, true);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Empty text is ignored, and a missing composer makes the insert a no-op.
    /// </summary>
    private void InsertPlainTextIntoComposer(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        TxtComposer?.InsertTextAtCaret(text);
    }

    /// <summary>
    /// Every brush and text is set again on each call because the single zone shares its elements
    /// with the red rejected style.
    /// </summary>
    private void ShowDragOverlay(DiscussDragPayloadState state, DiscussDropTargetZone activeZone)
    {
        var ctrl = EnsureChatDragOverlay();
        ctrl.ChatDragOverlay.Visibility = Visibility.Visible;
        // Exactly one zone is highlighted: any active zone that is not UncompressedFile counts as
        // the quick zone.
        if (state.ShowDualDropZones)
        {
            ctrl.PnlDragDualZones.Visibility = Visibility.Visible;
            ctrl.PnlDragSingleZone.Visibility = Visibility.Collapsed;
            ctrl.TxtDragQuickTitle.Text = state.QuickTitle;
            ctrl.TxtDragQuickSubtitle.Text = state.QuickSubtitle;
            ctrl.TxtDragUncompressedTitle.Text = state.UncompressedTitle;
            ctrl.TxtDragUncompressedSubtitle.Text = state.UncompressedSubtitle;
            var isQuickZone = activeZone != DiscussDropTargetZone.UncompressedFile;
            ctrl.BorderDragQuickZone.Background = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Soft.BlueBg" : "Evtarel.Surface.Elevated");
            ctrl.BorderDragQuickZone.BorderBrush = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Border.BlueSoft" : "Evtarel.Border.Subtle");
            ctrl.RectDragQuickBorder.Stroke = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Border.SelectedFocus" : "Evtarel.Border.Strong");
            ctrl.RectDragQuickBorder.StrokeThickness = isQuickZone ? 2.0 : 1.5;
            ctrl.RectDragQuickBorder.Opacity = isQuickZone ? 0.85 : 0.22;
            ctrl.PathDragQuickIcon.Fill = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
            ctrl.TxtDragQuickTitle.Foreground = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Primary");
            ctrl.TxtDragQuickSubtitle.Foreground = ThemePalette.CreateBrush(isQuickZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
            ctrl.TxtDragQuickSubtitle.Opacity = isQuickZone ? 0.9 : 0.78;
            var isUncompressedZone = activeZone == DiscussDropTargetZone.UncompressedFile;
            ctrl.BorderDragUncompressedZone.Background = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Soft.BlueBg" : "Evtarel.Surface.Elevated");
            ctrl.BorderDragUncompressedZone.BorderBrush = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Border.BlueSoft" : "Evtarel.Border.Subtle");
            ctrl.RectDragUncompressedBorder.Stroke = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Border.SelectedFocus" : "Evtarel.Border.Strong");
            ctrl.RectDragUncompressedBorder.StrokeThickness = isUncompressedZone ? 2.0 : 1.5;
            ctrl.RectDragUncompressedBorder.Opacity = isUncompressedZone ? 0.85 : 0.22;
            ctrl.PathDragUncompressedIcon.Fill = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
            ctrl.TxtDragUncompressedTitle.Foreground = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Primary");
            ctrl.TxtDragUncompressedSubtitle.Foreground = ThemePalette.CreateBrush(isUncompressedZone ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
            ctrl.TxtDragUncompressedSubtitle.Opacity = isUncompressedZone ? 0.9 : 0.78;
        }
        else
        {
            // The single zone shows a video icon for video payloads and a file icon otherwise.
            ctrl.PnlDragDualZones.Visibility = Visibility.Collapsed;
            ctrl.PnlDragSingleZone.Visibility = Visibility.Visible;
            var isVideo = state.MimeState == DiscussDragMimeState.VideoFiles;
            var iconKey = isVideo ? "GeoVideoFilled" : "GeoFileFilled";
            // When the geometry resource is missing, Data keeps whatever it held before, which may
            // be the error icon.
            if (TryFindResource(iconKey) is Geometry singleIconData)
            {
                ctrl.PathDragSingleIcon.Data = singleIconData;
            }
            ctrl.PathDragSingleIcon.Fill = ThemePalette.CreateBrush("Evtarel.Accent.Blue");
            ctrl.BorderDragSingleZone.Background = ThemePalette.CreateBrush("Evtarel.Surface.Elevated");
            ctrl.BorderDragSingleZone.BorderBrush = ThemePalette.CreateBrush("Evtarel.Border.Subtle");
            ctrl.RectDragSingleBorder.Stroke = ThemePalette.CreateBrush("Evtarel.Border.SelectedFocus");
            ctrl.RectDragSingleBorder.StrokeThickness = 1.5;
            ctrl.RectDragSingleBorder.Opacity = 0.24;
            ctrl.TxtDragSingleTitle.Foreground = ThemePalette.CreateBrush("Evtarel.Accent.Blue");
            ctrl.TxtDragSingleSubtitle.Foreground = ThemePalette.CreateBrush("Evtarel.Accent.Blue");
            ctrl.TxtDragSingleSubtitle.Opacity = 0.88;
            ctrl.TxtDragSingleTitle.Text = state.SingleTitle;
            ctrl.TxtDragSingleSubtitle.Text = state.SingleSubtitle;
        }
    }

    /// <summary>
    /// Reuses the single-zone elements, repainting them red with a fixed title and the given reason
    /// as subtitle.
    /// </summary>
    private void ShowRejectedDragOverlay(string rejectionReason)
    {
        var ctrl = EnsureChatDragOverlay();
        ctrl.ChatDragOverlay.Visibility = Visibility.Visible;
        ctrl.PnlDragDualZones.Visibility = Visibility.Collapsed;
        ctrl.PnlDragSingleZone.Visibility = Visibility.Visible;
        if (TryFindResource("GeoErrorFilled") is Geometry errorIconData)
        {
            ctrl.PathDragSingleIcon.Data = errorIconData;
        }
        ctrl.PathDragSingleIcon.Fill = ThemePalette.CreateBrush("Evtarel.Accent.Red");
        ctrl.BorderDragSingleZone.Background = ThemePalette.CreateBrush("Evtarel.Surface.Elevated");
        ctrl.BorderDragSingleZone.BorderBrush = ThemePalette.CreateBrush("Evtarel.Border.RedSoft");
        ctrl.RectDragSingleBorder.Stroke = ThemePalette.CreateBrush("Evtarel.Accent.Red");
        ctrl.RectDragSingleBorder.StrokeThickness = 2.0;
        ctrl.RectDragSingleBorder.Opacity = 0.70;
        ctrl.TxtDragSingleTitle.Foreground = ThemePalette.CreateBrush("Evtarel.Accent.Red");
        ctrl.TxtDragSingleSubtitle.Foreground = ThemePalette.CreateBrush("Evtarel.Accent.Red");
        ctrl.TxtDragSingleSubtitle.Opacity = 0.92;
        ctrl.TxtDragSingleTitle.Text = "Cannot attach dropped item";
        ctrl.TxtDragSingleSubtitle.Text = rejectionReason;
    }

    /// <summary>
    /// The cache is cleared by default. Callers pass false while the same drag gesture continues.
    /// </summary>
    private void HideDragOverlay(bool clearCache = true)
    {
        if (clearCache)
        {
            ClearActiveDragCache();
        }

        // Visibility is written only when it differs, which avoids repeated property changes
        // during a stream of drag events.
        var ov = _chatDragOverlayControl?.ChatDragOverlay;
        if (ov is not null && ov.Visibility != Visibility.Collapsed)
        {
            ov.Visibility = Visibility.Collapsed;
        }

        if (HostChatDragOverlay is not null && HostChatDragOverlay.Visibility != Visibility.Collapsed)
        {
            HostChatDragOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns a frozen copy of the bitmap so it can be encoded on another thread. Throws when the
    /// dimensions are out of range.
    /// </summary>
    internal static BitmapSource FreezeBitmapForBackgroundEncode(BitmapSource img)
    {
        ArgumentNullException.ThrowIfNull(img);
        var w = img.PixelWidth;
        var h = img.PixelHeight;
        // Each side must be between 1 and 8192 pixels, and the pixel count, as a long to avoid
        // overflow, must not exceed MaxPngClipboardBytes.
        if (w <= 0 || h <= 0 || w > 8192 || h > 8192 || (long)w * h > MaxPngClipboardBytes)
        {
            throw new InvalidOperationException("Image dimensions exceed supported maximum.");
        }

        // A frozen CachedBitmap is returned as it is instead of being copied again.
        if (img.IsFrozen && string.Equals(img.GetType().FullName, "System.Windows.Media.Imaging.CachedBitmap", StringComparison.Ordinal))
        {
            return img;
        }

        BitmapSource src = img;
        // The four listed formats are copied directly. Any other format is first converted to
        // Bgra32.
        if (img.Format != PixelFormats.Bgra32 && img.Format != PixelFormats.Pbgra32 &&
            img.Format != PixelFormats.Bgr32 && img.Format != PixelFormats.Bgr24)
        {
            var conv = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
            if (conv.CanFreeze && !conv.IsFrozen)
            {
                conv.Freeze();
            }

            src = conv;
        }

        // The byte count per pixel is rounded up. Example: Bgr24 gives (24+7)/8 = 3, so a 100x50
        // image has a stride of 300 and a 15000-byte buffer. checked turns an overflow into an
        // exception.
        var bytesPerPixel = (src.Format.BitsPerPixel + 7) / 8;
        var stride = checked(w * bytesPerPixel);
        var pixels = new byte[checked(stride * h)];
        src.CopyPixels(pixels, stride, 0);
        // A NaN, infinite or non-positive DPI falls back to 96 on that axis.
        var dpiX = double.IsFinite(src.DpiX) && src.DpiX > 0 ? src.DpiX : 96.0;
        var dpiY = double.IsFinite(src.DpiY) && src.DpiY > 0 ? src.DpiY : 96.0;
        // The new bitmap holds its own pixel array and is frozen, so it no longer depends on the
        // source bitmap.
        var cached = BitmapSource.Create(w, h, dpiX, dpiY, src.Format, null, pixels, stride);
        cached.Freeze();
        return cached;
    }

    /// <summary>
    /// Writes the frozen bitmap as a single-frame PNG, creating the directory first. Failures are
    /// logged, not rethrown.
    /// </summary>
    internal static void EncodeFrozenBitmapToPngFile(BitmapSource frozenImg, string stagedPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(stagedPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using var fs = new FileStream(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frozenImg));
            encoder.Save(fs);
        }
        catch (Exception ex)
        {
            // The partially written file is deleted so no broken PNG stays at the staged path. A
            // failure while deleting is only traced.
            DiscussDiagnosticLogger.Error("send_files", $"Failed encoding staged clipboard bitmap '{Path.GetFileName(stagedPath)}'", ex);
            try
            {
                if (File.Exists(stagedPath))
                {
                    File.Delete(stagedPath);
                }
            }
            catch (Exception cleanupEx)
            {
                DiscussDiagnosticLogger.TraceSwallowed("send_files", "encode_frozen_bitmap_cleanup", cleanupEx);
            }
        }
    }

    /// <summary>
    /// Cancels and disposes the current hydration token, ignoring any error, then clears the field
    /// so the next open creates a fresh source.
    /// </summary>
    private void CancelSendFilesHydration()
    {
        try
        {
            _sendFilesHydrateCts?.Cancel();
            _sendFilesHydrateCts?.Dispose();
        }
        catch
        {
        }

        _sendFilesHydrateCts = null;
    }

    /// <summary>
    /// Loads preview metadata for up to four items at a time. Every failure is absorbed here, so
    /// callers can start it without awaiting it.
    /// </summary>
    private async Task StartSendFilesBackgroundHydrationAsync(SendFilesBoxState state, IReadOnlyList<DiscussStagedAttachmentItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        // An existing live token is reused, so items appended to an open batch are cancelled
        // together with the first ones.
        if (_sendFilesHydrateCts is null || _sendFilesHydrateCts.IsCancellationRequested)
        {
            CancelSendFilesHydration();
            _sendFilesHydrateCts = new CancellationTokenSource();
        }

        var ct = _sendFilesHydrateCts.Token;
        // Disposing the semaphore at the end is safe only because WhenAll waits for every task
        // that could still release it.
        using var throttle = new SemaphoreSlim(4, 4);
        var tasks = items.Select(async item =>
        {
            await throttle.WaitAsync(ct);
            try
            {
                // The reference check drops work for a batch that was closed or replaced while
                // this item waited for a slot.
                if (ct.IsCancellationRequested || !ReferenceEquals(_sendFilesState, state))
                {
                    return;
                }

                await item.HydratePreviewMetadataAsync(state.CompressImages, ct);
                // Only a single-item batch asks for its mosaic height to be recalculated after
                // hydration.
                if (!ct.IsCancellationRequested && ReferenceEquals(_sendFilesState, state) && state.Items.Count == 1)
                {
                    state.NotifyMediaMosaicHeightChanged();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                // Release runs only after WaitAsync succeeded. A WaitAsync cancelled before the
                // try block never took a slot.
                throttle.Release();
            }
        }).ToList();

        // Cancellation raised by WaitAsync reaches WhenAll and is ignored. Any other batch error
        // is logged as a warning.
        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("send_files", $"Send-files hydration batch failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false with a user-facing message instead of throwing. On success the item exists at
    /// once and its PNG is written in the background.
    /// </summary>
    private bool TryPrepareBitmapStagedItem(
        BitmapSource img,
        bool compressImages,
        out DiscussStagedAttachmentItem? stagedItem,
        out string? errorMessage)
    {
        stagedItem = null;
        errorMessage = null;

        // The same limits as FreezeBitmapForBackgroundEncode are checked here so an oversized
        // image becomes a message rather than an exception.
        if (img.PixelWidth <= 0 || img.PixelHeight <= 0 || img.PixelWidth > 8192 || img.PixelHeight > 8192 ||
            (long)img.PixelWidth * img.PixelHeight > MaxPngClipboardBytes)
        {
            errorMessage = "Image dimensions exceed supported maximum.";
            return false;
        }

        // An empty staged path is reported as a sign-in problem.
        var stagedPath = _session.CreateStagedUploadPath(".png");
        if (string.IsNullOrWhiteSpace(stagedPath))
        {
            errorMessage = "Sign in to stage images.";
            return false;
        }

        // The copy is made on the calling thread. Only the frozen result is passed to the thread
        // pool for encoding.
        var frozen = FreezeBitmapForBackgroundEncode(img);
        stagedItem = DiscussStagedAttachmentItem.FromBitmapLightweight(stagedPath, frozen, compressImages);
        // Consumers can await PendingTempWriteTask before reading the file. It completes normally
        // even when encoding failed, because the encoder logs instead of throwing.
        stagedItem.PendingTempWriteTask = Task.Run(() => EncodeFrozenBitmapToPngFile(frozen, stagedPath));
        return true;
    }

    /// <summary>
    /// Adds one prepared item to the open batch, or opens a new batch containing it. No background
    /// hydration is started for this item.
    /// </summary>
    private void OpenSendFilesModalForPreparedItem(DiscussStagedAttachmentItem preparedItem, bool initialCompressImages)
    {
        var selected = _session.SelectedDialog;
        if (selected is null || preparedItem is null)
        {
            return;
        }

        var ov = EnsureSendFilesOverlay();
        if (ov.SendFilesOverlay.Visibility == Visibility.Visible && _sendFilesState is not null)
        {
            // A false result is put down to the 20-item cap when the batch is full, and to a
            // duplicate otherwise.
            if (!_sendFilesState.AppendPreparedItem(preparedItem))
            {
                if (_sendFilesState.Items.Count >= 20)
                {
                    ShowChatToast($"Maximum {20} items per batch.", true);
                    return;
                }

                ShowChatToast("Attachment is already in this batch.", true);
            }
            return;
        }

        // The composer draft becomes the batch caption, and the current reply target is stored for
        // the banner and the later send.
        var composerDraft = TxtComposer.Text ?? string.Empty;
        _sendFilesReplyToMessage = _replyToMessage;

        // Any hydration still running for an earlier batch is cancelled before the new state is
        // created.
        CancelSendFilesHydration();
        _sendFilesHydrateCts = new CancellationTokenSource();

        var state = new SendFilesBoxState
        {
            TargetDialogTitle = selected.DisplayTitle,
            TargetThreadId = selected.ThreadId ?? string.Empty,
            CompressImages = initialCompressImages,
            GroupItems = true,
            Caption = composerDraft
        };
        state.AppendPreparedItem(preparedItem);
        ShowSendFilesModalWithState(ov, state);
    }

    /// <summary>
    /// Opens the modal for the given files, or appends them to an open batch. markAsTemporary marks
    /// the files as temporary inside the batch state.
    /// </summary>
    private void OpenSendFilesModal(IReadOnlyList<string> filePaths, bool initialCompressImages, bool markAsTemporary = false)
    {
        var selected = _session.SelectedDialog;
        if (selected is null || filePaths is null || filePaths.Count == 0)
        {
            return;
        }

        var ov = EnsureSendFilesOverlay();
        if (ov.SendFilesOverlay.Visibility == Visibility.Visible && _sendFilesState is not null)
        {
            // Only the items actually added are hydrated. Duplicates and items over the cap are
            // skipped by AppendFilesLightweight.
            var addedLight = _sendFilesState.AppendFilesLightweight(filePaths, markAsTemporary);
            if (addedLight.Count == 0)
            {
                // When nothing was added, temporary files have no owner, so each existing one is
                // deleted and delete errors are ignored.
                if (markAsTemporary)
                {
                    foreach (var temp in filePaths)
                    {
                        try { if (!string.IsNullOrWhiteSpace(temp) && File.Exists(temp)) File.Delete(temp); }
                        catch { }
                    }
                }
                // Example: with 20 items already in the batch, any further drop shows the cap
                // message instead of the duplicate message.
                if (_sendFilesState.Items.Count >= 20)
                {
                    ShowChatToast($"Maximum {20} items per batch.", true);
                    return;
                }

                ShowChatToast("Attachment is already in this batch.", true);
                return;
            }

            _ = StartSendFilesBackgroundHydrationAsync(_sendFilesState, addedLight);
            // The caption is focused at Input priority, after the drop finishes. The check is
            // repeated inside because the modal may have closed by then.
            if (ov.TxtSendFilesCaption is not null && !ov.TxtSendFilesCaption.IsKeyboardFocusWithin)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (IsSendFilesOverlayOpen)
                    {
                        var c = _sendFilesOverlayControl;
                        if (c?.TxtSendFilesCaption is not null && !c.TxtSendFilesCaption.IsKeyboardFocusWithin)
                        {
                            c.TxtSendFilesCaption.Focus();
                        }
                    }
                }, DispatcherPriority.Input);
            }

            return;
        }

        var composerDraft = TxtComposer.Text ?? string.Empty;
        _sendFilesReplyToMessage = _replyToMessage;
        CancelSendFilesHydration();
        _sendFilesHydrateCts = new CancellationTokenSource();

        // The state is created with light entries first. deferredMediaItems are hydrated only
        // after the modal is visible.
        var (state, deferredMediaItems) = SendFilesBoxState.CreateFromFilesLightweight(
            filePaths,
            selected.DisplayTitle,
            initialCompressImages,
            composerDraft,
            markAsTemporary,
            selected.ThreadId);
        // When no file could be staged, the modal is not shown, and the host is collapsed unless
        // the overlay is already visible.
        if (state.IsEmpty)
        {
            if (ov.SendFilesOverlay.Visibility != Visibility.Visible)
            {
                HostSendFilesOverlay.Visibility = Visibility.Collapsed;
            }

            return;
        }

        ShowSendFilesModalWithState(ov, state);
        _ = StartSendFilesBackgroundHydrationAsync(state, deferredMediaItems);
    }

    /// <summary>
    /// Binds the state, rebuilds the reply banner, resets the busy and drop-highlight flags left
    /// from a previous batch, then shows and animates the modal.
    /// </summary>
    private void ShowSendFilesModalWithState(SendFilesOverlayControl ov, SendFilesBoxState state)
    {
        _sendFilesState = state;
        ov.SendFilesOverlay.DataContext = state;

        // A sender that is empty or whitespace shows as "Reply to Message".
        if (_sendFilesReplyToMessage is not null)
        {
            var snd = string.IsNullOrWhiteSpace(_sendFilesReplyToMessage.Sender) ? "Message" : _sendFilesReplyToMessage.Sender;
            ov.TxtSendFilesReplySender.Text = "Reply to " + snd;
            ov.TxtSendFilesReplyPreview.Text = DiscussMessageItem.BuildReplyPreviewSnippet(_sendFilesReplyToMessage);
            ov.PnlSendFilesReplyBanner.Visibility = Visibility.Visible;
            ApplySendFilesReplyMediaPreview(ov, _sendFilesReplyToMessage);
        }
        else
        {
            // Without a reply, the thumbnail source is also cleared so an earlier batch's image
            // cannot reappear.
            ov.PnlSendFilesReplyBanner.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
            ov.ImgSendFilesReplyThumb.Source = null;
        }

        SetSendFilesModalBusy(false);

        SetSendFilesCardDropHighlight(false);

        ov.SendFilesOverlay.Visibility = Visibility.Visible;
        HostSendFilesOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(ov.SendFilesCard, ov.SendFilesOverlay, 8.0);
            // The caption is focused after layout, with the caret placed at the end so the
            // carried-over draft can be continued.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (IsSendFilesOverlayOpen)
                {
                    var ovCtrl = _sendFilesOverlayControl;
                    if (ovCtrl is not null)
                    {
                        ovCtrl.TxtSendFilesCaption.Focus();
                        ovCtrl.TxtSendFilesCaption.CaretIndex = ovCtrl.TxtSendFilesCaption.Text?.Length ?? 0;
                    }
                }
            }, DispatcherPriority.Input);
    }
}
