/*
 * Value types shared by the annotation model and its renderers: the tool modes, strokes, timed
 * laser points and render snapshots.
 */
namespace EVTAREL.Screencast.Capture;

/// <summary>Drawing mode.</summary>
public enum AnnotationTool
{
    None = 0,
    Pen = 1,
    Arrow = 2,
    Highlighter = 3,
    Rectangle = 4,
    /// <summary>Transient pointer trail.</summary>
    Laser = 5
}

/// <summary>Normalized surface coords in [0,1].</summary>
public readonly record struct LaserTrailPoint(double X, double Y, long TickMs);

/// <summary>
/// StrokeThicknessPx comes from the tool's default when the stroke begins. Committed strokes hold
/// at least two points.
/// </summary>
public sealed record AnnotationStroke(AnnotationTool Tool, uint ArgbColor, double StrokeThicknessPx,
    IReadOnlyList<NormalizedPoint> Points);

public sealed record AnnotationRenderSnapshot(
    AnnotationTool ActiveTool,
    uint ActiveArgbColor,
    IReadOnlyList<AnnotationStroke> Strokes,
    IReadOnlyList<LaserTrailPoint> LaserPoints,
    long SnapshotTickMs);
