/*
 * Passes each input event from the panel's markup to the same-named method on the main window held
 * in Host, with the same sender and arguments. No state lives here, and until Host is set every
 * handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Code-behind for the command palette: a search/filter input plus a
/// categorized result list (Chats · People · Projects · Tasks · Bookmarks ·
/// Actions, tab-navigated).
///
/// This is a thin shell — every event is forwarded to the owning window,
/// selected through <see cref="Host"/>, which holds all behaviour.
/// </summary>
public partial class CommandPaletteOverlayControl : UserControl
{
    /// <summary>The owning MainWindow; set when the overlay is mounted.</summary>
    internal MainWindow? Host { get; set; }

    public CommandPaletteOverlayControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The card sits inside this backdrop and MouseDown bubbles, so a click on the card reaches
    /// here after the card handler unless e.Handled was set.
    /// </summary>
    private void CommandPaletteBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.CommandPaletteBackdrop_MouseDown(sender, e);
    }

    private void CommandPaletteCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.CommandPaletteCard_MouseDown(sender, e);
    }

    private void TxtCommandPaletteSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        Host?.TxtCommandPaletteSearch_TextChanged(sender, e);
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so the window sees each key before the TextBox acts on it.
    /// </summary>
    private void TxtCommandPaletteSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        Host?.TxtCommandPaletteSearch_PreviewKeyDown(sender, e);
    }

    private void BtnClearCommandPaletteSearch_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnClearCommandPaletteSearch_Click(sender, e);
    }

    /// <summary>
    /// All seven tab buttons share this handler; only sender tells them apart.
    /// </summary>
    private void BtnCommandPaletteCategory_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCommandPaletteCategory_Click(sender, e);
    }

    /// <summary>
    /// sender is the item template's Border, whose DataContext is the clicked result.
    /// </summary>
    private void CommandPaletteItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Host?.CommandPaletteItem_MouseLeftButtonUp(sender, e);
    }
}
