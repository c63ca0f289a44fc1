/*
 * Converts a DisplayMode to true when it equals the converter parameter, and back again, so a
 * bool-valued control can select one mode.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Passwords.Models;

namespace Passwords.Utils
{
	public class DisplayModeToBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is DisplayMode)
			{
				// A missing or non-DisplayMode parameter is compared against the enum's default
				// value.
				var p = (parameter is DisplayMode) ? (DisplayMode)parameter : default(DisplayMode);
				var v = (DisplayMode)value;
				return (v == p);
			}
			else
			{
				return value;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var v = (bool)value;
			if (v == true)
			{
				return parameter;
			}
			return null;

		}
	}
}
