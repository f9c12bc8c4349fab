/*
 * Chooses the template for each checklist stream row by its runtime type, so section headers,
 * checkpoint rows and the empty-filter row each get their own template property.
 */
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Picks: Section header | Checkpoint | Empty filter state — no DataTrigger on base type.</summary>
public sealed class ChecklistStreamTemplateSelector : DataTemplateSelector
{
    public DataTemplate? SectionHeaderTemplate { get; set; }
    public DataTemplate? CheckpointTemplate { get; set; }
    public DataTemplate? EmptyStateTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Any other item type falls back to the base selector, which returns null.
        return item switch
        {
            ChecklistSectionHeaderVm => SectionHeaderTemplate,
            ChecklistCheckpointRowVm => CheckpointTemplate,
            ChecklistEmptyStateVm => EmptyStateTemplate,
            _ => base.SelectTemplate(item, container),
        };
    }
}
