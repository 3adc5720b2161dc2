/*
 * Builds a rectangular clip with rounded corners from bound width, height and radius, returning an
 * empty geometry when the size is missing or not positive.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SelfUI.Utilities
{
    // values: [0]=Width(double), [1]=Height(double), [2]=Radius(double)
    public class RoundedCornerClipConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than three bound values give an empty clip rather than an exception.
            if (values == null || values.Length < 3) return Geometry.Empty;

            double w = ToDouble(values[0]);
            double h = ToDouble(values[1]);
            double r = ToDouble(values[2]);

            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return Geometry.Empty;

            // ❗ IMPORTANT: clamp even if MaxWidth/MaxHeight not directly bound
            double maxR = Math.Min(w, h) / 2.0;
            // The radius is held between 0 and half the shorter side; e.g. w 200, h 100, r 80
            // gives maxR 50, so the short ends become semicircles.
            if (r < 0) r = 0;
            if (r > maxR) r = maxR;

            return new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Accepts double, float, int or an invariant-culture numeric string; any other type, such
        /// as decimal or long, becomes 0.
        /// </summary>
        private static double ToDouble(object v)
        {
            if (v == null) return 0;
            if (v is double d) return d;
            if (v is float f) return f;
            if (v is int i) return i;
            if (v is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var ds)) return ds;
            return 0;
        }
    }
}
