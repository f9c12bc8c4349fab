/*
 * Rows of the sidebar project list that SidebarListItemTemplateSelector gives their own
 * templates: the toggle that folds the quiet projects away or shows them, and one quiet project
 * under it. Selecting either row is handled in MainWindow.LstDialogs_SelectionChanged (the toggle
 * is only unselected, a quiet project is drilled into); the toggle's button raises
 * BtnToggleQuietProjects_Click.
 */
namespace EVTAREL.Discuss.Models;

public sealed class DiscussQuietProjectsToggleItem
{
    public DiscussQuietProjectsToggleItem(int count, bool isExpanded)
    {
        Count = count;
        IsExpanded = isExpanded;
    }

    /// <summary>How many quiet projects the toggle folds.</summary>
    public int Count { get; }
    public bool IsExpanded { get; }
    public string Label => IsExpanded ? "Hide quiet projects" : $"Quiet projects ({Count})";
}

public sealed class DiscussQuietProjectItem
{
    public DiscussQuietProjectItem(DiscussProjectItem project) => Project = project;

    public DiscussProjectItem Project { get; }
}
