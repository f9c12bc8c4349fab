/*
 * Turns an element's size into a CornerRadius of half its shortest side, rounded to two decimals.
 * It works as a single-value converter fed a height, or as a multi-value converter fed width then
 * height. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>终态标签、关闭按钮等圆角药丸：圆角等于控件最短边的一半，避免细条被统一绝对圆角压成直边。</summary>
    public sealed class PillCornerRadiusConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// A height that is NaN, infinite or not positive gives 0. A bad width falls back to the
        /// height alone. Example: width 80 and height 24 give min 24 and a radius of 12; width NaN
        /// and height 31 give 15.5.
        /// </summary>
        public static CornerRadius FromSize(double width, double height)
        {
            if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
                return new CornerRadius(0);

            var shortest = double.IsNaN(width) || double.IsInfinity(width) || width <= 0
                ? height
                : Math.Min(width, height);
            return new CornerRadius(Math.Max(0, Math.Round(shortest / 2, 2)));
        }

        /// <summary>
        /// A value that is not a double counts as height 0, giving radius 0.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => FromSize(double.NaN, value is double height ? height : 0);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;

        /// <summary>
        /// Null or empty gives 0, one value is read as height, and values after the second are
        /// ignored.
        /// </summary>
        public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
                return new CornerRadius(0);

            if (values.Length == 1)
                return FromSize(double.NaN, values[0] is double height ? height : 0);

            var width = values[0] is double measuredWidth ? measuredWidth : double.NaN;
            var measured = values[1] is double measuredHeight ? measuredHeight : 0;
            return FromSize(width, measured);
        }

        public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
