using System;
using System.Globalization;
using System.Windows.Data;

namespace XPlanner.UI.Controls
{
    /// <summary>
    /// Multi-value converter that computes pixel width from a slice proportion
    /// and the row ActualWidth.
    /// Values[0] = Fraction (double), Values[1] = RowActualWidth (double).
    /// </summary>
    public class FractionToWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Unset or non-double bindings and a zero or negative width, as before layout, give 0.
            // For example, 0.25 of 400 gives 100.
            if (values.Length >= 2
                && values[0] is double fraction
                && values[1] is double availableWidth
                && availableWidth > 0)
            {
                // A negative fraction clamps to 0, since widths cannot be negative.
                return Math.Max(0, fraction * availableWidth);
            }
            return 0.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
