/*
 * Turns a pixel click into fractions of the image width and height, each clamped to 0–1.
 */
using System;

namespace EVTAREL.Discuss.Services;

public static class PhotoPinCoordinateHelper
{
    public static bool TryNormalizeClick(
        double clickX,
        double clickY,
        double imageWidth,
        double imageHeight,
        out double normX,
        out double normY)
    {
        // Rejected input still returns the centre, 0.5 and 0.5, together with false.
        normX = 0.5;
        normY = 0.5;
        if (imageWidth <= 1 || imageHeight <= 1 || double.IsNaN(clickX) || double.IsNaN(clickY))
            return false;

        normX = Math.Clamp(clickX / imageWidth, 0, 1);
        normY = Math.Clamp(clickY / imageHeight, 0, 1);
        return true;
    }
}
