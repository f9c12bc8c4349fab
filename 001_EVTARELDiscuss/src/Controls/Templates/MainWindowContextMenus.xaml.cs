/*
 * Forwards every Click, Opened and Closed event of the context menus declared in this resource
 * dictionary to the MainWindow method with the same name. The XAML binds its handlers to this
 * dictionary class, not to the window, so each handler here first resolves the owning MainWindow
 * and then passes the original sender and event args on unchanged. The target methods must
 * therefore be reachable from this class, and all menu behaviour lives in MainWindow. When no
 * MainWindow can be found, the null-conditional call makes the click or open event do nothing
 * instead of throwing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.Windows.Shapes.Path;
using TextBlock = System.Windows.Controls.TextBlock;
using Viewbox = System.Windows.Controls.Viewbox;

namespace EVTAREL.Discuss.Controls.Templates;

public partial class MainWindowContextMenus : ResourceDictionary
{
    public MainWindowContextMenus()
    {
        // Loads the XAML and attaches the Click, Opened and Closed handlers by name. Every handler
        // below is only reachable once this has run.
        InitializeComponent();
    }

    /// <summary>
    /// A context menu is shown in its own popup, so walking up from a menu item never reaches the
    /// main window directly. The lookup climbs to the enclosing ContextMenu and asks for the window
    /// of its PlacementTarget, the element the menu was opened on. For example, a click on "In 1
    /// hour" climbs to the "Schedule message" item and then to the ContextMenu. That menu's
    /// placement target lies inside the window, so Window.GetWindow returns the MainWindow.
    /// </summary>
    private static MainWindow? ResolveMainWindow(object sender)
    {
        // A sender that is not a DependencyObject has no tree to walk and goes straight to the
        // application-level fallback.
        if (sender is DependencyObject dependency)
        {
            var current = dependency;
            while (current != null)
            {
                // The first ContextMenu reached always ends the walk. It ends without a window
                // when the menu has no placement target or its target is not in a MainWindow.
                // Outer menus are never tried.
                if (current is ContextMenu menu)
                {
                    var target = menu.PlacementTarget as DependencyObject;
                    if (target is null)
                    {
                        break;
                    }

                    if (Window.GetWindow(target) is MainWindow main)
                    {
                        return main;
                    }

                    break;
                }

                // The logical parent is tried first because nested menu items and header content
                // are linked logically. The visual parent covers elements with no logical parent.
                // The loop stops once both return null at the root.
                var parent = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
                current = parent;
            }

            // This covers a sender that is not inside a context menu, or a walk that ended without
            // a result. Such a sender may still sit directly in a MainWindow.
            var own = Window.GetWindow(dependency) as MainWindow;
            if (own != null)
            {
                return own;
            }
        }

        // Last resort: the application's main window if it is a MainWindow, otherwise the first
        // open MainWindow. The result is null when there is no Application or no such window is
        // open.
        return Application.Current?.MainWindow as MainWindow ??
               Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
    }

    private void SendBtnCtxSilent_Click(object sender, RoutedEventArgs e)
    {
        // The sender passed on is the menu item itself, so the window receives the clicked element
        // exactly as WPF delivered it.
        ResolveMainWindow(sender)?.SendBtnCtxSilent_Click(sender, e);
    }

    private void SendBtnCtxSchedule_Click(object sender, RoutedEventArgs e)
    {
        // All four scheduling presets share this handler. The forwarded sender, the clicked item,
        // is therefore the only thing that tells "In 1 hour" apart from "Pick date and time...".
        ResolveMainWindow(sender)?.SendBtnCtxSchedule_Click(sender, e);
    }

    private void HeaderMoreContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // For Opened events the sender is the ContextMenu itself. The walk therefore finds the
        // menu on its first step and uses its placement target at once.
        ResolveMainWindow(sender)?.HeaderMoreContextMenu_Opened(sender, e);
    }

    private void HeaderCtxMute_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxMute_Click(sender, e);
    }

    private void HeaderCtxChatInfo_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxChatInfo_Click(sender, e);
    }

    private void HeaderCtxSearch_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxSearch_Click(sender, e);
    }

    private void HeaderCtxJumpToDate_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxJumpToDate_Click(sender, e);
    }

    private void HeaderCtxAiCatchUp_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxAiCatchUp_Click(sender, e);
    }

    private void HeaderCtxAutoTranslate_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxAutoTranslate_Click(sender, e);
    }

    private void HeaderCtxUpdateProgress_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxUpdateProgress_Click(sender, e);
    }

    private void HeaderCtxPendingApprovals_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxPendingApprovals_Click(sender, e);
    }

    private void HeaderCtxClearHistory_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxClearHistory_Click(sender, e);
    }

    private void HeaderCtxDeleteChat_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HeaderCtxDeleteChat_Click(sender, e);
    }

    private void AutoTranslateMoreContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Opened fires before the user can pick an item, so whatever the window does here runs
        // ahead of the three translation actions below.
        ResolveMainWindow(sender)?.AutoTranslateMoreContextMenu_Opened(sender, e);
    }

    private void AutoTransCtxShowOriginal_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.AutoTransCtxShowOriginal_Click(sender, e);
    }

    private void AutoTransCtxDoNotLang_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.AutoTransCtxDoNotLang_Click(sender, e);
    }

    private void AutoTransCtxSettings_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.AutoTransCtxSettings_Click(sender, e);
    }

    private void DialogListContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogListContextMenu_Opened(sender, e);
    }

    private void DialogListContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Paired with the Opened forwarder above. Both resolve the window independently from the
        // menu that raised the event.
        ResolveMainWindow(sender)?.DialogListContextMenu_Closed(sender, e);
    }

    private void DialogCtxPin_Click(object sender, RoutedEventArgs e)
    {
        // The chat-list items are resolved through the menu's placement target, which is the list
        // element the menu was opened on, not the items themselves.
        ResolveMainWindow(sender)?.DialogCtxPin_Click(sender, e);
    }

    private void DialogCtxMarkRead_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogCtxMarkRead_Click(sender, e);
    }

    private void DialogCtxMute_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogCtxMute_Click(sender, e);
    }

    private void DialogCtxChatInfo_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogCtxChatInfo_Click(sender, e);
    }

    private void DialogCtxClearHistory_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogCtxClearHistory_Click(sender, e);
    }

    private void DialogCtxDeleteChat_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.DialogCtxDeleteChat_Click(sender, e);
    }

    private void ComposerCtxCut_Click(object sender, RoutedEventArgs e)
    {
        // Composer clipboard items forward only the click. Their shortcut labels in the XAML are
        // display text and do not bind any keys.
        ResolveMainWindow(sender)?.ComposerCtxCut_Click(sender, e);
    }

    private void ComposerCtxCopy_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerCtxCopy_Click(sender, e);
    }

    private void ComposerCtxPaste_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerCtxPaste_Click(sender, e);
    }

    private void ComposerCtxPastePlain_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerCtxPastePlain_Click(sender, e);
    }

    private void ComposerCtxSelectAll_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerCtxSelectAll_Click(sender, e);
    }

    private void ComposerFmtBold_Click(object sender, RoutedEventArgs e)
    {
        // Each formatting entry sits one level deeper, inside the "Formatting" submenu. The walk
        // passes through that parent item before reaching the ContextMenu.
        ResolveMainWindow(sender)?.ComposerFmtBold_Click(sender, e);
    }

    private void ComposerFmtItalic_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtItalic_Click(sender, e);
    }

    private void ComposerFmtUnderline_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtUnderline_Click(sender, e);
    }

    private void ComposerFmtStrike_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtStrike_Click(sender, e);
    }

    private void ComposerFmtCode_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtCode_Click(sender, e);
    }

    private void ComposerFmtSpoiler_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtSpoiler_Click(sender, e);
    }

    private void ComposerFmtQuote_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtQuote_Click(sender, e);
    }

    private void ComposerFmtLink_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtLink_Click(sender, e);
    }

    private void ComposerFmtNumberedList_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtNumberedList_Click(sender, e);
    }

    private void ComposerFmtBulletList_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.ComposerFmtBulletList_Click(sender, e);
    }

    private void ComposerFmtClear_Click(object sender, RoutedEventArgs e)
    {
        // "Clear formatting" is kept apart from the other formatting entries by a separator but is
        // forwarded the same way.
        ResolveMainWindow(sender)?.ComposerFmtClear_Click(sender, e);
    }

    private void HamburgerCtxNightToggle_Click(object sender, RoutedEventArgs e)
    {
        // This item stays open after a click. Repeated toggles each resolve the window again, and
        // the switch track and thumb stay visible while the window updates them.
        ResolveMainWindow(sender)?.HamburgerCtxNightToggle_Click(sender, e);
    }

    private void HamburgerCtxFollowSystem_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxFollowSystem_Click(sender, e);
    }

    private void HamburgerCtxAutoStart_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxAutoStart_Click(sender, e);
    }

    private void BtnMenuScaleDown_Click(object sender, RoutedEventArgs e)
    {
        // Here the sender is a Button nested in the text-size header. The walk climbs through its
        // StackPanel, DockPanel and MenuItem to reach the ContextMenu.
        ResolveMainWindow(sender)?.BtnMenuScaleDown_Click(sender, e);
    }

    private void BtnMenuScaleUp_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.BtnMenuScaleUp_Click(sender, e);
    }

    private void HamburgerCtxWeeklyProgress_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxWeeklyProgress_Click(sender, e);
    }

    private void HamburgerCtxSavedMessages_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxSavedMessages_Click(sender, e);
    }

    private void HamburgerCtxCommandPalette_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxCommandPalette_Click(sender, e);
    }

    private void HamburgerCtxFocusPreset_Click(object sender, RoutedEventArgs e)
    {
        // Every focus-mode preset, including "Turn off", shares this handler. The forwarded sender
        // is the only way to tell them apart.
        ResolveMainWindow(sender)?.HamburgerCtxFocusPreset_Click(sender, e);
    }

    private void HamburgerCtxCompactRail_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxCompactRail_Click(sender, e);
    }

    private void HamburgerCtxShortcuts_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxShortcuts_Click(sender, e);
    }

    private void HamburgerCtxDownloadSettings_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxDownloadSettings_Click(sender, e);
    }

    private void HamburgerCtxTelegramImport_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxTelegramImport_Click(sender, e);
    }

    private void HamburgerCtxUpdates_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxUpdates_Click(sender, e);
    }

    private void HamburgerCtxMarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxMarkAllRead_Click(sender, e);
    }

    private void HamburgerCtxLockApp_Click(object sender, RoutedEventArgs e)
    {
        ResolveMainWindow(sender)?.HamburgerCtxLockApp_Click(sender, e);
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // The "Sign out" entry of the main menu is wired to this handler.
        ResolveMainWindow(sender)?.BtnLogout_Click(sender, e);
    }

    private void HamburgerContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Raised when the main menu opens, ahead of any click on its toggles, scale buttons or
        // presets.
        ResolveMainWindow(sender)?.HamburgerContextMenu_Opened(sender, e);
    }
}
