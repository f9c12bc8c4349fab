/*
 * Chooses templates for the shared-media list: non-header rows get the tile template, header rows
 * the header template, and month groups the legacy template.
 */
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Picks the DataTemplate for each item type of the media list.</summary>
public sealed class ChatInfoMediaItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate HeaderTemplate { get; set; }

    public DataTemplate TileRowTemplate { get; set; }

    public DataTemplate LegacyMonthGroupTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // The non-header case must stay above the bare ChatInfoMediaVirtualRow case, which would
        // otherwise match every row.
        return item switch
        {
            ChatInfoMediaVirtualRow r when !r.IsHeader => TileRowTemplate,
            ChatInfoMediaVirtualRow => HeaderTemplate,
            SharedMediaMonthGroup => LegacyMonthGroupTemplate,
            _ => base.SelectTemplate(item, container),
        };
    }
}
