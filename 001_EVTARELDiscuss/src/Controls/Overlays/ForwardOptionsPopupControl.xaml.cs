/*
 * Relays the forward-options popup's button clicks to the same-named handlers on the window
 * assigned to Host, so the popup keeps no forward state of its own. Its count text, preview list
 * and option labels are named elements that code outside this control fills.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Panel Forward Options — chooser popup for multi-forward. Bound to MainWindow.
/// </summary>
public partial class ForwardOptionsPopupControl : UserControl
{
    public ForwardOptionsPopupControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Host is declared non-null but starts as null, and every relay uses ?., so a click before
    /// Host is assigned does nothing.
    /// </summary>
    internal MainWindow Host { get; set; } = null!;

    private void BtnRemoveForwardPreviewItem_Click(object sender, RoutedEventArgs e)
        => Host?.BtnRemoveForwardPreviewItem_Click(sender, e);

    private void BtnFwdOptToggleAuthor_Click(object sender, RoutedEventArgs e)
        => Host?.BtnFwdOptToggleAuthor_Click(sender, e);

    private void BtnFwdOptToggleCaptions_Click(object sender, RoutedEventArgs e)
        => Host?.BtnFwdOptToggleCaptions_Click(sender, e);

    private void BtnFwdOptChangeRecipient_Click(object sender, RoutedEventArgs e)
        => Host?.BtnFwdOptChangeRecipient_Click(sender, e);

    private void BtnFwdOptCancel_Click(object sender, RoutedEventArgs e)
        => Host?.BtnFwdOptCancel_Click(sender, e);
}
