/*
 * Shows an element only when the bound value is a non-empty string; null, empty and non-string
 * values collapse it, while whitespace-only strings still show it. ConvertBack throws, so bindings
 * must be one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PlcAnalyzer
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string str && !string.IsNullOrEmpty(str))
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
