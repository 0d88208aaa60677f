/*
 * Three XAML value converters: boolean inversion, a percent integer to a progress fraction, and a
 * boolean to one of two settable colours.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TalleNia.Converters
{
    /// <summary>布尔取反</summary>
    public class InvertedBoolConverter : IValueConverter
    {
        /// <summary>
        /// Non-bool values, null included, pass through unchanged in both directions.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
    }

    /// <summary>整数百分比（0-100）→ 进度条的 0-1</summary>
    public class IntToDoubleConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is int i ? i / 100.0 : 0.0;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is double d ? (int)Math.Round(d * 100) : 0;
    }

    /// <summary>布尔 → 颜色（真为强调色，假为灰色）</summary>
    public class BoolToColorConverter : IValueConverter
    {
        /// <summary>
        /// Can be set from XAML to override the default colours.
        /// </summary>
        public Color TrueColor { get; set; } = Color.FromArgb("#2563EB");
        public Color FalseColor { get; set; } = Color.FromArgb("#64748B");

        /// <summary>
        /// Only a boxed true selects TrueColor; false, null or any other value gets FalseColor.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? TrueColor : FalseColor;
        /// <summary>
        /// One-way only.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
