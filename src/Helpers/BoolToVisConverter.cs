/*
 * Maps a boolean to WPF visibility: only a boxed true gives Visible, and false, null or any other
 * value gives Collapsed. Converting back yields true only for Visible, so Hidden becomes false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TELROTIA.Helpers
{
    public class BoolToVisConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
