/*
 * Code-behind for the Telegram sign-in overlay. Each handler wired in its markup passes sender and
 * event args unchanged to the matching method on Host, so all sign-in, verification, disconnect
 * and close logic lives in the main window. While Host is null, every handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Telegram session overlay — backdrop (close) and sign-in handlers forwarded to the host window.</summary>
public partial class TelegramSessionOverlayControl : UserControl
{
    /// <summary>
    /// Assigned from outside after construction; handlers use a null-conditional call, so clicks
    /// and key presses before assignment are silently ignored.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public TelegramSessionOverlayControl()
    {
        InitializeComponent();
    }

    private void BtnCloseTelegramSession_Click(object sender, RoutedEventArgs e) => Host?.BtnCloseTelegramSession_Click(sender, e);
    private void BtnTgBackPhone_Click(object sender, RoutedEventArgs e) => Host?.BtnTgBackPhone_Click(sender, e);
    private void BtnTgDisconnect_Click(object sender, RoutedEventArgs e) => Host?.BtnTgDisconnect_Click(sender, e);
    private void BtnTgDisconnectCancel_Click(object sender, RoutedEventArgs e) => Host?.BtnTgDisconnectCancel_Click(sender, e);
    private void BtnTgDisconnectConfirm_Click(object sender, RoutedEventArgs e) => Host?.BtnTgDisconnectConfirm_Click(sender, e);
    private void BtnTgSendCode_Click(object sender, RoutedEventArgs e) => Host?.BtnTgSendCode_Click(sender, e);
    private void BtnTgVerifyCode_Click(object sender, RoutedEventArgs e) => Host?.BtnTgVerifyCode_Click(sender, e);
    /// <summary>
    /// Both the backdrop and the card forward MouseDown. The card sits inside the backdrop and
    /// MouseDown bubbles, so a press on the card also reaches the backdrop handler unless it is
    /// marked handled; the host can tell the two apart by sender.
    /// </summary>
    private void TelegramSessionBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.TelegramSessionBackdrop_MouseDown(sender, e);
    private void TelegramSessionCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.TelegramSessionCard_MouseDown(sender, e);
    private void TxtTgPhoneNumber_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) => Host?.TxtTgPhoneNumber_KeyDown(sender, e);
    private void TxtTgVerifyInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) => Host?.TxtTgVerifyInput_KeyDown(sender, e);
}
