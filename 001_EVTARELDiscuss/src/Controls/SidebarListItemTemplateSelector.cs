/*
 * Picks a sidebar DataTemplate from the item's runtime type, testing project, quiet-projects
 * toggle, quiet project and dialog items in that order. The first type that matches and has its
 * template property set wins. A match whose template is null falls through to the later checks and
 * finally to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls;

public sealed class SidebarListItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? DialogTemplate { get; set; }
    public DataTemplate? ProjectTemplate { get; set; }
    public DataTemplate? QuietProjectsToggleTemplate { get; set; }
    public DataTemplate? QuietProjectTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is DiscussProjectItem && ProjectTemplate != null) return ProjectTemplate;
        if (item is DiscussQuietProjectsToggleItem && QuietProjectsToggleTemplate != null) return QuietProjectsToggleTemplate;
        if (item is DiscussQuietProjectItem && QuietProjectTemplate != null) return QuietProjectTemplate;
        if (item is DiscussDialogItem && DialogTemplate != null) return DialogTemplate;
        return base.SelectTemplate(item, container);
    }
}
