/*
 * Declares the four screen corners for the presenter video (AnnotationTool lives in AnnotationModels.cs).
 */
using System.Collections.Concurrent;

namespace EVTAREL.Screencast.Capture;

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
