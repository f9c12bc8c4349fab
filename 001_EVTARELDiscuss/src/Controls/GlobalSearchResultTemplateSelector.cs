/*
 * Chooses a layout template for each search result row by checking its section-header,
 * dialog-or-person and message-hit flags in that order. A row with several flags set gets the
 * first match whose template is assigned.
 */
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls;

public sealed class GlobalSearchResultTemplateSelector : DataTemplateSelector {
	public DataTemplate SectionHeaderTemplate { get; set; }
	public DataTemplate DialogOrPersonTemplate { get; set; }
	public DataTemplate MessageHitTemplate { get; set; }

	public override DataTemplate SelectTemplate(object item, DependencyObject container) {
		if (item is GlobalSearchResultItem r) {
			if (r.IsSectionHeader && SectionHeaderTemplate != null) {
				return SectionHeaderTemplate;
			}
			if (r.IsDialogOrPerson && DialogOrPersonTemplate != null) {
				return DialogOrPersonTemplate;
			}
			if (r.IsMessageHit && MessageHitTemplate != null) {
				return MessageHitTemplate;
			}
		}
		// Items of another type, or rows where no set flag has an assigned template, fall back to
		// the base selector.
		return base.SelectTemplate(item, container);
	}
}
