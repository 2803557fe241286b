/*
 * Maps a bool, or a string that parses as one, to a WPF Visibility for bindings, and maps
 * Visibility back to bool. A parsed string "true" shows the element and "false" collapses it,
 * while a real bool false only hides it and keeps its layout space; any other input collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ErrorReportV2.UserControls.TicketSteps
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string)
            {
                string stringVal = value as string;
                bool boolValue;
                if (!string.IsNullOrWhiteSpace(stringVal) && bool.TryParse(stringVal, out boolValue))
                {
                    return boolValue ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            if (value is bool)
            {
                bool boolVal = (bool)value;
                return boolVal ? Visibility.Visible : Visibility.Hidden;
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Only Visible gives true; Hidden, Collapsed and any value that is not a Visibility give
        /// false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility)
            {
                Visibility visibilityValue = (Visibility)value;
                return visibilityValue == Visibility.Visible;
            }
            return false;
        }
    }
}
