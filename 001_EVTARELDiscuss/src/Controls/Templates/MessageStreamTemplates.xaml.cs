/*
 * Forwards events from the message stream templates to MainWindow. These cover reaction chips,
 * date separators, row hover and press, text selection in bubbles, translation buttons, the hover
 * tool rail and sub-thread buttons. Each handler resolves the window that owns the sender and
 * calls the same-named method with the original arguments. Nothing is stored between calls, so
 * state such as the current multi-selection must live in the window. When the element has no
 * MainWindow, the handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Templates;

/// <summary>Dictionary hosting message stream DataTemplates; handlers are forwarded to the hosting window.</summary>
public partial class MessageStreamTemplates : ResourceDictionary
{
    public MessageStreamTemplates()
    {
        // Loads the XAML that declares the templates; their handler attributes resolve against the
        // methods of this class.
        InitializeComponent();
    }

    /// <summary>
    /// Same lookup as in the payload dictionary. It yields null unless the sender is a
    /// DependencyObject inside a MainWindow.
    /// </summary>
    private static MainWindow? ResolveMainWindow(object sender) =>
        sender is DependencyObject d ? Window.GetWindow(d) as MainWindow : null;

    // Reaction chips, date separators & context menu
    private void BtnReactionChip_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnReactionChip_Click(sender, e);
    private void BtnInlineDateSeparator_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnInlineDateSeparator_Click(sender, e);
    /// <summary>
    /// Each dictionary keeps its own copy of this handler, since a template can only name methods
    /// on its own dictionary class.
    /// </summary>
    private void MessageBubble_ContextMenuOpening(object sender, ContextMenuEventArgs e) => ResolveMainWindow(sender)?.MessageBubble_ContextMenuOpening(sender, e);

    // Multi-select row interactions
    private void MsgRow_MouseEnter(object sender, MouseEventArgs e) => ResolveMainWindow(sender)?.MsgRow_MouseEnter(sender, e);
    private void MsgRow_MouseLeave(object sender, MouseEventArgs e) => ResolveMainWindow(sender)?.MsgRow_MouseLeave(sender, e);
    /// <summary>
    /// The Preview down and up events tunnel, so the window sees a press on a row before any child
    /// inside the row can handle it. This ordering is what lets a row take part in multi-select
    /// even when the press lands on its content.
    /// </summary>
    private void MsgRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.MsgRow_PreviewMouseLeftButtonDown(sender, e);
    private void MsgRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.MsgRow_PreviewMouseLeftButtonUp(sender, e);
    private void ReplyQuoteBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.ReplyQuoteBlock_MouseLeftButtonUp(sender, e);

    // Text selection inside bubbles
    private void MessageSelectableText_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.MessageSelectableText_PreviewMouseRightButtonDown(sender, e);
    /// <summary>
    /// Wheel and key events are also caught in their tunnelling form on the selectable text. The
    /// window can act before the text element consumes them.
    /// </summary>
    private void MessageSelectableText_PreviewMouseWheel(object sender, MouseWheelEventArgs e) => ResolveMainWindow(sender)?.MessageSelectableText_PreviewMouseWheel(sender, e);
    private void MessageSelectableText_PreviewKeyDown(object sender, KeyEventArgs e) => ResolveMainWindow(sender)?.MessageSelectableText_PreviewKeyDown(sender, e);

    /// <summary>
    /// Custom event carrying a plain message string rather than EventArgs. The string is forwarded
    /// as is, and an empty or null string is not filtered here.
    /// </summary>
    private void TxtMessageBody_StatusToastRequested(object sender, string message)
    {
        // Skips the lookup when there is no sender.
        if (sender != null)
            ResolveMainWindow(sender)?.TxtMessageBody_StatusToastRequested(sender, message);
    }

    // Translation action buttons
    private void BtnRetryTranslation_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnRetryTranslation_Click(sender, e);
    private void BtnCopyTranslation_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnCopyTranslation_Click(sender, e);
    private void BtnHideTranslation_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnHideTranslation_Click(sender, e);

    // Retry failed bubble actions & hover tools rail connectors
    private void BtnRetryMessage_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnRetryMessage_Click(sender, e);
    /// <summary>
    /// The hover tool rail buttons pass only sender and args. The window must recover the message
    /// from the sender.
    /// </summary>
    private void BtnBubbleReply_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleReply_Click(sender, e);
    private void BtnBubbleReact_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleReact_Click(sender, e);
    private void BtnBubbleTranslate_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleTranslate_Click(sender, e);
    private void BtnBubbleBookmark_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleBookmark_Click(sender, e);
    private void BtnBubbleCopy_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleCopy_Click(sender, e);
    private void BtnBubbleMore_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleMore_Click(sender, e);

    // Sub-thread starter
    private void BtnOpenSubThread_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnOpenSubThread_Click(sender, e);
}
