/*
 * Values are set only at construction, because every property is init-only.
 */
namespace EVTAREL.Discuss.Controls.Overlays;

public sealed class SCurveScopeChipOption
{
    public string Key { get; init; } = "OVERALL";
    public string Label { get; init; } = "Overall";
    /// <summary>
    /// Left unset, this is false, so chips start unselected.
    /// </summary>
    public bool IsSelected { get; init; }
    public string TooltipText { get; init; } = string.Empty;
}
