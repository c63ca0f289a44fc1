/*
 * Extension method that turns a PasswordError value into a user-facing message, so callers can
 * write error.AsString(). Success maps to an empty string, so a caller can treat an empty result
 * as meaning there is no error to show.
 */
using System;
using Passwords.DAL;

namespace Passwords.Utils
{
    public static class PasswordErrorUtil
    {
        public static string AsString(this PasswordError error)
        {
            switch (error)
            {
                case PasswordError.Success:
                    return string.Empty;
                case PasswordError.Failed:
                    return "Could not change password: unkown error.";
                case PasswordError.NoMatch:
                    return "The passwords you entered did not match.";
                case PasswordError.WrongPassword:
                    return "The current password does not match.";
                case PasswordError.TooShort:
                    return "Password length must be at least 4 characters.";
                default:
                    // Any value outside the five handled cases, such as an integer cast to
                    // PasswordError, throws NotSupportedException.
                    throw new NotSupportedException();
            }
        }
    }
}
