/*
 * Maps a bool to Visibility for binding: true shows the element, false collapses it, and
 * ConvertBack gives true only for Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PhotoBeamer
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a bool, null included, fails this cast and throws.
            bool bValueToConvert = (bool)value;
            return bValueToConvert ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility vVisOfValue = (Visibility)value;
            return (vVisOfValue == Visibility.Visible);
        }
    }
}
