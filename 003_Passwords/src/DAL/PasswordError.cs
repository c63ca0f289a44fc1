/*
 * Lists the results a password operation can report.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Security;
using System.Security.AccessControl;
using System.Windows;
using Passwords.Models;

namespace Passwords.DAL {
    /// <summary>
    /// Errors for password operations
    /// </summary>
    public enum PasswordError {
        /// <summary>
        /// Success is explicitly zero, so the remaining members take 1 through 4 in order.
        /// </summary>
        Success = 0,
        TooShort,
        NoMatch,
        WrongPassword,
        Failed
    }
}
