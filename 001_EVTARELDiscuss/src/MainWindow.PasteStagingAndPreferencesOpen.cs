/*
 * Turns clipboard and drag-drop content into staged attachments for a send-files modal, sends the
 * staged batch, and opens the preferences overlay with saved settings loaded into draft fields.
 * Image data goes through bounded decoders in a fixed order: PNG streams first, then the Bitmap
 * format, then a raw DIB stream that is rebuilt into a BMP file before decoding. Each stream path
 * checks dimensions with a header-only decode before the full load, and returns a frozen bitmap or
 * null. Paste and drop handlers route the extracted file paths or bitmap into the modal, and the
 * shared _isSendingStagedFiles flag blocks both staging and re-sending while a batch is in flight.
 * The preferences openers increment _preferencesOpenVersion, so a deferred follow-up action runs
 * only for the opening that queued it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds a complete BMP file in memory from a clipboard DIB, which is an info header,
        /// optional masks or palette, and pixel data without the 14-byte file header, and then
        /// decodes it. Any failed check or exception yields null.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapSource? TryDecodeDibStreamToBitmapSource(Stream dibStream)
        {
            // A null stream returns null without entering the try block.
            if (dibStream == null) return null;
            try
            {
                // At most MaxDibStreamBytes are read. Input shorter than the 40-byte base
                // BITMAPINFOHEADER cannot hold the fields read at offsets 0 to 35 below.
                if (!TryReadBoundedStream(dibStream, MaxDibStreamBytes, out var dibBytes) || dibBytes.Length < 40)
                    return null;

                // biSize is the info header length. It must be at least the base header size and
                // must fit inside the buffer, because it is added into the pixel-data offset
                // below.
                var biSize = BitConverter.ToInt32(dibBytes, 0);
                if (biSize < 40 || biSize > dibBytes.Length)
                    return null;

                var width = BitConverter.ToInt32(dibBytes, 4);
                var height = BitConverter.ToInt32(dibBytes, 8);
                // int.MinValue is rejected first because Math.Abs throws OverflowException for it.
                // A negative height marks a top-down DIB, so only its magnitude is bounded.
                if (height == int.MinValue)
                    return null;

                var absHeight = Math.Abs(height);
                if (width <= 0 || width > 8192 || absHeight <= 0 || absHeight > 8192)
                    return null;
                // The pixel count is capped with the same limit the PNG path uses. The long cast
                // keeps the product exact whatever the bounds above allow.
                if ((long)width * absHeight > MaxPngClipboardBytes)
                    return null;

                // These are the planes, bit count, compression and colors-used fields at their
                // BITMAPINFOHEADER offsets.
                var planes = BitConverter.ToUInt16(dibBytes, 12);
                var bitCount = BitConverter.ToUInt16(dibBytes, 14);
                var compression = BitConverter.ToInt32(dibBytes, 16);
                var colorsUsed = BitConverter.ToUInt32(dibBytes, 32);
                // Only single-plane images with a standard bit depth and at most 65536 palette
                // entries continue.
                var validDib = planes == 1
                               && bitCount is 1 or 4 or 8 or 16 or 24 or 32
                               && colorsUsed <= 65536;
                if (!validDib)
                    return null;

                // Palette size: a nonzero colorsUsed wins; otherwise indexed depths imply
                // 2^bitCount entries (8 bpp gives 256 entries, or 1024 bytes at 4 bytes each), and
                // deeper formats have no palette.
                long paletteEntries = colorsUsed > 0
                    ? colorsUsed
                    : bitCount <= 8 ? 1L << bitCount : 0L;
                // With a 40-byte header and compression 3 (bit-field masks), three 4-byte masks
                // follow the header. Larger headers already count the masks inside biSize.
                long maskBytes = biSize == 40 && compression == 3 ? 12L : 0L;
                // Worked examples: 24-bit with biSize 40 and no palette gives offset 14+40 = 54;
                // 8-bit with colorsUsed 0 gives 14+40+1024 = 1078. The checked context turns an
                // overflowing sum into an exception, which the catch turns into null.
                long pixelDataOffset = checked(14L + biSize + maskBytes + (paletteEntries * 4L));
                long totalSize = checked(14L + dibBytes.Length);
                // The offset must land after the file header and before the end of the rebuilt
                // file, so the decoder's pixel reads start inside the buffer.
                if (totalSize > int.MaxValue || pixelDataOffset <= 14L || pixelDataOffset >= totalSize)
                    return null;

                var bmpBytes = (int)totalSize;
                var bmpOffset = (int)pixelDataOffset;
                // Writes the 14-byte file header: the BM signature, the total file size, four
                // reserved zero bytes and the pixel-data offset. The DIB bytes then follow
                // unchanged.
                using var bmpMs = new MemoryStream(bmpBytes);
                bmpMs.WriteByte((byte)'B');
                bmpMs.WriteByte((byte)'M');
                bmpMs.Write(BitConverter.GetBytes(bmpBytes), 0, 4);
                bmpMs.Write(new byte[4], 0, 4);
                bmpMs.Write(BitConverter.GetBytes(bmpOffset), 0, 4);
                bmpMs.Write(dibBytes, 0, dibBytes.Length);
                bmpMs.Position = 0;
                // DelayCreation with no caching reads only the header metadata, so oversize images
                // are rejected before any pixels are decoded.
                var decoder = BitmapDecoder.Create(
                    bmpMs,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                if (decoder.Frames.Count == 0) return null;
                var pixelWidth = decoder.Frames[0].PixelWidth;
                var pixelHeight = decoder.Frames[0].PixelHeight;
                // The size is checked again on the decoder's own view of the image, which is the
                // one the full decode will use.
                if (pixelWidth <= 0 || pixelHeight <= 0 || pixelWidth > 8192 || pixelHeight > 8192 ||
                    (long)pixelWidth * pixelHeight > MaxPngClipboardBytes)
                    return null;
                // The stream is rewound so the full decode starts at the BM signature. OnLoad
                // decodes everything now, so the frame stays usable after bmpMs is disposed by its
                // using declaration.
                bmpMs.Position = 0;
                var stagedDecoder = new BmpBitmapDecoder(
                    bmpMs,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                if (stagedDecoder.Frames.Count == 0) return null;
                // Only the first frame is passed on.
                return FreezeBitmapForBackgroundEncode(stagedDecoder.Frames[0]);
            }
            catch
            {
                // Malformed headers, checked overflow and decoder errors all become null, which
                // callers treat as no image.
                return null;
            }
        }
        /// <summary>
        /// Decodes PNG bytes in two passes like the DIB path: a bounded read, a header-only
        /// dimension check, then a full OnLoad decode.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapSource? TryDecodePngStreamBounded(Stream pngStream)
        {
            if (pngStream == null) return null;
            try
            {
                // Input longer than MaxPngClipboardBytes fails the read, so one limit caps both
                // the encoded size and the pixel count below.
                if (!TryReadBoundedStream(pngStream, MaxPngClipboardBytes, out var pngBytes))
                    return null;
                // A read-only MemoryStream over the buffer can be rewound for the second pass.
                using var ms = new MemoryStream(pngBytes, writable: false);
                var decoder = BitmapDecoder.Create(
                    ms,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                if (decoder.Frames.Count == 0) return null;
                var width = decoder.Frames[0].PixelWidth;
                var height = decoder.Frames[0].PixelHeight;
                if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
                    return null;
                if ((long)width * height > MaxPngClipboardBytes)
                    return null;
                ms.Position = 0;
                // BitmapDecoder.Create picks the codec from the content, so this pass decodes the
                // same bytes the dimension check inspected.
                var stagedDecoder = BitmapDecoder.Create(
                    ms,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                if (stagedDecoder.Frames.Count == 0) return null;
                return FreezeBitmapForBackgroundEncode(stagedDecoder.Frames[0]);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Tries three representations in order: PNG, Bitmap, then DeviceIndependentBitmap. Each
        /// step has its own try block, so a format that throws does not stop the next one.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? TryExtractDroppedBitmapSource(System.Windows.IDataObject data)
        {
            try
            {
                if (data.GetDataPresent("PNG"))
                {
                    if (data.GetData("PNG") is Stream pngStream)
                    {
                        var fromPng = TryDecodePngStreamBounded(pngStream);
                        if (fromPng != null) return fromPng;
                    }
                }
            }
            catch { }

            try
            {
                // The Bitmap format can surface as a WPF BitmapSource or a GDI+ Bitmap. Any other
                // object falls through to the DIB step.
                var raw = data.GetDataPresent(System.Windows.DataFormats.Bitmap)
                    ? data.GetData(System.Windows.DataFormats.Bitmap)
                    : null;
                // A BitmapSource is returned as-is, without the dimension limits that the stream
                // paths apply.
                if (raw is System.Windows.Media.Imaging.BitmapSource bs) return bs;
                if (raw is System.Drawing.Bitmap gb)
                {
                    // GetHbitmap allocates a GDI handle. The finally block passes it to
                    // DeleteGdiObject even when the conversion throws.
                    var hBmp = gb.GetHbitmap();
                    try
                    {
                        var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBmp, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the converted bitmap usable from threads other than the
                        // one that created it.
                        if (src.CanFreeze && !src.IsFrozen) src.Freeze();
                        return src;
                    }
                    finally { DeleteGdiObject(hBmp); }
                }
            }
            catch { }

            try
            {
                if (data.GetDataPresent("DeviceIndependentBitmap"))
                {
                    // This is the last fallback, and its result is returned directly even when it
                    // is null.
                    if (data.GetData("DeviceIndependentBitmap") is Stream dibStream)
                        return TryDecodeDibStreamToBitmapSource(dibStream);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Extracts paste-staging payload in accuracy order: prefer FileDrop paths, then bitmap data.
        /// This avoids silently treating copied documents as image pastes when both representations exist.
        /// </summary>
        internal static bool TryExtractClipboardAttachmentPayload(
            System.Windows.IDataObject? data,
            out IReadOnlyList<string> filePaths,
            out System.Windows.Media.Imaging.BitmapSource? bitmap)
        {
            // Both outputs are set before any early return, so a failed call always leaves an
            // empty list and a null bitmap.
            filePaths = Array.Empty<string>();
            bitmap = null;
            if (data == null) return false;
            try
            {
                // Blank entries are dropped. A list that is all blank falls through to bitmap
                // extraction, as does a FileDrop read that throws.
                if (data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                    && data.GetData(System.Windows.DataFormats.FileDrop) is IEnumerable<string> paths)
                {
                    var list = new List<string>();
                    foreach (var p in paths)
                        if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
                    if (list.Count > 0)
                    {
                        filePaths = list;
                        return true;
                    }
                }
            }
            catch { }

            // The method returns true here only when a bitmap was found, so filePaths is always
            // empty whenever bitmap is set.
            bitmap = TryExtractDroppedBitmapSource(data);
            return bitmap != null;
        }

        /// <summary>
        /// Shared staging step for paste paths. It returns true when the payload was consumed,
        /// including when it was rejected with a message, and false when nothing was staged. The
        /// false result lets the caption paste handler fall back to a normal text paste.
        /// </summary>
        private bool StageExtractedClipboardPayloadIntoModal(
            IReadOnlyList<string> filePaths,
            System.Windows.Media.Imaging.BitmapSource? bitmap)
        {
            // Nothing is staged during an in-flight send or when no chat is selected.
            if (_isSendingStagedFiles) return false;
            if (_session.SelectedDialog == null) return false;
            if (filePaths.Count > 0)
            {
                // When file paths are present, they are staged and any bitmap is ignored.
                StageCandidateFilesIntoModal(filePaths);
                return true;
            }

            if (bitmap == null) return false;

            // The 20-item cap is checked here only for a bitmap going into an already open modal,
            // and the paste still counts as consumed.
            if (IsSendFilesOverlayOpen && _sendFilesState != null && _sendFilesState.Items.Count >= 20)
            {
                ShowChatToast($"Maximum {20} items per batch.", isError: true);
                return true;
            }

            // The open batch's compression toggle is used, and compression defaults to on when no
            // batch state exists.
            var compress = _sendFilesState?.CompressImages ?? true;
            if (TryPrepareBitmapStagedItem(
                    bitmap,
                    compress,
                    out var item,
                    out var prepError)
                && item != null)
            {
                OpenSendFilesModalForPreparedItem(item, compress);
            }
            else if (!string.IsNullOrWhiteSpace(prepError))
            {
                // Where the error appears depends on whether the modal is visible: a toast over
                // the modal, otherwise the window's transient status.
                if (IsSendFilesOverlayOpen)
                    ShowChatToast(prepError, isError: true);
                else
                    ShowTransientStatusOrError(prepError);
            }

            // The method also returns true when preparation produced neither an item nor an error
            // message.
            return true;
        }

        /// <summary>
        /// Reads the live system clipboard and stages its content. The optional Clipboard.GetImage
        /// fallback covers image data that the format-by-format extraction returned nothing for.
        /// </summary>
        private bool TryStageClipboardAttachmentIntoModal(bool allowFallbackClipboardGetImage = true)
        {
            if (_isSendingStagedFiles) return false;
            if (_session.SelectedDialog == null) return false;

            IReadOnlyList<string> filePaths = Array.Empty<string>();
            System.Windows.Media.Imaging.BitmapSource? bitmap = null;
            try
            {
                // Clipboard access can throw, for example while another process holds the
                // clipboard open. Any exception abandons the paste with false.
                if (!TryExtractClipboardAttachmentPayload(System.Windows.Clipboard.GetDataObject(), out filePaths, out bitmap)
                    && allowFallbackClipboardGetImage
                    && System.Windows.Clipboard.ContainsImage())
                {
                    // This runs only when extraction found nothing and the caller allows the
                    // fallback.
                    bitmap = System.Windows.Clipboard.GetImage();
                }
            }
            catch
            {
                return false;
            }

            return StageExtractedClipboardPayloadIntoModal(filePaths, bitmap);
        }

        /// <summary>
        /// Drop counterpart of the bitmap paste path. It decodes the dropped image, prepares one
        /// staged item with the given compression setting, and reports failures as toasts.
        /// </summary>
        private void StageDroppedBitmapIntoModal(System.Windows.IDataObject data, bool initialCompressImages)
        {
            try
            {
                string? bitmapError = null;
                var bitmap = TryExtractDroppedBitmapSource(data);
                if (bitmap != null && TryPrepareBitmapStagedItem(
                        bitmap,
                        initialCompressImages,
                        out var stagedItem,
                        out bitmapError)
                    && stagedItem != null)
                {
                    OpenSendFilesModalForPreparedItem(stagedItem, initialCompressImages);
                }
                else if (!string.IsNullOrWhiteSpace(bitmapError))
                {
                    ShowChatToast(bitmapError, isError: true);
                }
                else
                {
                    // This generic message covers both a null bitmap and a preparation failure
                    // that gave no error text.
                    ShowChatToast("Could not read dropped image.", isError: true);
                }
            }
            catch
            {
                ShowChatToast("Could not read dropped image.", isError: true);
            }
        }

        /// <summary>
        /// Tunneling drop handler for the modal. It clears the highlight first so the highlight
        /// never lingers, then classifies the payload once and clears the drag cache before acting
        /// on it.
        /// </summary>
        internal void SendFilesOverlay_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            SetSendFilesCardDropHighlight(false);
            if (_isSendingStagedFiles) return;
            if (_sendFilesState == null) return;
            var payload = EvaluateDragPayloadState(e.Data);
            ClearActiveDragCache();
            // In-memory bitmaps are checked before file lists.
            if (payload.IsInMemoryBitmap)
            {
                StageDroppedBitmapIntoModal(e.Data, _sendFilesState.CompressImages);
                e.Handled = true;
                return;
            }
            if (payload.HasValidDrop && payload.ValidFiles.Count > 0)
            {
                // Valid files open with append: false and the batch's current compression setting.
                // A rejection reason for the remaining files is still shown.
                OpenSendFilesModal(payload.ValidFiles, initialCompressImages: _sendFilesState.CompressImages);
                if (!string.IsNullOrWhiteSpace(payload.RejectionReason))
                    ShowChatToast(payload.RejectionReason, isError: true);
                e.Handled = true;
                return;
            }

            // When nothing is valid, the event is marked handled only if there is a reason to
            // show; otherwise it continues as a normal drop.
            if (!string.IsNullOrWhiteSpace(payload.RejectionReason))
            {
                ShowChatToast(payload.RejectionReason, isError: true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles caption keys in priority order: Escape closes the modal, the configured send
        /// shortcut sends, Ctrl-based newline insertion, formatting shortcuts, then rich paste on
        /// Ctrl+V.
        /// </summary>
        internal void TxtSendFilesCaption_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Reuse the app-wide send-shortcut preference for the staged-attachments caption
            // composer (the modal's only text input).
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape is consumed before the send shortcut is evaluated, so no shortcut mode
                // can turn it into a send.
                CloseSendFilesModal(true, false, true, false);
                return;
            }

            var sendAction = DiscussSendShortcutHelper.EvaluateKey(e.Key, Keyboard.Modifiers, _prefSendShortcutMode);
            if (sendAction == SendKeyAction.Send)
            {
                e.Handled = true;
                // Sending is started through RunUiAsync instead of being awaited in the handler.
                // ConfirmSendStagedFilesAsync itself returns early if a send is already running.
                RunUiAsync(() => ConfirmSendStagedFilesAsync(), nameof(TxtSendFilesCaption_PreviewKeyDown));
                return;
            }

            // The helper inserts a newline here only when Ctrl is held. Other newline keys fall
            // through unhandled to the checks below.
            if (sendAction == SendKeyAction.InsertNewLine
                && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                && sender is TextBox newlineTextBox)
            {
                // Handled reflects whether the helper actually inserted, so a failed insert leaves
                // the key to the TextBox.
                e.Handled = DiscussSendShortcutHelper.TryInsertNewLine(newlineTextBox);
                return;
            }

            // Telegram-compatible inline-formatting shortcuts + rich-clipboard paste,
            // staged-attachments caption too.
            var caption = _sendFilesOverlayControl?.TxtSendFilesCaption;
            if (caption == null) return;
            // Masking to Ctrl, Alt and Shift ignores other modifiers. The exact comparisons mean
            // that Ctrl+Alt+B, for example, matches no shortcut.
            var modifiers = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
            var isCtrlOnly = modifiers == ModifierKeys.Control;
            var isCtrlShift = modifiers == (ModifierKeys.Control | ModifierKeys.Shift);

            TelegramTextEntityType? entityType = null;
            if (isCtrlOnly)
            {
                entityType = e.Key switch
                {
                    Key.B => TelegramTextEntityType.Bold,
                    Key.I => TelegramTextEntityType.Italic,
                    Key.U => TelegramTextEntityType.Underline,
                    _ => (TelegramTextEntityType?)null
                };
            }
            else if (isCtrlShift)
            {
                entityType = e.Key switch
                {
                    Key.X => TelegramTextEntityType.Strikethrough,
                    Key.M => TelegramTextEntityType.Code,
                    Key.P => TelegramTextEntityType.Spoiler,
                    Key.OemPeriod => TelegramTextEntityType.Blockquote,
                    _ => (TelegramTextEntityType?)null
                };
            }

            if (entityType.HasValue)
            {
                // The formatter returns new text along with a caret and a selection length. Text
                // is assigned first, then the caret and selection computed for the new text.
                var (newText, newCaretPos, newSelectLen) = TelegramMessageFormatter.ApplyMarkdownWrapToSelection(
                    caption.Text ?? string.Empty,
                    caption.SelectionStart,
                    caption.SelectionLength,
                    entityType.Value);
                caption.Text = newText;
                caption.SelectionStart = newCaretPos;
                caption.SelectionLength = newSelectLen;
                e.Handled = true;
                return;
            }

            // On Ctrl+V with the app's markdown format or formatted HTML on the clipboard,
            // markdown text is inserted. Otherwise the key is left unhandled, so the normal paste
            // and TxtSendFilesCaption_OnPasting's attachment check run.
            if (isCtrlOnly && e.Key == Key.V)
            {
                // Parallel to TxtComposer.PreviewKeyDown's Ctrl+V rich-clipboard check, applied
                // to the staged-attachments caption.
                try
                {
                    // Any clipboard exception is swallowed with e left unhandled, so the default
                    // paste still proceeds.
                    string? clipboardMarkdown = null;
                    // The app's own markdown format is preferred over HTML.
                    if (System.Windows.Clipboard.ContainsData("EVTAREL.Discuss.MarkdownText"))
                    {
                        var evtarelMarkdown = System.Windows.Clipboard.GetData("EVTAREL.Discuss.MarkdownText") as string;
                        if (!string.IsNullOrEmpty(evtarelMarkdown))
                            clipboardMarkdown = evtarelMarkdown;
                    }

                    if (string.IsNullOrEmpty(clipboardMarkdown)
                        && System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.Html))
                    {
                        var html = System.Windows.Clipboard.GetData(System.Windows.DataFormats.Html) as string;
                        if (!string.IsNullOrWhiteSpace(html))
                        {
                            var converted = TelegramMessageFormatter.FromWindowsClipboardHtml(html);
                            // HTML is used only when its conversion parses with formatting, so
                            // plain HTML falls back to the normal paste.
                            if (TelegramMessageFormatter.Parse(converted).HasFormatting && !string.IsNullOrEmpty(converted))
                                clipboardMarkdown = converted;
                        }
                    }

                    if (!string.IsNullOrEmpty(clipboardMarkdown))
                    {
                        // The selection is clamped to the current text. Example: with text "abc",
                        // start 2 and length 5, length clamps to 1 and only "c" is replaced.
                        var start = Math.Clamp(caption.SelectionStart, 0, (caption.Text ?? string.Empty).Length);
                        var length = Math.Clamp(caption.SelectionLength, 0, (caption.Text ?? string.Empty).Length - start);
                        var currentText = caption.Text ?? string.Empty;
                        caption.Text = string.Concat(currentText.AsSpan(0, start), clipboardMarkdown, currentText.AsSpan(start + length));
                        // The caret is placed after the inserted markdown, with no selection.
                        caption.SelectionStart = start + clipboardMarkdown.Length;
                        caption.SelectionLength = 0;
                        e.Handled = true;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// DataObject pasting hook for the caption. When the paste carries files or an image and
        /// staging consumes it, the text paste is cancelled; otherwise the text pastes normally.
        /// </summary>
        internal void TxtSendFilesCaption_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!IsSendFilesOverlayOpen || _isSendingStagedFiles)
                return;
            if (_session.SelectedDialog == null) return;
            if (TryExtractClipboardAttachmentPayload(e.DataObject, out var filePaths, out var bitmap))
            {
                if (StageExtractedClipboardPayloadIntoModal(filePaths, bitmap))
                {
                    // CancelCommand stops the TextBox from also inserting the pasted text.
                    e.CancelCommand();
                    e.Handled = true;
                }
            }
        }

        internal void BtnConfirmSendFiles_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => ConfirmSendStagedFilesAsync(), nameof(BtnConfirmSendFiles_Click));
        }

        /// <summary>
        /// Gives tests a direct, awaitable entry to the same send logic the button and shortcut
        /// use.
        /// </summary>
        internal Task ConfirmSendStagedFilesForTestsAsync() => ConfirmSendStagedFilesAsync();

        /// <summary>
        /// Sends the staged batch at most once at a time. On success it clears the composer and
        /// reply state and closes the modal; when nothing is sent or an exception occurs, the modal
        /// stays open and a toast is shown.
        /// </summary>
        private async Task ConfirmSendStagedFilesAsync()
        {
            // The state is captured once, so the guards and the send all use the same batch
            // object.
            var batchState = _sendFilesState;
            if (_isSendingStagedFiles || batchState == null || batchState.IsEmpty || _session.SelectedDialog == null)
                return;
            // A batch bound to a thread is sent only while that thread is still selected. An empty
            // TargetThreadId skips this check.
            if (!string.IsNullOrWhiteSpace(batchState.TargetThreadId)
                && !string.Equals(_session.SelectedDialog.ThreadId, batchState.TargetThreadId, StringComparison.Ordinal))
            {
                ShowChatToast("Chat switched before sending — review recipient before retrying.", isError: true);
                return;
            }
            // The flag is set before the first await, so repeated clicks or shortcuts return early
            // until the finally block clears it.
            _isSendingStagedFiles = true;
            SetSendFilesModalBusy(true);
            var replyTo = _sendFilesReplyToMessage;
            var sentAndClosed = false;
            try
            {
                var sent = await _session.SendStagedBatchAsync(batchState, replyTo);
                if (sent > 0)
                {
                    // The flag is raised around the programmatic clear and reset in finally, so it
                    // cannot stay set if the assignment throws.
                    _suppressComposerDraftTyping = true;
                    try
                    {
                        TxtComposer.Text = string.Empty;
                    }
                    finally
                    {
                        _suppressComposerDraftTyping = false;
                    }

                    ClearReplyState(restorePreEditDraft: true);
                    CloseSendFilesModal(false, true, false, false);
                    sentAndClosed = true;
                }
                else
                {
                    // Zero sent means nothing was queued. The session's last staging error is
                    // preferred over the generic text.
                    var stagingFailure = !string.IsNullOrWhiteSpace(_session.LastAttachmentStagingError)
                        ? _session.LastAttachmentStagingError
                        : "No valid attachments could be queued.";
                    ShowChatToast(stagingFailure, isError: true);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and its message shown, and the finally block still
                // resets the busy state.
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.SendFiles", "ConfirmSendStagedFilesAsync", ex);
                ShowChatToast("Failed to send files: " + ex.Message, isError: true);
            }
            finally
            {
                _isSendingStagedFiles = false;
                // The busy state is reset only when the modal stayed open, so a modal that was
                // already closed is not touched again.
                if (!sentAndClosed)
                    SetSendFilesModalBusy(false);
            }
        }
        /// <summary>
        /// Fills the preference option lists only on the first call. Each list is cleared before it
        /// is filled, so its entries come only from the current sources.
        /// </summary>
        internal void EnsurePreferencesOptionCollectionsInitialized()
        {
            if (_preferencesOptionCollectionsInitialized)
                return;
            _preferencesOptionCollectionsInitialized = true;

            _appearancePresetOptions.Clear();
            foreach (var preset in ThemePalette.BuiltInPresets)
                _appearancePresetOptions.Add(new AppearancePresetOption(preset));

            _customTintSwatches.Clear();
            foreach (var (hex, name) in ThemePalette.CuratedCustomTintSwatches)
                _customTintSwatches.Add(new CustomTintSwatchOption(hex, name));

            _prefTranslateTargetOptions.Clear();
            _prefDoNotTranslateOptions.Clear();
            // Each supported language yields two pill options from the same code and label, one
            // per list, differing only in the final flag.
            foreach (var lang in ChatTranslationService.SupportedLanguages)
            {
                _prefTranslateTargetOptions.Add(new TranslateLangPillOption(lang.Code, lang.PillLabel, false));
                _prefDoNotTranslateOptions.Add(new TranslateLangPillOption(lang.Code, lang.PillLabel, true));
            }
        }

        /// <summary>
        /// Delegates to the guarded initializer, so calling it repeatedly is harmless.
        /// </summary>
        private void InitializePreferencesOptionCollections()
        {
            EnsurePreferencesOptionCollectionsInitialized();
        }

        /// <summary>
        /// Opens the preferences overlay. It closes competing UI, copies saved preferences into
        /// draft fields, sizes and shows the overlay, then starts background refreshes and the
        /// reveal of deferred sections.
        /// </summary>
        private void OpenDownloadSettingsModal()
        {
            // Does nothing while the app-lock or login overlay is shown.
            if (IsAppLockOverlayOpen || IsLoginOverlayOpen) return;
            // Incrementing the version makes follow-ups queued by RunAfterPreferencesLayout for an
            // earlier opening stop matching.
            _preferencesOpenVersion++;
            var settledNav = DiscussPerfTracer.BeginNavigation("open_settings", Dispatcher);

            HideComposerFormattingPopups();
            if (IsTodoWorkspaceOverlayOpen) CloseTodoWorkspace();
            if (_isComposerFullScreen) SetComposerFullScreen(false);
            if (PopupTelegramCalendar != null && PopupTelegramCalendar.IsOpen) PopupTelegramCalendar.IsOpen = false;

            // The overlay control is created or reused before any of its fields are written.
            var ov = EnsureDownloadSettingsOverlay();

            // Drafts are reloaded from persisted values on every opening, so edits left unsaved
            // from a previous opening are replaced.
            var pref = DiscussAuthService.LoadDownloadPreferences();
            _downloadAskPathDraft = pref.AskDownloadPath;
            _downloadFolderDraft = pref.DownloadDirectory;
            _autoDownloadMaxBytesDraft = pref.AutoDownloadMaxBytes;
            _maxMediaCacheBytesDraft = pref.MaxMediaCacheBytes;
            _cacheRetentionDaysDraft = pref.MediaCacheTtlDays;
            _prefAutoStartDraft = DiscussNotificationService.IsAutoStartEnabled();
            _prefUseWindowsNotificationsDraft = DiscussAuthService.LoadUseWindowsNotifications();
            _prefSubtleSoundscapeDraft = DiscussAuthService.LoadSubtleSoundscapeEnabled();
            // The soundscape takes the saved setting immediately instead of waiting for a save.
            _soundscape.IsEnabled = _prefSubtleSoundscapeDraft;
            // The send shortcut mode is stored in the live field that
            // TxtSendFilesCaption_PreviewKeyDown reads, not in a draft.
            _prefSendShortcutMode = DiscussAuthService.LoadSendShortcutMode();

            var translate = DiscussAuthService.LoadChatTranslationPreferences();
            _prefTranslateEnabledDraft = translate.Enabled;
            _prefTranslateTargetLangDraft = translate.TargetLang;
            // Language codes are compared ignoring case, so entries that differ only in case
            // collapse to one.
            _prefDoNotTranslateLangsDraft = new HashSet<string>(translate.DoNotTranslateLangs, StringComparer.OrdinalIgnoreCase);

            // The plan refresh is started without being awaited, and only when a token exists.
            if (_session.Auth.HasAnyToken)
                _session.RefreshPlanTierAsync();
            _prefThemeModeDraft = ThemeManager.CurrentMode;
            _prefPresetDraft = ThemeManager.CurrentPreset;
            _prefCustomHexDraft = ThemeManager.CurrentCustomHex;
            _prefUiScalePercentDraft = ThemeManager.CurrentScalePercent;
            _prefShowChatWallpaperDraft = ThemeManager.ShowChatWallpaper;
            _prefWallpaperStyleDraft = ThemeManager.WallpaperStyle;
            _isDraggingUiScaleSlider = false;

            if (ov.TxtPrefCustomHex != null)
            {
                // The suppression flag keeps the TextChanged handler from treating this
                // programmatic fill as user input. A fixed default color is shown when no custom
                // hex is saved, and the dirty flag is cleared afterwards.
                _suppressCustomHexTextChanged = true;
                try { ov.TxtPrefCustomHex.Text = string.IsNullOrWhiteSpace(_prefCustomHexDraft) ? "#38BDF8" : _prefCustomHexDraft; }
                finally { _suppressCustomHexTextChanged = false; }
            }
            _prefCustomHexInputDirty = false;

            UpdateDownloadSettingsOptionUi();
            RefreshAudioDevicePreferencesAsync(showToast: false);
            RefreshWorkspacesAndDevicesAsync();
            // This placeholder stays until RefreshDownloadCacheUsageAsync, started last, supplies
            // the real figure.
            ov.TxtDownloadCacheUsage.Text = "Temporary media cache: Calculating...";
            ov.ScrollDownloadSettings?.ScrollToTop();
            // The chat pane width is used when the host has not been measured yet and its
            // ActualWidth is still 0.
            var targetWidth = HostDownloadSettingsOverlay.ActualWidth > 0 ? HostDownloadSettingsOverlay.ActualWidth : RightChatPane.ActualWidth;
            ov.PrepareFirstLayout(targetWidth);
            ov.ApplyResponsiveLayout(targetWidth);
            ov.DownloadSettingsOverlay.Visibility = Visibility.Visible;
            HostDownloadSettingsOverlay.Visibility = Visibility.Visible;
            SyncRightStageStreamVisibility();
            EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateSubtleTabFadeIn(ov.DownloadSettingsOverlay);
            settledNav?.MarkSyncWorkComplete();
            settledNav?.MarkSettled();
            // Deferred sections keep revealing only while the overlay stays open and the window is
            // not closing.
            RunUiAsync(() => ov.RevealDeferredSectionsAsync(() => IsDownloadSettingsOverlayOpen && !_allowClose), nameof(OpenDownloadSettingsModal));

            RefreshDownloadCacheUsageAsync();
        }

        /// <summary>
        /// Reuses the full open, then brings the audio header into view once the deferred sections
        /// have been revealed.
        /// </summary>
        private void OpenAudioSettingsModal()
        {
            OpenDownloadSettingsModal();
            RunAfterPreferencesLayout(ov => ov.TxtPrefAudioHeader.BringIntoView());
        }

        /// <summary>
        /// Reuses the full open, then scrolls to the bottom once the deferred sections have been
        /// revealed.
        /// </summary>
        private void OpenChatTranslationSettingsModal()
        {
            OpenDownloadSettingsModal();
            RunAfterPreferencesLayout(ov => ov.ScrollDownloadSettings.ScrollToBottom());
        }

        /// <summary>
        /// Runs an action once the deferred sections are revealed, but only for the current
        /// opening. The version captured here must still match when the reveal's condition is
        /// checked.
        /// </summary>
        private void RunAfterPreferencesLayout(Action<DownloadSettingsOverlayControl> action)
        {
            // Does nothing if the overlay is closed or has not been created yet.
            if (!IsDownloadSettingsOverlayOpen || _downloadSettingsOverlayControl is not { } overlay) return;
            var openVersion = _preferencesOpenVersion;
            RunUiAsync(async () =>
            {
                await overlay.RevealDeferredSectionsAsync(() => IsDownloadSettingsOverlayOpen && _preferencesOpenVersion == openVersion);
                if (!IsDownloadSettingsOverlayOpen || _preferencesOpenVersion != openVersion) return;
                action(overlay);
            }, nameof(RunAfterPreferencesLayout));
        }
    }
}
