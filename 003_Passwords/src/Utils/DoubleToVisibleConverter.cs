/*
 * Binding converter that shows an element only when a double is strictly above Trigger: with
 * Trigger 0, a value of 0 collapses it and 0.1 shows it. It works one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Passwords.Utils
{
	public class DoubleToVisibleConverter : IValueConverter
	{
		public double Trigger { get; set; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The unboxing cast throws unless the value is a boxed double.
			var number = (double)value;
			return number > this.Trigger ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
