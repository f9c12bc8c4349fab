/*
 * Records presenter annotations over a shared screen and hands renderers consistent copies of
 * them. Pointer input arrives as BeginStroke, any number of UpdateStroke calls, then EndStroke.
 * The Laser tool appends timed trail points instead of building a stroke. The other tools build
 * one stroke in progress, which is committed to a capped list. Every method guards the shared
 * state with one lock, and anything visible that changes raises Changed. Laser points are pruned
 * lazily by age whenever points are added, visibility is queried or a snapshot is taken.
 */
namespace EVTAREL.Screencast.Capture;

/// <summary>
/// Laser points fade after <see cref="LaserLifetimeMs"/>. Pen, arrow, highlighter, and rectangle persist until cleared or undone.
/// </summary>
public sealed class ScreenAnnotationModel
{
    /// <summary>
    /// Age limit in milliseconds, compared against Environment.TickCount64 differences. A point
    /// stamped at 1000 is dropped once the current tick passes 1900.
    /// </summary>
    public const long LaserLifetimeMs = 900L;
    /// <summary>
    /// EndStroke drops the oldest strokes beyond this count, so Undo can reach back at most 128
    /// strokes.
    /// </summary>
    public const int MaxCommittedStrokes = 128;
    /// <summary>
    /// AddLaserPointLocked removes the oldest trail points beyond this count, even if they have not
    /// yet expired.
    /// </summary>
    public const int MaxLaserPoints = 72;

    /// <summary>Red — default for the Laser tool.</summary>
    public const uint DefaultLaserColor = 0xFFEF4444u;

    /// <summary>Blue ink — default for the Pen tool.</summary>
    public const uint DefaultPenColor = 0xFF0284C7u;

    /// <summary>Same red as the laser.</summary>
    public const uint DefaultArrowColor = 0xFFEF4444u;

    /// <summary>Amber at ~60% alpha.</summary>
    public const uint DefaultHighlighterColor = 0x99F59E0Bu;

    /// <summary>Green outline for rectangles.</summary>
    public const uint DefaultRectangleColor = 0xFF10B981u;

    /// <summary>
    /// Guards every field below. Most methods raise Changed only after releasing it.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<AnnotationStroke> _strokes = new();
    private readonly List<LaserTrailPoint> _laserPoints = new();
    private AnnotationTool _activeTool = AnnotationTool.None;
    private uint _activeArgbColor = DefaultPenColor;
    /// <summary>
    /// Points of the stroke being drawn, or null when no stroke is in progress. Undo and Clear
    /// discard it without committing it.
    /// </summary>
    private List<NormalizedPoint>? _activePoints;
    /// <summary>
    /// Tool, colour and thickness are captured at BeginStroke, so SetTool or SetColor during a drag
    /// do not alter the stroke being drawn.
    /// </summary>
    private AnnotationTool _activeStrokeTool = AnnotationTool.None;
    private uint _activeStrokeColor;
    private double _activeStrokeThickness = 3.5;

    public event Action? Changed;

    public AnnotationTool ActiveTool
    {
        get { lock (_sync) return _activeTool; }
    }

    public uint ActiveArgbColor
    {
        get { lock (_sync) return _activeArgbColor; }
    }

    /// <summary>
    /// A custom colour wins over the tool's default. For None, the current colour passes through as
    /// the fallback, so it is kept.
    /// </summary>
    public void SetTool(AnnotationTool tool, uint? customArgbColor = null)
    {
        lock (_sync)
        {
            _activeTool = tool;
            _activeArgbColor = customArgbColor ?? GetDefaultColorForTool(tool, _activeArgbColor);
        }

        Changed?.Invoke();
    }

    public void SetColor(uint argbColor)
    {
        lock (_sync)
            _activeArgbColor = argbColor;
        Changed?.Invoke();
    }

