/*
 * Relays each click, mouse-up, seek and context-menu event from the message payload templates to a
 * MainWindow method of the same name, passing the sender and event args on unchanged. Each handler
 * first finds the window that owns the element, then calls through to it. If no MainWindow owns
 * the element, the event is dropped without error. The dictionary keeps no state of its own, so
 * the window must work out which message was hit from the sender alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Templates;

/// <summary>Dictionary hosting message payload DataTemplates; handlers are forwarded to the hosting window.</summary>
public partial class MessagePayloadTemplates : ResourceDictionary
{
    public MessagePayloadTemplates()
    {
        // Loads this dictionary's XAML; without it the templates and the handler names they wire
        // to would not exist.
        InitializeComponent();
    }

    /// <summary>
    /// Returns null for a null or non-visual sender, for an element not hosted in any window, or
    /// for a window of another type. The ?. in each caller then skips the call.
    /// </summary>
    private static MainWindow? ResolveMainWindow(object sender) =>
        sender is DependencyObject d ? Window.GetWindow(d) as MainWindow : null;

    /// <summary>
    /// Every one-line forwarder follows the same pattern. A new template button needs its Click
    /// name here and a MainWindow method with the same signature that this class can reach.
    /// </summary>
    private void BtnAttachmentAction_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnAttachmentAction_Click(sender, e);
    private void BtnBubblePip_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubblePip_Click(sender, e);
    private void BtnBubbleVoiceSpeed_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBubbleVoiceSpeed_Click(sender, e);
    private void BtnMessageLinkPreview_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnMessageLinkPreview_Click(sender, e);
    private void BtnOpenLinkedDrawingBadge_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnOpenLinkedDrawingBadge_Click(sender, e);
    private void BtnVoicePlayPause_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnVoicePlayPause_Click(sender, e);
    private void BtnVoiceTranscribe_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnVoiceTranscribe_Click(sender, e);
    private void BtnVoiceTranscribeRetry_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnVoiceTranscribeRetry_Click(sender, e);
    private void BtnCopyVoiceTranscript_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnCopyVoiceTranscript_Click(sender, e);
    private void BtnTranslateVoiceTranscript_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnTranslateVoiceTranscript_Click(sender, e);
    private void BtnHideVoiceTranscript_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnHideVoiceTranscript_Click(sender, e);

    private void MediaAttachment_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.MediaAttachment_MouseLeftButtonUp(sender, e);
    /// <summary>
    /// The second argument is a plain double rather than an EventArgs. It is passed through
    /// untouched, with no range check here.
    /// </summary>
    private void VoiceWaveform_SeekRequested(object sender, double fraction)
    {
        // The null guard only skips the resolve step; ResolveMainWindow would also return null for
        // a null sender.
        if (sender != null)
            ResolveMainWindow(sender)?.VoiceWaveform_SeekRequested(sender, fraction);
    }
    /// <summary>
    /// The same handler exists in the stream dictionary, because XAML handler names bind only to
    /// methods on their own dictionary's class.
    /// </summary>
    private void MessageBubble_ContextMenuOpening(object sender, ContextMenuEventArgs e) => ResolveMainWindow(sender)?.MessageBubble_ContextMenuOpening(sender, e);
    private void BtnProgressCardApprove_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnProgressCardApprove_Click(sender, e);
    private void BtnProgressCardReject_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnProgressCardReject_Click(sender, e);
    /// <summary>
    /// The progress-card and batch-card buttons below carry no data of their own here. The window
    /// must read the target card from the sender.
    /// </summary>
    private void BtnProgressCardApplyMpp_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnProgressCardApplyMpp_Click(sender, e);
    private void BtnProgressCardFocusMpp_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnProgressCardFocusMpp_Click(sender, e);
    private void BtnBatchCardReview_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBatchCardReview_Click(sender, e);
    private void BtnBatchCardApproveAll_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBatchCardApproveAll_Click(sender, e);
    private void BtnBatchCardPullMpp_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBatchCardPullMpp_Click(sender, e);
    private void BtnBatchCardOpenGrid_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnBatchCardOpenGrid_Click(sender, e);
}
