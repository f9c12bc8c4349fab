/*
 * Forwards every interaction in the task picker overlay to a MainWindow, which owns the search,
 * filter, refresh, close and selection behaviour. The XAML wires each button, text box and mouse
 * event to a private handler here, and each handler passes its sender and event args on unchanged.
 * Before Host is assigned, every handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;


namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Hosts and coordinates the task picker overlay.
/// </summary>
public partial class TaskPickerOverlayControl : UserControl
{
    /// <summary>
    /// Must be set by the owning window after construction; while it is null, the ?. calls drop
    /// clicks, typing and mouse events silently.
    /// </summary>
    internal MainWindow? Host { get; set; }

    public TaskPickerOverlayControl()
    {
        InitializeComponent();
    }

    private void BtnClearTaskPickerSearch_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnClearTaskPickerSearch_Click(sender, e);
    }

    private void BtnCloseTaskPicker_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCloseTaskPicker_Click(sender,e);
    }

    private void BtnRefreshTaskPicker_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnRefreshTaskPicker_Click(sender,e);
    }

    private void BtnRetryTaskPicker_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnRetryTaskPicker_Click(sender, e);
    }

    private void BtnTaskFilterAll_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterAll_Click(sender, e);
    }

    private void BtnTaskFilterCritical_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterCritical_Click(sender, e);
    }

    private void BtnTaskFilterDelayed_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterDelayed_Click(sender,e);
    }

    private void BtnTaskFilterInProgress_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterInProgress_Click(sender, e);
    }

    private void BtnTaskFilterLeaf_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterLeaf_Click(sender, e);
    }

    private void BtnTaskFilterSummary_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnTaskFilterSummary_Click(sender, e);
    }

    /// <summary>
    /// MouseDown bubbles in WPF, so a press on the card reaches TaskPickerCard_MouseDown first and
    /// then this backdrop handler, unless the host marks it handled.
    /// </summary>
    private void TaskPickerBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.TaskPickerBackdrop_MouseDown(sender, e);
    }

    private void TaskPickerCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Host?.TaskPickerCard_MouseDown(sender, e);
    }

    /// <summary>
    /// The sender is the item template's Border, whose DataContext is the bound list item.
    /// </summary>
    private void TaskPickerItemCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Host?.TaskPickerItemCard_MouseLeftButtonUp(sender, e);
    }

    private void TxtTaskPickerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged fires on every edit, including a cleared search.
        Host?.TxtTaskPickerSearch_TextChanged(sender, e);
    }
}
