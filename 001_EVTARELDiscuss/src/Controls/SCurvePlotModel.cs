/*
 * What WeeklyProgressSCurveChartControl.BuildPlotModel hands to the drawing code: the weeks left
 * after clipping to the chosen range (forecast weeks included), the status, planned-completion
 * (SAC) and selected week as indexes into that slice (-1 when outside it), the estimated completion
 * as a fractional week index, and the y-axis ceilings of the two series.
 */
using System.Collections.Generic;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls;

internal sealed class SCurvePlotModel
{
    /// <summary>True when fewer than two weeks remain, so there is no line to draw.</summary>
    public bool IsEmpty { get; init; }
    public List<WeeklyProgressSCurvePoint> PlotPoints { get; init; } = new();
    public int StatusPlotIndex { get; init; }
    public int SacPlotIndex { get; init; } = -1;
    public int SelectedPlotIndex { get; init; }
    public double? EcdPlotIndex { get; init; }
    public WeeklyProgressEstimatedCompletion? EstimatedCompletion { get; init; }
    public double MaxCumulativeY { get; init; }
    public double MaxWeeklyBarY { get; init; }
    public bool ShowCumulative { get; init; }
    public bool ShowWeeklyBars { get; init; }
}
