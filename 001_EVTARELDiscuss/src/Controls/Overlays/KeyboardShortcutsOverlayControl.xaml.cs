/*
 * Code-behind for the keyboard shortcuts overlay: it forwards backdrop, card and close-button
 * events to the hosting MainWindow and does nothing while Host is unset. It also shows the keycap
 * label for the current send-shortcut mode.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class KeyboardShortcutsOverlayControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Until the window assigns this, the mouse and close handlers do nothing.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public KeyboardShortcutsOverlayControl()
    {
        InitializeComponent();
    }

    internal void ApplySendShortcutMode(Services.DiscussSendShortcutMode mode)
    {
        if (TxtShortcutSendNewlineKeycap != null)
            TxtShortcutSendNewlineKeycap.Text = Services.DiscussSendShortcutHelper.GetShortcutsKeycapLabel(mode);
    }

    private void KeyboardShortcutsBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Host?.KeyboardShortcutsBackdrop_MouseDown(sender, e);

    private void KeyboardShortcutsCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Host?.KeyboardShortcutsCard_MouseDown(sender, e);

    private void BtnCloseShortcuts_Click(object sender, RoutedEventArgs e)
        => Host?.CloseKeyboardShortcutsModal();
}
