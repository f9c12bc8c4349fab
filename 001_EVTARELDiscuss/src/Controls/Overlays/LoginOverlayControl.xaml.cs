/*
 * Forwards every click, key and password-change event from the overlay's controls to the Host
 * handler of the same name, passing sender and event args through unchanged. The control keeps no
 * state of its own. Host must be assigned after construction, because until then each forwarder
 * does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Re-authentication overlay shown over the workspace.
/// Contains Google sign-in, password sign-in, and error messaging.
/// Forwards its events to the Host window.
/// </summary>
public partial class LoginOverlayControl : UserControl
{
    /// <summary>
    /// Set by the owning window; while it is null the null-conditional calls below drop every
    /// event.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public LoginOverlayControl()
    {
        InitializeComponent();
    }

    private void BtnCancelReauthOverlay_Click(object sender, RoutedEventArgs e) => Host?.BtnCancelReauthOverlay_Click(sender, e);
    private void BtnLoginThemeToggle_Click(object sender, RoutedEventArgs e) => Host?.BtnLoginThemeToggle_Click(sender, e);
    private void BtnGoogleSignIn_Click(object sender, RoutedEventArgs e) => Host?.BtnGoogleSignIn_Click(sender, e);
    private void PwdLoginPassword_PasswordChanged(object sender, RoutedEventArgs e) => Host?.PwdLoginPassword_PasswordChanged(sender, e);
    /// <summary>
    /// Both the PasswordBox and the plain-text TextBox use this handler, so key presses reach Host
    /// whichever password view is visible.
    /// </summary>
    private void LoginPassword_KeyDown(object sender, KeyEventArgs e) => Host?.LoginPassword_KeyDown(sender, e);
    private void BtnTogglePasswordVisibility_Click(object sender, RoutedEventArgs e) => Host?.BtnTogglePasswordVisibility_Click(sender, e);
    private void BtnPasswordSignIn_Click(object sender, RoutedEventArgs e) => Host?.BtnPasswordSignIn_Click(sender, e);
}
