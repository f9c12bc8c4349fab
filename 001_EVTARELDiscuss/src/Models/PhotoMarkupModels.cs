/*
 * Defines a fixed palette of named hex colours for photo markup and an annotation type that holds
 * a tool, colour, stroke factor, Start/End points, a free point list, text and a stamp number.
 * Clone, Translate and Rotate90Clockwise each return a new annotation with its own point list and
 * leave the source unchanged. Every transform copies tool, colour, stroke factor, text and stamp
 * number as they are and changes only the geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EVTAREL.Discuss.Models
{
    public sealed record PhotoMarkupColorSwatch(string Name, string Hex)
    {
        /// <summary>
        /// Built once and shared by every caller; its first entry has the same hex as the ColorHex
        /// default on annotations.
        /// </summary>
        public static IReadOnlyList<PhotoMarkupColorSwatch> DefaultSwatches { get; } = new List<PhotoMarkupColorSwatch>
        {
            new("Defect Red", "#EF4444"),
            new("EVTAREL Blue", "#0284C7"),
            new("EVTAREL Emerald", "#10B981"),
            new("Site Amber", "#F59E0B"),
            new("Chalk White", "#FFFFFF"),
            new("Ink Black", "#0F172A"),
        };
    }

    public sealed class PhotoMarkupAnnotation
    {
        public PhotoMarkupTool Tool { get; init; }

        public string ColorHex { get; init; } = "#EF4444";

        public double StrokeWidthFactor { get; init; } = 1.6;

        public Point Start { get; set; }
        public Point End { get; set; }

        public List<Point> Points { get; init; } = new();

        public string Text { get; init; } = string.Empty;

        public int StampNumber { get; init; }

        /// <summary>
        /// Points.ToList() gives the copy its own list, so adding to or clearing one annotation's
        /// points never touches the other's; Point is a struct, so each element is copied by value.
        /// </summary>
        public PhotoMarkupAnnotation Clone()
        {
            return new PhotoMarkupAnnotation
            {
                Tool = Tool,
                ColorHex = ColorHex,
                StrokeWidthFactor = StrokeWidthFactor,
                Start = Start,
                End = End,
                Points = Points.ToList(),
                Text = Text,
                StampNumber = StampNumber,
            };
        }

        /// <summary>
        /// Shifts every coordinate by (dx, dy) with no clamping. For example, Start (10, 20) with
        /// dx 5 and dy -3 becomes (15, 17), and points may end up negative.
        /// </summary>
        public PhotoMarkupAnnotation Translate(double dx, double dy)
        {
            var copy = new PhotoMarkupAnnotation
            {
                Tool = Tool,
                ColorHex = ColorHex,
                StrokeWidthFactor = StrokeWidthFactor,
                Points = Points.Select(pt => new Point(pt.X + dx, pt.Y + dy)).ToList(),
                Text = Text,
                StampNumber = StampNumber,
            };

            // Start and End have public setters, so they can be assigned after the object
            // initializer has built the copy.
            copy.Start = new Point(Start.X + dx, Start.Y + dy);
            copy.End = new Point(End.X + dx, End.Y + dy);

            return copy;
        }

        /// <summary>
        /// Maps each point (x, y) to (h - y, x), where h is oldHeight, and clamps only the new x
        /// into [0, h]. For example, in a 400×300 image, (50, 20) becomes (280, 50), and a point
        /// with y 320 lands at x 0 instead of -20.
        /// </summary>
        public PhotoMarkupAnnotation Rotate90Clockwise(double oldWidth, double oldHeight)
        {
            static Point RotatePoint(Point p, double h)
            {
                return new Point(Math.Clamp(h - p.Y, 0, h), p.X);
            }

            return new PhotoMarkupAnnotation
            {
                Tool = Tool,
                ColorHex = ColorHex,
                StrokeWidthFactor = StrokeWidthFactor,
                Start = RotatePoint(Start, oldHeight),
                End = RotatePoint(End, oldHeight),
                Points = Points.Select(pt => RotatePoint(pt, oldHeight)).ToList(),
                Text = Text,
                StampNumber = StampNumber,
            };
        }
    }
}
