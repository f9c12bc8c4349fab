/*
 * Passes every banner click, with its original sender and args, to the matching handler on Host.
 * This includes the left-button release on a banner's text area. The control keeps no call state
 * of its own and never changes which banner is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class CallBannersControl : UserControl
{
    /// <summary>
    /// This is null until the owning window assigns it, and until then clicks on any banner are
    /// silently dropped.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public CallBannersControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised on mouse-up over the banner's title and subtitle area, not over the Decline or Accept
    /// buttons docked to its right.
    /// </summary>
    private void PnlIncomingCallBanner_ExpandClick(object sender, MouseButtonEventArgs e) => Host?.PnlIncomingCallBanner_ExpandClick(sender, e);

    private void BtnDeclineCall_Click(object sender, RoutedEventArgs e) => Host?.BtnDeclineCall_Click(sender, e);

    private void BtnAcceptCall_Click(object sender, RoutedEventArgs e) => Host?.BtnAcceptCall_Click(sender, e);

    private void PnlActiveCallBanner_ExpandClick(object sender, MouseButtonEventArgs e) => Host?.PnlActiveCallBanner_ExpandClick(sender, e);

    private void BtnToggleMute_Click(object sender, RoutedEventArgs e) => Host?.BtnToggleMute_Click(sender, e);

    private void BtnCallAudioDevices_Click(object sender, RoutedEventArgs e) => Host?.BtnCallAudioDevices_Click(sender, e);

    private void BtnCallCamera_Click(object sender, RoutedEventArgs e) => Host?.BtnCallCamera_Click(sender, e);

    private void BtnOpenCallViewer_Click(object sender, RoutedEventArgs e) => Host?.BtnOpenCallViewer_Click(sender, e);

    private void BtnStudioShare_Click(object sender, RoutedEventArgs e) => Host?.BtnStudioShare_Click(sender, e);

    private void BtnEndCall_Click(object sender, RoutedEventArgs e) => Host?.BtnEndCall_Click(sender, e);

    private void BtnJoinGroupCallBanner_Click(object sender, RoutedEventArgs e) => Host?.BtnJoinGroupCallBanner_Click(sender, e);
}
