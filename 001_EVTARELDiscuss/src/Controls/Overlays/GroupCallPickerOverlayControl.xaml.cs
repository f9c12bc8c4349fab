/*
 * Forwards every interaction in the group-call picker overlay to the matching handler on Host,
 * which keeps selection and filtering logic out of the control. That covers search, the preset
 * buttons, member taps, join, start voice or video, and mouse-downs on the backdrop and card. The
 * named panels, member list and labels are left for that handler code to fill, show and hide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class GroupCallPickerOverlayControl : UserControl
{
    /// <summary>
    /// Host is assigned after construction; until then every handler below does nothing because of
    /// the ?. call.
    /// </summary>
    internal MainWindow Host { get; set; } = null!;

    public GroupCallPickerOverlayControl()
    {
        InitializeComponent();
    }

    private void BtnClearGroupPickerSearch_Click(object sender, RoutedEventArgs e) => Host?.BtnClearGroupPickerSearch_Click(sender, e);
    private void BtnCloseGroupPicker_Click(object sender, RoutedEventArgs e) => Host?.BtnCloseGroupPicker_Click(sender, e);
    private void BtnGroupPickerClear_Click(object sender, RoutedEventArgs e) => Host?.BtnGroupPickerClear_Click(sender, e);
    private void BtnGroupPickerJoinLive_Click(object sender, RoutedEventArgs e) => Host?.BtnGroupPickerJoinLive_Click(sender, e);
    private void BtnGroupPickerSelectOnline_Click(object sender, RoutedEventArgs e) => Host?.BtnGroupPickerSelectOnline_Click(sender, e);
    private void BtnGroupPickerSelectProject_Click(object sender, RoutedEventArgs e) => Host?.BtnGroupPickerSelectProject_Click(sender, e);
    private void BtnStartGroupVideo_Click(object sender, RoutedEventArgs e) => Host?.BtnStartGroupVideo_Click(sender, e);
    private void BtnStartGroupVoice_Click(object sender, RoutedEventArgs e) => Host?.BtnStartGroupVoice_Click(sender, e);
    private void BtnToggleGroupPickerSearch_Click(object sender, RoutedEventArgs e) => Host?.BtnToggleGroupPickerSearch_Click(sender, e);
    /// <summary>
    /// The card sits inside the backdrop and both listen for the bubbling MouseDown event. A press
    /// on the card therefore runs the card relay first and then the backdrop relay, unless the
    /// event is marked handled in between.
    /// </summary>
    private void GroupCallPickerBackdrop_MouseDown(object sender, MouseButtonEventArgs e) => Host?.GroupCallPickerBackdrop_MouseDown(sender, e);
    private void GroupCallPickerCard_MouseDown(object sender, MouseButtonEventArgs e) => Host?.GroupCallPickerCard_MouseDown(sender, e);
    private void GroupPickerMemberCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Host?.GroupPickerMemberCard_MouseLeftButtonUp(sender, e);
    private void TxtGroupPickerSearch_TextChanged(object sender, TextChangedEventArgs e) => Host?.TxtGroupPickerSearch_TextChanged(sender, e);
}
