/*
 * WPF converter that shows an error level as text in one-way bindings, with a dash for the NULL
 * level and for a null value.
 */
using ErrorReportV2.Classes.LiveLogViewer;
using System;
using System.Windows.Data;

namespace ErrorReportV2.Converter.LiveLogViewer
{
    public class ErrorLevelDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // NULL is an actual enum member, so it has to be caught before ToString, which would
            // print its name.
            if (value is ErrorLevel status && status == ErrorLevel.NULL)
            {
                return "-";
            }

            // Any other value, enum or not, shows its ToString text.
            return value?.ToString() ?? "-";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
