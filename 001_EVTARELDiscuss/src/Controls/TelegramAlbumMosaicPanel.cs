/*
 * Lays out album tiles. ComputeMosaicRects turns a tile count, a size, the first tile's aspect
 * ratio and a gap into one rectangle per child, in child order. MeasureOverride and
 * ArrangeOverride both call it with ratios taken from ReadChildAspectRatios, so both passes
 * compute the same geometry for a given size. It is static, so the layout can be computed without
 * creating a panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>
    /// Arranges album tiles into mosaic rectangles.
    /// One child fills the whole canvas. Three children led by a portrait tile use a 56% lead column spanning the
    /// full height beside two stacked tiles. Otherwise children are laid out in weighted rows of columns (four with a
    /// landscape first tile: one over three, else a 2×2 grid); beyond ten, rows hold up to three tiles each, and the
    /// last row and column absorb rounding.
    /// </summary>
    public sealed class TelegramAlbumMosaicPanel : Panel
    {
        /// <summary>
        /// The metadata flags re-run measure and arrange whenever Gap changes; ComputeMosaicRects
        /// treats a negative gap as 0.
        /// </summary>
        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(
                nameof(Gap),
                typeof(double),
                typeof(TelegramAlbumMosaicPanel),
                new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        /// <summary>
        /// Returns an empty list when count is zero or less. Otherwise every path returns exactly
        /// count rectangles: the fixed table covers 2 to 10 tiles and BuildFallbackRows covers
        /// counts above ten.
        /// </summary>
        public static IReadOnlyList<Rect> ComputeMosaicRects(
            int count,
            double width,
            double height,
            IReadOnlyList<double>? aspectRatios = null,
            double gap = 2.0)
        {
            if (count <= 0)
            {
                return Array.Empty<Rect>();
            }

            // Clamping keeps rectangles positive even for zero or negative sizes.
            double W = Math.Max(1, width);
            double H = Math.Max(1, height);
            double g = Math.Max(0, gap);

            if (count == 1)
            {
                return new[] { new Rect(0, 0, W, H) };
            }

            // Only the first ratio affects the layout; a missing, empty or non-positive value
            // falls back to 1.333.
            double firstAspect = aspectRatios is { Count: > 0 } && aspectRatios[0] > 0 ? aspectRatios[0] : 1.333;

            // Example with W=300, H=200 and g=2: mainW=298, lead width round(166.88)=167, side
            // width 131, halfH=198, and each side tile is 99 high. The tiles come out as
            // (0,0,167,200), (169,0,131,99) and (169,101,131,99), and 167+2+131 fills all 300.
            if (count == 3 && firstAspect < 0.92)
            {
                // Portrait lead spanning full height with two stacked tiles on the right.
                double mainW = Math.Max(2, W - g);
                double mainWPortrait = Math.Round(mainW * 0.56);
                double sideWPortrait = Math.Max(1, mainW - mainWPortrait);
                double halfHPortrait = Math.Max(2, H - g);
                double subHPortrait = Math.Round(halfHPortrait * 0.5);
                double subHPortrait2 = Math.Max(1, halfHPortrait - subHPortrait);
                return new[]
                {
                    new Rect(0, 0, mainWPortrait, H),
                    new Rect(mainWPortrait + g, 0, sideWPortrait, subHPortrait),
                    new Rect(mainWPortrait + g, subHPortrait + g, sideWPortrait, subHPortrait2),
                };
            }

            // Each tuple describes one row: its column count and its share of the height. Shares
            // are divided by totalWeight, so they need not add up to 1.
            IReadOnlyList<(int ColumnCount, double ProportionWeight)> grid = count switch
            {
                2 => new[] { (2, 1.0) },
                3 => new[] { (1, 0.56), (2, 0.44) },
                4 => firstAspect >= 1.25
                    ? new[] { (1, 0.56), (3, 0.44) }
                    : new[] { (2, 0.5), (2, 0.5) },
                5 => new[] { (2, 0.52), (3, 0.48) },
                6 => new[] { (1, 0.46), (2, 0.28), (3, 0.26) },
                7 => new[] { (2, 0.36), (2, 0.32), (3, 0.32) },
                8 => new[] { (2, 0.38), (3, 0.31), (3, 0.31) },
                9 => new[] { (3, 0.334), (3, 0.333), (3, 0.333) },
                10 => new[] { (2, 0.27), (2, 0.25), (3, 0.24), (3, 0.24) },
                _ => BuildFallbackRows(count),
            };

            var sizes = new List<Rect>(count);
            double totalWeight = 0;
            for (int i = 0; i < grid.Count; i++)
            {
                // Uses the same 0.01 floor as the per-row share below, so the normalised shares
                // add up to one.
                totalWeight += Math.Max(0.01, grid[i].ProportionWeight);
            }

            // Height left after the gaps between rows, with at least one unit per row.
            double availableH = Math.Max(grid.Count, H - g * (grid.Count - 1));
            double y = 0;
            for (int row = 0; row < grid.Count; row++)
            {
                (int _, double weight) = grid[row];
                double w = weight;
                // Math.Round uses banker's rounding. The last row takes whatever height is left,
                // so rounding errors never leave a strip at the bottom. Example with five tiles,
                // W=300, H=200, g=2: availableH=198, the first row is round(102.96)=103 high, y
                // moves to 105, and the last row is 200-105=95.
                double rowH = row == grid.Count - 1
                    ? Math.Max(1, H - y)
                    : Math.Max(1, Math.Round(availableH * (Math.Max(0.01, w) / totalWeight)));

                int cols = grid[row].ColumnCount;
                double innerW = Math.Max(cols, W - g * (cols - 1));
                double colX = 0;
                for (int col = 0; col < cols; col++)
                {
                    // The last column takes the remaining width. For a 3-column row at W=300, g=2:
                    // innerW=296 and round(98.67)=99, so x runs 0, 101, 202, and the last column
                    // is 300-202=98.
                    double w2 = col == cols - 1 ? Math.Max(1, W - colX) : Math.Max(1, Math.Round(innerW / cols));
                    sizes.Add(new Rect(colX, y, w2, rowH));
                    colX += w2 + g;
                }

                y += rowH + g;
            }

            return sizes;
        }

        private static List<(int ColumnCount, double ProportionWeight)> BuildFallbackRows(int count)
        {
            var rows = new List<(int, double)>();
            int remain = count;
            while (remain > 0)
            {
                // A remainder of 4 becomes two rows of 2, so no row is left with a single tile.
                // Example: 13 splits into 3,3,3,2,2 rather than 3,3,3,3,1; 11 gives 3,3,3,2. All
                // rows weigh the same.
                int rowCount = remain == 4 ? 2 : Math.Min(3, remain);
                rows.Add((rowCount, 1.0));
                remain -= rowCount;
            }

            return rows;
        }

        private List<double> ReadChildAspectRatios()
        {
            var list = new List<double>(InternalChildren.Count);
            // Adds one entry per child in order, so ratio i belongs to child i, though only the
            // first entry changes the layout.
            foreach (UIElement child in InternalChildren)
            {
                if (child is FrameworkElement fe)
                {
                    if (fe.DataContext is DiscussMessageItem msg)
                    {
                        list.Add(msg.EffectiveMediaAspectRatio);
                    }
                    else if (fe.DataContext is DiscussStagedAttachmentItem staged)
                    {
                        list.Add(staged.EffectiveMediaAspectRatio);
                    }
                    else if (fe.DataContext is ForwardMosaicTileItem forwardTile)
                    {
                        list.Add(forwardTile.EffectiveMediaAspectRatio);
                    }
                    else
                    {
                        // Uses the same 1.333 default as ComputeMosaicRects for children whose
                        // DataContext is none of the known item types.
                        list.Add(1.333);
                    }
                }
                else
                {
                    list.Add(1.333);
                }
            }

            return list;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int n = InternalChildren.Count;
            // An unconstrained or empty axis falls back to 336 by 368, so the mosaic always has a
            // finite size to divide.
            double measW = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0 ? 336 : availableSize.Width;
            double measH = double.IsInfinity(availableSize.Height) || availableSize.Height <= 0 ? 368 : availableSize.Height;

            if (n == 0)
            {
                return new Size(measW, measH);
            }

            IReadOnlyList<Rect> rects = ComputeMosaicRects(n, measW, measH, ReadChildAspectRatios(), Gap);
            // Taking the minimum keeps the index inside both the child list and the rectangle
            // list.
            int measured = Math.Min(n, rects.Count);
            for (int i = 0; i < measured; i++)
            {
                InternalChildren[i].Measure(rects[i].Size);
            }

            // The desired size is the available size (or the fallback), not a size derived from
            // the children.
            return new Size(measW, measH);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int n = InternalChildren.Count;
            if (n == 0)
            {
                return finalSize;
            }

            double arrW = Math.Max(1, finalSize.Width);
            double arrH = Math.Max(1, finalSize.Height);
            // The rectangles are recomputed from the final size, since it can differ from the size
            // measure was given.
            IReadOnlyList<Rect> rects = ComputeMosaicRects(n, arrW, arrH, ReadChildAspectRatios(), Gap);
            int arranged = Math.Min(n, rects.Count);
            for (int i = 0; i < arranged; i++)
            {
                InternalChildren[i].Arrange(rects[i]);
            }

            return finalSize;
        }
    }
}
