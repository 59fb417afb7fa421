/*
 * Converts a bool to Visibility with the sense inverted: true collapses, false shows, and any
 * non-bool input, null included, shows. ConvertBack throws, so bindings must be one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PlcAnalyzer
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
