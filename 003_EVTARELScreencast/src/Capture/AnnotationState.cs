/*
 * Declares the presenter's annotation tools and the four screen corners for the presenter video.
 */
using System.Collections.Concurrent;

namespace EVTAREL.Screencast.Capture;

/// <summary>
/// Pen/laser tool selected by the presenter.
/// </summary>
public enum AnnotationTool
{
    /// <summary>
    /// Being first, None is the value of default(AnnotationTool).
    /// </summary>
    None,
    Laser,
    Pen,
    Arrow,
    Highlighter,
    Rectangle
}

/// <summary>
/// Which screen corner the screencast presenter video should occupy.
/// </summary>
public enum PipCorner
{
    /// <summary>
    /// Being first, BottomRight is the value of default(PipCorner).
    /// </summary>
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft
}
