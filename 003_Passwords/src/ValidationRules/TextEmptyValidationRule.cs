/*
 * Rejects null, empty or non-string values with a fixed message. Any non-empty string passes, even
 * one made only of spaces.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Passwords.ValidationRules
{
    public class TextEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var s = value as string;
            return !string.IsNullOrEmpty(s) ? 
                ValidationResult.ValidResult : 
                new ValidationResult(false, "Please enter a name");
        }
    }
}
