/*
 * Defines an ordered strength scale from Weak = 0 to Strong = 3 and a flag set of character
 * classes that combine, e.g. Digits | Uppercase = 1 | 4 = 5.
 */
namespace Passwords.Utils
{
    using System;

    public enum PasswordStrengthLevel
    {
        Weak = 0,
        Medium = 1,
        Good = 2,
        Strong = 3
    }

    [Flags]
    public enum Complexity
    {
        None = 0,
        Digits = 1 << 0,
        Lowercase = 1 << 1,
        Uppercase = 1 << 2,
        Complex = 1 << 3,
    }
}
