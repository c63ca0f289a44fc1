/*
 * Maps a bool to Visible or Collapsed, and the parameter "not" inverts it first. For example,
 * false with "not" gives Visible; values that are not bools pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Passwords.Utils
{
    public class BoolToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var switchValue = (bool)value;
                if (Equals("not", parameter)) switchValue = !switchValue;
                return switchValue ? Visibility.Visible : Visibility.Collapsed;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
