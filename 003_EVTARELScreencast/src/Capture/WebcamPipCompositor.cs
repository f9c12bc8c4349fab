/*
 * Burns the latest webcam frame into a corner of an outgoing screen frame (picture-in-picture).
 * The camera frame is tight BGRA; it is scaled by nearest neighbour to a quarter of the screen
 * frame's width (keeping its aspect), placed with a margin in the chosen corner and framed by a
 * thin white border. Pure code over byte arrays.
 */
using System;

namespace EVTAREL.Screencast.Capture;

public static class WebcamPipCompositor
{
    private const int MarginPx = 16;
    private const int BorderPx = 2;

    /// <summary>The next corner in PipCorner's declared order, wrapping: BottomRight → BottomLeft → TopRight → TopLeft → BottomRight.</summary>
    public static PipCorner NextCorner(PipCorner corner) => (PipCorner)(((int)corner + 1) % 4);

    public static void CompositePipInPlace(byte[] frame, int width, int height, int stride,
        byte[] pip, int pipWidth, int pipHeight, PipCorner corner)
    {
        if (frame == null || pip == null || width <= 0 || height <= 0 || pipWidth <= 0 || pipHeight <= 0) return;
        if (stride < width * 4 || frame.Length < stride * height || pip.Length < pipWidth * pipHeight * 4) return;

        int targetWidth = Math.Max(2, width / 4);
        int targetHeight = (int)((long)targetWidth * pipHeight / pipWidth);
        if (targetHeight > height / 2)
        {
            targetHeight = Math.Max(2, height / 2);
            targetWidth = (int)((long)targetHeight * pipWidth / pipHeight);
        }
        int boxWidth = targetWidth + 2 * BorderPx;
        int boxHeight = targetHeight + 2 * BorderPx;
        if (boxWidth + 2 * MarginPx > width || boxHeight + 2 * MarginPx > height) return;

        bool left = corner == PipCorner.BottomLeft || corner == PipCorner.TopLeft;
        bool top = corner == PipCorner.TopLeft || corner == PipCorner.TopRight;
        int boxX = left ? MarginPx : width - MarginPx - boxWidth;
        int boxY = top ? MarginPx : height - MarginPx - boxHeight;

        for (int y = 0; y < boxHeight; y++)
        {
            int row = (boxY + y) * stride + boxX * 4;
            int innerY = y - BorderPx;
            for (int x = 0; x < boxWidth; x++)
            {
                int dst = row + x * 4;
                int innerX = x - BorderPx;
                if (innerX < 0 || innerY < 0 || innerX >= targetWidth || innerY >= targetHeight)
                {
                    frame[dst] = frame[dst + 1] = frame[dst + 2] = frame[dst + 3] = 255;
                    continue;
                }
                int srcX = innerX * pipWidth / targetWidth;
                int srcY = innerY * pipHeight / targetHeight;
                int src = (srcY * pipWidth + srcX) * 4;
                frame[dst] = pip[src];
                frame[dst + 1] = pip[src + 1];
                frame[dst + 2] = pip[src + 2];
                frame[dst + 3] = 255;
            }
        }
    }
}
