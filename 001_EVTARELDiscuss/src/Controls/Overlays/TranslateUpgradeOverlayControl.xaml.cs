/*
 * Forwards each click on the overlay's close, cancel and confirm buttons, and each mouse-down on
 * its backdrop and card, to the same-named Host handler with the original sender and args; nothing
 * happens until Host is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class TranslateUpgradeOverlayControl : UserControl
{
    #region Fields / Properties

    /// <summary>
    /// While null, every handler below drops its event silently.
    /// </summary>
    internal MainWindow? Host { get; set; }

    #endregion

    #region Constructor

    public TranslateUpgradeOverlayControl()
    {
        InitializeComponent();
    }

    #endregion

    #region Event Handlers

    private void BtnCancelTranslateUpgrade_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCancelTranslateUpgrade_Click(sender, e);
    }

    private void BtnCloseTranslateUpgrade_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCloseTranslateUpgrade_Click(sender, e);
    }

    private void BtnConfirmTranslateUpgrade_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnConfirmTranslateUpgrade_Click(sender, e);
    }

    private void TranslateUpgradeBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.TranslateUpgradeBackdrop_MouseDown(sender, e);
    }

    /// <summary>
    /// The card sits inside the backdrop, so a bubbling mouse-down reaches this handler first, then
    /// the backdrop's, unless Host marks it handled.
    /// </summary>
    private void TranslateUpgradeCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.TranslateUpgradeCard_MouseDown(sender, e);
    }

    #endregion
}
