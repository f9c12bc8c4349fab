/*
 * Code-behind for a single UserControl that stacks several modal overlays: deleting messages or
 * chats, clearing history, pinned messages, the pin limit, opening risky files, signing out, a
 * generic confirmation, deleting tasks, revising progress and a blocked update. Almost every
 * handler passes its own sender and event args unchanged to the matching handler on Host, so all
 * decisions and all state live with the host window. Nothing here changes any overlay's visibility
 * or content. Until Host is assigned, every button, backdrop and keystroke handled here does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class ConfirmationModalsOverlayControl : UserControl
    {
        /// <summary>
        /// Every forwarder reads this through a null-conditional call, so a missing Host makes
        /// clicks vanish silently instead of throwing.
        /// </summary>
        internal MainWindow? Host { get; set; }

        public ConfirmationModalsOverlayControl()
        {
            // Connects the Click, MouseDown, MouseLeftButtonUp and PreviewKeyDown attributes in
            // the XAML to these methods by name, so renaming any handler here also means changing
            // its XAML attribute.
            InitializeComponent();
        }

        // Delete message, clear history and delete chat modals
        private void BtnCancelClearHistory_Click(object sender, RoutedEventArgs e) => Host?.BtnCancelClearHistory_Click(sender, e);
        private void BtnCancelDeleteChat_Click(object sender, RoutedEventArgs e) => Host?.BtnCancelDeleteChat_Click(sender, e);
        private void BtnCancelDeleteMessage_Click(object sender, RoutedEventArgs e) => Host?.BtnCancelDeleteMessage_Click(sender, e);
        private void BtnConfirmClearHistory_Click(object sender, RoutedEventArgs e) => Host?.BtnConfirmClearHistory_Click(sender, e);
        private void BtnDeleteChatForEveryone_Click(object sender, RoutedEventArgs e) => Host?.BtnDeleteChatForEveryone_Click(sender, e);
        private void BtnDeleteChatForMe_Click(object sender, RoutedEventArgs e) => Host?.BtnDeleteChatForMe_Click(sender, e);
        private void BtnDeleteForEveryone_Click(object sender, RoutedEventArgs e) => Host?.BtnDeleteForEveryone_Click(sender, e);
        private void BtnDeleteForMe_Click(object sender, RoutedEventArgs e) => Host?.BtnDeleteForMe_Click(sender, e);
        private void ClearHistoryBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.ClearHistoryBackdrop_MouseDown(sender, e);
        /// <summary>
        /// Each card sits inside its backdrop Border, and MouseDown bubbles from the card up to the
        /// backdrop. Card handlers like this one are forwarded, so whether a click inside the card
        /// also reaches the backdrop handler is up to Host.
        /// </summary>
        private void ClearHistoryCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.ClearHistoryCard_MouseDown(sender, e);
        private void DeleteChatBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.DeleteChatBackdrop_MouseDown(sender, e);
        private void DeleteChatCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.DeleteChatCard_MouseDown(sender, e);
        private void DeleteMessageBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.DeleteMessageBackdrop_MouseDown(sender, e);
        private void DeleteMessageCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.DeleteMessageCard_MouseDown(sender, e);
        /// <summary>
        /// The option is a plain Border styled like a checkbox and holds no checked state of its
        /// own. The tick's visibility and the chosen scope have to be tracked by Host.
        /// </summary>
        private void PnlClearForEveryoneOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Host?.PnlClearForEveryoneOption_MouseLeftButtonUp(sender, e);

        // Pinned messages list modal
        private void PinnedMessagesBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.PinnedMessagesBackdrop_MouseDown(sender, e);
        private void PinnedMessagesCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.PinnedMessagesCard_MouseDown(sender, e);
        /// <summary>
        /// Both the ✕ button and the Close button in the pinned list are wired to this handler.
        /// </summary>
        private void BtnClosePinnedListModal_Click(object sender, RoutedEventArgs e) => Host?.BtnClosePinnedListModal_Click(sender, e);
        /// <summary>
        /// Raised by a row built from the ItemTemplate. The sender is that row's Border, and its
        /// DataContext is the pinned item it shows.
        /// </summary>
        private void PinnedOverlayRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Host?.PinnedOverlayRow_MouseLeftButtonUp(sender, e);
        /// <summary>
        /// The sender is the row's Unpin Button, which inherits the row item as its DataContext, so
        /// Host can tell which pin to remove.
        /// </summary>
        private void BtnUnpinPinnedOverlayRow_Click(object sender, RoutedEventArgs e) => Host?.BtnUnpinPinnedOverlayRow_Click(sender, e);
        private void BtnUnpinAllPinnedModal_Click(object sender, RoutedEventArgs e) => Host?.BtnUnpinAllPinnedModal_Click(sender, e);

        // Pin limit modal
        private void PinLimitBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.PinLimitBackdrop_MouseDown(sender, e);
        private void PinLimitCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.PinLimitCard_MouseDown(sender, e);
        private void BtnPinLimitManage_Click(object sender, RoutedEventArgs e) => Host?.BtnPinLimitManage_Click(sender, e);
        private void BtnPinLimitReplaceOldest_Click(object sender, RoutedEventArgs e) => Host?.BtnPinLimitReplaceOldest_Click(sender, e);
        private void BtnPinLimitCancel_Click(object sender, RoutedEventArgs e) => Host?.BtnPinLimitCancel_Click(sender, e);

        // Risky attachment — native open warning overlay
        private void RiskyFileOpenBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.RiskyFileOpenBackdrop_MouseDown(sender, e);
        private void RiskyFileOpenCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.RiskyFileOpenCard_MouseDown(sender, e);
        private void BtnRiskyFileOpenAnyway_Click(object sender, RoutedEventArgs e) => Host?.BtnRiskyFileOpenAnyway_Click(sender, e);
        private void BtnRiskyFileShowFolder_Click(object sender, RoutedEventArgs e) => Host?.BtnRiskyFileShowFolder_Click(sender, e);
        private void BtnRiskyFileCancel_Click(object sender, RoutedEventArgs e) => Host?.BtnRiskyFileCancel_Click(sender, e);

        // Sign-out confirmation
        private void SignOutBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.SignOutBackdrop_MouseDown(sender, e);
        /// <summary>
        /// Handled here instead of forwarded. Marking the event handled stops it bubbling to
        /// SignOutOverlay, so a press inside the card never runs SignOutBackdrop_MouseDown.
        /// </summary>
        private void SignOutCard_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        /// <summary>
        /// Cancel calls Host's close routine directly rather than a click handler, so the sender
        /// and event args are not passed on.
        /// </summary>
        private void BtnCancelSignOut_Click(object sender, RoutedEventArgs e) => Host?.CloseSignOutModal();
        private void BtnConfirmSignOut_Click(object sender, RoutedEventArgs e) => Host?.BtnConfirmSignOut_Click(sender, e);

        // Generic confirmation
        private void GenericConfirmBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.GenericConfirmBackdrop_MouseDown(sender, e);
        /// <summary>
        /// Same as the sign-out card: this keeps presses inside the card from reaching the generic
        /// backdrop handler. The task, progress and update cards below use the same line.
        /// </summary>
        private void GenericConfirmCard_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        private void BtnGenericConfirmCancel_Click(object sender, RoutedEventArgs e) => Host?.BtnGenericConfirmCancel_Click(sender, e);
        private void BtnGenericConfirmPrimary_Click(object sender, RoutedEventArgs e) => Host?.BtnGenericConfirmPrimary_Click(sender, e);

        // Delete task / bulk delete confirmation
        private void DeleteTodoBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.DeleteTodoBackdrop_MouseDown(sender, e);
        private void DeleteTodoCard_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        private void BtnCancelDeleteTodo_Click(object sender, RoutedEventArgs e) => Host?.BtnCancelDeleteTodo_Click(sender, e);
        private void BtnConfirmDeleteTodo_Click(object sender, RoutedEventArgs e) => Host?.BtnConfirmDeleteTodo_Click(sender, e);

        // Progress revision modal
        private void ProgressRevisionBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.ProgressRevisionBackdrop_MouseDown(sender, e);
        private void ProgressRevisionCard_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        private void BtnProgressRevisionCancel_Click(object sender, RoutedEventArgs e) => Host?.BtnProgressRevisionCancel_Click(sender, e);
        private void BtnProgressRevisionConfirm_Click(object sender, RoutedEventArgs e) => Host?.BtnProgressRevisionConfirm_Click(sender, e);

        private void TxtProgressRevisionReason_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter confirms. Because the check only tests the Control bit, Ctrl+Shift+Enter
            // also confirms. Plain Enter falls through, and the TextBox, which accepts returns,
            // inserts a newline.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // This is a Preview event, so marking it handled before the TextBox processes the
                // key stops the newline from being added to the reason.
                e.Handled = true;
                // The sender passed on is the TextBox, not the confirm button, and the new args
                // have no RoutedEvent set. Host's confirm handler must not depend on either.
                Host?.BtnProgressRevisionConfirm_Click(sender, new RoutedEventArgs());
            }
        }

        // Update blocked by MS Project modal
        private void UpdateBlockedByMsProjectBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.UpdateBlockedByMsProjectBackdrop_MouseDown(sender, e);
        private void UpdateBlockedByMsProjectCard_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }
        private void BtnUpdateBlockedRestartNow_Click(object sender, RoutedEventArgs e) => Host?.BtnUpdateBlockedRestartNow_Click(sender, e);
        private void BtnUpdateBlockedDiscussOnly_Click(object sender, RoutedEventArgs e) => Host?.BtnUpdateBlockedDiscussOnly_Click(sender, e);
        private void BtnUpdateBlockedWaitUntilClosed_Click(object sender, RoutedEventArgs e) => Host?.BtnUpdateBlockedWaitUntilClosed_Click(sender, e);
        /// <summary>
        /// Both the ✕ button and the "Not now" button on the update card are wired to this handler.
        /// </summary>
        private void BtnUpdateBlockedDismiss_Click(object sender, RoutedEventArgs e) => Host?.BtnUpdateBlockedDismiss_Click(sender, e);
    }
}
