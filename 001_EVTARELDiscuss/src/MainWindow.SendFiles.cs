/*
 * Runs the send-files dialog around the shared _sendFilesState: staging picked or dropped files,
 * per-item and overflow menus, the reply preview, photo markup, busy state and teardown. Almost
 * every handler first returns when _isSendingStagedFiles is set or the state is null. Async
 * continuations check again after each await, because the dialog may have closed, been reopened or
 * started sending in the meantime. The checks compare a captured state reference, a generation
 * counter or the current reply message id. CloseSendFilesModal is the single teardown path, and
 * the remove handlers call it when the last item goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Tears the dialog down and drops all per-dialog state. While files are being sent it refuses
    /// unless force is true. The caption restore and temp cleanup happen only when cleanupTempFiles
    /// is true, and they run before _sendFilesState is cleared, because both read from it.
    /// </summary>
    private void CloseSendFilesModal(bool cleanupTempFiles, bool force = false, bool restoreCaptionToComposer = true, bool synchronousTempCleanup = false)
    {
        if (_isSendingStagedFiles && !force)
        {
            return;
        }

        // Called while _sendFilesState still refers to the dialog's state, before anything is
        // released below.
        CancelSendFilesHydration();

        if (cleanupTempFiles)
        {
            // The caption goes back to the composer only if it is non-blank and differs ordinally
            // from the composer text. For example, caption "hi" with composer "hi" leaves the
            // composer untouched, and a blank caption never overwrites what the user typed there.
            if (restoreCaptionToComposer
                && _sendFilesState is not null
                && !string.IsNullOrWhiteSpace(_sendFilesState.Caption)
                && !string.Equals(_sendFilesState.Caption, TxtComposer.Text, StringComparison.Ordinal))
            {
                TxtComposer.Text = _sendFilesState.Caption;
            }

            _sendFilesState?.CleanupTemporaryFiles(synchronousTempCleanup);
        }

        // Clearing the field makes later ReferenceEquals checks in pending replace continuations
        // fail, so those continuations return without touching a closed dialog.
        _sendFilesState?.MarkClosed();
        _sendFilesState = null;
        _sendFilesReplyToMessage = null;
        // SetSendFilesCardDropHighlight returns early when the flag is already false, so this
        // costs nothing when no drag was in progress.
        SetSendFilesCardDropHighlight(false);
        if (_sendFilesOverlayControl is not null)
        {
            var ov = _sendFilesOverlayControl;
            if (ov.PopupSendFilesEmoji is not null)
            {
                ov.PopupSendFilesEmoji.IsOpen = false;
            }

            // Detaches the overlay's bindings from the discarded state and clears the reply
            // banner, so a reopened dialog starts blank.
            ov.SendFilesOverlay.DataContext = null;
            ov.PnlSendFilesReplyBanner.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
            ov.ImgSendFilesReplyThumb.Source = null;
            // The motion state is reset only when the overlay was actually showing.
            if (ov.SendFilesOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(ov.SendFilesCard, ov.SendFilesOverlay);
                ov.SendFilesOverlay.Visibility = Visibility.Collapsed;
            }
        }

        // The host is collapsed even when the overlay control was never created.
        if (HostSendFilesOverlay is not null)
        {
            HostSendFilesOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows the reply thumbnail with one of three outcomes. It is hidden for a missing, deleted or
    /// sourceless message. A cached image is shown at once. Otherwise it is hidden and loaded
    /// asynchronously.
    /// </summary>
    private void ApplySendFilesReplyMediaPreview(SendFilesOverlayControl ov, DiscussMessageItem msg)
    {
        // If any of the three template parts is missing, the method does nothing at all.
        if (ov.PnlSendFilesReplyThumb is null
            || ov.ImgSendFilesReplyThumb is null
            || ov.PnlSendFilesReplyVideoBadge is null)
        {
            return;
        }

        if (msg is null || msg.IsDeleted)
        {
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
            ov.ImgSendFilesReplyThumb.Source = null;
            return;
        }

        var info = msg.ResolveVisualPreviewInfo();
        if (!info.HasAnySource)
        {
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
            ov.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
            ov.ImgSendFilesReplyThumb.Source = null;
            return;
        }

        // Returns a ready image when one is cached; otherwise the out parameters say what to load
        // and whether it is an external link preview.
        var cached = TryResolveCachedBannerPreview(
            info,
            out var urlToLoad,
            out var localToLoad,
            out var isExternal);

        if (cached is not null)
        {
            ov.ImgSendFilesReplyThumb.Source = cached;
            ov.PnlSendFilesReplyVideoBadge.Visibility = info.IsVideo
                ? Visibility.Visible
                : Visibility.Collapsed;
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Visible;
            return;
        }

        // Hidden before the async load starts, so a previous message's thumbnail doesn't remain
        // visible while the new one loads.
        ov.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
        ov.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
        ov.ImgSendFilesReplyThumb.Source = null;

        if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
        {
            return;
        }

        // Fire-and-forget; the async method catches its own exceptions.
        _ = LoadSendFilesReplyMediaPreviewAsync(
            ov,
            msg,
            info,
            urlToLoad,
            localToLoad,
            isExternal);
    }

    /// <summary>
    /// Loads the bitmap and applies it only if, after the await, the overlay is still open and the
    /// same message is still the reply target.
    /// </summary>
    private async Task LoadSendFilesReplyMediaPreviewAsync(
        SendFilesOverlayControl ov,
        DiscussMessageItem msg,
        DiscussVisualPreviewInfo info,
        string? urlToLoad,
        string? localToLoad,
        bool isExternal)
    {
        try
        {
            var bitmap = await LoadBannerPreviewBitmapAsync(urlToLoad, localToLoad, isExternal);
            // If the reply was detached, _sendFilesReplyToMessage is null and its ?.Id gives null,
            // which differs from msg.Id, so the loaded bitmap is dropped.
            if (bitmap is null || !IsSendFilesOverlayOpen || _sendFilesReplyToMessage?.Id != msg.Id || msg.IsDeleted)
            {
                return;
            }

            // Stores an external preview on the message only when it has no thumbnail yet, so an
            // existing one is never replaced.
            if (isExternal && msg.LinkPreviewThumbnail is null)
            {
                msg.SetLinkPreviewThumbnail(bitmap);
            }

            ov.ImgSendFilesReplyThumb.Source = bitmap;
            ov.PnlSendFilesReplyVideoBadge.Visibility = info.IsVideo
                ? Visibility.Visible
                : Visibility.Collapsed;
            ov.PnlSendFilesReplyThumb.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are only logged; the thumbnail stays hidden from the earlier reset.
            DiscussDiagnosticLogger.Warn("media_preview", $"Send-files reply preview load failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Locks or unlocks the dialog's buttons while sending. The confirm button and its label need
    /// special restoring.
    /// </summary>
    private void SetSendFilesModalBusy(bool isBusy)
    {
        if (_sendFilesOverlayControl is null)
        {
            return;
        }

        var ov = _sendFilesOverlayControl;
        ov.BtnCancelSendFiles.IsEnabled = !isBusy;
        ov.BtnSendFilesOverflow.IsEnabled = !isBusy;
        ov.BtnDetachSendFilesReply.IsEnabled = !isBusy;
        ov.BtnSendFilesAdd.IsEnabled = !isBusy;

        if (isBusy)
        {
            ov.BtnConfirmSendFiles.IsEnabled = false;
            ov.TxtConfirmSendFilesLabel.Text = "Sending...";
            return;
        }

        // ClearValue removes the local false rather than setting true, so whatever value the style
        // or template supplies applies again.
        ov.BtnConfirmSendFiles.ClearValue(IsEnabledProperty);
        // Setting "Sending..." replaced the label's binding, so it is rebound here. With no
        // explicit source, it resolves SendButtonText through the inherited DataContext.
        ov.TxtConfirmSendFilesLabel.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(SendFilesBoxState.SendButtonText)));
    }

    /// <summary>
    /// Validates candidate paths and opens the modal with the accepted ones. A rejection reason is
    /// shown even on partial success. For example, if three files are dropped and two are valid,
    /// the modal gets two files and the toast explains the third.
    /// </summary>
    private void StageCandidateFilesIntoModal(IEnumerable<string> candidatePaths)
    {
        // The second argument tells the inspector whether a chat dialog is currently selected.
        var dragState = DiscussDragDropHelper.InspectDroppedFiles(candidatePaths, _session.SelectedDialog is not null);
        if (dragState.HasValidDrop && dragState.ValidFiles.Count > 0)
        {
            // The photo flag is true only when the inspector classified the whole drop as photo
            // files.
            OpenSendFilesModal(
                dragState.ValidFiles,
                dragState.MimeState == DiscussDragMimeState.PhotoFiles,
                false);
            if (!string.IsNullOrWhiteSpace(dragState.RejectionReason))
            {
                ShowChatToast(dragState.RejectionReason, isError: true);
            }
        }
        else if (!string.IsNullOrWhiteSpace(dragState.RejectionReason))
        {
            ShowChatToast(dragState.RejectionReason, isError: true);
        }
    }

    /// <summary>
    /// A backdrop click closes with cleanup and restores the caption to the composer.
    /// </summary>
    internal void SendFilesBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseSendFilesModal(cleanupTempFiles: true);
        e.Handled = true;
    }

    /// <summary>
    /// Marking the event handled stops it bubbling, so a click inside the card doesn't reach a
    /// backdrop handler on an ancestor and close the dialog.
    /// </summary>
    internal void SendFilesCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    internal void BtnCancelSendFiles_Click(object sender, RoutedEventArgs e)
    {
        CloseSendFilesModal(cleanupTempFiles: true);
    }

    /// <summary>
    /// Only the reply reference and banner are cleared; staged items are unaffected. This does
    /// nothing while sending.
    /// </summary>
    internal void BtnDetachSendFilesReply_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles)
        {
            return;
        }

        _sendFilesReplyToMessage = null;
        if (_sendFilesOverlayControl is not null)
        {
            _sendFilesOverlayControl.PnlSendFilesReplyBanner.Visibility = Visibility.Collapsed;
            _sendFilesOverlayControl.PnlSendFilesReplyThumb.Visibility = Visibility.Collapsed;
            _sendFilesOverlayControl.PnlSendFilesReplyVideoBadge.Visibility = Visibility.Collapsed;
            _sendFilesOverlayControl.ImgSendFilesReplyThumb.Source = null;
        }
    }

    /// <summary>
    /// Builds a fresh context menu for the item carried in the button's Tag, each time it is
    /// clicked.
    /// </summary>
    internal void BtnStagedItemMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null
            || sender is not Button button
            || button.Tag is not DiscussStagedAttachmentItem item)
        {
            return;
        }

        // The item may already have left the list, for example after a remove, so nothing is
        // shown.
        var index = _sendFilesState.Items.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom
        };
        ConfigurePopupContextMenu(menu);
        var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;
        var separatorStyle = TryFindResource("ChatMenuSeparatorStyle") as Style;

        if (item.IsCompressibleImage)
        {
            var markup = new MenuItem { Header = "Annotate / Markup...", Style = itemStyle };
            markup.Click += (_, _) => OpenPhotoMarkupModal(item);
            menu.Items.Add(markup);
            menu.Items.Add(new Separator { Style = separatorStyle });
        }

        var replace = new MenuItem { Header = "Replace file...", Style = itemStyle };
        // An async lambda event handler has no caller to observe exceptions, so everything is
        // caught and shown as a toast.
        replace.Click += async (_, _) =>
        {
            try
            {
                if (_isSendingStagedFiles || _sendFilesState is null)
                {
                    return;
                }

                // Captured so the code can tell whether the dialog was closed or reopened while
                // the modal file picker was open.
                var stateRef = _sendFilesState;
                var dlg = new OpenFileDialog
                {
                    Title = "Replace Attachment",
                    Multiselect = false,
                    Filter = AttachmentDialogFilter
                };
                if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FileName))
                {
                    // After the picker returns, sending may have started, the state may have been
                    // replaced, or the item may have been removed; any of these cancels the
                    // replace.
                    if (_isSendingStagedFiles || !ReferenceEquals(_sendFilesState, stateRef) || !stateRef.Items.Contains(item))
                    {
                        return;
                    }

                    var (ok, reason, _) = await stateRef.TryReplaceItemAsync(item, dlg.FileName);
                    // Checked again after the await, so no toast appears for a dialog that is
                    // already gone.
                    if (_isSendingStagedFiles || !ReferenceEquals(_sendFilesState, stateRef))
                    {
                        return;
                    }

                    if (!ok)
                    {
                        ShowChatToast(reason ?? "Could not replace with that file (already staged or blocked by policy).", isError: true);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowChatToast($"Could not replace file: {ex.Message}", isError: true);
            }
        };
        menu.Items.Add(replace);

        // Move entries appear only with two or more items. They are enabled from the index
        // captured when the menu opened, so index 0 disables "Move up" and the last index disables
        // "Move down".
        if (_sendFilesState.Items.Count > 1)
        {
            var moveUp = new MenuItem { Header = "Move up", IsEnabled = index > 0, Style = itemStyle };
            moveUp.Click += (_, _) => _sendFilesState?.MoveItem(item, -1);
            menu.Items.Add(moveUp);

            var moveDown = new MenuItem { Header = "Move down", IsEnabled = index < _sendFilesState.Items.Count - 1, Style = itemStyle };
            moveDown.Click += (_, _) => _sendFilesState?.MoveItem(item, 1);
            menu.Items.Add(moveDown);
        }

        menu.Items.Add(new Separator { Style = separatorStyle });

        var remove = new MenuItem { Header = "Remove", Style = itemStyle };
        // Removing the last item closes the whole dialog with temp cleanup.
        remove.Click += (_, _) =>
        {
            if (_isSendingStagedFiles || _sendFilesState is null)
            {
                return;
            }

            _sendFilesState.RemoveItem(item);
            if (_sendFilesState.IsEmpty)
            {
                CloseSendFilesModal(cleanupTempFiles: true);
            }
        };
        menu.Items.Add(remove);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Applies the shared menu style if it exists and forces ideal ClearType text and high-quality
    /// bitmap scaling on the popup.
    /// </summary>
    private void ConfigurePopupContextMenu(ContextMenu menu)
    {
        if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
        {
            menu.Style = menuStyle;
        }

        TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
        RenderOptions.SetBitmapScalingMode(menu, BitmapScalingMode.HighQuality);
    }

    internal void BtnSendFilesOverflow_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        // PlacementTarget is null when the sender isn't a UIElement.
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement,
            Placement = PlacementMode.Bottom
        };
        ConfigurePopupContextMenu(menu);
        var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;
        var separatorStyle = TryFindResource("ChatMenuSeparatorStyle") as Style;

        // This entry toggles SendAsDocuments, not CompressImages. Its header text comes from the
        // state.
        if (_sendFilesState.ShowCompressOption)
        {
            var compress = new MenuItem
            {
                Header = _sendFilesState.SendAsDocumentsLabel,
                IsCheckable = true,
                IsChecked = _sendFilesState.SendAsDocuments,
                Style = itemStyle
            };
            compress.Click += (_, _) =>
            {
                if (_sendFilesState is not null)
                {
                    // The toggle flips the state's current value rather than reading the menu
                    // item's IsChecked.
                    _sendFilesState.SendAsDocuments = !_sendFilesState.SendAsDocuments;
                }
            };
            menu.Items.Add(compress);
        }

        if (_sendFilesState.ShowGroupOption)
        {
            var group = new MenuItem
            {
                Header = "Group items",
                IsCheckable = true,
                IsChecked = _sendFilesState.GroupItems,
                Style = itemStyle
            };
            group.Click += (_, _) =>
            {
                if (_sendFilesState is not null)
                {
                    _sendFilesState.GroupItems = !_sendFilesState.GroupItems;
                }
            };
            menu.Items.Add(group);
        }

        // A separator is added only when a compress or group entry sits above it.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator { Style = separatorStyle });
        }

        var add = new MenuItem { Header = "Add more files...", Style = itemStyle };
        // The add button's handler is reused with the overflow button's original sender and event
        // args.
        add.Click += (_, _) => BtnSendFilesAdd_Click(sender, e);
        menu.Items.Add(add);

        if (_sendFilesReplyToMessage is not null)
        {
            var remove = new MenuItem { Header = "Remove reply", Style = itemStyle };
            remove.Click += (_, _) => BtnDetachSendFilesReply_Click(sender, e);
            menu.Items.Add(remove);
        }

        menu.Items.Add(new Separator { Style = separatorStyle });

        var cancel = new MenuItem { Header = "Cancel", Style = itemStyle };
        cancel.Click += (_, _) => CloseSendFilesModal(cleanupTempFiles: true);
        menu.Items.Add(cancel);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Removes the item in the button's Tag. An empty list afterwards closes the dialog with
    /// cleanup.
    /// </summary>
    internal void BtnRemoveStagedItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        if (sender is Button button && button.Tag is DiscussStagedAttachmentItem item)
        {
            _sendFilesState.RemoveItem(item);
            if (_sendFilesState.IsEmpty)
            {
                CloseSendFilesModal(cleanupTempFiles: true);
            }
        }
    }

    /// <summary>
    /// Opens markup only for compressible images; other items are ignored.
    /// </summary>
    internal void BtnMarkupStagedItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        if (sender is Button button && button.Tag is DiscussStagedAttachmentItem item)
        {
            if (item.IsCompressibleImage)
            {
                OpenPhotoMarkupModal(item);
            }
        }
    }

    /// <summary>
    /// Loads a staged image into the markup overlay. The bytes come from the item's pending temp
    /// write when there is one, otherwise from disk up to 32 MiB. A generation counter makes sure
    /// only the newest request opens the overlay.
    /// </summary>
    private void OpenPhotoMarkupModal(DiscussStagedAttachmentItem item)
    {
        if (_isSendingStagedFiles || _sendFilesState is null || item is null || !item.IsCompressibleImage)
        {
            return;
        }

        var sourcePath = item.SourceFilePath ?? string.Empty;
        // The disk check is skipped while a temp write is pending, because the bytes then come
        // from that task instead of the file.
        if (string.IsNullOrWhiteSpace(sourcePath) || (item.PendingTempWriteTask is null && !File.Exists(sourcePath)))
        {
            ShowChatToast("Photo file is no longer available on disk.", isError: true);
            return;
        }

        // The counter is shared with OpenReceivedPhotoMarkupModal, so whichever request is newest
        // wins and older ones return silently.
        var gen = ++_photoMarkupLoadGen;
        _ = RunUiAsync(async () =>
        {
            try
            {
                byte[] bytes;
                if (item.PendingTempWriteTask is not null)
                {
                    // The pending task writes the staged PNG; the bytes are read once it is done.
                    await item.PendingTempWriteTask;
                    bytes = await File.ReadAllBytesAsync(sourcePath);
                }
                else if (new FileInfo(sourcePath).Length <= 32L * 1024 * 1024)
                {
                    bytes = await File.ReadAllBytesAsync(sourcePath);
                }
                else
                {
                    ShowChatToast("Photo is too large to edit in the markup tool.", isError: true);
                    return;
                }

                if (gen != _photoMarkupLoadGen || _isSendingStagedFiles)
                {
                    return;
                }

                // Decoding runs off the UI thread. Freezing lets the UI thread use a bitmap
                // created on a pool thread, which WPF requires for cross-thread access.
                var bitmap = await Task.Run(() => DiscussMediaHelper.CreateBitmapSourceFromBytes(bytes));
                if (bitmap.CanFreeze)
                {
                    bitmap.Freeze();
                }

                // The generation is checked again because the decode awaited and a newer request
                // may have started.
                if (gen != _photoMarkupLoadGen || _isSendingStagedFiles)
                {
                    return;
                }

                // The item may have been removed or the dialog closed while loading.
                if (_sendFilesState is null || !_sendFilesState.Items.Contains(item))
                {
                    return;
                }

                // Clears any source message left by a received-photo markup, so the apply handler
                // doesn't pick up a stale one.
                _receivedPhotoMarkupSourceMsg = null;
                if (_sendFilesOverlayControl is not null)
                {
                    // The send overlay is only hidden and keeps its DataContext, so the staged
                    // state survives the markup session.
                    _sendFilesOverlayControl.SendFilesOverlay.Visibility = Visibility.Collapsed;
                }

                if (EnsurePhotoMarkupOverlay() is not null)
                {
                    _photoMarkupOverlayControl!.PnlVideoTrimOptions.Visibility = Visibility.Collapsed;
                    _photoMarkupOverlayControl.IsTrimMode = false;
                    _photoMarkupOverlayControl.SetPhoto(bitmap, item);
                    _photoMarkupOverlayControl.Visibility = Visibility.Visible;
                }
                if (HostPhotoMarkupOverlay is not null)
                {
                    HostPhotoMarkupOverlay.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ShowChatToast($"Could not load photo: {SanitizeUiExceptionMessage(ex)}", isError: true);
            }
        }, "OpenPhotoMarkupModal");
    }

    /// <summary>
    /// Opens markup for a received photo, with no staged item and no size cap. The source message
    /// is kept for the apply step.
    /// </summary>
    private void OpenReceivedPhotoMarkupModal(DiscussMessageItem sourceMsg, string localFilePath)
    {
        if (sourceMsg is null || string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
        {
            return;
        }

        var gen = ++_photoMarkupLoadGen;
        _ = RunUiAsync(async () =>
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(localFilePath);
                if (gen != _photoMarkupLoadGen)
                {
                    return;
                }

                var bitmap = await Task.Run(() => DiscussMediaHelper.CreateBitmapSourceFromBytes(bytes));
                if (bitmap.CanFreeze)
                {
                    bitmap.Freeze();
                }

                if (gen != _photoMarkupLoadGen)
                {
                    return;
                }

                _receivedPhotoMarkupSourceMsg = sourceMsg;
                if (_sendFilesOverlayControl is not null)
                {
                    _sendFilesOverlayControl.SendFilesOverlay.Visibility = Visibility.Collapsed;
                    // Unlike the staged path, this one detaches the send overlay's DataContext.
                    _sendFilesOverlayControl.SendFilesOverlay.DataContext = null;
                }

                if (EnsurePhotoMarkupOverlay() is not null)
                {
                    _photoMarkupOverlayControl!.PnlVideoTrimOptions.Visibility = Visibility.Collapsed;
                    _photoMarkupOverlayControl.IsTrimMode = false;
                    _photoMarkupOverlayControl.SetPhoto(bitmap, null);
                    _photoMarkupOverlayControl.Visibility = Visibility.Visible;
                }

                if (HostPhotoMarkupOverlay is not null)
                {
                    HostPhotoMarkupOverlay.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ShowChatToast($"Could not load photo: {SanitizeUiExceptionMessage(ex)}", isError: true);
            }
        }, "OpenReceivedPhotoMarkupModal");
    }

    /// <summary>
    /// Saves a markup result by encoding the composited bitmap to a staged PNG. Without a send
    /// state, it sends the PNG as a document for the received message. With a send state, it
    /// validates the PNG and replaces the target item. _isSavingPhotoMarkup blocks repeated
    /// requests once work has started.
    /// </summary>
    private void PhotoMarkupOverlay_ApplyRequested(BitmapSource? compositedBitmap, DiscussStagedAttachmentItem? targetItem)
    {
        if (_isSavingPhotoMarkup)
        {
            return;
        }

        // A null bitmap or null target closes the overlay without saving anything.
        if (compositedBitmap is null || targetItem is null)
        {
            ClosePhotoMarkupOverlay();
            return;
        }

        if (_sendFilesState is null)
        {
            var source = _receivedPhotoMarkupSourceMsg;
            if (source is null)
            {
                ClosePhotoMarkupOverlay();
                return;
            }

            // A blank path from CreateStagedUploadPath is reported to the user as not being signed
            // in.
            var stagedPng = _session.CreateStagedUploadPath(".png");
            if (string.IsNullOrWhiteSpace(stagedPng))
            {
                ShowChatToast("Sign in to send annotated photos.", isError: true);
                ClosePhotoMarkupOverlay();
                return;
            }

            _isSavingPhotoMarkup = true;
            _photoMarkupOverlayControl?.SetSavingState(true);
            _ = RunUiAsync(async () =>
            {
                var success = false;
                try
                {
                    // PNG encoding and the file write run on the thread pool.
                    await Task.Run(() =>
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(compositedBitmap));
                        using var fileStream = File.Create(stagedPng);
                        encoder.Save(fileStream);
                    });

                    var pngInfo = new FileInfo(stagedPng);
                    var sent = _session.TrySendPhotoAsDocument(source, stagedPng, pngInfo.Name, pngInfo.Length);

                    // Only a successful send hands the file to the session's cleanup tracking; the
                    // finally block deletes it on every other outcome.
                    if (sent && File.Exists(stagedPng))
                    {
                        _session.TrackStagedCompressedUploadForCleanup(source, stagedPng);
                    }

                    ShowChatToast(sent ? "Photo sent." : "Sign in to send annotated photos.");
                    success = sent;
                }
                catch
                {
                    ShowChatToast("Could not save annotated photo.", isError: true);
                }
                finally
                {
                    if (!success)
                    {
                        if (File.Exists(stagedPng))
                        {
                            try { File.Delete(stagedPng); } catch { }
                        }
                    }

                    ClosePhotoMarkupOverlay();
                }
            }, "PhotoMarkupOverlay_ApplyRequested");
            return;
        }

        // The staged-dialog branch. Here the temp PNG is deleted in every outcome, including a
        // successful replace.
        var stagedPath = _session.CreateStagedUploadPath(".png");
        if (string.IsNullOrWhiteSpace(stagedPath))
        {
            ShowChatToast("Sign in to save annotated photos.", isError: true);
            ClosePhotoMarkupOverlay();
            return;
        }

        _isSavingPhotoMarkup = true;
        _photoMarkupOverlayControl?.SetSavingState(true);
        _ = RunUiAsync(async () =>
        {
            try
            {
                await Task.Run(() =>
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(compositedBitmap));
                    using var fileStream = File.Create(stagedPath);
                    encoder.Save(fileStream);
                });

                // The written PNG goes through the state's own path validation before it may
                // replace the item.
                var (valid, _, _, _) = await _sendFilesState.TryValidatePathAsync(stagedPath);
                if (valid && _sendFilesState is not null)
                {
                    var (replaced, reason, _) = await _sendFilesState.TryReplaceItemAsync(targetItem, stagedPath);
                    if (!replaced)
                    {
                        ShowChatToast(reason ?? "Could not replace the edited file.", isError: true);
                    }
                }
                else
                {
                    ShowChatToast("Could not save annotated photo.", isError: true);
                }
            }
            catch
            {
                ShowChatToast("Could not save annotated photo.", isError: true);
            }
            finally
            {
                if (File.Exists(stagedPath))
                {
                    try { File.Delete(stagedPath); } catch { }
                }

                ClosePhotoMarkupOverlay();
            }
        }, "PhotoMarkupOverlay_ApplyRequested");
    }

    /// <summary>
    /// Toggles image compression directly on the state; the UI reflects it through bindings.
    /// </summary>
    internal void PnlSendCompressOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        _sendFilesState.CompressImages = !_sendFilesState.CompressImages;
    }

    internal void PnlSendGroupOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        _sendFilesState.GroupItems = !_sendFilesState.GroupItems;
    }

    /// <summary>
    /// Picked files go through the same inspection and staging path as dropped files.
    /// </summary>
    internal void BtnSendFilesAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        var dlg = new OpenFileDialog
        {
            Title = "Add Photos, Videos, or Documents",
            Multiselect = true,
            Filter = AttachmentDialogFilter
        };
        if (dlg.ShowDialog(this) == true && dlg.FileNames.Length > 0)
        {
            StageCandidateFilesIntoModal(dlg.FileNames);
        }
    }

    /// <summary>
    /// Returns early when the flag is unchanged, so repeated drag-over events don't recreate
    /// brushes. When highlighted the border is 2 wide in the accent colour, otherwise 1 wide in the
    /// subtle colour.
    /// </summary>
    private void SetSendFilesCardDropHighlight(bool isHighlighted)
    {
        if (_isSendFilesCardDropHighlighted == isHighlighted)
        {
            return;
        }

        _isSendFilesCardDropHighlighted = isHighlighted;
        if (_sendFilesOverlayControl?.BdrSendFilesCard is not null)
        {
            _sendFilesOverlayControl.BdrSendFilesCard.BorderBrush = ThemePalette.CreateBrush(isHighlighted ? "Evtarel.Accent.Blue" : "Evtarel.Border.Subtle");
            _sendFilesOverlayControl.BdrSendFilesCard.BorderThickness = isHighlighted ? new Thickness(2) : new Thickness(1);
        }
    }

    /// <summary>
    /// Accepts file drops and PNG, bitmap and device-independent bitmap data as copy operations.
    /// Other data leaves the event unhandled.
    /// </summary>
    internal void SendFilesOverlay_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (_isSendingStagedFiles || _sendFilesState is null)
        {
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetDataPresent("PNG") ||
            e.Data.GetDataPresent(DataFormats.Bitmap) ||
            e.Data.GetDataPresent("DeviceIndependentBitmap"))
        {
            SetSendFilesCardDropHighlight(true);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    /// <summary>
    /// DragLeave also fires when moving between child elements, so the highlight is cleared only
    /// when the cursor is really outside the overlay.
    /// </summary>
    internal void SendFilesOverlay_PreviewDragLeave(object sender, DragEventArgs e)
    {
        if (_sendFilesOverlayControl is not null && !IsScreenCursorInsideElement(_sendFilesOverlayControl.SendFilesOverlay))
        {
            SetSendFilesCardDropHighlight(false);
        }
    }

    /// <summary>
    /// Copies a stream into a byte array only if it holds between 1 and maxBytes bytes. It returns
    /// false with an empty array for a null stream, a non-positive limit, an oversize or empty
    /// stream, or any read error. For example, with maxBytes of 10 MB, a 12 MB non-seekable stream
    /// is read until the running total passes 10 MB and then rejected.
    /// </summary>
    internal static bool TryReadBoundedStream(Stream stream, long maxBytes, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (stream is null || maxBytes <= 0)
        {
            return false;
        }

        try
        {
            if (stream.CanSeek)
            {
                // Seekable streams are rejected up front from Length, then rewound so reading
                // starts at the beginning whatever the caller's position.
                if (stream.Length <= 0 || stream.Length > maxBytes)
                {
                    return false;
                }

                stream.Position = 0;
            }

            // Initial capacity is the length capped at 1 MiB, so the int cast cannot overflow;
            // non-seekable streams start at 4096.
            using var buffer = new MemoryStream(stream.CanSeek ? (int)Math.Min(stream.Length, 1024 * 1024) : 4096);
            var chunk = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                totalRead += read;
                // Enforces the limit for non-seekable streams, and for seekable ones that deliver
                // more than their Length reported.
                if (totalRead > maxBytes)
                {
                    return false;
                }

                buffer.Write(chunk, 0, read);
            }

            // A non-seekable stream that yields nothing is treated as a failure.
            if (totalRead <= 0)
            {
                return false;
            }

            bytes = buffer.ToArray();
            return true;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}
