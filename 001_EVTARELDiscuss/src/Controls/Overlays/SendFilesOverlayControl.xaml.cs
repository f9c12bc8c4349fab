/*
 * Every UI event raised by the overlay's markup is routed to the method of the same name on the
 * host window, so the control keeps almost no state of its own. The one piece of state is the
 * emoji picker, which is built on first use and whose picks also flow on to the host. Keyboard
 * activation of the two option panels is turned into a synthetic left-button event, so the host
 * handles mouse and keyboard through the same method. Host must be assigned after construction;
 * until then every handler does nothing because of the null-conditional calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Send-files overlay. Its event handlers forward to the
    /// <see cref="Host"/> MainWindow, which holds the actual behavior.
    /// The emoji picker is created lazily and hosted in
    /// HostSendFilesEmojiPicker by <see cref="EnsureEmojiPicker"/>.
    /// </summary>
    public partial class SendFilesOverlayControl : UserControl
    {
        /// <summary>
        /// Set once and never cleared, so the same picker and its EmojiPicked subscription last as
        /// long as the control.
        /// </summary>
        private TelegramEmojiPicker? _sendFilesEmojiPicker;

        /// <summary>
        /// Host MainWindow whose handler bodies these x:Name handlers forward
        /// to.
        /// </summary>
        internal MainWindow? Host { get; set; }

        /// <summary>
        /// Lazy emoji picker instance, or null until
        /// <see cref="EnsureEmojiPicker"/> has run.
        /// </summary>
        internal TelegramEmojiPicker? SendFilesEmojiPicker
        {
            get
            {
                return this._sendFilesEmojiPicker;
            }
        }

        public SendFilesOverlayControl()
        {
            this.InitializeComponent();
            // Registered after InitializeComponent because TxtSendFilesCaption is only assigned
            // there; with no host, the paste goes ahead with default handling since nothing
            // cancels it.
            System.Windows.DataObject.AddPastingHandler(this.TxtSendFilesCaption, new System.Windows.DataObjectPastingEventHandler(this.TxtSendFilesCaption_OnPasting));
        }
        /// <summary>
        /// Ensure the lazy emoji picker exists and is hosted in
        /// HostSendFilesEmojiPicker.
        /// </summary>
        internal TelegramEmojiPicker EnsureEmojiPicker()
        {
            // The early return makes repeated popup openings reuse the first picker, so
            // EmojiPicked is subscribed only once and each pick reaches the host once.
            if (this._sendFilesEmojiPicker != null)
            {
                return this._sendFilesEmojiPicker;
            }
            var picker = new TelegramEmojiPicker();
            // ClearTypeHint.Enabled lets WPF keep ClearType text inside the popup, which has
            // AllowsTransparency set and would otherwise render text in grayscale.
            System.Windows.Media.RenderOptions.SetClearTypeHint(picker, System.Windows.Media.ClearTypeHint.Enabled);
            picker.UseLayoutRounding = true;
            picker.SnapsToDevicePixels = true;
            System.Windows.Media.TextOptions.SetTextFormattingMode(picker, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextRenderingMode(picker, System.Windows.Media.TextRenderingMode.ClearType);
            picker.EmojiPicked += this.SendFilesEmojiPicker_EmojiPicked;
            // Hosting the picker in the popup's ContentControl makes it visible on this opening
            // and on every later one.
            this.HostSendFilesEmojiPicker.Content = picker;
            this._sendFilesEmojiPicker = picker;
            return picker;
        }

        private void TxtSendFilesCaption_OnPasting(System.Object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            this.Host?.TxtSendFilesCaption_OnPasting(sender, e);
        }

        private void BtnCancelSendFiles_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnCancelSendFiles_Click(sender, e);
        }

        private void BtnConfirmSendFiles_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnConfirmSendFiles_Click(sender, e);
        }

        private void BtnDetachSendFilesReply_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnDetachSendFilesReply_Click(sender, e);
        }

        private void BtnRemoveStagedItem_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnRemoveStagedItem_Click(sender, e);
        }

        private void BtnMarkupStagedItem_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnMarkupStagedItem_Click(sender, e);
        }

        private void BtnSendFilesAdd_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnSendFilesAdd_Click(sender, e);
        }

        private void BtnSendFilesEmoji_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnSendFilesEmoji_Click(sender, e);
        }

        private void BtnSendFilesOverflow_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnSendFilesOverflow_Click(sender, e);
        }

        private void BtnStagedItemMenu_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Host?.BtnStagedItemMenu_Click(sender, e);
        }

        private void PnlSendCompressOption_MouseLeftButtonUp(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Host?.PnlSendCompressOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlSendGroupOption_MouseLeftButtonUp(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Host?.PnlSendGroupOption_MouseLeftButtonUp(sender, e);
        }

        private void PnlSendGroupOption_KeyDown(System.Object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return and Space act like a click on the focusable panel; any other key falls
            // through unhandled.
            switch (e.Key)
            {
                case Key.Return:
                case Key.Space:
                    // The synthetic args carry the current tick count and the left button but no
                    // RoutedEvent or Source, because they are passed straight to the host rather
                    // than raised through routing.
                    this.Host?.PnlSendGroupOption_MouseLeftButtonUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, System.Environment.TickCount, MouseButton.Left));
                    // Marking the key handled keeps ancestors from also acting on Return or Space.
                    e.Handled = true;
                    break;
            }
        }

        private void PnlSendCompressOption_KeyDown(System.Object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                case Key.Space:
                    // Same keyboard-to-click mapping as the group option, feeding the compress
                    // option's mouse handler.
                    this.Host?.PnlSendCompressOption_MouseLeftButtonUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, System.Environment.TickCount, MouseButton.Left));
                    e.Handled = true;
                    break;
            }
        }

        private void PopupSendFilesEmoji_Opened(System.Object sender, System.EventArgs e)
        {
            // The picker is created before forwarding, so the host's Opened handler always finds
            // SendFilesEmojiPicker non-null.
            this.EnsureEmojiPicker();
            this.Host?.PopupSendFilesEmoji_Opened(sender, e);
        }

        private void SendFilesBackdrop_MouseDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The card sits inside the backdrop, so a press on the card reaches
            // SendFilesCard_MouseDown first and then bubbles here unless the host marks it
            // handled.
            this.Host?.SendFilesBackdrop_MouseDown(sender, e);
        }

        private void SendFilesCard_MouseDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Host?.SendFilesCard_MouseDown(sender, e);
        }

        /// <summary>
        /// Fired through the subscription made in EnsureEmojiPicker; the emoji string is forwarded
        /// unchanged.
        /// </summary>
        private void SendFilesEmojiPicker_EmojiPicked(System.Object sender, System.String emoji)
        {
            this.Host?.SendFilesEmojiPicker_EmojiPicked(sender, emoji);
        }

        private void SendFilesOverlay_PreviewDragLeave(System.Object sender, System.Windows.DragEventArgs e)
        {
            this.Host?.SendFilesOverlay_PreviewDragLeave(sender, e);
        }

        /// <summary>
        /// The preview (tunnelling) drag events on the outer border reach the host before child
        /// controls such as the caption TextBox, which would otherwise handle drags themselves.
        /// </summary>
        private void SendFilesOverlay_PreviewDragOver(System.Object sender, System.Windows.DragEventArgs e)
        {
            this.Host?.SendFilesOverlay_PreviewDragOver(sender, e);
        }

        private void SendFilesOverlay_PreviewDrop(System.Object sender, System.Windows.DragEventArgs e)
        {
            this.Host?.SendFilesOverlay_PreviewDrop(sender, e);
        }

        private void TxtSendFilesCaption_PreviewKeyDown(System.Object sender, System.Windows.Input.KeyEventArgs e)
        {
            // This is a preview handler, so the host sees keys such as Return before the caption
            // box, which accepts returns and would otherwise insert a newline.
            this.Host?.TxtSendFilesCaption_PreviewKeyDown(sender, e);
        }
    }
}
