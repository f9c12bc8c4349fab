/*
 * Opens a photo markup editor for a staged attachment or for a photo received in chat, then saves
 * the result as a PNG. For a staged attachment, the PNG replaces the staged item; for a received
 * photo, it starts a reply carrying the PNG. Loads compare a generation number against
 * _photoMarkupLoadGen after each await, so an older load never opens over a newer one. Save paths
 * always clear _isSavingPhotoMarkup and the overlay's saving state. It also runs preference
 * actions once deferred sections are revealed, and builds deferred audio-device apply actions.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the editor for a staged item once any pending temp write is done and the same load
    /// generation, send state and non-sending condition still hold.
    /// </summary>
    private async Task LoadPhotoMarkupForStagedItemAsync(DiscussStagedAttachmentItem item, int gen, string sourcePath)
    {
        try
        {
            if (item.PendingTempWriteTask != null)
            {
                try
                {
                    // The staged file may still be being written; a failed write is only logged,
                    // and the File.Exists check below then decides.
                    await item.PendingTempWriteTask;
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("send_files", "open_photo_markup_pending_write", ex);
                }
            }

            // Another open, a close or a send may have happened during the await, so this stale
            // load stops without touching the UI.
            if (gen != _photoMarkupLoadGen || _sendFilesState == null || _isSendingStagedFiles)
                return;

            if (!File.Exists(sourcePath))
            {
                ShowChatToast("Photo file is no longer available on disk.", true);
                return;
            }

            // Decoding runs on a pool thread so the UI stays responsive for large photos.
            var bitmap = await Task.Run(() => PhotoMarkupRenderer.LoadEditableBitmap(sourcePath, 2560));
            // Checked again because the state can change during the decode.
            if (gen != _photoMarkupLoadGen || _sendFilesState == null || _isSendingStagedFiles)
                return;

            var overlay = EnsurePhotoMarkupOverlay();
            overlay.OpenForItem(item, bitmap);
            overlay.PhotoMarkupOverlay.Visibility = Visibility.Visible;
            HostPhotoMarkupOverlay.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Only the current generation reports an error, so a stale failure cannot close an
            // editor opened by a newer load.
            if (gen == _photoMarkupLoadGen)
            {
                ClosePhotoMarkupOverlay();
                ShowChatToast("Could not open photo markup editor: " + ex.Message, true);
            }
        }
    }

    /// <summary>
    /// Wraps a received photo in a fresh staged item so the same editor can open it, with no
    /// send-state checks.
    /// </summary>
    private async Task LoadPhotoMarkupForReceivedMessageAsync(DiscussMessageItem sourceMsg, string localFilePath, int gen)
    {
        try
        {
            var bitmap = await Task.Run(() => PhotoMarkupRenderer.LoadEditableBitmap(localFilePath, 2560));
            if (gen != _photoMarkupLoadGen)
                return;

            // The name falls back from the message's file name to the path's file name, then to
            // "photo.jpg".
            var fileName = !string.IsNullOrWhiteSpace(sourceMsg.FileName)
                ? sourceMsg.FileName
                : Path.GetFileName(localFilePath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "photo.jpg";

            var item = new DiscussStagedAttachmentItem
            {
                SourceFilePath = localFilePath,
                FileName = fileName,
                IsCompressibleImage = true,
                PixelWidth = bitmap.PixelWidth,
                PixelHeight = bitmap.PixelHeight
            };

            // Records the message being edited; it is cleared again if opening fails.
            _receivedPhotoMarkupSourceMsg = sourceMsg;
            var overlay = EnsurePhotoMarkupOverlay();
            overlay.OpenForItem(item, bitmap);
            overlay.PhotoMarkupOverlay.Visibility = Visibility.Visible;
            HostPhotoMarkupOverlay.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            if (gen == _photoMarkupLoadGen)
            {
                _receivedPhotoMarkupSourceMsg = null;
                ClosePhotoMarkupOverlay();
                ShowChatToast("Could not open photo markup editor: " + ex.Message, true);
            }
        }
    }

    /// <summary>
    /// Writes the composited PNG to stagedPath, then swaps it into the staged list under a
    /// "_marked" name.
    /// </summary>
    private async Task ApplyPhotoMarkupToStagedItemAsync(BitmapSource compositedBitmap, string stagedPath, DiscussStagedAttachmentItem targetItem)
    {
        try
        {
            await Task.Run(() => PhotoMarkupRenderer.SaveAnnotatedPng(compositedBitmap, stagedPath));

            // For example, "IMG_1.jpg" becomes "IMG_1_marked.png" and "IMG_1_marked.jpg" becomes
            // "IMG_1_marked.png" without a doubled suffix. An empty name becomes
            // "site_photo_marked.png".
            var baseName = Path.GetFileNameWithoutExtension(targetItem.FileName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "site_photo";
            if (!baseName.EndsWith("_marked", StringComparison.OrdinalIgnoreCase))
                baseName += "_marked";
            var newFileName = baseName + ".png";

            // If the item can't be replaced, the PNG just written would be orphaned, so it is
            // deleted.
            if (_sendFilesState != null && _sendFilesState.ReplaceItem(targetItem, stagedPath, true, newFileName, true))
            {
                ShowChatToast("Photo markup applied", false);
            }
            else
            {
                try
                {
                    if (File.Exists(stagedPath))
                        File.Delete(stagedPath);
                }
                catch
                {
                }
                ShowChatToast("Could not update staged photo.", true);
            }
        }
        catch (Exception ex)
        {
            try
            {
                if (File.Exists(stagedPath))
                    File.Delete(stagedPath);
            }
            catch
            {
            }
            ShowChatToast("Failed to apply markup: " + ex.Message, true);
        }
        finally
        {
            // Whatever the outcome, the saving flag is reset and the editor closes.
            _isSavingPhotoMarkup = false;
            _photoMarkupOverlayControl?.SetSavingState(false);
            ClosePhotoMarkupOverlay();
        }
    }

    /// <summary>
    /// On success the PNG is handed to the send modal as a reply, so it is only deleted on failure.
    /// </summary>
    private async Task ApplyPhotoMarkupToReceivedPhotoAsync(BitmapSource compositedBitmap, string stagedPng, DiscussMessageItem receivedSource)
    {
        try
        {
            await Task.Run(() => PhotoMarkupRenderer.SaveAnnotatedPng(compositedBitmap, stagedPng));
            ClosePhotoMarkupOverlay();
            StartReplyToMessage(receivedSource);
            OpenSendFilesModal(new[] { stagedPng }, true, true);
        }
        catch (Exception ex)
        {
            try
            {
                if (File.Exists(stagedPng))
                    File.Delete(stagedPng);
            }
            catch
            {
            }
            ShowChatToast("Failed to apply markup: " + ex.Message, true);
            ClosePhotoMarkupOverlay();
        }
        finally
        {
            // The overlay is not closed here; both the success and failure paths already close it.
            _isSavingPhotoMarkup = false;
            _photoMarkupOverlayControl?.SetSavingState(false);
        }
    }

    /// <summary>
    /// Runs the action only after deferred sections are revealed and a Loaded-priority yield has
    /// passed. It runs only if this same preferences opening is still showing and the window is not
    /// closing.
    /// </summary>
    private async Task RevealPreferenceSectionsThenRunAsync(DownloadSettingsOverlayControl overlay, int openVersion, Action<DownloadSettingsOverlayControl> action)
    {
        await overlay.RevealDeferredSectionsAsync(() => IsDownloadSettingsOverlayOpen && !_allowClose);
        await Dispatcher.Yield(DispatcherPriority.Loaded);
        if (openVersion == _preferencesOpenVersion && IsDownloadSettingsOverlayOpen && !_allowClose)
            action(overlay);
    }

    /// <summary>
    /// Captures the option now and returns a task factory, so applying the device waits until the
    /// caller invokes it.
    /// </summary>
    private Func<Task> CreateApplyAudioInputAction(AudioDeviceOption opt)
    {
        return () => ApplySelectedAudioInputAsync(opt);
    }

    private Func<Task> CreateApplyAudioOutputAction(AudioDeviceOption opt)
    {
        return () => ApplySelectedAudioOutputAsync(opt);
    }
}
