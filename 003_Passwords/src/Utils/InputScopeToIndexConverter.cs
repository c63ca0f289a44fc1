/*
 * Converts between an input scope value and its position in a fixed list of 13 scopes, for binding
 * a scope to an index-based selector.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using Passwords.Models;

namespace Passwords.Utils
{
    public class InputScopeToIndexConverter : IValueConverter
    {
        /// <summary>
        /// The order defines the index mapping in both directions; reordering or inserting entries
        /// changes which scope each stored index means.
        /// </summary>
        private static readonly PhoneInputScopeNameValue[] available = 
        { 
            PhoneInputScopeNameValue.Default,
            PhoneInputScopeNameValue.Password,
            PhoneInputScopeNameValue.Memo,
            PhoneInputScopeNameValue.Date,
            PhoneInputScopeNameValue.Time,
            PhoneInputScopeNameValue.Number,
            PhoneInputScopeNameValue.Digits,
            PhoneInputScopeNameValue.Url,
            PhoneInputScopeNameValue.EmailSmtpAddress,
            PhoneInputScopeNameValue.EmailNameOrAddress,
            PhoneInputScopeNameValue.EmailUserName,
            PhoneInputScopeNameValue.TelephoneNumber,
            PhoneInputScopeNameValue.Text,
        };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Array.IndexOf gives, for example, 7 for Url and -1 for a scope missing from the
            // list.
            var scope = (PhoneInputScopeNameValue)value;
            return Array.IndexOf(available, scope);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var index = (int)value;
            // Out-of-range indexes such as -1 or 13 fall back to index 0, which is Default.
            if (index < 0 || index >= available.Length)
            {
                index = 0;
            }

            return available[index];
        }
    }
}