    public static uint GetDefaultColorForTool(AnnotationTool tool, uint fallback = DefaultPenColor) =>
        tool switch
        {
            AnnotationTool.Laser => DefaultLaserColor,
            AnnotationTool.Pen => DefaultPenColor,
            AnnotationTool.Arrow => DefaultArrowColor,
            AnnotationTool.Highlighter => DefaultHighlighterColor,
            AnnotationTool.Rectangle => DefaultRectangleColor,
            _ => fallback
        };

    private static double GetDefaultThickness(AnnotationTool tool) =>
        tool switch
        {
            AnnotationTool.Highlighter => 22,
            AnnotationTool.Arrow => 4,
            AnnotationTool.Rectangle => 3.5,
            AnnotationTool.Laser => 14,
            _ => 3.5
        };

    /// <summary>
    /// Pointer positions outside the surface land on its edge, so (1.3, -0.2) becomes (1, 0).
    /// </summary>
    private static NormalizedPoint ClampNorm(double x, double y) =>
        new NormalizedPoint(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));

    public void BeginStroke(double xNorm, double yNorm, long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        var np = ClampNorm(xNorm, yNorm);
        lock (_sync)
        {
            // With no tool selected, pointer input is ignored and no Changed is raised.
            if (_activeTool == AnnotationTool.None)
                return;
            if (_activeTool == AnnotationTool.Laser)
            {
                AddLaserPointLocked(np.X, np.Y, now);
                Changed?.Invoke();
                return;
            }

            _activeStrokeTool = _activeTool;
            _activeStrokeColor = _activeArgbColor;
            _activeStrokeThickness = GetDefaultThickness(_activeTool);
            _activePoints = new List<NormalizedPoint>(32) { np };
            // Arrow and Rectangle are two-point shapes. Seeding the end point with the start lets
            // UpdateStroke simply overwrite index 1.
            if (_activeStrokeTool is AnnotationTool.Arrow or AnnotationTool.Rectangle)
                _activePoints.Add(np);
        }

        Changed?.Invoke();
    }
    
    public void UpdateStroke(double xNorm, double yNorm, long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        var np = ClampNorm(xNorm, yNorm);
        var changed = false;
        lock (_sync)
        {
            // This tests the selected tool rather than the stroke's tool, so laser points are
            // added even without a preceding BeginStroke.
            if (_activeTool == AnnotationTool.Laser)
            {
                AddLaserPointLocked(np.X, np.Y, now);
                changed = true;
            }
            else if (_activePoints is { Count: > 0 })
            {
                if (_activeStrokeTool is AnnotationTool.Arrow or AnnotationTool.Rectangle)
                {
                    if (_activePoints.Count < 2)
                        _activePoints.Add(np);
                    else
                        _activePoints[1] = np;
                    changed = true;
                }
                else
                {
                    var last = _activePoints[^1];
                    var dx = np.X - last.X;
                    var dy = np.Y - last.Y;
                    // Freehand samples closer than 0.002 normalised units (the square root of
                    // 4e-6) to the last point are skipped. On a 1920-pixel-wide surface that is
                    // about 3.8 pixels.
                    if (dx * dx + dy * dy >= 4e-6)
                    {
                        _activePoints.Add(np);
                        // Very long strokes lose their earliest points rather than growing without
                        // bound.
                        if (_activePoints.Count > 2048)
                            _activePoints.RemoveAt(0);
                        changed = true;
                    }
                }
            }
        }

        if (changed)
            Changed?.Invoke();
    }

    public void EndStroke()
    {
        var changed = false;
        lock (_sync)
        {
            if (_activePoints is { Count: >= 1 })
            {
                var pts = _activePoints;
                // A click without movement is stored as two identical points, so every committed
                // stroke has at least two.
                if (pts.Count == 1)
                    pts.Add(pts[0]);

                // ToArray gives the committed stroke its own copy of the point list.
                _strokes.Add(new AnnotationStroke(_activeStrokeTool, _activeStrokeColor, _activeStrokeThickness, pts.ToArray()));
                while (_strokes.Count > MaxCommittedStrokes)
                    _strokes.RemoveAt(0);
                changed = true;
            }

            _activePoints = null;
            _activeStrokeTool = AnnotationTool.None;
        }

        if (changed)
            Changed?.Invoke();
    }

    public void AddLaserPoint(double xNorm, double yNorm, long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        var np = ClampNorm(xNorm, yNorm);
        lock (_sync)
            AddLaserPointLocked(np.X, np.Y, now);
        Changed?.Invoke();
    }

    private void AddLaserPointLocked(double xNorm, double yNorm, long tick)
    {
        // Expired points are pruned before the cap is applied, so stale points do not push out
        // fresh ones.
        PruneLaserPointsLocked(tick);
        _laserPoints.Add(new LaserTrailPoint(xNorm, yNorm, tick));
        while (_laserPoints.Count > MaxLaserPoints)
            _laserPoints.RemoveAt(0);
    }

    private void PruneLaserPointsLocked(long nowMs)
    {
        for (var i = _laserPoints.Count - 1; i >= 0; i--)
        {
            var age = nowMs - _laserPoints[i].TickMs;
            // Negative ages, from ticks passed in that run backwards, are also discarded.
            if (age < 0 || age > LaserLifetimeMs)
                _laserPoints.RemoveAt(i);
        }
    }

    /// <summary>
    /// Cancels an in-progress stroke first and only otherwise removes the newest committed stroke.
    /// Laser points are untouched. Returns whether anything was removed.
    /// </summary>
    public bool Undo()
    {
        var changed = false;
        lock (_sync)
        {
            if (_activePoints != null)
            {
                _activePoints = null;
                _activeStrokeTool = AnnotationTool.None;
                changed = true;
            }
            else if (_strokes.Count > 0)
            {
                _strokes.RemoveAt(_strokes.Count - 1);
                changed = true;
            }
        }

        if (changed)
            Changed?.Invoke();
        return changed;
    }

    public void Clear()
    {
        bool had;
        lock (_sync)
        {
            // Tested before clearing so that Changed fires only when something was actually
            // removed.
            had = _strokes.Count > 0 || _laserPoints.Count > 0 || _activePoints != null;
            _strokes.Clear();
            _laserPoints.Clear();
            _activePoints = null;
            _activeStrokeTool = AnnotationTool.None;
        }

        if (had)
            Changed?.Invoke();
    }

    /// <summary>True while laser trail points remain within their lifetime.</summary>
    public bool HasActiveLaser(long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        lock (_sync)
        {
            PruneLaserPointsLocked(now);
            return _laserPoints.Count > 0;
        }
    }

    /// <summary>
    /// Pruning first means an expired laser trail alone does not count as visible.
    /// </summary>
    public bool HasActiveVisuals(long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        lock (_sync)
        {
            PruneLaserPointsLocked(now);
            return _strokes.Count > 0 || _laserPoints.Count > 0 || _activePoints is { Count: > 0 };
        }
    }

    public AnnotationRenderSnapshot GetRenderSnapshot(long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        lock (_sync)
        {
            PruneLaserPointsLocked(now);
            // The capacity allows one extra slot for the in-progress stroke, which is appended
            // last so it draws on top.
            var list = new List<AnnotationStroke>(_strokes.Count + 1);
            list.AddRange(_strokes);
            if (_activePoints is { Count: > 0 })
            {
                list.Add(new AnnotationStroke(
                    _activeStrokeTool,
                    _activeStrokeColor,
                    _activeStrokeThickness,
                    _activePoints.ToArray()));
            }

            // The snapshot carries copies of the lists and the same tick used for pruning.
            // Renderers can then compute laser fade on that clock without holding the lock.
            return new AnnotationRenderSnapshot(_activeTool, _activeArgbColor, list, _laserPoints.ToArray(), now);
        }
    }
}
