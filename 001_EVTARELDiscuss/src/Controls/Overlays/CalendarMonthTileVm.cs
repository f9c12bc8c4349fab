/*
 * Month grid cell for one year and month, holding its label, brushes, border, label weight, text
 * opacity, activity-dot flag and whether it can be clicked. All values are init-only and no change
 * notification is raised, so a new look means building a new tile.
 */
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Month grid cell in the calendar overlay.</summary>
public sealed class CalendarMonthTileVm
{
    public int Year { get; init; }
    public int Month { get; init; }
    public string Label { get; init; } = string.Empty;
    public Brush BackgroundBrush { get; init; } = Brushes.Transparent;
    public Brush HoverBrush { get; init; } = Brushes.Transparent;
    public Thickness BorderThickness { get; init; }
    public Brush BorderBrush { get; init; } = Brushes.Transparent;
    public Brush TextBrush { get; init; } = Brushes.Black;
    public bool IsClickable { get; init; }
    public double TextOpacity { get; init; } = 1;
    public FontWeight LabelWeight { get; init; } = FontWeights.Normal;
    public bool ShowActivityDot { get; init; }
}
