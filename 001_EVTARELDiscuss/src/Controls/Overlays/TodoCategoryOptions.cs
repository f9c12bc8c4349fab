/*
 * Defines a category record that displays as its label, and a template selector that picks a
 * section-header or task-card template for each row.
 */
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

public sealed record DiscussTodoCategoryOption(string Tag, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A recurrence choice of the to-do modal: the rule sent to the server and the label shown.</summary>
public sealed record DiscussTodoRecurrenceOption(string Rule, string Label)
{
    public override string ToString() => Label;
}

internal sealed class TodoDisplayRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? SectionHeaderTemplate { get; set; }
    public DataTemplate? TaskCardTemplate { get; set; }

    /// <summary>
    /// Non-header rows, null and other item types all get TaskCardTemplate, which may itself be
    /// unset.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => item is DiscussTodoDisplayRow row && row.IsSectionHeader
            ? SectionHeaderTemplate
            : TaskCardTemplate;
}
