/*
 * Content of the voice player dock above the chat (MainWindow.EnsureVoicePlayerDockContent puts it
 * into HostVoicePlayerDockContent once a voice track is active). It shows the active track of the
 * voice player, which is its DataContext (inherited from the dock), and passes every button and
 * seek-slider event, with its sender and args, to the handler of the same name on Host.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class VoicePlayerDockContentControl : UserControl
{
    /// <summary>Null until the owning window assigns it; clicks before that are dropped.</summary>
    internal MainWindow? Host { get; set; }

    public VoicePlayerDockContentControl()
    {
        InitializeComponent();
    }

    private void BtnDockPlayPause_Click(object sender, RoutedEventArgs e) => Host?.BtnDockPlayPause_Click(sender, e);
    private void BtnDockNextVoice_Click(object sender, RoutedEventArgs e) => Host?.BtnDockNextVoice_Click(sender, e);
    private void BtnDockJumpToVoice_Click(object sender, RoutedEventArgs e) => Host?.BtnDockJumpToVoice_Click(sender, e);
    private void BtnDockSpeed1x_Click(object sender, RoutedEventArgs e) => Host?.BtnDockSpeed1x_Click(sender, e);
    private void BtnDockSpeed15x_Click(object sender, RoutedEventArgs e) => Host?.BtnDockSpeed15x_Click(sender, e);
    private void BtnDockSpeed2x_Click(object sender, RoutedEventArgs e) => Host?.BtnDockSpeed2x_Click(sender, e);
    private void BtnDockClose_Click(object sender, RoutedEventArgs e) => Host?.BtnDockClose_Click(sender, e);
    private void SliderDockVoice_DragStarted(object sender, DragStartedEventArgs e) => Host?.SliderDockVoice_DragStarted(sender, e);
    private void SliderDockVoice_DragCompleted(object sender, DragCompletedEventArgs e) => Host?.SliderDockVoice_DragCompleted(sender, e);
    private void SliderDockVoice_PreviewMouseDown(object sender, MouseButtonEventArgs e) => Host?.SliderDockVoice_PreviewMouseDown(sender, e);
    private void SliderDockVoice_PreviewMouseUp(object sender, MouseButtonEventArgs e) => Host?.SliderDockVoice_PreviewMouseUp(sender, e);
}
