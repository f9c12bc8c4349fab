/*
 * Builds the inspection overlay's views in code: the method statement source cards, the trade
 * template grid for the checklist creator, and the detail view of the active checklist with its
 * header, donut and checkpoint stream. Clicking a source card sets the selected source and redraws
 * the card list. Clicking a template card toggles its id in the shared selection set and refreshes
 * only the summary text. Rendering the detail view first refreshes the header, which computes and
 * caches the checklist stats when they are missing and draws the donut. It then fills the
 * observable collections with section headers and checkpoint rows through ReplaceRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Microsoft.Win32;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class InspectionChecklistOverlayControl : UserControl
    {
        /// <summary>
        /// Rebuilds every card on each call and marks the selection by choosing different brush
        /// resources and border thickness, so a new selection needs a full re-render.
        /// </summary>
        private void RenderWmsSourceCards()
        {
            // Returns without drawing while the host panel is null.
            if (PnlWmsSourcesHost == null) return;
            PnlWmsSourcesHost.Children.Clear();
            // An empty source list shows one muted message in place of the cards.
            if (_wmsSources.Count == 0)
            {
                var empty = new TextBlock { Text = "No cloud WMS sources found for this project yet — upload a .pdf or .docx above.", FontSize = 11.5 };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                PnlWmsSourcesHost.Children.Add(empty);
                return;
            }
            // Only the first 40 sources get a card; any beyond that stay in _wmsSources but cannot
            // be clicked.
            foreach (var src in _wmsSources.Take(40))
            {
                // A card counts as selected only when both Id and SourceType match, with
                // SourceType compared case-insensitively. Sources that share an Id but differ in
                // type are therefore not highlighted together. With no selection, no card is
                // highlighted.
                bool isSel = _selectedWmsSource != null && _selectedWmsSource.Id == src.Id && string.Equals(_selectedWmsSource.SourceType, src.SourceType, StringComparison.OrdinalIgnoreCase);
                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(11, 8, 11, 8),
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(isSel ? 1.5 : 1),
                    Cursor = Cursors.Hand
                };
                // SetResourceReference keeps the brushes tied to the resource keys, so they follow
                // later resource changes instead of holding fixed colours.
                card.SetResourceReference(Border.BackgroundProperty, isSel ? "Evtarel.Soft.BlueBg" : "Evtarel.Surface.Subtle");
                card.SetResourceReference(Border.BorderBrushProperty, isSel ? "Evtarel.Accent.Blue" : "Evtarel.Border.Subtle");
                var row = new StackPanel();
                var line1 = new WrapPanel { Orientation = Orientation.Horizontal };
                if (!string.IsNullOrWhiteSpace(src.DisplayCode))
                {
                    var code = new TextBlock { Text = src.DisplayCode + " · ", FontSize = 10.5, FontWeight = FontWeights.Bold };
                    code.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.BlueFg");
                    line1.Children.Add(code);
                }
                // Underscores in the source type become spaces and the text is upper-cased. For
                // example, "site_doc" with discipline "Civil" shows as "SITE DOC · Civil".
                var kind = new TextBlock { Text = src.SourceType.Replace('_', ' ').ToUpperInvariant() + " · " + src.Discipline, FontSize = 10, FontWeight = FontWeights.SemiBold };
                kind.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                line1.Children.Add(kind);
                row.Children.Add(line1);
                var title = new TextBlock { Text = src.DisplayTitle, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
                title.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
                row.Children.Add(title);
                card.Child = row;
                // Picking a cloud source clears any uploaded file path, so only one of the two
                // stays chosen. Visibility is then refreshed and the list is redrawn to move the
                // highlight. Each handler captures its own src, because a foreach variable is
                // fresh per iteration.
                card.MouseLeftButtonUp += (_, _) => { _selectedWmsSource = src; _uploadedWmsFilePath = string.Empty; ApplyCreatorModeVisibility(); RenderWmsSourceCards(); };
                PnlWmsSourcesHost.Children.Add(card);
            }
        }

        /// <summary>
        /// The totals sum only the templates in _templates whose Id is selected, while the count
        /// uses the selection set itself. For example, two selected templates with 12 and 8 items
        /// and 2 and 1 hold points give "2 trades · 20 checks · 3 Hold Points".
        /// </summary>
        private void UpdateCreatorSelectionSummary()
        {
            int sum = _templates.Where(t => _selectedTemplateIds.Contains(t.Id)).Sum(t => t.ItemCount);
            int holdSum = _templates.Where(t => _selectedTemplateIds.Contains(t.Id)).Sum(t => t.HoldPointCount);
            TxtTemplateSelectionSummary.Text = $"({_selectedTemplateIds.Count} selected · Recommended ranked first)";
            // A count of exactly one drops the plural "s"; an empty selection shows the prompt
            // text instead.
            TxtCreatorFooterSummary.Text = _selectedTemplateIds.Count > 0
                ? $"{_selectedTemplateIds.Count} trade{(_selectedTemplateIds.Count == 1 ? string.Empty : "s")} · {sum} checks · {holdSum} Hold Points"
                : "Select 1 or more trades";
            TxtGenerateChecklistLabel.Text = _selectedTemplateIds.Count > 0 ? $"Generate Checklist ({_selectedTemplateIds.Count})" : "Generate Checklist";
        }

        /// <summary>
        /// Filters the templates by trade and search, then splits the matches into rows of
        /// _creatorColumns cards each. Each card records whether its template is currently
        /// selected.
        /// </summary>
        private void RenderCreatorTemplates()
        {
            UpdateCreatorSelectionSummary();
            // A null search box is treated as empty, and surrounding spaces are ignored.
            string search = (TxtTemplateSearch.Text ?? string.Empty).Trim();
            int columns = _creatorColumns;
            var cards = new List<ChecklistTemplateCardVm>();
            foreach (var tpl in _templates)
            {
                // The filter value "all", in any case, lets every trade through.
                bool matchTrade = string.Equals(_creatorTradeFilter, "all", StringComparison.OrdinalIgnoreCase) || string.Equals(tpl.Trade, _creatorTradeFilter, StringComparison.OrdinalIgnoreCase);
                // Matching is a case-insensitive substring test on name, trade or code, and an
                // empty search matches every template.
                bool matchSearch = string.IsNullOrEmpty(search) || tpl.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || tpl.Trade.Contains(search, StringComparison.OrdinalIgnoreCase) || tpl.Code.Contains(search, StringComparison.OrdinalIgnoreCase);
                if (matchTrade && matchSearch)
                {
                    cards.Add(new ChecklistTemplateCardVm(tpl, _selectedTemplateIds.Contains(tpl.Id)));
                }
            }
            // The capacity is the row count by ceiling division: 7 cards in 3 columns give (7 + 2)
            // / 3 = 3 rows of 3, 3 and 1. The column count must be at least 1 here.
            var rows = new List<ChecklistTemplateRowGroup>((cards.Count + columns - 1) / columns);
            for (int i = 0; i < cards.Count; i += columns)
            {
                var group = new List<ChecklistTemplateCardVm>(columns);
                // The inner bound stops at the end of the card list, so only the last row can be
                // shorter than the column count.
                for (int c = 0; c < columns && i + c < cards.Count; c++)
                {
                    group.Add(cards[i + c]);
                }
                rows.Add(new ChecklistTemplateRowGroup { Columns = columns, Cards = group });
            }
            // Swaps the whole row collection in a single call rather than adding rows one at a
            // time.
            _creatorTemplateRows.ReplaceRange(rows);
        }

        /// <summary>
        /// Ignores events from elements whose Tag is not a template card view model. Otherwise it
        /// flips both the id in the selection set and IsSelected on the existing view model, so the
        /// grid is not rebuilt; only the summary texts are recomputed.
        /// </summary>
        private void CreatorTemplateCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ChecklistTemplateCardVm vm) return;
            if (_selectedTemplateIds.Contains(vm.Id))
            {
                _selectedTemplateIds.Remove(vm.Id);
                vm.IsSelected = false;
            }
            else
            {
                _selectedTemplateIds.Add(vm.Id);
                vm.IsSelected = true;
            }
            UpdateCreatorSelectionSummary();
        }

        /// <summary>
        /// Refreshes the header, sub tabs and filter pills on every call, then branches on
        /// _detailTab. "checkpoints" builds the checkpoint stream, "photos" builds the photos tab,
        /// and any other value is handled as a dossier tab.
        /// </summary>
        private void RenderDetailView()
        {
            var cl = _activeChecklist;
            if (cl == null) return;
            UpdateDetailHeaderStats();
            RenderDetailSubTabs(cl);
            RenderDetailFilterPills();
            bool isCheckpointsTab = string.Equals(_detailTab, "checkpoints", StringComparison.Ordinal);
            // Any tab name other than "checkpoints" or "photos" counts as a dossier tab, and the
            // comparison is case-sensitive.
            bool isDossierTab = !isCheckpointsTab && !string.Equals(_detailTab, "photos", StringComparison.Ordinal);

            if (PnlDetailFilterPills != null) PnlDetailFilterPills.Visibility = isCheckpointsTab ? Visibility.Visible : Visibility.Collapsed;
            if (PnlCheckpointsTab != null) PnlCheckpointsTab.Visibility = isCheckpointsTab ? Visibility.Visible : Visibility.Collapsed;
            if (PnlPhotosTab != null) PnlPhotosTab.Visibility = string.Equals(_detailTab, "photos", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
            if (SvDetailBody != null) SvDetailBody.Visibility = isDossierTab ? Visibility.Visible : Visibility.Collapsed;

            // Leaving the photos tab cancels any pending photo load and drops its rows, so results
            // from an earlier load are not kept.
            if (!string.Equals(_detailTab, "photos", StringComparison.Ordinal))
            {
                CancelPhotosLoadCts();
                _dossierPhotoRows.Clear();
            }

            if (!isCheckpointsTab)
            {
                if (isDossierTab)
                {
                    RenderActiveDossierTab(cl);
                }
                else
                {
                    // For the photos tab, the dossier content and its responsive grid list are
                    // cleared before the photos UI is built.
                    PnlDossierTabHost?.Children.Clear();
                    _responsiveDossierGrids.Clear();
                    BuildPhotosTabUi(cl);
                }
                return;
            }

            PnlDossierTabHost?.Children.Clear();
            _responsiveDossierGrids.Clear();
            // A null item list is treated as empty, which leads to the empty-state row.
            var items = cl.Items ?? new List<InspectionChecklistItemDto>();
            // Rewrites SortOrder on the item objects themselves to their 1-based list position, so
            // row numbers always follow the current list order.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].SortOrder = i + 1;
            }

            // Maps each item id to its first NCR whose status is not "void" (case-insensitive).
            // Later NCRs for the same item, and NCRs without an ItemId, are skipped.
            var ncrByItemId = new Dictionary<int, InspectionNcrDto>();
            if (cl.Ncrs != null)
            {
                foreach (var ncr in cl.Ncrs)
                {
                    if (ncr.ItemId != null && !string.Equals(ncr.Status, "void", StringComparison.OrdinalIgnoreCase) && !ncrByItemId.ContainsKey(ncr.ItemId.Value))
                    {
                        ncrByItemId[ncr.ItemId.Value] = ncr;
                    }
                }
            }
            // Counts photos per item id. TryGetValue yields 0 for an unseen id, so three photos
            // tagged with id 7 end as 3.
            var photoCountByItemId = new Dictionary<int, int>();
            if (cl.Photos != null)
            {
                foreach (var ph in cl.Photos)
                {
                    if (ph.ItemId != null)
                    {
                        photoCountByItemId.TryGetValue(ph.ItemId.Value, out int cnt);
                        photoCountByItemId[ph.ItemId.Value] = cnt + 1;
                    }
                }
            }

            // Sections keep the order in which they first appear. AllItems holds every item in the
            // section, while FilteredItems holds only those that pass MatchesDetailFilter. Section
            // names are compared ordinally, so names that differ only in case become separate
            // sections.
            var sectionGroups = new List<(string Name, List<InspectionChecklistItemDto> AllItems, List<InspectionChecklistItemDto> FilteredItems)>();
            var sectionIndexByName = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var it in items)
            {
                // Items with a null or whitespace section are grouped under "General Checks".
                string secName = string.IsNullOrWhiteSpace(it.Section) ? "General Checks" : it.Section;
                if (!sectionIndexByName.TryGetValue(secName, out int idx))
                {
                    idx = sectionGroups.Count;
                    sectionIndexByName[secName] = idx;
                    sectionGroups.Add((secName, new List<InspectionChecklistItemDto>(), new List<InspectionChecklistItemDto>()));
                }
                sectionGroups[idx].AllItems.Add(it);
                if (MatchesDetailFilter(it))
                {
                    sectionGroups[idx].FilteredItems.Add(it);
                }
            }

            // The lookups by id and the header list are rebuilt from scratch so they hold only the
            // rows of this render.
            _checkpointVmsById.Clear();
            _sectionHeaderVms.Clear();
            bool isSignedOff = string.Equals(cl.Status, "signed_off", StringComparison.OrdinalIgnoreCase);
            var streamItems = new List<object>();
            foreach (var sg in sectionGroups)
            {
                // A section with no item passing the filter is left out entirely, header included.
                if (sg.FilteredItems.Count == 0)
                {
                    continue;
                }
                // The header is built from AllItems, not FilteredItems, so its section figures
                // ignore the active filter.
                var header = new ChecklistSectionHeaderVm(sg.Name, sg.AllItems, isSignedOff);
                _sectionHeaderVms.Add(header);
                streamItems.Add(header);

                foreach (var it in sg.FilteredItems)
                {
                    ncrByItemId.TryGetValue(it.Id, out var ncr);
                    photoCountByItemId.TryGetValue(it.Id, out int photoCount);
                    // The remarks area starts open when the item has remarks or a measured value,
                    // or when its id was stored in _expandedRemarkItemIds. An expanded row
                    // therefore stays open across re-renders.
                    bool remarksExpanded = !string.IsNullOrWhiteSpace(it.Remarks) || !string.IsNullOrWhiteSpace(it.MeasuredValue) || _expandedRemarkItemIds.Contains(it.Id);
                    var row = new ChecklistCheckpointRowVm(cl.Id, it, header, it.SortOrder, ncr, photoCount, remarksExpanded, !isSignedOff);
                    _checkpointVmsById[it.Id] = row;
                    streamItems.Add(row);
                }
            }

            // When nothing passes the filter, or there are no items, the stream holds one
            // empty-state entry instead of staying blank.
            if (streamItems.Count == 0)
            {
                streamItems.Add(new ChecklistEmptyStateVm());
            }
            _checkpointStreamItems.ReplaceRange(streamItems);
        }

        private void UpdateDetailHeaderStats()
        {
            var cl = _activeChecklist;
            if (cl == null) return;
            // Stats are computed only when missing and are then stored on the checklist. Later
            // calls reuse that object until cl.Stats is replaced or cleared.
            var stats = cl.Stats ?? (cl.Stats = InspectionChecklistLogic.ComputeStats(cl.Items));

            TxtDetailRefCode.Text = cl.RefCode;
            TxtDetailTitle.Text = cl.Title;
            ToolTipService.SetToolTip(TxtDetailTitle, cl.Title);
            TxtDetailKpi.Text = $"Pass {stats.Passed}/{stats.Total}";
            BdrDetailFailKpi.Visibility = stats.Failed > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtDetailFailKpi.Text = $"Fail {stats.Failed}";
            RenderDonutCanvas(CvsDetailDonut, stats, 44, 4.8);
            TxtDetailDonutPct.Text = $"{InspectionChecklistLogic.ComputeDonutPercent(stats)}%";
            ToolTipService.SetToolTip(GrdDetailDonut, $"Pass {stats.Passed} · Fail {stats.Failed} · N/A {stats.Na} · Pending {stats.Pending}");

            // A null status shows as "IN PROGRESS"; otherwise the status is upper-cased with
            // underscores turned to spaces, so "signed_off" shows as "SIGNED OFF".
            string statusStr = (cl.Status ?? "in_progress").ToUpperInvariant().Replace('_', ' ');
            TxtActiveStatusBadge.Text = statusStr;
            // The pill is red for "failed" and green for "passed" or "signed_off". Every other
            // status, including null, falls to blue.
            if (string.Equals(cl.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                BdrActiveStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
                BdrActiveStatusPill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Soft.RedBorder");
                TxtActiveStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.RedFg");
            }
            else if (string.Equals(cl.Status, "passed", StringComparison.OrdinalIgnoreCase) || string.Equals(cl.Status, "signed_off", StringComparison.OrdinalIgnoreCase))
            {
                BdrActiveStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
                BdrActiveStatusPill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
                TxtActiveStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
            }
            else
            {
                BdrActiveStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
                BdrActiveStatusPill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                TxtActiveStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.BlueFg");
            }

            // The permit segment is added only when a permit exists and its effective status is
            // not "none" (case-insensitive).
            string permitSummary = cl.PourPermit != null && !string.Equals(cl.PourPermit.EffectiveStatus, "none", StringComparison.OrdinalIgnoreCase)
                ? " · Permit: " + (cl.PourPermit.EffectiveStatus ?? "none").ToUpperInvariant()
                : string.Empty;
            string wmsRefSegment = string.IsNullOrWhiteSpace(cl.WmsRef)
                ? string.Empty
                : " · WMS: " + cl.WmsRef;
            // Blank zone or drawing values print as "-". For example, zone "L3", drawing blank, no
            // WMS ref and no permit give "Loc: L3 · Dwg: - · " followed by the date.
            TxtDetailMeta.Text = $"Loc: {(string.IsNullOrWhiteSpace(cl.LocationZone) ? "-" : cl.LocationZone)} · " +
                $"Dwg: {(string.IsNullOrWhiteSpace(cl.DrawingRef) ? "-" : cl.DrawingRef)}{wmsRefSegment}{permitSummary} · {cl.InspectionDate}";
            ToolTipService.SetToolTip(TxtDetailMeta, TxtDetailMeta.Text);

            // A signed-off checklist hides the sign-off button and the custom checkpoint card,
            // shows the read-only pill and disables appendix photo upload.
            bool isSignedOff = IsStatusSignedOff(cl.Status);
            BtnSignOffChecklist.Visibility = isSignedOff ? Visibility.Collapsed : Visibility.Visible;
            if (BdrSignedOffReadOnlyPill != null) BdrSignedOffReadOnlyPill.Visibility = isSignedOff ? Visibility.Visible : Visibility.Collapsed;
            if (BdrAddCustomCheckpointCard != null) BdrAddCustomCheckpointCard.Visibility = isSignedOff ? Visibility.Collapsed : Visibility.Visible;
            if (BtnUploadAppendixPhoto != null) BtnUploadAppendixPhoto.IsEnabled = !isSignedOff;
            // The pills are rendered here too, so refreshing only the header also updates them.
            RenderDetailFilterPills();
        }

        /// <summary>
        /// Draws a ring of size sizePx. A full background circle goes down first, then one stroke
        /// per segment from ComputeDonutArcs, with angles in degrees running clockwise from twelve
        /// o'clock. Existing children are cleared first, so repeated calls do not stack.
        /// </summary>
        internal static void RenderDonutCanvas(Canvas? cvs, InspectionChecklistStatsDto stats, double sizePx, double strokeThickness)
        {
            if (cvs == null) return;
            cvs.Children.Clear();
            double cx = sizePx / 2.0;
            // The radius is inset by half the stroke plus 0.5 so the stroke stays inside the
            // canvas, and it never drops below 2. With 44 and 4.8: cx = 22, radius = 22 − 2.4 −
            // 0.5 = 19.1.
            double radius = Math.Max(2, cx - (strokeThickness / 2.0) - 0.5);

            var bgRing = new Ellipse { Width = radius * 2, Height = radius * 2, StrokeThickness = strokeThickness };
            bgRing.SetResourceReference(Shape.StrokeProperty, "Evtarel.Border.Subtle");
            Canvas.SetLeft(bgRing, cx - radius);
            Canvas.SetTop(bgRing, cx - radius);
            cvs.Children.Add(bgRing);

            var segments = InspectionChecklistLogic.ComputeDonutArcs(stats);
            foreach (var seg in segments)
            {
                // "pass" segments are green, "fail" segments are red, and any other kind is blue.
                string strokeKey = seg.Kind switch
                {
                    "pass" => "Evtarel.Accent.Green",
                    "fail" => "Evtarel.Accent.Red",
                    _ => "Evtarel.Accent.Blue"
                };
                // A near-complete sweep is drawn as an ellipse, because an arc whose start and end
                // points coincide would draw nothing.
                if (seg.SweepAngleDeg >= 359.5)
                {
                    var circle = new Ellipse { Width = radius * 2, Height = radius * 2, StrokeThickness = strokeThickness };
                    circle.SetResourceReference(Shape.StrokeProperty, strokeKey);
                    Canvas.SetLeft(circle, cx - radius);
                    Canvas.SetTop(circle, cx - radius);
                    cvs.Children.Add(circle);
                    continue;
                }
                // Subtracting 90° moves zero from three o'clock, where WPF's x axis points, to
                // twelve o'clock. For example, start 0 with sweep 90 runs from (cx, cx − r) at the
                // top to (cx + r, cx) at the right.
                double startRad = (seg.StartAngleDeg - 90.0) * (Math.PI / 180.0);
                double endRad = ((seg.StartAngleDeg + seg.SweepAngleDeg) - 90.0) * (Math.PI / 180.0);
                var startPt = new Point(cx + (radius * Math.Cos(startRad)), cx + (radius * Math.Sin(startRad)));
                var endPt = new Point(cx + (radius * Math.Cos(endRad)), cx + (radius * Math.Sin(endRad)));
                var figure = new PathFigure { StartPoint = startPt, IsClosed = false, IsFilled = false };
                figure.Segments.Add(new ArcSegment
                {
                    Point = endPt,
                    Size = new Size(radius, radius),
                    IsLargeArc = seg.SweepAngleDeg > 180.0,
                    SweepDirection = SweepDirection.Clockwise,
                    IsStroked = true
                });
                var geom = new PathGeometry();
                geom.Figures.Add(figure);
                // Freezing makes the geometry read-only, which lets WPF skip change tracking on
                // it.
                geom.Freeze();
                var path = new System.Windows.Shapes.Path
                {
                    Data = geom,
                    StrokeThickness = strokeThickness,
                    StrokeStartLineCap = PenLineCap.Flat,
                    StrokeEndLineCap = PenLineCap.Flat
                };
                path.SetResourceReference(Shape.StrokeProperty, strokeKey);
                cvs.Children.Add(path);
            }
        }
    }
}
