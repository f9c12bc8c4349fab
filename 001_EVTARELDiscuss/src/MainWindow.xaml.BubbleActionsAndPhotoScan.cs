/*
 * Handles the message bubble actions, emoji insertion and the AI site-photo scan for the main chat
 * window. The scan starts from a menu item in the media overlay, resolves the photo message shown
 * there, and hands it to LaunchAiPhotoScanForMessageAsync. That method finds the schedule file,
 * reads the photo from disk, picks an image MIME type and loads leaf schedule tasks, cached first
 * and fetched remotely second. It then opens PhotoScanResultWindow modally. The
 * _isPreparingPhotoScan flag blocks overlapping scans. _hoveredMessageItem is written by the row
 * mouse handlers and read by the keyboard translate and bookmark shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Controls.Overlays;
using SysPath = System.IO.Path;
using SysRuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;
using SysOSPlatform = System.Runtime.InteropServices.OSPlatform;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColors = System.Windows.Media.Colors;
using WpfColor = System.Windows.Media.Color;
using WpfClipboard = System.Windows.Clipboard;
using WpfOrientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the overlay's "AI Scan Progress" menu item with a sparkle icon; clicking it runs
        /// the overlay scan launch through RunUiAsync.
        /// </summary>
        private MenuItem BuildAiPhotoScanContextMenuItem(MediaOverlayWindow overlay)
        {
            var item = new MenuItem
            {
                Name = OverlayAiPhotoScanMenuItemName,
                Header = "AI Scan Progress",
            };
            // The style comes from the overlay's own resources; when it is absent, the item keeps
            // the default MenuItem style.
            if (overlay.TryFindResource("OverlayMenuItemStyle") is Style st)
                item.Style = st;
            var path = new System.Windows.Shapes.Path
            {
                StrokeThickness = 2.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            // If the application has no geometry under this key, the path has no data and the icon
            // is blank, but the item still works.
            var geom = System.Windows.Application.Current?.TryFindResource("GeoAiSparkle") as Geometry;
            if (geom != null)
                path.Data = geom;
            // A resource reference, unlike a one-time lookup, keeps the stroke following later
            // changes to the accent brush.
            path.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "Evtarel.Accent.Blue");
            // The canvas gives the path a 24 by 24 coordinate space, which the Viewbox scales down
            // to a 15 by 15 icon.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(path);
            item.Icon = new Viewbox { Width = 15, Height = 15, Child = canvas };
            item.Click += (_, e) =>
            {
                // Marking the click handled keeps it from bubbling to parent menu handlers.
                e.Handled = true;
                RunUiAsync(() => LaunchAiPhotoScanFromMediaOverlayAsync(overlay), "LaunchAiPhotoScanFromMediaOverlayAsync");
            };
            return item;
        }

        /// <summary>
        /// Picks the photo message in this order: the filmstrip's SelectedItem, then the first item
        /// whose IsSelected is true, then the first filmstrip item. For example, items A and B with
        /// only B flagged as selected give B, and with no flags give A. It returns null when the
        /// filmstrip is missing or holds no filmstrip items.
        /// </summary>
        private static DiscussMessageItem? ResolveActiveOverlayPhotoMessage(MediaOverlayWindow overlay)
        {
            if (overlay.LstFilmstrip?.SelectedItem is MediaFilmstripItemVm selectedVm)
                return selectedVm.Message;

            if (overlay.LstFilmstrip != null)
            {
                MediaFilmstripItemVm? fallback = null;
                foreach (var item in overlay.LstFilmstrip.Items)
                {
                    if (item is not MediaFilmstripItemVm vm)
                        continue;
                    fallback ??= vm;
                    if (vm.IsSelected)
                        return vm.Message;
                }
                if (fallback != null)
                    return fallback.Message;
            }

            return null;
        }

        /// <summary>
        /// Chooses the schedule file from the message's ProjectFile, then the selected dialog's
        /// ProjectFile, then the selected project's EffectiveFileKey unless that project is
        /// non-project scope. An empty string means none was found, which the caller reports with a
        /// toast.
        /// </summary>
        private string ResolveScheduleFilenameForPhotoScan(DiscussMessageItem? msg)
        {
            // Rejects blank values and the "NON_PROJECT" marker in any letter case, so that marker
            // never passes as a file name.
            static bool NonEmpty(string? v) =>
                !string.IsNullOrWhiteSpace(v) &&
                !v.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase);

            if (msg != null)
            {
                var fromMsg = (msg.ProjectFile ?? string.Empty).Trim();
                if (NonEmpty(fromMsg))
                    return fromMsg;
            }

            var dialog = _session.SelectedDialog;
            if (dialog != null)
            {
                var fromDialog = (dialog.ProjectFile ?? string.Empty).Trim();
                if (NonEmpty(fromDialog))
                    return fromDialog;
            }

            var project = _session.SelectedProject;
            if (project != null && !project.IsNonProjectScope)
            {
                var fromProject = (project.EffectiveFileKey ?? string.Empty).Trim();
                if (NonEmpty(fromProject))
                    return fromProject;
            }

            return string.Empty;
        }

        internal async Task LaunchAiPhotoScanFromMediaOverlayAsync(MediaOverlayWindow overlay)
        {
            // A scan that is still being prepared makes a second launch return silently.
            if (_isPreparingPhotoScan || overlay == null)
                return;

            var msg = ResolveActiveOverlayPhotoMessage(overlay);
            if (msg == null || msg.IsVideoMedia)
            {
                ShowChatToast("Select a site photo to run AI progress scanning.", isError: true);
                return;
            }

            // The result dialog is owned by the overlay while it is on screen; otherwise the main
            // window owns it.
            Window scanOwner = overlay.IsVisible ? overlay : this;
            await LaunchAiPhotoScanForMessageAsync(msg, scanOwner);
        }

        internal async Task LaunchAiPhotoScanForMessageAsync(DiscussMessageItem? msg, Window? ownerWindow = null)
        {
            // The guards are repeated because this method is also called directly, not only from
            // the overlay.
            if (_isPreparingPhotoScan || msg == null || msg.IsVideoMedia)
                return;

            var scheduleFile = ResolveScheduleFilenameForPhotoScan(msg);
            if (string.IsNullOrWhiteSpace(scheduleFile))
            {
                ShowChatToast("Open a project schedule discussion before running AI Site-Photo Scan.", isError: true);
                return;
            }

            // The flag is set only after the schedule check, so that early return needs no reset.
            // It stays set while the modal dialog is open, and the finally block clears it on
            // every exit, including exceptions.
            _isPreparingPhotoScan = true;
            try
            {
                // ConfigureAwait(true) keeps each continuation on the UI thread, which the toasts
                // and the creation of the window need.
                var readablePath = await ResolveAttachmentPathAsync(msg).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(readablePath) || !File.Exists(readablePath))
                {
                    ShowChatToast("Photo is still downloading or unavailable on disk.", isError: true);
                    return;
                }

                // The file is read on a worker thread so a large photo does not freeze the UI.
                var photoBytes = await Task.Run(() => File.ReadAllBytes(readablePath)).ConfigureAwait(true);
                if (photoBytes.Length == 0)
                {
                    ShowChatToast("Unable to read photo bytes for AI scan.", isError: true);
                    return;
                }

                // The display name falls back from the message's FileName to the disk file's name,
                // and then to "site_photo.jpg".
                var photoName = !string.IsNullOrWhiteSpace(msg.FileName)
                    ? msg.FileName.Trim()
                    : SysPath.GetFileName(readablePath);
                if (string.IsNullOrWhiteSpace(photoName))
                    photoName = "site_photo.jpg";

                // The type guessed from the display name is used when it is an image type;
                // otherwise the type from the disk path is used if it is one, and if neither is an
                // image type the photo goes as image/jpeg.
                var mimeType = DiscussApiClient.GuessMimeType(photoName);
                if (!mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    var mimeFromPath = DiscussApiClient.GuessMimeType(readablePath);
                    mimeType = mimeFromPath.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        ? mimeFromPath
                        : "image/jpeg";
                }

                // The remote fetch runs only when the cache is empty. A failed or empty fetch
                // leaves the list empty, which ends in the "no leaf tasks" toast below.
                var scheduleTasks = await _session.GetCachedScheduleTasksAsync(scheduleFile);
                if (scheduleTasks.Count == 0)
                {
                    var fetch = await _session.FetchRemoteScheduleTasksAsync(scheduleFile, CancellationToken.None, false);
                    if (fetch.Success && fetch.Tasks.Count > 0)
                        scheduleTasks = fetch.Tasks;
                }

                // Only the filtered leaf tasks go to the scan window, and an empty result stops
                // the scan before any dialog opens.
                var leafTasks = DiscussApiClient.FilterLeafTasksForPhotoScan(scheduleTasks);
                if (leafTasks.Count == 0)
                {
                    ShowChatToast("No active leaf schedule tasks found for this project.", isError: true);
                    return;
                }

                // The invariant culture keeps the local date in yyyy-MM-dd form whatever the
                // user's regional settings are.
                var eventDateYmd = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                // Visibility is checked again because the overlay may have closed during the
                // awaits above.
                var scanWindow = new EVTAREL.Discuss.Controls.Overlays.PhotoScanResultWindow(
                    ownerWindow != null && ownerWindow.IsVisible ? ownerWindow : this,
                    _session.Api,
                    scheduleFile,
                    photoName,
                    mimeType,
                    photoBytes,
                    leafTasks,
                    eventDateYmd,
                    true);

                // ShowDialog blocks until the window closes. The success toast needs both a true
                // dialog result and a successful SaveResult.
                var dlgResult = scanWindow.ShowDialog();
                if (dlgResult == true && scanWindow.SaveResult?.Success == true)
                {
                    ShowChatToast(
                        $"Saved AI site-photo progress evidence ({scanWindow.SavedTaskUpdateCount} task update(s))",
                        isError: false);
                }
            }
            catch (Exception ex)
            {
                // Any failure during preparation or in the dialog ends as an error toast showing
                // the exception message.
                ShowChatToast("AI Photo Scan failed: " + ex.Message, isError: true);
            }
            finally
            {
                _isPreparingPhotoScan = false;
            }
        }

        /// <summary>
        /// Toggles a reaction from a chip. The chip supplies the emoji, whether the user already
        /// chose it, and the message the reaction belongs to, which may differ from the bubble's
        /// Tag. A plain string parameter supplies only the emoji. Clicks are ignored in selection
        /// mode.
        /// </summary>
        internal void BtnReactionChip_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_session.IsMessageSelectionMode)
                return;
            if (sender is not Button btn)
                return;
            if (btn.Tag is not DiscussMessageItem targetMsg)
                return;
            var emoji = string.Empty;
            var myReaction = false;
            if (btn.CommandParameter is DiscussReactionChipItem chip)
            {
                emoji = chip.Emoji;
                myReaction = chip.IsChosenByMe;
                targetMsg = targetMsg.ResolveReactionTargetMessage(chip);
            }
            else if (btn.CommandParameter is string emojiStr)
                emoji = emojiStr;
            if (string.IsNullOrWhiteSpace(emoji))
                return;
            // An emoji is recorded as recently used only when the user has not already chosen it
            // on this chip.
            if (!myReaction)
                EmojiCatalog.RecordRecent(emoji);
            RunUiAsync(() => _session.ToggleReactionAsync(targetMsg, emoji), nameof(BtnReactionChip_Click));
        }

        /// <summary>
        /// Remembers the row under the mouse for the keyboard shortcuts, taking the message from
        /// the row's Tag before its DataContext.
        /// </summary>
        internal void MsgRow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is not FrameworkElement row)
                return;
            var msg = row.Tag as DiscussMessageItem ?? row.DataContext as DiscussMessageItem;
            if (msg != null)
                _hoveredMessageItem = msg;
        }

        internal void MsgRow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is not FrameworkElement row)
                return;
            var msg = row.Tag as DiscussMessageItem ?? row.DataContext as DiscussMessageItem;
            // The field is cleared only if it still holds this row's message. A leave event that
            // arrives after the next row's enter then does not wipe the new hover target.
            if (msg != null && ReferenceEquals(_hoveredMessageItem, msg))
                _hoveredMessageItem = null;
        }

        internal void BtnBubbleTranslate_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn || btn.Tag is not DiscussMessageItem msg)
                return;
            RunUiAsync(() => ToggleOrTranslateSingleMessageAsync(msg), nameof(BtnBubbleTranslate_Click));
        }

        /// <summary>
        /// Intelligent Interceptor:
        /// - If message is already translated on screen, remove it instantly (0 AI tokens).
        /// - If not translated, execute liquid translation for the single message.
        /// </summary>
        internal async Task ToggleOrTranslateSingleMessageAsync(DiscussMessageItem? msg)
        {
            if (msg == null || msg.IsDeleted || msg.IsCallMessage || !msg.HasCopyableTextOrCaption)
                return;

            // A visible or in-progress translation is hidden instead of translated again. This
            // check comes before the plan check, so hiding works on every plan.
            if (msg.HasVisibleTranslation || msg.IsTranslating)
            {
                _session.HideMessageTranslation(msg);
                return;
            }

            // Users without paid translation access get the upgrade modal, and no translation
            // runs.
            if (!_session.Auth.HasPaidChatTranslationAccess)
            {
                OpenTranslateUpgradeModal(_session.Auth.PlanTier);
                return;
            }

            await ExecuteMessageTranslationAsync(msg);
        }

        /// <summary>
        /// Picks what to translate in this order: the hovered message, then all eligible selected
        /// messages in selection mode, then the last text message from someone else, then the last
        /// text message from anyone.
        /// </summary>
        internal async Task TriggerKeyboardInstantTranslateAsync()
        {
            if (_hoveredMessageItem != null && !_hoveredMessageItem.IsDeleted && _hoveredMessageItem.HasCopyableTextOrCaption)
            {
                await ToggleOrTranslateSingleMessageAsync(_hoveredMessageItem);
                return;
            }

            if (_session.IsMessageSelectionMode)
            {
                var selected = _session.GetSelectedMessages()
                    .Where(m => !m.IsDeleted && !m.IsCallMessage && m.HasCopyableTextOrCaption)
                    .ToList();
                if (selected.Count > 0)
                {
                    // A single plan check covers the whole batch. The selected messages then go
                    // straight to translation, one after another, without the hide toggle.
                    if (!_session.Auth.HasPaidChatTranslationAccess)
                    {
                        OpenTranslateUpgradeModal(_session.Auth.PlanTier);
                        return;
                    }
                    foreach (var m in selected)
                    {
                        await ExecuteMessageTranslationAsync(m);
                    }
                    return;
                }
            }

            // The user's own messages are skipped here and are used only when no one else's text
            // message exists.
            var lastTextMsg = _session.ActiveMessages
                .LastOrDefault(m => !m.IsDeleted && !m.IsCallMessage && !m.IsOwnMessage && m.HasCopyableTextOrCaption);
            
            if (lastTextMsg == null)
            {
                lastTextMsg = _session.ActiveMessages
                    .LastOrDefault(m => !m.IsDeleted && !m.IsCallMessage && m.HasCopyableTextOrCaption);
            }

            if (lastTextMsg != null)
            {
                await ToggleOrTranslateSingleMessageAsync(lastTextMsg);
            }
        }

        /// <summary>
        /// Picks the bookmark target in this order: the hovered message, then the last eligible
        /// selected message in selection mode, then the last eligible active message.
        /// </summary>
        internal async Task TriggerKeyboardInstantBookmarkAsync()
        {
            DiscussMessageItem? target = _hoveredMessageItem;
            if (target == null && _session.IsMessageSelectionMode)
            {
                target = _session.GetSelectedMessages()
                    .LastOrDefault(m => !m.IsDeleted && !m.IsCallMessage);
            }

            if (target == null)
            {
                target = _session.ActiveMessages
                    .LastOrDefault(m => !m.IsDeleted && !m.IsCallMessage);
            }

            // The check is repeated because the hovered message is taken without filtering and may
            // be deleted or a call.
            if (target != null && !target.IsDeleted && !target.IsCallMessage)
            {
                var bookmarked = await _session.ToggleMessageBookmarkAsync(target);
                ShowChatToast(bookmarked ? "Message bookmarked" : "Bookmark removed");
            }
        }

        internal void BtnBubbleBookmark_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn || btn.Tag is not DiscussMessageItem msg || msg.IsDeleted || msg.IsCallMessage)
                return;
            RunUiAsync(async () =>
            {
                var bookmarked = await _session.ToggleMessageBookmarkAsync(msg);
                ShowChatToast(bookmarked ? "Message bookmarked" : "Bookmark removed");
            }, nameof(BtnBubbleBookmark_Click));
        }

        internal void BtnBubbleCopy_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn || btn.Tag is not DiscussMessageItem msg)
                return;
            // Nothing is copied, and no toast is shown, when the message has no copyable text.
            var text = ResolveCopyableText(msg, null);
            if (string.IsNullOrEmpty(text))
                return;
            try
            {
                DiscussClipboardHelper.SetFormattedText(text);
                // The toast says "Caption copied!" when the text is a caption shown on media, and
                // "Text copied!" otherwise.
                ShowChatToast(msg.HasVisibleCaptionOnMedia ? "Caption copied!" : "Text copied!");
            }
            catch { /* ignore */ }
        }

        internal void BtnBubbleReply_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is Button btn && btn.Tag is DiscussMessageItem msg && msg.CanReplyToMessage)
                StartReplyToMessage(msg);
        }

        internal void BtnBubbleReact_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn)
                return;
            // Only a message that cannot take reactions stops here; a button whose Tag is not a
            // message still opens the menu.
            if (btn.Tag is DiscussMessageItem msg && !msg.CanReactToMessage)
                return;

            var bubble = FindBubbleRootForActionButton(btn);
            // The bubble's own context menu is preferred, and the window-level resource is used
            // when no bubble is found.
            var cm = bubble?.ContextMenu ?? FindResource("MessageBubbleContextMenu") as ContextMenu;
            if (cm == null)
                return;

            FrameworkElement target = (FrameworkElement?)bubble ?? btn;
            cm.PlacementTarget = target;
            cm.Placement = PlacementMode.MousePoint;
            cm.VerticalOffset = 0;
            // The menu is prepared for its target before it opens, so it shows items for this
            // message.
            PrepareMessageBubbleContextMenu(target, cm);
            cm.IsOpen = true;
        }

        /// <summary>
        /// Opens the same bubble context menu as the react button, without the reaction check, and
        /// also resets the horizontal offset.
        /// </summary>
        internal void BtnBubbleMore_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn)
                return;

            var bubble = FindBubbleRootForActionButton(btn);
            var cm = bubble?.ContextMenu ?? FindResource("MessageBubbleContextMenu") as ContextMenu;
            if (cm == null)
                return;

            FrameworkElement target = (FrameworkElement?)bubble ?? btn;
            cm.PlacementTarget = target;
            cm.Placement = PlacementMode.MousePoint;
            cm.HorizontalOffset = 0;
            cm.VerticalOffset = 0;
            PrepareMessageBubbleContextMenu(target, cm);
            cm.IsOpen = true;
        }

        private void BtnComposerEmoji_Click(object sender, RoutedEventArgs e)
        {
            var popup = FindName("PopupComposerEmoji") as Popup;
            if (popup != null)
            {
                // The picker is created before the popup first opens, so the popup has content to
                // show.
                if (!popup.IsOpen)
                    EnsureComposerEmojiPicker();
                popup.IsOpen = !popup.IsOpen;
            }
        }

        private void PopupComposerEmoji_Opened(object? sender, EventArgs e)
        {
            // Refreshes the composer picker every time the popup opens.
            EnsureComposerEmojiPicker().RefreshForOpen();
        }

        private void ComposerEmojiPicker_EmojiPicked(object sender, string emoji)
        {
            // The emoji goes in at the composer caret, and the popup closes even when the emoji is
            // empty.
            if (!string.IsNullOrEmpty(emoji))
                TxtComposer?.InsertTextAtCaret(emoji);

            var popup = FindName("PopupComposerEmoji") as Popup;
            if (popup != null)
                popup.IsOpen = false;
        }

        internal void BtnSendFilesEmoji_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while the send-files overlay or its popup is absent.
            var popup = _sendFilesOverlayControl?.PopupSendFilesEmoji;
            if (popup != null)
                popup.IsOpen = !popup.IsOpen;
        }

        internal void PopupSendFilesEmoji_Opened(object? sender, EventArgs e)
        {
            _sendFilesOverlayControl?.SendFilesEmojiPicker?.RefreshForOpen();
        }

        internal void SendFilesEmojiPicker_EmojiPicked(object? sender, string emoji)
        {
            var overlayControl = _sendFilesOverlayControl;
            if (overlayControl == null)
                return;
            InsertEmojiIntoTextBox(overlayControl.TxtSendFilesCaption, overlayControl.PopupSendFilesEmoji, emoji);
        }

        /// <summary>
        /// Replaces the current selection with the emoji and puts the caret after it. For example,
        /// text "abcd" with start 1 and length 2 becomes "a" + emoji + "d". A start outside the
        /// text appends at the end, and Math.Min keeps the removal inside the text. The caret moves
        /// by emoji.Length in UTF-16 units, which is 2 for a surrogate-pair emoji.
        /// </summary>
        private static void InsertEmojiIntoTextBox(TextBox targetBox, Popup? popup, string emoji)
        {
            if (string.IsNullOrEmpty(emoji))
                return;
            var start = targetBox.SelectionStart;
            var length = targetBox.SelectionLength;
            var text = targetBox.Text ?? string.Empty;
            if (start < 0 || start > text.Length)
                start = text.Length;
            var next = text.Remove(start, Math.Min(length, text.Length - start)).Insert(start, emoji);
            targetBox.Text = next;
            targetBox.SelectionStart = start + emoji.Length;
            targetBox.SelectionLength = 0;
            targetBox.Focus();
            if (popup != null)
                popup.IsOpen = false;
        }

        /// <summary>
        /// Walks up through visual or logical parents until it reaches a Border named
        /// MsgBubbleRoot.
        /// </summary>
        private static Border? FindAncestorBubbleRoot(DependencyObject? start)
        {
            for (var current = start; current != null; current = GetVisualOrLogicalParent(current))
            {
                if (current is Border b && string.Equals(b.Name, "MsgBubbleRoot", StringComparison.Ordinal))
                    return b;
            }
            return null;
        }

        /// <summary>
        /// For a button outside the bubble, this finds the enclosing MsgRowHoverHost grid and
        /// searches down from it for the bubble border.
        /// </summary>
        private static Border? FindBubbleRootForActionButton(DependencyObject? start)
        {
            var bubble = FindAncestorBubbleRoot(start);
            if (bubble != null)
                return bubble;

            for (var current = start; current != null; current = GetVisualOrLogicalParent(current))
            {
                if (current is Grid { Name: "MsgRowHoverHost" } host)
                    return FindNamedDescendant<Border>(host, "MsgBubbleRoot");
            }

            return null;
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first element of type T with this
        /// exact name, or null.
        /// </summary>
        private static T? FindNamedDescendant<T>(DependencyObject? root, string name)
            where T : FrameworkElement
        {
            if (root == null)
                return null;

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed && string.Equals(typed.Name, name, StringComparison.Ordinal))
                    return typed;

                var nested = FindNamedDescendant<T>(child, name);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Builds a template that only presents the button's content. Sealing makes the template
        /// read-only so one instance can be shared by many buttons.
        /// </summary>
        private static ControlTemplate BuildSharedQuickReactionButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            };
            template.Seal();
            return template;
        }
    }
}
