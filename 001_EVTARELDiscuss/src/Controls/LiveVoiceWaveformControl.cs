/*
 * Draws a row of rounded level bars from a fixed buffer of 72 samples. UpdateSamples resamples
 * whatever count the caller supplies into that buffer, Reset fills it with silence, and both
 * invalidate the visual. OnRender picks as many bars as the width allows, interpolates each bar's
 * level between neighbouring samples, centres the bars vertically and colours them by silence and
 * position. The brush properties are registered with AffectsRender, so changing them also
 * repaints.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>
    /// Live voice level waveform: the rightmost bars use the leading brush, older bars
    /// the history brush, and near-silent bars flatten to the idle brush.
    /// </summary>
    public sealed class LiveVoiceWaveformControl : FrameworkElement
    {
        public const int BarCount = 36;

        /// <summary>Minimum number of trailing bars painted with the leading brush.</summary>
        private const int BaseLeadingHotBars = 6;

        /// <summary>
        /// Lowest stored level: every sample is clamped to 0.08..1, and a level at the floor draws
        /// the 3-pixel minimum bar.
        /// </summary>
        private const double Floor = 0.08;
        /// <summary>
        /// An interpolated level at or below this uses the idle brush regardless of position, so
        /// quiet trailing bars do not show as leading.
        /// </summary>
        private const double SilenceThreshold = 0.115;

        /// <summary>
        /// Defaults are frozen brushes, so one instance is shared by every control.
        /// </summary>
        public static readonly DependencyProperty HistoryBrushProperty =
            DependencyProperty.Register(
                nameof(HistoryBrush),
                typeof(Brush),
                typeof(LiveVoiceWaveformControl),
                new FrameworkPropertyMetadata(
                    CreateFrozenBrush(0x02, 0x84, 0xC7),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LeadingBrushProperty =
            DependencyProperty.Register(
                nameof(LeadingBrush),
                typeof(Brush),
                typeof(LiveVoiceWaveformControl),
                new FrameworkPropertyMetadata(
                    CreateFrozenBrush(0x10, 0xB9, 0x81),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IdleBrushProperty =
            DependencyProperty.Register(
                nameof(IdleBrush),
                typeof(Brush),
                typeof(LiveVoiceWaveformControl),
                new FrameworkPropertyMetadata(
                    CreateFrozenBrush(0xCB, 0xD5, 0xE1),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Number of level samples kept; incoming bars are resampled to this count.</summary>
        public const int MaxRingSamples = 72;

        /// <summary>
        /// Buffer that OnRender reads; UpdateSamples and Reset always overwrite all 72 entries.
        /// </summary>
        private readonly double[] _samples = new double[MaxRingSamples];
        private int _activeSampleCount = MaxRingSamples;

        public LiveVoiceWaveformControl()
        {
            // Ignores mouse input, keeps at least 22 px of height and starts at silence.
            IsHitTestVisible = false;
            MinHeight = 22;
            Reset();
        }

        public Brush? HistoryBrush
        {
            get => (Brush?)GetValue(HistoryBrushProperty);
            set => SetValue(HistoryBrushProperty, value);
        }

        public Brush? LeadingBrush
        {
            get => (Brush?)GetValue(LeadingBrushProperty);
            set => SetValue(LeadingBrushProperty, value);
        }

        public Brush? IdleBrush
        {
            get => (Brush?)GetValue(IdleBrushProperty);
            set => SetValue(IdleBrushProperty, value);
        }

        /// <summary>
        /// Resamples the incoming bars to 72 entries by nearest lower index. With 36 bars, src =
        /// floor(i*36/72) = floor(i/2), so each bar fills two entries; with 144 bars, every other
        /// one is kept. Null or empty input resets to silence.
        /// </summary>
        public void UpdateSamples(IReadOnlyList<double>? bars)
        {
            if (bars == null || bars.Count == 0)
            {
                Reset();
                return;
            }

            var n = bars.Count;
            _activeSampleCount = Math.Clamp(n, 1, MaxRingSamples);
            for (var i = 0; i < MaxRingSamples; i++)
            {
                var src = n == MaxRingSamples
                    ? i
                    : (int)Math.Floor(i * (double)n / MaxRingSamples);
                src = Math.Clamp(src, 0, n - 1);
                // Out-of-range levels are pinned, so 1.5 becomes 1.0 and -0.2 becomes 0.08.
                _samples[i] = Math.Clamp(bars[src], Floor, 1.0);
            }

            InvalidateVisual();
        }

        public void Reset()
        {
            _activeSampleCount = MaxRingSamples;
            for (var i = 0; i < MaxRingSamples; i++)
                _samples[i] = Floor;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            if (w <= 4 || h <= 4)
                return;

            // Bar count from width (~2.4px bar plus gap), spread across the full width.
            var strideHint = Math.Clamp((int)Math.Round((w + 2) / 4.4), 12, 160);
            var innerW = Math.Max(0, w - strideHint * 2.4);
            var gap = strideHint > 1 ? Math.Max(1.2, innerW / (strideHint - 1)) : 0;
            var stride = 2.4 + gap;
            // When the 1.2-pixel minimum gap would push the last bar past the edge, the stride
            // shrinks to w/count. For example, w=40 clamps to 12 bars, 11*3.6+2.4=42 > 40, so the
            // stride becomes about 3.33.
            if (strideHint > 1 && (strideHint - 1) * stride + 2.4 > w)
                stride = w / strideHint;
            const double barW = 2.4;
            const double minBar = 3.0;
            var maxBar = Math.Max(minBar + 2, h - 2);
            var mid = h * 0.5;

            // Null brush properties fall back to stock brushes instead of leaving bars unpainted.
            var history = HistoryBrush ?? Brushes.DodgerBlue;
            var lead = LeadingBrush ?? Brushes.MediumSeaGreen;
            var idle = IdleBrush ?? Brushes.LightGray;

            // At least six trailing bars use the leading brush, and more on wide controls: 50 bars
            // give max(6, 6)=6, so slots 44 to 49 are leading.
            var leadingCount = Math.Max(BaseLeadingHotBars, strideHint / 8);
            var hotFromSlot = strideHint - leadingCount;

            for (var slot = 0; slot < strideHint; slot++)
            {
                // Maps slot 0 to sample 0 and the last slot to sample 71, blending neighbours
                // linearly. With 50 slots, slot 25 gives fPos≈36.22, so v≈0.78*s[36]+0.22*s[37].
                var fPos = strideHint <= 1 ? MaxRingSamples - 1.0 : slot * (MaxRingSamples - 1.0) / (strideHint - 1.0);
                var i0 = (int)Math.Floor(fPos);
                i0 = Math.Clamp(i0, 0, MaxRingSamples - 1);
                var i1 = Math.Min(MaxRingSamples - 1, i0 + 1);
                var f = fPos - i0;
                var v = Math.Clamp(_samples[i0] * (1 - f) + _samples[i1] * f, Floor, 1.0);

                // Rescales the level above the floor to 0..1. For example, h=22 gives maxBar=20,
                // and v=0.54 gives strength 0.5 and barH 11.5.
                var strength = Math.Clamp((v - Floor) / (1.0 - Floor), 0, 1);
                var barH = minBar + (maxBar - minBar) * strength;
                var x = slot * stride;
                // A bar that would end more than half a pixel past the width is not drawn, and the
                // remaining slots are skipped too.
                if (x + barW > w + 0.5) break;

                Brush fill;
                if (v <= SilenceThreshold)
                {
                    fill = idle;
                }
                else if (slot >= hotFromSlot)
                {
                    fill = lead;
                }
                else
                {
                    fill = history;
                }

                // Bars grow symmetrically about the vertical middle.
                var top = mid - barH * 0.5;
                dc.DrawRoundedRectangle(fill, null, new Rect(x, top, barW, barH), 1.2, 1.2);
            }
        }

        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
