/*
 * Forwards events from the sidebar list templates to MainWindow, including dialog hover buttons,
 * member rows and their call buttons, and recent chat and recent search rows. Two row handlers
 * first check whether the mouse-up came from inside a Button. This stops a click on a row button
 * from also counting as a click on the whole row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Templates;

/// <summary>
/// Dictionary hosting sidebar list DataTemplates.
/// Resource lookup finds these DataTemplates by key; button and row handlers are forwarded to the hosting window.
/// </summary>
public partial class SidebarListTemplates : ResourceDictionary
{
    public SidebarListTemplates()
    {
        InitializeComponent();
    }

    private static MainWindow? ResolveMainWindow(object sender) =>
        sender is DependencyObject d ? Window.GetWindow(d) as MainWindow : null;

    /// <summary>
    /// Walks visual parents from the element that was actually hit. A click on a TextBlock inside a
    /// Button inside a row returns true at the Button. The walk does not stop at the row, so it
    /// runs up to the tree root.
    /// </summary>
    private static bool IsClickInsideButton(object originalSource)
    {
        for (DependencyObject? d = originalSource as DependencyObject; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
        {
            if (d is Button)
                return true;
        }
        return false;
    }

    private void BtnDialogHoverPin_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnDialogHoverPin_Click(sender, e);
    private void BtnDialogHoverMute_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnDialogHoverMute_Click(sender, e);

    /// <summary>
    /// Handled here rather than forwarded whole: it opens a direct chat only for a row bound to a
    /// DiscussTeamMember.
    /// </summary>
    private void MemberRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsClickInsideButton(e.OriginalSource))
            return;

        // A row with any other DataContext, or a sender that is not a FrameworkElement, is ignored
        // and left unhandled.
        if (sender is not FrameworkElement fe || fe.DataContext is not DiscussTeamMember member)
            return;

        ResolveMainWindow(sender)?.OpenDirectChatWithMember(member);
        // This is set even when no MainWindow was found, which stops other handlers further along
        // the route.
        e.Handled = true;
    }

    private void BtnMemberChat_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnMemberChat_Click(sender, e);
    private void BtnMemberVoiceCall_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnMemberVoiceCall_Click(sender, e);
    private void BtnMemberVideoCall_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnMemberVideoCall_Click(sender, e);

    private void GlobalRecentChat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ResolveMainWindow(sender)?.GlobalRecentChat_MouseLeftButtonUp(sender, e);
    /// <summary>
    /// Unlike the member row, this passes the event on without marking it handled, so later
    /// handlers along the route still see it.
    /// </summary>
    private void GlobalRecentSearchRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsClickInsideButton(e.OriginalSource))
            return;

        ResolveMainWindow(sender)?.GlobalRecentSearchRow_MouseLeftButtonUp(sender, e);
    }

    private void BtnGlobalDeleteRecent_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnGlobalDeleteRecent_Click(sender, e);
    private void BtnToggleQuietProjects_Click(object sender, RoutedEventArgs e) => ResolveMainWindow(sender)?.BtnToggleQuietProjects_Click(sender, e);
}
