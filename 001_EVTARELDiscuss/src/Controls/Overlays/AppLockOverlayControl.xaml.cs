/*
 * Passes each passcode key press and each lock-card button click, with its original sender and
 * event args, to the method of the same name on Host. This lets the owning window hold all unlock,
 * Windows Hello and sign-out logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class AppLockOverlayControl : UserControl
{
    /// <summary>
    /// The owning window must set this before use; while it is null, every handler below returns
    /// without doing anything.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public AppLockOverlayControl()
    {
        InitializeComponent();
    }

    private void PwdAppLockPasscode_KeyDown(object sender, KeyEventArgs e) => Host?.PwdAppLockPasscode_KeyDown(sender, e);

    private void BtnAppLockUnlock_Click(object sender, RoutedEventArgs e) => Host?.BtnAppLockUnlock_Click(sender, e);

    private void BtnAppLockWindowsHello_Click(object sender, RoutedEventArgs e) => Host?.BtnAppLockWindowsHello_Click(sender, e);

    private void BtnAppLockSignOut_Click(object sender, RoutedEventArgs e) => Host?.BtnAppLockSignOut_Click(sender, e);

    private void BtnAppLockCancelSignOut_Click(object sender, RoutedEventArgs e) => Host?.BtnAppLockCancelSignOut_Click(sender, e);

    private void BtnAppLockConfirmSignOut_Click(object sender, RoutedEventArgs e) => Host?.BtnAppLockConfirmSignOut_Click(sender, e);
}
