/*
 * WPF converter that maps an item count to Visibility, so an empty-list placeholder shows only
 * when the bound count is 0. The parameter "invert" flips the result for the list itself.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ErrorReportV2.Converter.LiveLogViewer
{
    public class ItemCountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only "invert" (case ignored) flips the result; null or any other parameter leaves it
            // as it is.
            bool invert = (parameter as string)?.Equals("invert", StringComparison.OrdinalIgnoreCase) == true;

            // A value that is not an int counts as not empty.
            bool isEmptyListVisible = value is int count && count == 0;

            // XOR with invert: count 0 without a parameter gives Visible; count 3 with "invert"
            // gives false XOR true, which is Visible; count 0 with "invert" gives Collapsed.
            return (isEmptyListVisible ^ invert) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
