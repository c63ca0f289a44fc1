/*
 * Maps an AppDisplayMode to true when it equals the mode passed as the converter parameter, and
 * maps true back to that parameter mode.
 */
using System;
using System.Windows.Data;
using Passwords.Models;

namespace Passwords.Utils {
    public class AppDisplayModeToBoolConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Value and parameter must both box an AppDisplayMode, or the unboxing cast throws.
            AppDisplayMode mode = (AppDisplayMode)value;
            AppDisplayMode checkMode = (AppDisplayMode)parameter;

            return mode == checkMode;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            AppDisplayMode newMode = (AppDisplayMode)parameter;
            bool val = (bool)value;
            if (val)
                return newMode;
            // A false input returns null.
            return null;
        }
    }
}
